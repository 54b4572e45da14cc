using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.Domain;

namespace Telmevio.Mitano852U4.Configuration.ViewModel
{
    /// <summary>
    /// ViewModel записи журнала событий.
    /// </summary>
    public class ArchiveItemViewModel : ViewModelBase
    {
        /// <summary>
        /// These are bit flags in ArchiveItem.SupplyStatus, in pairs of a "controlled" bit and a
        /// state bit. The state bit is read only when its controlled bit is set. For example,
        /// SupplyStatus 3 gives tamper "открыт" and "не конт." for 220V and power.
        /// </summary>
        private const int IsTamperControlledMask = 1;
        private const int IsTamperOpenedMask = 2;
        private const int Is220ControlledMask = 4;
        private const int Is220AbsentMask = 8;
        private const int IsPowerControlledMask = 16;
        private const int IsPowerFailureMask = 32;

        /// <summary>
        /// Имя свойства с порядковым номером записи.
        /// </summary>
        public const string SecondIndexProperty = "Index";

        private readonly ArchiveItem _archiveItem;

        /// <summary>
        /// Each text field is computed on first read and never reset, so changes made to the record
        /// after that read are not shown.
        /// </summary>
        private string _eventName;
        private Brush _background;
        private Brush _foreground;
        private string _registered;
        private string _objectIndexText;
        private string _zoneOrUserText;
        private string _transferredText;
        private string _channelText;
        private string _gsmSignalStrengthText;
        private string _gsmBitErrorRateText;
        private string _supplyVoltageText;
        private string _tamperStatus;
        private string _supply220VStatus;
        private string _supplyStatus;
        private string _controllerAddressText;

        /// <summary>
        /// Конструктор, инициализирующий экземпляр класса <see cref="ArchiveItemViewModel"/> для указанной записи журнала событий
        /// под указанным порядковым номером.
        /// </summary>
        /// <param name="archiveItem">Запись журнала событий, для которой создается экземпляр класса <see cref="ArchiveItemViewModel"/>.</param>
        /// <param name="chronologicalIndex">Порядковый номер записи журнала событий.</param>
        public ArchiveItemViewModel(ArchiveItem archiveItem, int chronologicalIndex)
        {
            if (archiveItem == null)
            {
                throw new System.ArgumentNullException("archiveItem");
            }

            _archiveItem = archiveItem;
            // Index is the chronological number supplied by the caller. It is separate from
            // RecordIndex, which is the record's 1-based position in the controller journal.
            Index = chronologicalIndex;
        }

        /// <summary>
        /// Возвращает порядковый номер записи журнала событий.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Возвращает дату регистрации события.
        /// </summary>
        public System.DateTime Registered => _archiveItem.Registered;

        /// <summary>
        /// Возвращает текст с датой регистрации события.
        /// </summary>
        public string RegisteredText => _registered ?? (_registered = _archiveItem.Registered.ToString());

        /// <summary>
        /// Возвращает индекс объекта.
        /// </summary>
        public int ObjectIndex => _archiveItem.ObjectIndex;

        /// <summary>
        /// Возвращает текст с индексом объекта.
        /// </summary>
        public string ObjectIndexText => _objectIndexText ?? (_objectIndexText = _archiveItem.ObjectIndex.ToString());

        /// <summary>
        /// Возвращает название события в нижнем регистре.
        /// </summary>
        public string EventNameLower => EventName?.ToLower();

