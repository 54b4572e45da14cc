using System;

namespace Telmevio.SKZV2.Configuration.DataAccess
{
    /// <summary>
    /// Конвертирует последовательность байт из/в BCD.
    /// </summary>
    public static class BcdConverter
    {
        /// <summary>
        /// Декодирует последовательность байт из BCD.
        /// Число кодируется в 2 4-х битных последовательности (одна цифра в 4-х битах). 
        /// </summary>
        /// <example>
        /// [0x42] = 0x01000010: первые 4-ре числа [0100], а вторые [0010], что соотв 
        /// десятичным числам 4 и 2.
        /// </example>        
        public static byte[] Decode(byte[] bytes)
        {
            var list = new byte[bytes.Length];
            var i = 0;
            foreach (var b in bytes)
            {
                
                var highNibble = ((b & 0xF0) >> 4);
                var lowNibble = (b & 0x0F);

                if (highNibble > 9 || lowNibble > 9)
                {
                    throw new FormatException("wrong BCD value.");
                }

                list[i++] = (byte)(highNibble * 10 + lowNibble);
            }

            return list;
        }
        /// <summary>
        /// Кодирует последовательность байт в формат BCD.
        /// </summary>
        public static byte[] Encode(byte[] bytes)
        {
            var list = new byte[bytes.Length];
            var i = 0;
            foreach (var b in bytes)
            {
                var highNibble = b / 10;
                var lowNibble = b % 10;

                list[i++] = (byte)((highNibble << 4) + lowNibble);
            }
            return list;
        }
    }
}
