/*
 * Immutable record of one archived measurement. It holds the potential, voltage and current values
 * as the ushort values passed in, without conversion. It also holds battery and GSM levels, a
 * device status, measure and send times, a sent flag, a record number and a list of error texts.
 * Only Index can change after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telmevio.SKZV110.Configuration.Domain
{
    public class ArchiveItem
    {
        public const int ValuesCount = 28;

        public ArchiveItem(uint index, uint id, byte batteryLvl,
            ushort deviceStatus, ushort potential,
            ushort voltage, ushort amperage, DateTime measureTime,
            DateTime? sendTime, bool isSended, IEnumerable<string> errors, byte gsmLvl, uint recordNum)
        {
            Id = id;
            BatteryLvl = batteryLvl;
            // The ushort is cast straight to SKZStatus with no range check, so any bit pattern is
            // kept as it is.
            DeviceStatus = (SKZStatus)deviceStatus;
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
        /// The only settable property, so a caller can renumber an item after it is built.
        /// </summary>
        public uint Index { get; set; }
        public uint Id { get; }
        public uint RecordNum { get; }
        public byte BatteryLvl { get; }
        public byte GsmLvl { get; }
        public SKZStatus DeviceStatus { get; }    
        public ushort Potential { get; }      
        public ushort Voltage { get; }      
        public ushort Amperage { get; }

        public DateTime MeasureTime { get; }
        public DateTime? SendTime { get; }
        public bool IsSended { get; }

        public IEnumerable<string> Errors { get; }

        /// <summary>
        /// True when Errors yields at least one entry; the sequence is enumerated again on each
        /// read.
        /// </summary>
        public bool HasErrors => Errors.Any();
    }
}
