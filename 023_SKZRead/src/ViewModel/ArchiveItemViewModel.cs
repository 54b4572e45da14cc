using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SKZV2.Configuration.DataAccess;
using Telmevio.SKZV2.Configuration.Domain;

namespace Telmevio.SKZV2.Configuration.ViewModel
{
    /// <summary>
    /// Запись архива СКЗ для таблицы архива
    /// </summary>
    public class ArchiveItemViewModel : ViewModelBase
    {
        private readonly ArchiveItem _archiveItem;
        private readonly ushort _shunt;

        public ArchiveItemViewModel(ArchiveItem archiveItem, int chronologicalIndex, ushort shunt)
        {
            _archiveItem = archiveItem ?? throw new ArgumentNullException(nameof(archiveItem));
            Index = chronologicalIndex;
            _shunt = shunt;
        }

        public int Index { get; }

        public uint Id => _archiveItem.Id;

        public DateTime MeasureTime => _archiveItem.MeasureTime;

        public DateTime? SendTime => _archiveItem.SendTime;

        public bool IsSended => _archiveItem.IsSended;

        public byte BatteryLvl => _archiveItem.BatteryLvl;

        public byte GsmLvl => _archiveItem.GsmLvl;

        public double Potential => AdcConverters.AdcToVoltage(_archiveItem.Potential, AdcConverters.ScaleTypes.UPotential);

        public double Voltage => AdcConverters.AdcToVoltage(_archiveItem.Voltage, AdcConverters.ScaleTypes.USKZ);

        public double Amperage => AdcConverters.AdcToAmpers(_archiveItem.Amperage, _shunt);

        public bool IsDoorOpen => (_archiveItem.DeviceStatus & SKZStatus.IsDoorOpen) != 0;

        public bool IsV220Available => (_archiveItem.DeviceStatus & SKZStatus.V220IsAvailable) != 0;

        public bool IsInPowerSaveMode => (_archiveItem.DeviceStatus & SKZStatus.IsInPowerSaveMode) != 0;

        public string ErrorsText => string.Join("; ", _archiveItem.Errors);
    }
}
