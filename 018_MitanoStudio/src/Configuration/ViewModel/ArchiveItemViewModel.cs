using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SKZV110.Configuration.DataAccess;
using Telmevio.SKZV2.Configuration.Domain;

namespace Telmevio.SKZV110.Configuration.ViewModel
{
    /// <summary>
    /// Запись архива СКЗ v1.1 для таблицы архива (значения АЦП в шкалах СКЗ v1.1)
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

        public byte GsmLvl => _archiveItem.GsmLvl;

        public double Potential => AdcConverters.AdcToPotential(_archiveItem.Potential);

        public double Voltage => AdcConverters.AdcToVoltage(_archiveItem.Voltage);

        public double Amperage => AdcConverters.AdcToAmpers(_archiveItem.Amperage, _shunt);

        public bool IsDoorOpen => (_archiveItem.DeviceStatus & SKZStatus.IsDoorOpen) != 0;

        public bool IsV220Available => (_archiveItem.DeviceStatus & SKZStatus.V220IsAvailable) != 0;

        public string ErrorsText => string.Join("; ", _archiveItem.Errors);
    }
}
