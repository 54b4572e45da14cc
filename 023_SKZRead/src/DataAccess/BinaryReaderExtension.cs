/*
 * Reads a 7-byte device timestamp and maps it to a nullable DateTime, returning null for an
 * all-0xFF or all-0x00 block and turning impossible values into FormatException.
 */
using System;
using System.IO;
using System.Linq;

namespace Telmevio.SKZV2.Configuration.DataAccess
{
    public static class BinaryReaderExtension
    {
        /// <summary>
        /// Считывает дату и время.
        /// </summary>
        public static DateTime? ReadDateTime(this BinaryReader reader, DateTimeKind kind)
        {
            // Byte order is 0 seconds, 1 minutes, 2 hours, 4 day, 5 month, 6 years after 2000;
            // byte 3 is not part of the result, and bytes are taken as plain binary, not BCD.
            var bytes = reader.ReadBytes(7);

            if (bytes.All(b => b == 0xFF) ||
                bytes.All(b => b == 0x00))
            {
                return null;
            }
            try
            {
                return new DateTime(
                    2000 + bytes[6],
                    bytes[5],
                    bytes[4],
                    bytes[2],
                    bytes[1],
                    bytes[0],
                    kind);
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
