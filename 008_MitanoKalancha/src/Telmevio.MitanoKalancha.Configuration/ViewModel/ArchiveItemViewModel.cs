using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MitanoKalancha.Configuration.DataAccess;
using Telmevio.MitanoKalancha.Configuration.Domain;
using EventTable = Telmevio.Mitano852U4.Configuration.DataAccess.EventTable;
using GsmUtil = Telmevio.Mitano852U4.Configuration.DataAccess.GsmUtil;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    /// <summary>
    /// ViewModel записи журнала событий.
    /// </summary>
    public class ArchiveItemViewModel : ViewModelBase
    {
        private const int IsTamperControlledMask = 1;
        private const int IsTamperOpenedMask = 2;
        private const int Is220ControlledMask = 4;
        private const int Is220AbsentMask = 8;
        private const int IsPowerControlledMask = 16;
        private const int IsPowerFailureMask = 32;

        private readonly ArchiveItem _archiveItem;

        private string _eventName;

        /// <summary>
        /// Конструктор, инициализирующий ViewModel указанной записи журнала событий под указанным порядковым номером.
        /// </summary>
        /// <param name="archiveItem">Запись журнала событий.</param>
        /// <param name="chronologicalIndex">Порядковый номер записи журнала событий.</param>
        public ArchiveItemViewModel(ArchiveItem archiveItem, int chronologicalIndex)
        {
            if (archiveItem == null)
            {
                throw new System.ArgumentNullException("archiveItem");
            }

            _archiveItem = archiveItem;
            Index = chronologicalIndex;
        }

        /// <summary>
        /// Возвращает порядковый номер записи журнала событий.
        /// </summary>
        public int Index { get; private set; }

        public string RegisteredText => _archiveItem.Registered.ToString();

        public string ObjectIndexText => _archiveItem.ObjectIndex.ToString();

        /// <summary>
        /// Возвращает название события (и ошибки разбора записи).
        /// </summary>
        public string EventName
        {
            get
            {
                if (_eventName == null)
                {
                    EventTable.Item dataTableItem;

                    if (EventTable.FindItem(_archiveItem.Code, _archiveItem.Attribute, out dataTableItem))
                    {
                        _eventName = dataTableItem.Name;
                    }
                    if (_archiveItem.HasErrors)
                    {
                        if (!string.IsNullOrEmpty(_eventName))
                        {
                            _eventName += "\r\n";
                        }
                        _eventName += string.Join("\r\n", _archiveItem.Errors.ToArray());
                    }
                }
                return _eventName;
            }
        }

        public string Razdel => _archiveItem.Razdel == 0 ? "" : _archiveItem.Razdel.ToString();

        public string ZoneOrUserText => _archiveItem.ZoneOrUser == 0 ? "" : _archiveItem.ZoneOrUser.ToString();

        public string TransferredText => !_archiveItem.Transferred.HasValue ? "не передано" : _archiveItem.Transferred.Value.ToString();

        public string ChanelText => _archiveItem.Chanel.ToString();

        /// <summary>
        /// Возвращает текст с уровнем сигнала GSM-сети (0-100).
        /// </summary>
        public string GsmSignalStrengthText
        {
            get
            {
                if (_archiveItem.GsmSignalStrength <= 31)
                {
                    return (_archiveItem.GsmSignalStrength * 100 / 31).ToString();
                }
                return _archiveItem.GsmSignalStrength == 99 ? "?" : "ошибка";
            }
        }

        /// <summary>
        /// Возвращает текст с качеством сигнала GSM-сети.
        /// </summary>
        public string SignalQualityText
        {
            get
            {
                if (_archiveItem.GsmBitErrorRate <= 7)
                {
                    return GsmUtil.ErrorRateToSignalQuality(_archiveItem.GsmBitErrorRate).ToString(CultureInfo.InvariantCulture);
                }
                return _archiveItem.GsmBitErrorRate == 99 ? "?" : "ошибка";
            }
        }

        public string SupplyVoltageText => _archiveItem.SupplyVoltage.ToString("f1");

        public string TamperStatus => GetStatus(IsTamperControlledMask, IsTamperOpenedMask, "открыт", "закрыт");

        public string Supply220VStatus => GetStatus(Is220ControlledMask, Is220AbsentMask, "авария", "норма");

        public string SupplyStatus => GetStatus(IsPowerControlledMask, IsPowerFailureMask, "авария", "норма");

        public string ControllerAddressText => _archiveItem.ControllerAddress.ToString();

        /// <summary>
        /// Возвращает позицию записи в журнале контроллера (индекс, начиная с 1).
        /// </summary>
        public int RecordIndex => _archiveItem.Index + 1;

        /// <summary>
        /// Возвращает цвет фона строки.
        /// </summary>
        public Brush Background => GetBrush(GetColorName(true));

        /// <summary>
        /// Возвращает цвет переднего плана строки.
        /// </summary>
        public Brush Foreground => GetBrush(GetColorName(false));

        /// <summary>
        /// Возвращает группы события.
        /// </summary>
        public IEnumerable<EventTable.Group> Groups => _archiveItem.Groups;

        private string GetStatus(int controlledMask, int failureMask, string failure, string normal)
        {
            if ((_archiveItem.SupplyStatus & controlledMask) == 0)
            {
                return "не конт.";
            }
            return (_archiveItem.SupplyStatus & failureMask) > 0 ? failure : normal;
        }

        private string GetColorName(bool background)
        {
            ushort code = _archiveItem.HasErrors ? (ushort)0 : _archiveItem.Code;
            EventTable.Item dataTableItem;
            if (EventTable.FindItem(code, _archiveItem.Attribute, out dataTableItem))
            {
                return PluginSettings.Instance.GetColor(background ? dataTableItem.Background : dataTableItem.Foreground);
            }
            return PluginSettings.Instance.GetColor(background ? "DefaultBg" : "DefaultFg");
        }

        private static Brush GetBrush(string value)
        {
            var converter = new BrushConverter();
            return (Brush)converter.ConvertFrom(value);
        }
    }
}
