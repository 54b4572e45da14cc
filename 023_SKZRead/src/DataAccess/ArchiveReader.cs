/*
 * Decodes one fixed-layout archive record from a slice of a byte buffer into an ArchiveItem, or
 * returns null when the slice holds only the blank fill pattern. Fields are read in strict
 * sequence with BinaryReader, little-endian for the multi-byte values, and both timestamps go
 * through ReadDateTime. Date problems do not abort the read; they are collected as error strings
 * carried by the item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telmevio.SKZV2.Configuration.Domain;

namespace Telmevio.SKZV2.Configuration.DataAccess
{
    /// <summary>
    /// Считывает записи архива из байтового массива.
    /// </summary>
    public static class ArchiveReader
    {
        /// <param name="recordNum">Индекс записи в приборе</param>
        public static ArchiveItem Read(byte[] bytes, int index, int count, uint recordIndex, uint recordNum)
        {
            // The stream covers only bytes[index .. index+count). The layout takes 28 bytes (4 id,
            // 3 single bytes, 3 ushort values, two 7-byte times, 1 flag), matching
            // ArchiveItem.ValuesCount.
            using (var reader = new BinaryReader(new MemoryStream(bytes, index, count)))
            {
                var errors = new List<string>();
                var id = reader.ReadUInt32();
                var batteryLvl = reader.ReadByte();
                var gsmLvl = reader.ReadByte();
                var deviceStatus = reader.ReadByte();
                var potential = reader.ReadUInt16();
                var voltage = reader.ReadUInt16();
                var amperage = reader.ReadUInt16();
                // MinValue stays as the "no measure time" marker when the date is blank or
                // invalid, and IsEmpty tests for it.
                var date = DateTime.MinValue;
                try
                {
                    var dt = reader.ReadDateTime(DateTimeKind.Local);
                    if (dt == null)
                    {
                        SetError(errors, "Время регистрации события отсутствует.");
                    }
                    else
                    {
                        date = dt.Value;
                    }
                }
                catch (FormatException ex)
                {
                    SetError(errors, ex.Message);
                }

                DateTime? sendTime = null;
                try
                {
                    // A blank send time is a normal null here and records no error, unlike a blank
                    // measure time.
                    sendTime = reader.ReadDateTime(DateTimeKind.Local);
                }
                catch (FormatException ex)
                {
                    SetError(errors, ex.Message);
                }

                // Only the value 1 counts as sent; 0xFF from a blank record reads as false.
                var isSended = reader.ReadByte() == 1;
                var archiveItem = new ArchiveItem(recordIndex, id, batteryLvl, deviceStatus, potential, voltage, amperage, date, sendTime, isSended, errors, gsmLvl,recordNum);

                return IsEmpty(archiveItem) ? null : archiveItem;
            }
        }

        private static void SetError(ICollection<string> errors, string format, params object[] args)
        {
            var error = string.Format(format, args);
            errors.Add(error);
        }

        /// <summary>
        /// There are exactly nine checks, so the threshold of 9 treats a record as empty only when
        /// every field matches its blank marker. Example: a slice of all 0xFF bytes gives two null
        /// dates, 0xFF and 0xFFFF values and a flag other than 1, so all nine match and Read
        /// returns null.
        /// </summary>
        private static bool IsEmpty(ArchiveItem archiveItem)
        {
            var nullCount = 0;
            if (archiveItem.MeasureTime == DateTime.MinValue)
            {
                nullCount++;
            }
            if (archiveItem.SendTime == null)
            {
                nullCount++;
            }
            if (archiveItem.BatteryLvl == 0xFF)
            {
                nullCount++;
            }
            if (archiveItem.Amperage == 0xFFFF)
            {
                nullCount++;
            }
            if (archiveItem.Potential == 0xFFFF)
            {
                nullCount++;
            }

            if (archiveItem.Voltage == 0xFFFF)
            {
                nullCount++;
            }
            if (archiveItem.Id == 0xFFFFFFFF)
            {
                nullCount++;
            }
            if (archiveItem.DeviceStatus == (SKZStatus)0xFF)
            {
                nullCount++;
            }
            if (!archiveItem.IsSended)
            {
                nullCount++;
            }

            return nullCount >= 9;
        }
    }
}
