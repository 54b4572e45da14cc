/*
 * Converts byte arrays between binary-coded decimal, two digits per byte with the tens digit in
 * the high nibble, and plain values, writing each element into a new array of the same length; for
 * example, 0x59 decodes to 59.
 */
using System;

namespace Telmevio.MksovTMRs.Configuration.DataAccess
{
    public static class BcdConverter
    {
        public static byte[] Decode(byte[] bytes) // from BCD
        {
            var newBytes = new byte[bytes.Length];
            var index = 0;

            foreach (var b in bytes)
            {
                var d = (b & 0xF0) >> 4;
                var u = b & 0x0F;

                // If either nibble is above 9, as in 0x5A, the whole decode fails.
                if (d > 9 || u > 9)
                {
                    throw new FormatException("wrong BCD value.");
                }

                newBytes[index] = (byte)(d * 10 + u);
                index++;
            }

            return newBytes;
        }

        public static byte[] Encode(byte[] bytes) // to BCD
        {
            var newBytes = new byte[bytes.Length];
            var index = 0;

            foreach (var b in bytes)
            {
                var d = b / 10;
                var u = b % 10;
                newBytes[index] = (byte)((d << 4) + u);
                index++;
            }

            return newBytes;
        }
    }
}
