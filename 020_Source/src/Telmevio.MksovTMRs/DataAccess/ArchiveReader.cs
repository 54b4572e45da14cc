/*
 * Decodes one archive record from a slice of a byte buffer into an ArchiveItem, or returns null
 * when the slice holds only empty values. Fields are read little-endian in a fixed order that
 * takes 28 bytes. A FormatException from either timestamp is caught and kept as text in the item's
 * error list, so the read continues. IsEmpty then checks the sentinel values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telmevio.MksovTMRs.Configuration.Domain;

namespace Telmevio.MksovTMRs.Configuration.DataAccess
{
    /// <summary>
    /// Считывание архива.
    /// </summary>
    public static class ArchiveReader
    {
        /// <summary>
        /// Прочитать архивную запись.
        /// </summary>
        /// <param name="bytes">Прочитанные байты.</param>
        /// <param name="index">Номер первого байта в блоке памяти.</param>
        /// <param name="count">Количество байтов в блоке памяти.</param>
        /// <returns>Архивная запись.</returns>
        public static ArchiveItem Read(byte[] bytes, int index, int count, uint recordIndex, uint recordNum)
        {
            // The stream covers only count bytes from index, so the reads cannot run into the next
            // record in the buffer.
            using (var memStream = new MemoryStream(bytes, index, count))
            using (var reader = new BinaryReader(memStream))
            {
                var errors = new List<string>();
                var id = reader.ReadUInt32();
                var batteryLvl = reader.ReadByte();
                var gsmLvl = reader.ReadByte();
                var deviceStatus = reader.ReadByte();
                var potential = reader.ReadUInt16();
                var voltage = reader.ReadUInt16();
                var amperage = reader.ReadUInt16();
                // Stays MinValue when the time is missing or malformed, and IsEmpty counts
                // MinValue as an empty field.
                var measureTime = DateTime.MinValue;

                try
                {
                    // ReadDateTime consumes its 7 bytes before it can throw, so a bad date does
                    // not shift the fields read after it.
                    var measureTimeNullable = reader.ReadDateTime(DateTimeKind.Local);

                    if (measureTimeNullable == null)
                    {
                        SetError(errors, "Время регистрации события отсутствует.");
                    }
                    else
                    {
                        measureTime = measureTimeNullable.Value;
                    }
                }
                catch (FormatException exception)
                {
                    SetError(errors, exception.Message);
                }

                // Unlike a missing measure time, a missing send time is not recorded as an error;
                // it is left null.
                DateTime? sendTime = null;

                try
                {
                    sendTime = reader.ReadDateTime(DateTimeKind.Local);
                }
                catch (FormatException exception)
                {
                    SetError(errors, exception.Message);
                }

                // Only the value 1 counts as sent, so the 0xFF that IsEmpty treats as empty
                // elsewhere reads as not sent here.
                var isSended = reader.ReadByte() == 1;
                var archiveItem = new ArchiveItem(recordIndex, id, batteryLvl, deviceStatus, potential, voltage, amperage, measureTime, sendTime, isSended, errors, gsmLvl, recordNum);

                return IsEmpty(archiveItem) ? null : archiveItem;
            }
        }

        private static void SetError(ICollection<string> errors, string format, params object[] args)
        {
            var newError = string.Format(format, args);
            errors.Add(newError);
        }

        private static bool IsEmpty(ArchiveItem archiveItem)
        {
            var emptyCount = 0;

            if (archiveItem.MeasureTime == DateTime.MinValue)
                emptyCount++;

            if (archiveItem.SendTime == null)
                emptyCount++;

            if (archiveItem.BatteryLvl == 0xFF)
                emptyCount++;

            if (archiveItem.Amperage == 0xFFFF)
                emptyCount++;

            if (archiveItem.Potential == 0xFFFF)
                emptyCount++;

            if (archiveItem.Voltage == 0xFFFF)
                emptyCount++;

            if (archiveItem.Id == 0xFFFFFFFF)
                emptyCount++;

            if (archiveItem.DeviceStatus == (Status)0xFF)
                emptyCount++;

            if (!archiveItem.IsSended)
                emptyCount++;
            // ValuesCount - 19 is 28 - 19 = 9, the number of checks above, so a record is dropped
            // only when every checked field holds its empty value.
            return emptyCount >= ArchiveItem.ValuesCount - 19;
        }
    }
}
