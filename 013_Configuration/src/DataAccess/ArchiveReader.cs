/*
 * Decodes one fixed-layout binary archive record into an ArchiveItem by reading the fields in
 * sequence. Problems are collected as text errors on the item instead of being thrown, and null is
 * returned when the record looks like an unwritten slot. The layout is a 2-byte prefix,
 * registration and transfer timestamps of six bytes each, then single-byte fields and 16-bit
 * fields passed through BitUtils.NetworkToHostOrder, 28 bytes in all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telmevio.Mitano.Configuration;
using Telmevio.MitanoDtr.Configuration.Domain;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.MitanoDtr.Configuration.DataAccess
{
    public static class ArchiveReader
    {
        /// <summary>
        /// index is not read from the bytes and is handed to the item unchanged; a buffer shorter
        /// than the layout ends the read with an exception from BinaryReader.
        /// </summary>
        public static ArchiveItem Read(byte[] bytes, int index)
        {
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                var archiveItemErrors = new List<string>();

                // The leading two bytes are skipped without being used.
                reader.ReadUInt16();

                //Дата и время регистрации события.
                var registeredDateTime = DateTime.MinValue;
                // ReadDateTime consumes its six bytes before it can throw, so a bad timestamp is
                // recorded as an error while the following fields are still read from the right
                // offset; the registration time then stays DateTime.MinValue.
                try
                {
                    var registered = reader.ReadDateTime(DateTimeKind.Local);
                    if (!registered.HasValue)
                    {
                        SetError(archiveItemErrors, "Время регистрации события отсутствует.");
                    }
                    else
                    {
                        registeredDateTime = registered.Value;
                    }
                }
                catch (FormatException exception)
                {
                    SetError(archiveItemErrors, exception.Message);
                }

                //Дата и время отправки события.
                DateTime? transferred = null;
                try
                {
                    // A missing transfer time stays null without adding an error.
                    transferred = reader.ReadDateTime(DateTimeKind.Local);
                }
                catch (FormatException exception)
                {
                    SetError(archiveItemErrors, exception.Message);
                }

                //Адрес контроллера.
                var controllerAddress = reader.ReadByte();
                
                //Номер объекта.
                var objectIndex = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                
                //Протокол передачи.
                var protocol = reader.ReadByte();
                
                //Атрибут.
                var attribute = reader.ReadByte();
                
                //Код.
                var code = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                EventTable.Item item;
                // An unknown code/attribute pair only adds an error; the item is still built, and
                // ArchiveItem gives it the Other group.
                if (!EventTable.FindItem(code, attribute, out item))
                {
                    SetError(archiveItemErrors, "Код/атрибут {0}/{1} не найдены в таблице.", code, attribute);
                }

                //Раздел.
                var razdel = reader.ReadByte();

                //Зона/Пользователь.
                var zoneOrUser = reader.ReadByte();

                //Канал.
                var channel = reader.ReadByte();

                //Уровень сигнала.
                var gsmSignalStrength = reader.ReadByte();
                // Accepted values are 0 to 31 or 99; for example, 45 adds an error but is still
                // stored on the item.
                if (gsmSignalStrength > 31 && gsmSignalStrength != 99)
                {
                    SetError(archiveItemErrors, "Недопустимое значение уровня сети {0}.", gsmSignalStrength);
                }

                //Уровень ошибок.
                var gsmErrorRate = reader.ReadByte();
                // Same rule as the signal level, with the range 0 to 7 or 99.
                if (gsmErrorRate > 7 && gsmErrorRate != 99)
                {
                    SetError(archiveItemErrors, "Недопустимое значение уровня ошибок {0}.", gsmErrorRate);
                }

                //Состояние внешнего питания
                var supplyStatus = reader.ReadByte();

                //Напряжение внешнего источника питания
                var supplyVoltage = reader.ReadByte()/10.0f;

                // supplyVoltage is the raw byte divided by 10, so 124 becomes 12.4.
                var archiveItem = new ArchiveItem(index, registeredDateTime, transferred, controllerAddress, objectIndex,
                                           protocol, attribute, code, razdel, zoneOrUser, channel, gsmSignalStrength,
                                           gsmErrorRate, supplyStatus, supplyVoltage,
                                           archiveItemErrors);

                // Null marks a blank slot, so callers must handle a null result.
                return IsEmpty(archiveItem) ? null : archiveItem;
            }
        }

        /// <summary>
        /// Formats with string.Format, so braces in the messages are placeholders filled from args.
        /// </summary>
        private static void SetError(ICollection<string> errors, string format, params object[] args)
        {
            var message = string.Format(format, args);
            errors.Add(message);
        }

        /// <summary>
        /// Counts the fields that hold their fill value (DateTime.MinValue or null for the
        /// timestamps, 255 or 65535 for the rest) over 14 checks, and calls the record empty when
        /// at least ValuesCount - 4 = 11 match, so a record with a few stray bytes still counts as
        /// empty.
        /// </summary>
        private static bool IsEmpty(ArchiveItem archiveItem)
        {
            var sum = 0;
            if (archiveItem.Registered == DateTime.MinValue)
                sum++;
            if (archiveItem.Transferred == null)
                sum++;
            if (archiveItem.ControllerAddress == 255)
                sum++;
            if (archiveItem.ObjectIndex == 65535)
                sum++;
            if (archiveItem.Protocol == 255)
                sum++;
            if (archiveItem.Attribute == 255)
                sum++;
            if (archiveItem.Code == 65535)
                sum++;
            if (archiveItem.Razdel == 255)
                sum++;
            if (archiveItem.ZoneOrUser == 255)
                sum++;
            if (archiveItem.Chanel == 255)
                sum++;
            if (archiveItem.GsmSignalStrength == 255)
                sum++;
            if (archiveItem.GsmBitErrorRate == 255)
                sum++;
            if (archiveItem.SupplyStatus == 255)
                sum++;
            if (Math.Abs(archiveItem.SupplyVoltage - 255) < 0.000001)
                sum++;
            return sum >= ArchiveItem.ValuesCount - 4;
        }
    }
}
