using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Kip.Configuration.Domain;

namespace Telmevio.Kip.Configuration.ViewModel
{
    /// <summary>
    /// Запись архива КИП для таблицы и экспорта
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

        public DateTime MeasureTime => _archiveItem.MeasureTime;

        public DateTime? SendTime => _archiveItem.SendTime;

        public bool IsSended => _archiveItem.IsSended;

        public byte BatteryLvl => _archiveItem.BatteryLvl;

        public ushort Potential => _archiveItem.Potential;

        public ushort Voltage => _archiveItem.Voltage;

        public ushort Amperage => _archiveItem.Amperage;

        public bool IsDoorOpen => (_archiveItem.DeviceStatus & KipStatus.IsDoorOpen) != 0;

        public bool IsV220Available => (_archiveItem.DeviceStatus & KipStatus.V220IsAvailable) != 0;

        public bool IsInPowerSaveMode => (_archiveItem.DeviceStatus & KipStatus.IsInPowerSaveMode) != 0;

        public string ErrorsText => string.Join("; ", _archiveItem.Errors);
    }
}
