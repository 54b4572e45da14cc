using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MksovTMRs.Configuration.Domain;

namespace Telmevio.MksovTMRs.Configuration.ViewModel
{
    /// <summary>
    /// Запись архива для таблицы
    /// </summary>
    public class ArchiveItemViewModel : ViewModelBase
    {
        private readonly ArchiveItem _archiveItem;

        public ArchiveItemViewModel(ArchiveItem archiveItem, int chronologicalIndex)
        {
            _archiveItem = archiveItem ?? throw new ArgumentNullException(nameof(archiveItem));
            Index = chronologicalIndex;
        }

        public int Index { get; }

        public uint RecordNum => _archiveItem.RecordNum;

        public DateTime MeasureTime => _archiveItem.MeasureTime;

        public DateTime? SendTime => _archiveItem.SendTime;

        public bool IsSended => _archiveItem.IsSended;

        public byte BatteryLvl => _archiveItem.BatteryLvl;

        public byte GsmLvl => _archiveItem.GsmLvl;

        public ushort Potential => _archiveItem.Potential;

        public ushort Voltage => _archiveItem.Voltage;

        public ushort Amperage => _archiveItem.Amperage;

        public bool IsDoorOpen => (_archiveItem.DeviceStatus & Status.IsDoorOpen) != 0;

        public bool IsV220Available => (_archiveItem.DeviceStatus & Status.V220IsAvailable) != 0;

        public bool IsInPowerSaveMode => (_archiveItem.DeviceStatus & Status.IsInPowerSaveMode) != 0;

        public string ErrorsText => string.Join("; ", _archiveItem.Errors);
    }
}
