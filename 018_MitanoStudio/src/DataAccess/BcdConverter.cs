/*
 * Converts byte arrays between packed BCD and plain binary values, one output byte per input byte.
 * In packed BCD each byte holds two decimal digits, with the high nibble as tens and the low
 * nibble as units. Decode rejects any nibble above 9 with a FormatException; Encode is its inverse
 * for values 0–99.
 */
using System;

namespace Telmevio.SKZV110.Configuration.DataAccess
{
    public static class BcdConverter
    {
        public static byte[] Decode(byte[] bytes)
        {
            var result = new byte[bytes.Length];
            var resIdx = 0;
            foreach (var b in bytes)
            {
                var mostSignificantDigit = (b & 0xF0) >> 4;
                var leastSignificantDigit = b & 0x0F;

                if (mostSignificantDigit > 9 || leastSignificantDigit > 9)
                    throw new FormatException("wrong BCD value.");

                // Example: 0x59 splits into digits 5 and 9 and decodes to 5 * 10 + 9 = 59.
                result[resIdx++] = (byte)((mostSignificantDigit * 10)
                                            + leastSignificantDigit);
            }
            return result;
        }

        public static byte[] Encode(byte[] bytes)
        {
            var result = new byte[bytes.Length];
            var resIdx = 0;
            foreach (var b in bytes)
            {
                // Example: 45 splits into tens 4 and units 5, so (4 << 4) + 5 gives 0x45.
                var mostSignificantDigit = b / 10;
                var leastSignificantDigit = b % 10;

                result[resIdx++] = (byte)((mostSignificantDigit << 4)
                                            + leastSignificantDigit);
            }
            return result;
        }
    }
}
