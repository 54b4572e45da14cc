/*
 * Decodes one fixed-layout archive record from a slice of the device's byte buffer into an
 * ArchiveItem, or returns null when the record looks erased. Fields are read strictly in sequence,
 * and date problems are collected as error strings instead of aborting the read. IsEmpty then
 * decides whether the built item holds any data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telmevio.MksovTMMeasure2.Configuration.Domain;

namespace Telmevio.MksovTMMeasure2.Configuration.DataAccess
{
    public static class ArchiveReader
    {
        /// <summary>
        /// Чтение элемента архива.
        /// </summary>
        /// <param name="bytes">Массив данных, считанный с прибора.</param>
        /// <param name="index">Смещение в массиве.</param>
        /// <param name="count">Количество для считывания.</param>
        /// <param name="recordIndex">Номер записи в результате запроса.</param>
        /// <param name="recordNum">Номер записи в архиве.</param>
        /// <returns></returns>
        public static ArchiveItem Read(byte[] bytes, int index, int count, uint recordIndex, uint recordNum)
        {
            // The reader sees only bytes index to index+count, and the layout below consumes 28
            // bytes (4+1+1+1+2+2+2+7+7+1), matching ArchiveItem.ValuesCount; a shorter slice makes
            // a read throw EndOfStreamException, which is not caught here.
            using (var reader = new BinaryReader(new MemoryStream(bytes, index, count)))
            {
                List<string> errors = new List<string>();

                uint id = reader.ReadUInt32();
                var batteryLvl = reader.ReadByte();
                var gsmSignalLvl = reader.ReadByte();
                var state = reader.ReadByte();
                // BinaryReader reads these three 16-bit values little-endian, and they are stored
                // unconverted.
                UInt16 potential = reader.ReadUInt16();
                UInt16 voltage = reader.ReadUInt16();
                UInt16 amperage = reader.ReadUInt16();

                // MinValue marks a missing or malformed measure time, and IsEmpty counts it as
                // empty.
                DateTime measureTime = DateTime.MinValue;
                try
                {

                    // Null here means the seven bytes were all 0x00 or all 0xFF; that is recorded
                    // as an error, but the remaining fields are still read.
                    DateTime? time = reader.ReadDateTime(DateTimeKind.Local);
                    if (!time.HasValue)
                    {
                        SetError(errors, "Время регистрации события отсутствует.");
                    }
                    else
                    {
                        measureTime = time.Value;
                    }
                }
                catch (FormatException exception)
                {
                    SetError(errors, exception.Message);
                }

                DateTime? sendTime = null;
                try
                {
                    // Unlike the measure time, a missing send time stays null without adding an
                    // error.
                    sendTime = reader.ReadDateTime(DateTimeKind.Local);
                }
                catch (FormatException exception)
                {
                    SetError(errors, exception.Message);
                }

                // Only the value 1 counts as sent, so an erased 0xFF byte reads as false.
                bool isSended = reader.ReadByte() == 1;

                ArchiveItem archiveItem = new ArchiveItem(recordIndex, id, batteryLvl, state, potential, voltage, amperage, measureTime, sendTime, isSended, errors, gsmSignalLvl, recordNum);
                return !IsEmpty(archiveItem) ? archiveItem : null;
            }
        }

        private static void SetError(ICollection<string> errors, string format, params object[] args)
        {
            string error = string.Format(format, args);
            errors.Add(error);
        }
        /// <summary>
        /// Counts nine fields that hold their erased or absent value and reports empty only when
        /// all nine match, so a record with even one real field is returned; GsmLvl is not checked.
        /// </summary>
        private static bool IsEmpty(ArchiveItem archiveItem)
        {
            int i = 0;
            if (archiveItem.MeasureTime == DateTime.MinValue)
            {
                i++;
            }
            if (archiveItem.SendTime == null)
            {
                i++;
            }
            if (archiveItem.BatteryLvl == Byte.MaxValue)
            {
                i++;
            }
            if (archiveItem.Amperage == UInt16.MaxValue)
            {
                i++;
            }
            if (archiveItem.Potential == UInt16.MaxValue)
            {
                i++;
            }
            if (archiveItem.Voltage == UInt16.MaxValue)
            {
                i++;
            }
            if (archiveItem.Id == UInt32.MaxValue)
            {
                i++;
            }
            if (archiveItem.DeviceStatus == (SKZStatus)Byte.MaxValue)
            {
                i++;
            }
            if (!archiveItem.IsSended)
            {
                i++;
            }
            return i >= 9;
        }
    }
}
