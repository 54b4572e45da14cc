using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MksovTMMeasure2.Configuration.Domain;

namespace Telmevio.MksovTMMeasure2.Configuration.ViewModel
{
    /// <summary>
    /// Запись архива модуля для таблицы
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

        public ushort Potential => _archiveItem.Potential;

        public ushort Voltage => _archiveItem.Voltage;

        public ushort Amperage => _archiveItem.Amperage;

        public SKZStatus DeviceStatus => _archiveItem.DeviceStatus;

        public string ErrorsText => string.Join("; ", _archiveItem.Errors);
    }
}
