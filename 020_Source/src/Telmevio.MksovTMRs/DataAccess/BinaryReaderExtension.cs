/*
 * Reads a 7-byte device timestamp from a BinaryReader. It returns null when all bytes are 0xFF or
 * all are zero, and it turns an invalid date into a FormatException.
 */
using System;
using System.IO;
using System.Linq;

namespace Telmevio.MksovTMRs.Configuration.DataAccess
{
    public static class BinaryReaderExtension
    {
        public static DateTime? ReadDateTime(this BinaryReader reader, DateTimeKind kind)
        {
            var bytes = reader.ReadBytes(7);

            if (bytes.All(b => b == 0xFF) || bytes.All(b => b == 0))
            {
                return null;
            }

            try
            {
                // Byte order is second, minute, hour, an unused byte, day, month, and year offset
                // from 2000. The bytes are taken as binary, not BCD, and the kind is applied as
                // given.
                return new DateTime(2000 + bytes[6], bytes[5], bytes[4], bytes[2], bytes[1], bytes[0], kind);
            }
            catch (ArgumentOutOfRangeException exception)
            {
                throw new FormatException(string.Format("Неверный формат даты {0}.", BitConverter.ToString(bytes)), exception);
            }
            catch (ArgumentException exception)
            {
                throw new FormatException(string.Format("Неверный формат даты {0}.", BitConverter.ToString(bytes)), exception);
            }
        }
    }
}
