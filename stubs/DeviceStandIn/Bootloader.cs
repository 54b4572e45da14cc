// Stand-in for a device's bootloader: answers the firmware update frames (0x28) of FirmwareLoader.
using System;

namespace DeviceStandIn
{
    public sealed class Bootloader
    {
        private readonly SimulatedDevice _device;

        public Bootloader(SimulatedDevice device)
        {
            _device = device;
        }

        internal byte[] Answer(byte[] pdu)
        {
            // команда не поддерживается
            return Reply(255, 0x03);
        }

        private static byte[] Reply(byte type, params byte[] data)
        {
            var reply = new byte[4 + data.Length];
            reply[0] = 0x28;
            reply[1] = (byte)((reply.Length - 1) >> 8);
            reply[2] = (byte)(reply.Length - 1);
            reply[3] = type;
            Array.Copy(data, 0, reply, 4, data.Length);
            return reply;
        }
    }
}
