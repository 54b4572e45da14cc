/*
 * Splits a received frame into its type byte (index 3), its payload (from index 4 on) and a full
 * copy. CheckMessage separately validates a frame's length and CRC header.
 */
using System;

namespace Telmevio.Mitano.Configuration.Updates
{
    public class ReceiveMessageArgs
    {
        public readonly byte Type;
        public readonly byte[] Data;
        public readonly byte[] AllMessage;

        private readonly int _minSizeMessage = 4;

        public ReceiveMessageArgs()
        {
            Type = 0;
            Data = new byte[0];
            AllMessage = new byte[0];
        }

        public ReceiveMessageArgs(byte[] data)
        {
            // Frames shorter than four bytes give Type 0 and empty arrays instead of throwing.
            if (data.Length < _minSizeMessage)
            {
                Type = 0;
                Data = new byte[0];
                AllMessage = new byte[0];
                return;
            }

            Type = data[3];
            Data = new byte[data.Length - 4];
            Array.Copy(data, 4, Data, 0, Data.Length);
            AllMessage = new byte[data.Length];
            Array.Copy(data, AllMessage, data.Length);
        }

        public static bool CheckMessage(byte[] data)
        {
            if (data.Length < 4)
            {
                return false;
            }

            // Bytes 0-1 hold the frame length minus two, big-endian, so a 6-byte frame must start
            // with 0x00 0x04. Bytes 2-3 must then equal Crc16.BytesToCrc16(data, 4, 0xFFFF).
            if (Functions.ToUInt16(data[0], data[1]) != data.Length - 2)
            {
                return false;
            }

            if (Functions.ToUInt16(data[2], data[3]) != Crc16.BytesToCrc16(data, 4, 0xFFFF))
            {
                return false;
            }

            return true;
        }
    }
}
