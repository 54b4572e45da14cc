/*
 * Extension methods read a six-byte timestamp from a BinaryReader laid out as day, month, year
 * offset from 2000, hour, minute and second. One variant BCD-decodes the bytes first. Both return
 * null for an unset marker instead of a date.
 */
using System;
using System.IO;
using System.Linq;

namespace Telmevio.Mitano852U4.Configuration.DataAccess
{
	public static class BinaryReaderExtension
	{
		/// <summary>
		/// Only all-0xFF bytes mean "not set" here. A bad BCD nibble throws FormatException from
		/// Decode. An impossible date such as month 13 is not caught, so its
		/// ArgumentOutOfRangeException reaches the caller.
		/// </summary>
		public static DateTime? ReadDateTimeBcd(this BinaryReader reader, DateTimeKind kind)
		{
			var bcdBytes = reader.ReadBytes(6);
			if (bcdBytes.All(b => b == 255))
			{
				return null;
			}

			var bytes = BcdConverter.Decode(bcdBytes);
			return new DateTime(2000 + bytes[2], bytes[1], bytes[0], bytes[3], bytes[4], bytes[5], kind);
		}

		/// <summary>
		/// Unlike the BCD variant, the bytes are plain binary values. The third byte is added to
		/// 2000 to form the year.
		/// </summary>
		public static DateTime? ReadDateTime(this BinaryReader reader, DateTimeKind kind)
		{
			var bytes = reader.ReadBytes(6);
			// Both all-0xFF and all-zero are treated as "not set", so neither raises an error.
			if (bytes.All(b => b == 255) || bytes.All(b => b == 0))
			{
				return null;
			}

			try
			{
				return new DateTime(2000 + bytes[2], bytes[1], bytes[0], bytes[3], bytes[4], bytes[5], kind);
			}
			catch (ArgumentOutOfRangeException ex)
			{
				throw new FormatException(string.Format("Неверный формат даты {0}.", BitConverter.ToString(bytes)), ex);
			}
			catch (ArgumentException ex)
			{
				throw new FormatException(string.Format("Неверный формат даты {0}.", BitConverter.ToString(bytes)), ex);
			}
		}
	}
}
