/*
 * Converts byte arrays between packed BCD, one two-digit decimal per byte, and plain binary
 * values, keeping length and order.
 */
using System;

namespace Telmevio.MksovTMMeasure2.Configuration.DataAccess
{
    public static class BcdConverter
    {
        public static byte[] Decode(byte[] bytes)
        {
            var res = new byte[bytes.Length];
            int i = 0;
            foreach (byte bData in bytes)
            {
                int msb = (bData & 0x00F0) >> 4;
                int lsb = bData & 0x000F;

                // A nibble above 9 cannot be a decimal digit, so 0x5A throws while 0x59 decodes to
                // 59.
                if (msb > 9 || lsb > 9)
                    throw new FormatException("wrong BCD value.");

                res[i++] = (byte)(msb * 10 + lsb);
            }

            return res;
        }

        public static byte[] Encode(byte[] bytes)
        {
            var res = new byte[bytes.Length];
            int i = 0;
            foreach (byte bData in bytes)
            {
                // For 0 to 99 this inverts Decode, so 59 becomes 0x59.
                int msb = (bData / 10);
                int lsb = bData % 10;

                res[i++] = (byte)((msb << 4) + lsb);
            }

            return res;
        }
    }
}
