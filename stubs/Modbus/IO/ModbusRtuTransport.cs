// Stand-in for NModbus4's Modbus.IO.ModbusRtuTransport: RTU frames [unit][pdu][crc lo][crc hi], written from the callers
// of ModbusSerialMaster (ModBusMasterChannel over Rs485Port, RemoteConfigurationChannel).
using System.IO;

namespace Modbus.IO
{
    internal class ModbusRtuTransport : ModbusTransport
    {
        // unit, function and two more bytes: enough to know the length of any reply
        private const int ReplyStartLength = 4;

        internal ModbusRtuTransport(IStreamResource streamResource)
            : base(streamResource)
        {
        }

        internal override void WriteRequest(byte unit, byte[] pdu)
        {
            var frame = new byte[pdu.Length + 3];
            frame[0] = unit;
            pdu.CopyTo(frame, 1);
            var crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            StreamResource.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Reads the first four bytes, then the rest as they tell: an exception reply has one more byte, a read reply
        /// its byte count and CRC, a write reply its echo and CRC, and a frame of the device's own protocol (0x28, 0x29)
        /// the count in its bytes 2..3 (the bytes after the function byte, CRC not counted, plus the CRC).
        /// </summary>
        internal override byte[] ReadReply(byte unit)
        {
            var start = ReadBytes(ReplyStartLength);
            var rest = ReadBytes(BytesToRead(start));
            var frame = new byte[start.Length + rest.Length];
            start.CopyTo(frame, 0);
            rest.CopyTo(frame, start.Length);

            var crc = Crc16(frame, frame.Length - 2);
            if (frame[frame.Length - 2] != (byte)crc || frame[frame.Length - 1] != (byte)(crc >> 8))
                throw new IOException("Checksums failed to match.");
            if (frame[0] != unit)
                throw new IOException(string.Format("Reply slave address does not match request. Expected {0}, received {1}.", unit, frame[0]));

            var pdu = new byte[frame.Length - 3];
            System.Array.Copy(frame, 1, pdu, 0, pdu.Length);
            return pdu;
        }

        private static int BytesToRead(byte[] start)
        {
            var function = start[1];
            if ((function & 0x80) != 0)
                return 1;
            switch (function)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                    return start[2] + 1;
                case 5:
                case 6:
                case 15:
                case 16:
                    return 4;
                default:
                    var length = (start[2] << 8) | start[3];
                    if (length < 2)
                        throw new IOException(string.Format("Reply of function {0} has a bad length {1}.", function, length));
                    return length;
            }
        }

        /// <summary>Modbus CRC16 (polynomial 0xA001, start 0xFFFF); sent low byte first</summary>
        internal static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