        /// <summary>
        /// Возвращает название события.
        /// </summary>
        public string EventName
        {
            get
            {
                // If the table has no entry and the record has no errors, _eventName stays null
                // and the lookup is repeated on every read. EventNameLower then returns null.
                if (_eventName == null)
                {
                    EventTable.Item dataTableItem;

                    if (EventTable.FindItem(_archiveItem.Code, _archiveItem.Attribute, out dataTableItem))
                    {
                        _eventName = dataTableItem.Name;
                    }
                    // Error texts are appended after the table name, one per line. The separator
                    // is added only when a name exists, so the text never starts with a line
                    // break.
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

        /// <summary>
        /// Возвращает номер раздела в виде строки.
        /// </summary>
        public string Razdel => _archiveItem.Razdel == 0 ? "" : _archiveItem.Razdel.ToString();

        /// <summary>
        /// Возвращает номер зоны или пользователя для события.
        /// </summary>
        public int ZoneOrUser => _archiveItem.ZoneOrUser;

        /// <summary>
        /// Возвращает текст с номером зоны или пользователя для события.
        /// </summary>
        public string ZoneOrUserText => _zoneOrUserText ?? (_zoneOrUserText = _archiveItem.ZoneOrUser == 0 ? "" : _archiveItem.ZoneOrUser.ToString());

        /// <summary>
        /// Возвращает дату передачи события.
        /// </summary>
        public System.DateTime? Transferred => _archiveItem.Transferred;

        /// <summary>
        /// Возвращает текст с датой передачи события.
        /// </summary>
        public string TransferredText =>
            _transferredText ?? (_transferredText = (!_archiveItem.Transferred.HasValue ? "не передано" : _archiveItem.Transferred.Value.ToString()));

        /// <summary>
        /// Возвращает номер канала, по которому передано событие.
        /// </summary>
        public int Chanel => _archiveItem.Chanel;

        /// <summary>
        /// Возвращает текст с номером канала, по которому передано событие.
        /// </summary>
        public string ChanelText => _channelText ?? (_channelText = _archiveItem.Chanel.ToString());

        /// <summary>
        /// Возвращает уровень сигнала GSM-сети (0-100).
        /// </summary>
        public int GsmSignalStrength
        {
            get
            {
                // Raw values 0..31 are shifted to 2..33 so that 1 can mark the "unknown" code 99
                // and 0 any other out-of-range value. For example, raw 31 gives 33, raw 99 gives 1
                // and raw 50 gives 0.
                if (_archiveItem.GsmSignalStrength <= 31)
                {
                    return _archiveItem.GsmSignalStrength + 2;
                }
                return _archiveItem.GsmSignalStrength == 99 ? 1 : 0;
            }
        }

        /// <summary>
        /// Возвращает текст с уровнем сигнала GSM-сети.
        /// </summary>
        public string GsmSignalStrengthText
        {
            get
            {
                if (_gsmSignalStrengthText == null)
                {
                    if (_archiveItem.GsmSignalStrength <= 31)
                    {
                        // Scales the raw range 0..31 to a percentage with integer division. Raw 15
                        // gives 1500 / 31 = 48, and raw 31 gives 100.
                        _gsmSignalStrengthText = (_archiveItem.GsmSignalStrength * 100 / 31).ToString();
                    }
                    else if (_archiveItem.GsmSignalStrength == 99)
                    {
                        _gsmSignalStrengthText = "?";
                    }
                    else
                    {
                        _gsmSignalStrengthText = "ошибка";
                    }
                }
                return _gsmSignalStrengthText;
            }
        }

        /// <summary>
        /// Возвращает качество сигнала GSM-сети (0-100).
        /// </summary>
        public int SignalQuality
        {
            get
            {
                // Uses the same offset scheme as GsmSignalStrength. Rates 0..7 become the GsmUtil
                // quality plus 2, code 99 becomes 1 and anything else becomes 0.
                if (_archiveItem.GsmBitErrorRate <= 7)
                {
                    return GsmUtil.ErrorRateToSignalQuality(_archiveItem.GsmBitErrorRate) + 2;
                }
                return _archiveItem.GsmBitErrorRate == 99 ? 1 : 0;
            }
        }

        /// <summary>
        /// Возвращает текст с качеством сигнала GSM-сети.
        /// </summary>
        public string SignalQualityText
        {
            get
            {
                if (_gsmBitErrorRateText == null)
                {
                    if (_archiveItem.GsmBitErrorRate <= 7)
                    {
                        _gsmBitErrorRateText = GsmUtil.ErrorRateToSignalQuality(_archiveItem.GsmBitErrorRate).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        _gsmBitErrorRateText = _archiveItem.GsmBitErrorRate == 99 ? "?" : "ошибка";
                    }
                }
                return _gsmBitErrorRateText;
            }
        }

        /// <summary>
        /// Возвращает значение напряжения питания в вольтах.
        /// </summary>
        public float SupplyVoltage => _archiveItem.SupplyVoltage;

        /// <summary>
        /// Возвращает текст со значением напряжения питания в вольтах с точностью до 1.
        /// </summary>
        public string SupplyVoltageText => _supplyVoltageText ?? (_supplyVoltageText = _archiveItem.SupplyVoltage.ToString("f1"));

        /// <summary>
        /// Возвращает текст со значением статуса тампера.
        /// </summary>
        public string TamperStatus
        {
            get
            {
                if (_tamperStatus == null)
                {
                    // Without the controlled bit the opened bit is ignored, and the status reads
                    // "не конт.".
                    if ((_archiveItem.SupplyStatus & IsTamperControlledMask) > 0)
                    {
                        _tamperStatus = (_archiveItem.SupplyStatus & IsTamperOpenedMask) > 0 ? "открыт" : "закрыт";
                    }
                    else
                    {
                        _tamperStatus = "не конт.";
                    }
                }

                return _tamperStatus;
            }
        }

        /// <summary>
        /// Возвращает текст со значением статуса напряжения 220В.
        /// </summary>
        public string Supply220VStatus
        {
            get
            {
                if (_supply220VStatus == null)
                {
                    if ((_archiveItem.SupplyStatus & Is220ControlledMask) > 0)
                    {
                        _supply220VStatus = (_archiveItem.SupplyStatus & Is220AbsentMask) > 0 ? "авария" : "норма";
                    }
                    else
                    {
                        _supply220VStatus = "не конт.";
                    }
                }

                return _supply220VStatus;
            }
        }

        /// <summary>
        /// Возвращает текст со значением статуса основного питания.
        /// </summary>
        public string SupplyStatus
        {
            get
            {
                if (_supplyStatus == null)
                {
                    if ((_archiveItem.SupplyStatus & IsPowerControlledMask) > 0)
                    {
                        _supplyStatus = (_archiveItem.SupplyStatus & IsPowerFailureMask) > 0 ? "авария" : "норма";
                    }
                    else
                    {
                        _supplyStatus = "не конт.";
                    }
                }

                return _supplyStatus;
            }
        }

        /// <summary>
        /// Возвращает номер прибора, с которого считано событие.
        /// </summary>
        public int ControllerAddress => _archiveItem.ControllerAddress;

        /// <summary>
        /// Возвращает текст с номером прибора, с которого считано событие.
        /// </summary>
        public string ControllerAddressText => _controllerAddressText ?? (_controllerAddressText = _archiveItem.ControllerAddress.ToString());

        /// <summary>
        /// Возвращает позицию записи в журнале контроллера (индекс, начиная с 1).
        /// </summary>
        public int RecordIndex => _archiveItem.Index + 1;

        /// <summary>
        /// Возвращает цвет фона строки.
        /// </summary>
        public Brush Background
        {
            get
            {
                if (_background == null)
                {
                    // A record with errors is coloured as code 0, so all such rows share code 0's
                    // colours, or the defaults when code 0 has no entry for this attribute.
                    ushort code = _archiveItem.HasErrors ? (ushort)0 : _archiveItem.Code;
                    _background = GetBackground(code);
                }
                return _background;
            }
        }

        /// <summary>
        /// Возвращает цвет переднего плана строки.
        /// </summary>
        public Brush Foreground
        {
            get
            {
                if (_foreground == null)
                {
                    ushort code = _archiveItem.HasErrors ? (ushort)0 : _archiveItem.Code;
                    _foreground = GetForeground(code);
                }
                return _foreground;
            }
        }

        /// <summary>
        /// Возвращает группы события.
        /// </summary>
        public IList<EventTable.Group> Groups => _archiveItem.Groups;

        private Brush GetBackground(ushort code)
        {
            EventTable.Item dataTableItem;
            // When the table has no entry for this code and attribute, the settings colour under
            // the "DefaultBg" key is used.
            var value = EventTable.FindItem(code, _archiveItem.Attribute, out dataTableItem)
                ? dataTableItem.Background
                : "DefaultBg";
            return GetBrush(PluginSettings.Instance.GetColor(value));
        }

        private Brush GetForeground(ushort code)
        {
            EventTable.Item dataTableItem;
            var value = EventTable.FindItem(code, _archiveItem.Attribute, out dataTableItem)
                ? dataTableItem.Foreground
                : "DefaultFg";
            return GetBrush(PluginSettings.Instance.GetColor(value));
        }

        /// <summary>
        /// A new converter is created on each call. A colour string it cannot parse makes
        /// ConvertFrom throw, and the exception surfaces from the Background or Foreground getter.
        /// </summary>
        private static Brush GetBrush(string value)
        {
            var converter = new BrushConverter();
            return (Brush)converter.ConvertFrom(value);
        }
    }
}
