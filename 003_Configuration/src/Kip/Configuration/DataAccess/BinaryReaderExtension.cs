using System;
using System.IO;
using System.Linq;

namespace Telmevio.Kip.Configuration.DataAccess
{
    public static class BinaryReaderExtension
    {
        /// <summary>
        /// Прочитать дату из потока.
        /// </summary>
        /// <param name="reader">Поток.</param>
        /// <param name="kind">Описание даты со смещением к UTC (оно же часовой пояс).</param>
        /// <returns>Результат.</returns>
        public static DateTime? ReadDateTime(this BinaryReader reader, DateTimeKind kind)
        {
            /// Дата занимает 7 байт в порядке:
            /// 1. Секунды
            /// 2. Минуты
            /// 3. Часы
            /// 4. День недели
            /// 5. День
            /// 6. Месяц
            /// 7. Год
            /// Пример: 13:59:56 30.11.2015 ->
            /// 56 59 13 02 30 11 15
            byte[] bytes = reader.ReadBytes(7);

            // A record filled entirely with 0xFF or 0x00 means no date is stored.
            if (bytes.All(b => b == 0xFF) || bytes.All(b => b == 0x00))
            {
                return null;
            }

            // Fields out of range, such as month 13, are rethrown as FormatException with the raw
            // bytes in hex.
            try
            {
                // The bytes are used as plain numbers, so a year byte of 15 gives 2015. The
                // weekday byte at index 3 is not used.
                return new DateTime(year: 2000 + bytes[6], month: bytes[5], day: bytes[4],
                    hour: bytes[2], minute: bytes[1], second: bytes[0], kind: kind);
            }
            catch (ArgumentOutOfRangeException exception)
            {
                throw new FormatException("Неверный формат даты " + BitConverter.ToString(bytes) + ".", exception);
            }
            catch (ArgumentException exception)
            {
                throw new FormatException("Неверный формат даты " + BitConverter.ToString(bytes) + ".", exception);
            }
        }
    }
}
