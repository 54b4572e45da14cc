/*
 * Converts between packed BCD and plain byte values, one output byte per input byte: Decode turns
 * 0x59 into 59 and throws FormatException when either nibble exceeds 9, as in 0x5A.
 */
using System;


namespace Telmevio.MitanoKalancha.Configuration.DataAccess
{
    public static class BcdConverter
    {
        public static byte[] Decode(byte[] bytes)
        {
            var result = new byte[bytes.Length];
            var i = 0;
            foreach (var b in bytes)
            {
                var a = (b & 0xF0) >> 4;
                var b1 = (b & 0x0F);
                if (a > 9 || b1 > 9)
                {
                    throw new FormatException("wrong BCD value."); 
                }
                result[i++] = (byte)(a * 10 + b1);
            }
            
            return result;
        }


        public static byte[] Encode(byte[] bytes)
        {
            var result = new byte[bytes.Length];
            var i = 0;
            foreach (var b in bytes)
            {
                // Valid BCD results only for inputs 0 to 99; 123 gives tens 12 and produces 0xC3.
                var a = b / 10;
                var b1 = b % 10;
                result[i++] = (byte)((a << 4) + b1);
            }
            return result;
        }
    }

}
