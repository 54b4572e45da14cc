/*
 * Reads six-byte timestamps laid out as day, month, years after 2000, hour, minute, second,
 * returning null when every byte is 0xFF. The BCD variant decodes the digits first; the plain
 * variant also treats all zeros as empty.
 */
using System;
using System.IO;
using System.Linq;

namespace Telmevio.SdzV3.Configuration.DataAccess {
	public static class BinaryReaderExtension {
		public static DateTime? ReadDateTimeBcd(this BinaryReader reader, DateTimeKind kind) {
			var bytes = reader.ReadBytes(6);

			if (bytes.All(b => b == 0xFF)) {
				return null;
			}

			var value = BcdConverter.Decode(bytes);
			return new DateTime(2000 + value[2], value[1], value[0], value[3], value[4], value[5], kind);
		}
		public static DateTime? ReadDateTime(this BinaryReader reader, DateTimeKind kind) {
			var bytes = reader.ReadBytes(6);

			if (bytes.All(b => b == 0xFF) || bytes.All(b => b == 0x0)) {
				return null;
			}

			try {
				return new DateTime(2000 + bytes[2], bytes[1], bytes[0], bytes[3], bytes[4], bytes[5], kind);
			}
			catch (ArgumentOutOfRangeException e) {
				throw new FormatException($"Неверный формат даты {BitConverter.ToString(bytes)}.", e);
			}
			catch (ArgumentException e) {
				throw new FormatException($"Неверный формат даты {BitConverter.ToString(bytes)}.", e);
			}
		}
	}
}
