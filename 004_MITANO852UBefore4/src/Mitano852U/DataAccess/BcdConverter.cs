/*
 * Converts between packed BCD, which holds two decimal digits per byte, and plain byte values
 * 0..99. The conversion is byte for byte, so the output is always the same length as the input.
 */
using System;

namespace Telmevio.Mitano852U4.Configuration.DataAccess
{
	public static class BcdConverter
	{
		/// <summary>
		/// 0x59 decodes to 5 × 10 + 9 = 59. A nibble above 9, as in 0x5A, throws FormatException.
		/// </summary>
		public static byte[] Decode(byte[] bytes)
		{
			byte[] result = new byte[bytes.Length];

			int i = 0;
			foreach (var octet in bytes)
			{
				var highPart = (octet & 0xF0) >> 4;
				var lowPart = octet & 0x0F;
				if (highPart > 9 || lowPart > 9)
				{
					throw new FormatException("wrong BCD value.");
				}

				result[i++] = (byte)(highPart * 10 + lowPart);
			}

			return result;
		}

		/// <summary>
		/// 59 encodes to (5 &lt;&lt; 4) + 9 = 0x59. An input above 99, such as 123, gives 0xC3,
		/// whose high nibble of 12 Decode would reject.
		/// </summary>
		public static byte[] Encode(byte[] bytes)
		{
			byte[] result = new byte[bytes.Length];

			int i = 0;
			foreach (var octet in bytes)
			{
				var highPart = octet / 10;
				var lowPart = octet % 10;
				result[i++] = (byte)((highPart << 4) + lowPart);
			}

			return result;
		}
	}
}
