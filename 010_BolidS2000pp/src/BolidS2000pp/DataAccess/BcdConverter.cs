/*
 * Converts byte arrays to and from packed BCD, one byte per two-digit value, with the high nibble
 * holding tens and the low nibble units.
 */
using System;

namespace Telmevio.BolidS2000pp.Configuration.DataAccess
{
    /// <summary>
    /// BCD converter
    /// </summary>
    public static class BcdConverter
    {
        public static byte[] Decode(byte[] bytes)
        {
            var result = new byte[bytes.Length];
            var idx = 0;
            foreach (var b in bytes)
            {
                int m = (b & 0xF0) >> 0x04;
                int l = b & 0x0F;
                // A nibble of 10–15 is not a decimal digit, e.g. 0x5A, so decoding stops with
                // FormatException.
                if (m > 9 || l > 9) throw new FormatException("wrong BCD value.");
                result[idx++] = (byte) (m*10 + l);
            }
            return result;
        }

        public static byte[] Encode(byte[] bytes)
        {
            var result = new byte[bytes.Length];
            var idx = 0;
            foreach (var b in bytes)
            {
                // Example: 59 becomes 0x59. Only inputs 0–99 fit in one output byte.
                var m = b/10;
                var l = b%10;
                result[idx++] = (byte) ((m << 0x04) + l);
            }
            return result;
        }
    }
}
