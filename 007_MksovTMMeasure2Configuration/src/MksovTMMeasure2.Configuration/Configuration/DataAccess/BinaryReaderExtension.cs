/*
 * Reads a seven-byte device timestamp. It returns null for an unset all-0x00 or all-0xFF block and
 * wraps invalid components in a FormatException.
 */
using System;
using System.IO;
using System.Linq;

namespace Telmevio.MksovTMMeasure2.Configuration.DataAccess
{
    public static class BinaryReaderExtension
    {
        public static DateTime? ReadDateTime(this BinaryReader reader, DateTimeKind kind)
        {
            byte[] buff = reader.ReadBytes(7);

            if (buff.All(b => b == 255)
                || buff.All(b => b == 0))
                return null;
            try
            {
                // Byte order is second, minute, hour, an ignored byte 3, day, month, then years
                // after 2000; the bytes are taken as plain binary, not BCD.
                return new DateTime(2000 + buff[6], buff[5], buff[4], buff[2], buff[1], buff[0], kind);
            }
            catch (ArgumentOutOfRangeException exception)
            {
                throw new FormatException(string.Format("Неверный формат даты {0}.", BitConverter.ToString(buff)), exception);
            }
            catch (ArgumentException exception)
            {
                throw new FormatException(string.Format("Неверный формат даты {0}.", BitConverter.ToString(buff)), exception);
            }
        }
    }
}
