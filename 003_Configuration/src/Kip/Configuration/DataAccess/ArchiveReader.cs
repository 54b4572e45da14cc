/*
 * Parses one fixed-layout binary archive record from a slice of a byte array into an ArchiveItem,
 * or returns null when the record looks unwritten. Read decodes the fields in sequence. Timestamp
 * failures are collected as error strings through SetError instead of stopping the parse. IsEmpty
 * then counts how many fields hold their all-ones or missing value.
 */
namespace Telmevio.Kip.Configuration.DataAccess
{
    using Telmevio.Kip.Configuration.Domain;
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Чтение и разбор записи из архива
    /// </summary>
    public static class ArchiveReader
    {
        /// <summary>
        /// Разбор записи из архива
        /// </summary>
        /// <param name="bytes">Запись</param>
        /// <param name="index">Индекс первого элемента для чтения</param>
        /// <param name="count">Количество прочитанных элементов</param>
        /// <param name="recordIndex">Индекс записи в архиве</param>
        /// <param name="recordNum">Номер записи в коллекции всех записей</param>
        public static ArchiveItem Read(byte[] bytes, int index, int count, uint recordIndex, uint recordNum)
        {
            // The stream covers only count bytes starting at index, and each read advances it, so
            // the read order must match the record layout: 4-byte id, three single bytes, three
            // 16-bit values, two timestamps, then a sent flag.
            using (var br = new BinaryReader(new MemoryStream(bytes, index, count)))
            {
                var errors = new List<string>();

                var kipId = br.ReadUInt32();
                var batteryLvl = br.ReadByte();
                var gsmLvl = br.ReadByte();
                var deviceStatus = br.ReadByte();
                var potential = br.ReadUInt16();
                var voltage = br.ReadUInt16();
                var amperage = br.ReadUInt16();

                // MinValue stands for a missing or unparsable measure time, and IsEmpty counts it
                // as an empty field.
                var measureTime = DateTime.MinValue;
                try
                {
                    var time = br.ReadDateTime(DateTimeKind.Local);
                    if (!time.HasValue)
                    {
                        SetError(errors, "Время регистрации события отсутствует.");
                    }
                    else
                    {
                        measureTime = time.Value;
                    }
                }
                catch (FormatException e)
                {
                    SetError(errors, e.Message);
                }

                // Stays null when the value is absent or fails to parse; IsEmpty counts null as
                // empty.
                DateTime? sendTime = null;
                try
                {
                    sendTime = br.ReadDateTime(DateTimeKind.Local);
                }
                catch (FormatException e)
                {
                    SetError(errors, e.Message);
                }

                // Only a byte of exactly 1 means sent, so an 0xFF byte reads as false.
                var isSended = br.ReadByte() == 1;

                var result = new ArchiveItem(recordIndex, kipId, batteryLvl, deviceStatus, potential, voltage, amperage, measureTime, sendTime,
                    isSended, errors, gsmLvl, recordNum);
                //запись c ошибкой после первой полной записи выглядит так - все поля равны 0xFF
                return IsEmpty(result) ? null : result;
            }
        }

        private static void SetError(ICollection<string> errors, string format, params object[] args)
        {
            // The message text is passed through string.Format even when no arguments are given.
            var error = string.Format(format, args);
            errors.Add(error);
        }

        private static bool IsEmpty(ArchiveItem archiveItem)
        {
            var emptyCount = 0;
            if (archiveItem.MeasureTime == DateTime.MinValue)
            {
                emptyCount++;
            }

            if (archiveItem.SendTime == null)
            {
                emptyCount++;
            }

            if (archiveItem.BatteryLvl == 0xFF)
            {
                emptyCount++;
            }

            if (archiveItem.Amperage == 0xFFFF)
            {
                emptyCount++;
            }

            if (archiveItem.Potential == 0xFFFF)
            {
                emptyCount++;
            }

            if (archiveItem.Voltage == 0xFFFF)
            {
                emptyCount++;
            }

            if (archiveItem.Id == 0xFFFFFFFF)
            {
                emptyCount++;
            }

            // DeviceStatus is read as a single byte, so it can reach 0xFF only when that raw byte
            // was 0xFF.
            if (archiveItem.DeviceStatus == (KipStatus)0xFF)
            {
                emptyCount++;
            }

            if (!archiveItem.IsSended)
            {
                emptyCount++;
            }

            // All nine checks must match for the record to be treated as empty; a record with
            // eight matching fields is still returned.
            return emptyCount >= 0x09;
        }
    }
}
