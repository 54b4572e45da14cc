/*
 * Computes a CRC-16 with the reflected 0xA001 polynomial and checks it against the checksum stored
 * in a length-prefixed frame.
 */
using System;
namespace Telmevio.Mitano.Configuration.Updates
{
    public static class Crc16
    {
        public static bool CheckCrc16(byte[] data, byte sizeLength = 1)
        {           
            int len = 0;
            if (sizeLength == 1) 
                len = data[0];
            else if (sizeLength == 2) 
                len = Functions.ToUInt16(data[0], data[1]);

            var forCheck = new byte[len];
            // The CRC covers two zero bytes plus len - 2 payload bytes: for sizeLength 1 and
            // data[0] = 5, CRC is in data[1..2] and payload in data[3..5]. Other sizeLength values
            // leave len 0 and make this copy throw.
            System.Array.Copy(data, sizeLength + 2, forCheck, 2, len - 2);

            var crc16 = Crc16.BytesToCrc16(forCheck);
            var crc = System.BitConverter.GetBytes(crc16);

            // The stored CRC is high byte first, since on a little-endian machine crc[0] is the
            // low byte.
            if (data[sizeLength + 1] != crc[0] || data[sizeLength] != crc[1])
                return false;

            return true;
        }

        public static ushort BytesToCrc16(byte[] data, int startPosition = 0, ushort startCRC = 0xFFFF)
        {
            ushort fcs = startCRC;

            for (var y = startPosition; y < data.Length; y++)
            {
                fcs ^= (ushort)data[y];
                
                for (int i = 8; i != 0; i--)
                {
                    if ((fcs & 0x0001) != 0)
                    {
                        fcs >>= 1;
                        fcs ^= 0xA001;
                    }
                    else
                        fcs >>= 1;
                }
            }
            return fcs;
        }
    }
}
