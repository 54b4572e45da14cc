/*
 * Converts byte arrays between packed BCD, with one decimal digit per nibble, and plain binary,
 * one byte at a time, into a new array of the same length.
 */
using System;

namespace Telmevio.SdzV3.Configuration.DataAccess {
	public static class BcdConverter {
		public static Byte[] Decode(Byte[] bytes) {
			var result = new Byte[bytes.Length];
			var resultIndex = 0;

			foreach (var b in bytes) {
				var high = (b & 0xF0) >> 4;
				var low = b & 0x0F;

				if (high > 9 || low > 9) {
					throw new FormatException("wrong BCD value.");
				}

				// For example, 0x59 decodes to 59.
				result[resultIndex++] = (Byte)(high * 10 + low);
			}

			return result;
		}
		public static Byte[] Encode(Byte[] bytes) {
			var result = new Byte[bytes.Length];
			var resultIndex = 0;

			foreach( var b in bytes) {
				int high = b / 10;
				int low = b % 10;

				// This round-trips only for inputs 0–99.
				result[resultIndex++] = (Byte)((high << 4) + low);
			}

			return result;
		}
	}
}
