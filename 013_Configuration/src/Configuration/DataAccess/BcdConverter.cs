/*
 * Converts byte arrays between packed BCD, where each nibble holds one decimal digit, and plain
 * binary values, one output byte per input byte; BinaryReaderExtension.ReadDateTimeBcd uses Decode
 * for its date fields.
 */
using System;

namespace Telmevio.MitanoDtr.Configuration.DataAccess
{
    public static class BcdConverter
    {
        public static byte[] Decode(byte[] bytes)
        {
            var toReturn = new byte[bytes.Length];
            var toReturnIndex = 0;

            foreach (var originalByte in bytes)
            {
                // The high nibble is the tens digit and the low nibble the units, so 0x42 decodes
                // to 4*10+2 = 42; a nibble above 9, as in 0x4A, is rejected.
                int hignByte = (originalByte & 0xF0) >> 4;
                int lowByte = (originalByte & 0x0F);

                if (hignByte > 9 || lowByte > 9)
                {
                    throw new FormatException("wrong BCD value.");
                }

                toReturn[toReturnIndex++] = (byte) (hignByte*10 + lowByte);
            }

            return toReturn;
        }

        public static byte[] Encode(byte[] bytes)
        {
            var toReturn = new byte[bytes.Length];
            var toReturnIndex = 0;

            foreach (var originalByte in bytes)
            {
                // Reverse of Decode: 42 splits into tens 4 and units 2, which are packed as 0x42.
                int hignByte = originalByte / 10;
                int lowByte = originalByte % 10;

                toReturn[toReturnIndex++] = (byte) ((hignByte << 4) + lowByte);
            }

            return toReturn;
        }
    }
}
