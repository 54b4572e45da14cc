using System;

namespace Telmevio.Kip.Configuration.DataAccess
{
    public static class BcdConverter
    {
        /// <summary>
        /// Перевод значений из BCD в десятичную систему.
        /// </summary>
        /// <param name="bytes">Значения.</param>
        /// <returns>Результат.</returns>
        public static byte[] Decode(byte[] bytes)
        {
            // The result always has the same length as the input, one decoded byte per input byte.
            byte[] result = new byte[bytes.Length];

            int i = 0;
            foreach (byte value in bytes)
            {
                // старший полубайт
                int highNibble = (value & 0xF0) >> 4;
                // младший полубайт
                int lowNibble = value & 0x0F;
                // Nibbles A to F are not decimal digits, so 0x3A is rejected rather than read as
                // 3*10+10 = 40.
                if (highNibble > 9 || lowNibble > 9)
                {
                    throw new FormatException("wrong BCD value.");
                }
                // Example: 0x59 gives 5*10+9 = 59.
                result[i++] = (byte)(highNibble * 10 + lowNibble);
            }

            return result;
        }

        /// <summary>
        /// Перевод значений из десятичной системы в BCD.
        /// </summary>
        /// <param name="bytes">Значения.</param>
        /// <returns>Результат.</returns>
        public static byte[] Encode(byte[] bytes)
        {
            byte[] result = new byte[bytes.Length];

            int i = 0;
            foreach (byte value in bytes)
            {
                // старший полубайт
                int highNibble = value / 10;
                // младший полубайт
                int lowNibble = value % 10;
                // Example: 59 gives (5<<4)+9 = 0x59. Only values 0 to 99 round-trip through
                // Decode.
                result[i++] = (byte)((highNibble << 4) + lowNibble);
            }

            return result;
        }
    }
}
