/*
 * Reads six-byte timestamps laid out as day, month, year, hour, minute, second from a
 * BinaryReader, either BCD-packed or as plain binary bytes. The year is taken as an offset from
 * 2000, and an all-0xFF block means no value.
 */
using System;
using System.IO;
using System.Linq;

namespace Telmevio.MitanoDtr.Configuration.DataAccess
{
    /* Version  Date        Time      Header       Data
       ------- ---------- ------- -----------------------------
         XX   XX XX XX XX XX XX    XX XX XX XX XX XX …… XX XX XX
         DD   MM YY hh mm ss
     */

    public static class BinaryReaderExtension
    {
        public static DateTime? ReadDateTimeBcd(this BinaryReader reader, DateTimeKind kind)
        {
            // The six bytes are consumed before any check, so the stream stays aligned on the next
            // field even when null is returned or an exception is thrown.
            var bytes = reader.ReadBytes(6);
            if (bytes.All(b => b == 0xFF))
                return null;

            var correctBytes = BcdConverter.Decode(bytes);

            // Byte order is DD MM YY hh mm ss: BCD 0x15 0x03 0x24 0x10 0x30 0x00 decodes to 15, 3,
            // 24, 10, 30, 0, which gives 2024-03-15 10:30:00.
            return new DateTime(2000 + correctBytes[2], correctBytes[1], correctBytes[0], correctBytes[3],
                                correctBytes[4], correctBytes[5], kind);
        }

        public static DateTime? ReadDateTime(this BinaryReader reader, DateTimeKind kind)
        {
            var bytes = reader.ReadBytes(6);
            // Unlike the BCD variant, an all-zero block also means no value here.
            if (bytes.All(b => b == 0xFF) || bytes.All(b => b == 0x00))
                return null;

            try
            {
                return new DateTime(2000 + bytes[2], bytes[1], bytes[0], bytes[3],
                                bytes[4], bytes[5], kind);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Out-of-range components, such as month 13, become a FormatException carrying the
                // raw bytes in hex, which ArchiveReader records as an item error.
                throw new FormatException(string.Format("Неверный формат даты {0}.", BitConverter.ToString(bytes)), ex);
            }
            catch (ArgumentException ex)
            {
                throw new FormatException(string.Format("Неверный формат даты {0}.", BitConverter.ToString(bytes)), ex);
            }
        }
    }
}
