using System;
using System.Linq;
using Telmevio.BolidS2000pp.Configuration.DataAccess;
using Telmevio.BolidS2000pp.Configuration.Domain;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.BolidS2000pp.Configuration.ViewModel
{
    /// <summary>
    /// Событие архива С2000-ПП: номер, время, текст и цвет по таблице событий Болид
    /// </summary>
    public class ArchiveItemViewModel : ViewModelBase
    {
        private readonly ArchiveItem _archiveItem;
        private readonly BolidEventTable.BolidEventTableItem _tableItem;

        public ArchiveItemViewModel(ArchiveItem archiveItem)
        {
            _archiveItem = archiveItem ?? throw new ArgumentNullException(nameof(archiveItem));
            _tableItem = BolidEventTable.GetItem(archiveItem.Code);
        }

        public ushort Number => _archiveItem.Number;

        public DateTime? Time => _archiveItem.Attributes.Where(a => a.Key == ArchiveItem.ArchiveAttributes.Date).Select(a => (DateTime?)a.Value).FirstOrDefault();

        public string Text => _tableItem?.DescriptionForZone ?? "Событие 0x" + _archiveItem.Code.ToString("X2");

        public string AttributesText => string.Join(", ", _archiveItem.Attributes
            .Where(a => a.Key != ArchiveItem.ArchiveAttributes.Date).Select(a => a.Key + " " + a.Value));

        public string Color => _tableItem == null ? null : PluginSettings.Instance.GetColor(_tableItem.Background.ToString());
    }
}
