/*
 * Reads a fixed seven-byte timestamp from a binary stream as a nullable DateTime. A block of all
 * 0xFF or all zero means no date and yields null. Otherwise bytes 0–2 hold seconds, minutes and
 * hours, bytes 4–6 hold day, month and the year offset from 2000, and byte 3 is not used.
 */
using System;
using System.IO;
using System.Linq;


namespace Telmevio.SKZV110.Configuration.DataAccess
{
    public static class BinaryReaderExtension
    {
        /// <summary>
        /// Считывает дату в установленном формате: ff ff ff 01 01 00 00 после декодирования в BCD
        /// </summary>
        public static DateTime? ReadDateTime(this BinaryReader reader, DateTimeKind kind)
        {
            var bytes = reader.ReadBytes(7);

            if (bytes.All(b => b == 0xFF) || bytes.All(b => b == 0x00))
                return null;

            try
            {             
                    return new DateTime(2000 + bytes[6], bytes[5], bytes[4],       //Date
                                        bytes[2], bytes[1], bytes[0],              //Time
                                        kind);
            }
            catch (ArgumentOutOfRangeException e)
            {
                // Impossible fields, such as month 13, surface as a FormatException whose message
                // carries the raw bytes in hyphenated hex.
                throw new FormatException(
                    $"Неверный формат даты {BitConverter.ToString(bytes)}.", e);
            }
            catch (ArgumentException e)
            {
                throw new FormatException(
                    $"Неверный формат даты {BitConverter.ToString(bytes)}.", e);
            }
        }
    }
}
