// Stand-in for one device: its Modbus memory and the answers to the Modbus functions the configurator uses.
// Frames of the device's own protocol (0x28 firmware update, 0x29 extended read/write) go to OtherProtocol;
// without a handler, 0x28 frames are answered by the archive (command 0x20) or the bootloader stand-in.
using System;
using Mitano.Enums.Devices;

namespace DeviceStandIn
{
    public sealed class SimulatedDevice
    {
        public SimulatedDevice(byte address, DevicesTypes type)
        {
            Address = address;
            Type = type;
            Bootloader = new Bootloader(this);
            Archive = new Archive(this);
        }

        public byte Address { get; }

        /// <summary>Тип прибора, который играет устройство</summary>
        public DevicesTypes Type { get; }

        public ushort[] Holding { get; } = new ushort[65536];

        public ushort[] Input { get; } = new ushort[65536];

        public bool[] Coils { get; } = new bool[65536];

        public bool[] Inputs { get; } = new bool[65536];

        /// <summary>Не отвечает (например, перезагружается)</summary>
        public bool Silent { get; set; }

        /// <summary>Обработчик кадров собственного протокола: запрос с кода функции -> ответ с кода функции</summary>
        public Func<byte[], byte[]> OtherProtocol { get; set; }

        public Bootloader Bootloader { get; }

        public Archive Archive { get; }

        internal byte[] Answer(byte[] pdu)
        {
            lock (this)
            {
                var function = pdu[0];
                if (function >= 0x28 && function <= 0x29)
                {
                    if (OtherProtocol != null)
                        return OtherProtocol(pdu);
                    if (function == 0x28)
                        return Archive.Answer(pdu) ?? Bootloader.Answer(pdu);
                    return Error(function, 1);
                }

                var start = Word(pdu, 1);
                var count = Word(pdu, 3);
                switch (function)
                {
                    case 1:
                    case 2:
                        return ReadBits(function, function == 1 ? Coils : Inputs, start, count);
                    case 3:
                    case 4:
                        return ReadRegisters(function, function == 3 ? Holding : Input, start, count);
                    case 5:
                        Coils[start] = count == 0xFF00;
                        return (byte[])pdu.Clone();
                    case 6:
                        Holding[start] = count;
                        Archive.Written(start, 1);
                        return (byte[])pdu.Clone();
                    case 15:
                        for (var i = 0; i < count; i++)
                            Coils[start + i] = (pdu[6 + i / 8] & (1 << (i % 8))) != 0;
                        return Echo(pdu);
                    case 16:
                        for (var i = 0; i < count; i++)
                            Holding[start + i] = Word(pdu, 6 + 2 * i);
                        Archive.Written(start, count);
                        return Echo(pdu);
                    default:
                        return Error(function, 1);
                }
            }
        }

        private static byte[] ReadBits(byte function, bool[] memory, ushort start, ushort count)
        {
            if (start + count > memory.Length)
                return Error(function, 2);
            var reply = new byte[2 + (count + 7) / 8];
            reply[0] = function;
            reply[1] = (byte)(reply.Length - 2);
            for (var i = 0; i < count; i++)
                if (memory[start + i])
                    reply[2 + i / 8] |= (byte)(1 << (i % 8));
            return reply;
        }

        private static byte[] ReadRegisters(byte function, ushort[] memory, ushort start, ushort count)
        {
            if (start + count > memory.Length)
                return Error(function, 2);
            var reply = new byte[2 + 2 * count];
            reply[0] = function;
            reply[1] = (byte)(2 * count);
            for (var i = 0; i < count; i++)
            {
                reply[2 + 2 * i] = (byte)(memory[start + i] >> 8);
                reply[3 + 2 * i] = (byte)memory[start + i];
            }
            return reply;
        }

        private static byte[] Echo(byte[] pdu)
        {
            var reply = new byte[5];
            Array.Copy(pdu, reply, 5);
            return reply;
        }

        internal static byte[] Error(byte function, byte code)
        {
            return new[] { (byte)(function | 0x80), code };
        }

        internal static ushort Word(byte[] data, int index)
        {
            return (ushort)((data[index] << 8) | data[index + 1]);
        }
    }
}
