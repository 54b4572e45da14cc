/*
 * Reads a six-byte timestamp laid out as day, month, years since 2000, hour, minute, second.
 * ReadDateTimeBcd decodes each byte from BCD with BcdConverter first, while ReadDateTime uses the
 * bytes as plain binary values. Both return null for their unset patterns and turn an impossible
 * component into a FormatException whose message shows the bytes in hex, so callers such as
 * ArchiveReader only need to catch FormatException.
 */
using System;
using System.IO;
using System.Linq;


namespace Telmevio.MitanoKalancha.Configuration.DataAccess
{
    public static class BinaryReaderExtension
    {
        public static DateTime? ReadDateTimeBcd(this BinaryReader reader, DateTimeKind kind)
        {
            var rawDecimalDate = reader.ReadBytes(6);
            
            // Only all-0xFF means unset here; all-zero BCD decodes to month 0 and fails with
            // FormatException.
            if (rawDecimalDate.All(b => b == byte.MaxValue)) return null;

            // A nibble above 9 throws FormatException from BcdConverter before the try block is
            // entered.
            var array = BcdConverter.Decode(rawDecimalDate);

            try
            {
                var result = new DateTime(
                    year: 2000 + array[2], 
                    month: array[1],
                    day: array[0], 
                    hour: array[3],
                    minute: array[4],
                    second: array[5], 
                    kind: kind);

                return result;
            }
            catch (ArgumentOutOfRangeException e)
            {
                throw new FormatException($"Неверный формат даты {BitConverter.ToString(array)}.", e);
            }
            catch (ArgumentException e)
            {
                throw new FormatException($"Неверный формат даты {BitConverter.ToString(array)}.", e);
            }
        }
        
        public static DateTime? ReadDateTime(this BinaryReader reader, DateTimeKind kind)
        {
            var rawDecimalDate = reader.ReadBytes(6);

            // Both all-0xFF and all-0x00 mean unset in the binary form, so zeroed timestamps yield
            // null instead of an error.
            if (rawDecimalDate.All(b => b == byte.MaxValue) ||
                rawDecimalDate.All(b => b == byte.MinValue)) return null;
            
            try
            {
                var result = new DateTime(
                    year: 2000 + rawDecimalDate[2], 
                    month: rawDecimalDate[1],
                    day: rawDecimalDate[0], 
                    hour: rawDecimalDate[3],
                    minute: rawDecimalDate[4],
                    second: rawDecimalDate[5], 
                    kind: kind);

                return result;
            }
            catch (ArgumentOutOfRangeException e)
            {
                // Month 13, or day 31 in month 2, lands here. This handler has to precede the
                // ArgumentException one, because ArgumentOutOfRangeException derives from it.
                throw new FormatException($"Неверный формат даты {BitConverter.ToString(rawDecimalDate)}.", e);
            }
            catch (ArgumentException e)
            {
                throw new FormatException($"Неверный формат даты {BitConverter.ToString(rawDecimalDate)}.", e);
            }

        }
    }
}
