using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SkzLoraBridge.Configuration.DataAccess;
using Telmevio.SkzLoraBridge.Configuration.Domain;

namespace Telmevio.SkzLoraBridge.Configuration.ViewModel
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

        public double Potential => AdcConverters.AdcToVoltage(_archiveItem.Potential, AdcConverters.ScaleTypes.UPotential);

        public ushort Voltage => _archiveItem.Voltage;

        public ushort Amperage => _archiveItem.Amperage;

        public bool IsDoorOpen => (_archiveItem.DeviceStatus & SkzLoraBridgeStatus.IsDoorOpen) != 0;

        public bool IsV220Available => (_archiveItem.DeviceStatus & SkzLoraBridgeStatus.V220IsAvailable) != 0;

        public bool IsInPowerSaveMode => (_archiveItem.DeviceStatus & SkzLoraBridgeStatus.IsInPowerSaveMode) != 0;

        public string ErrorsText => string.Join("; ", _archiveItem.Errors);
    }
}
