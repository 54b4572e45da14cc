/*
 * Holds one decoded archive record as raw sensor counts, status, timestamps and read errors, and
 * compares records by Id alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telmevio.MksovTMRs.Configuration.Domain
{
    /// <summary>
    /// Two records are equal when both are non-null and share an Id; two nulls are not equal.
    /// </summary>
    public class ArchiveItemComparer : IEqualityComparer<ArchiveItem>
    {
        public bool Equals(ArchiveItem x, ArchiveItem y)
        {
            return y != null && x != null && x.Id == y.Id;
        }

        public int GetHashCode(ArchiveItem obj)
        {
            return base.GetHashCode();
        }
    }

    public class ArchiveItem
    {
        /// <summary>
        /// ArchiveReader.IsEmpty compares its count of empty fields against this value minus 19,
        /// that is, against 9.
        /// </summary>
        public const int ValuesCount = 28;

        public ArchiveItem(uint index, uint id, byte batteryLvl, ushort deviceStatus, ushort potential,
            ushort voltage, ushort amperage, DateTime measureTime, DateTime? sendTime, bool isSended,
            IEnumerable<string> errors, byte gsmLvl, uint recordNum)
        {
            Id = id;
            BatteryLvl = batteryLvl;
            // ArchiveReader passes a single byte here, and it is cast to Status without checking
            // that the value is defined.
            DeviceStatus = (Status)deviceStatus;
            Potential = potential;
            Voltage = voltage;
            Amperage = amperage;
            MeasureTime = measureTime;
            SendTime = sendTime;
            IsSended = isSended;
            Errors = errors;
            GsmLvl = gsmLvl;
            RecordNum = recordNum;
            Index = index;
        }

        /// <summary>
        /// Unlike the other values, the index can be reassigned after construction.
        /// </summary>
        public uint Index { get; set; }

        public uint Id { get; private set; }

        public uint RecordNum { get; }

        public byte BatteryLvl { get; private set; }

        public byte GsmLvl { get; private set; }

        public Status DeviceStatus { get; private set; }

        public ushort Potential { get; private set; }

        public ushort Voltage { get; private set; }

        public ushort Amperage { get; private set; }

        public DateTime MeasureTime { get; private set; }

        public DateTime? SendTime { get; private set; }

        public bool IsSended { get; private set; }

        public IEnumerable<string> Errors { get; private set; }

        /// <summary>
        /// Errors is the collection that ArchiveReader filled; it is stored as given and not
        /// copied.
        /// </summary>
        public bool HasErrors => Errors.Any();
    }
}
