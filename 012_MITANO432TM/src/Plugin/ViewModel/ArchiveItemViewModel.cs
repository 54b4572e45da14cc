namespace Telmevio.Mitano432Tm.Configuration.ViewModel
{
    using System;
    using System.Linq;
    using System.Windows.Media;
    using Telmevio.Mitano.Configuration.ViewModel;
    using Telmevio.Mitano432Tm.Configuration.DataAccess;
    using Telmevio.Mitano432Tm.Configuration.Domain;
    using Telmevio.Mitano852U4.Configuration.DataAccess;
using PluginSettings = Telmevio.Mitano432Tm.Configuration.DataAccess.PluginSettings;

    public class ArchiveItemViewModel : ViewModelBase
    {
        private const int IsTamperControlledMask = 0x01;
        private const int IsTamperOpenedMask = 0x02;

        private const int Is220ControlledMask = 0x04;
        private const int Is220AbsentMask = 0x08;

        private const int IsPowerControlledMask = 0x10;
        private const int IsPowerFailureMask = 0x20;
        public const string SecondIndexProperty = "Index";

        private readonly ArchiveItem _archiveItem;

        private string _eventName;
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

        public ArchiveItemViewModel(ArchiveItem archiveItem, int chronologicalIndex)
        {
            if (archiveItem == null)
            {
                throw new ArgumentNullException("archiveItem");
            }

            _archiveItem = archiveItem;
            Index = chronologicalIndex;
        }

        public int Index { get; private set; }

        public DateTime Registered
        {
            get
            {
                return _archiveItem.Registered;
            }
        }

        public string RegisteredText
        {
            get
            {
                return _registered ?? (_registered = _archiveItem.Registered.ToString());
            }
        }

        public int ObjectIndex
        {
            get
            {
                return _archiveItem.ObjectIndex;
            }
        }

        public string ObjectIndexText
        {
            get
            {
                return _objectIndexText ?? (_objectIndexText = _archiveItem.ObjectIndex.ToString());
            }
        }

        public string EventNameLower
        {
            get
            {
                return EventName?.ToLower();
            }
        }

        public string EventName
        {
            get
            {
                if (_eventName == null)
                {
                    EventTable.Item item;
                    if (EventTable.FindItem(_archiveItem.Code, _archiveItem.Attribute, out item))
                    {
                        _eventName = item.Name;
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

        public string Razdel
        {
            get
            {
                if (_archiveItem.Razdel == 0)
                {
                    return "";
                }
                return _archiveItem.Razdel.ToString();
            }
        }

        public int ZoneOrUser
        {
            get
            {
                return _archiveItem.ZoneOrUser;
            }
        }

        public string ZoneOrUserText
        {
            get
            {
                return _zoneOrUserText ?? (_zoneOrUserText = (_archiveItem.ZoneOrUser == 0) ? "" : _archiveItem.ZoneOrUser.ToString());
            }
        }

        public DateTime? Transferred
        {
            get
            {
                return _archiveItem.Transferred;
            }
        }

        public string TransferredText
        {
            get
            {
                return _transferredText ?? (_transferredText = (_archiveItem.Transferred.HasValue) ? _archiveItem.Transferred.Value.ToString() : "не передано");
            }
        }

        public int Chanel
        {
            get { return _archiveItem.Chanel; }
        }

        public string ChanelText
        {
            get
            {
                return _channelText ?? (_channelText = _archiveItem.Chanel.ToString());
            }
        }

        public int GsmSignalStrength
        {
            get
            {
                if (_archiveItem.GsmSignalStrength <= 31)
                {
                    return _archiveItem.GsmSignalStrength + 2;
                }
                else if (_archiveItem.GsmSignalStrength == 99)
                {
                    return 1;
                }

                return 0;
            }
        }

        public string GsmSignalStrengthText
        {
            get
            {
                if (_gsmSignalStrengthText == null)
                {
                    if (_archiveItem.GsmSignalStrength <= 31)
                    {
                        _gsmSignalStrengthText = ((_archiveItem.GsmSignalStrength * 100) / 31).ToString();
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

        public int SignalQuality
        {
            get
            {
                if (_archiveItem.GsmBitErrorRate <= 7)
                {
                    return GsmUtil.ErrorRateToSignalQuality(_archiveItem.GsmBitErrorRate) + 2;
                }
                else if (_archiveItem.GsmBitErrorRate == 99)
                {
                    return 1;
                }

                return 0;
            }
        }

        public string SignalQualityText
        {
            get
            {
                if (_gsmBitErrorRateText == null)
                {
                    if (_archiveItem.GsmBitErrorRate <= 7)
                    {
                        _gsmBitErrorRateText = GsmUtil.ErrorRateToSignalQuality(_archiveItem.GsmBitErrorRate).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    }
                    else if (_archiveItem.GsmBitErrorRate == 99)
                    {
                        _gsmBitErrorRateText = "?";
                    }
                    else
                    {
                        _gsmBitErrorRateText = "ошибка";
                    }
                }

                return _gsmBitErrorRateText;
            }
        }

        public float SupplyVoltage
        {
            get
            {
                return _archiveItem.SupplyVoltage;
            }
        }

        public string SupplyVoltageText
        {
            get
            {
                return _supplyVoltageText ?? (_supplyVoltageText = _archiveItem.SupplyVoltage.ToString("f1"));
            }
        }

        public string TamperStatus
        {
            get
            {
                if (_tamperStatus == null)
                {
                    if ((_archiveItem.SupplyStatus & IsTamperControlledMask) > 0)
                    {
                        _tamperStatus = ((_archiveItem.SupplyStatus & IsTamperOpenedMask) > 0) ? "открыт" : "закрыт";
                    }
                    else
                    {
                        _tamperStatus = "не конт.";
                    }
                }

                return _tamperStatus;
            }
        }

        public string Supply220VStatus
        {
            get
            {
                if (_supply220VStatus == null)
                {
                    if ((_archiveItem.SupplyStatus & Is220ControlledMask) > 0)
                    {
                        _supply220VStatus = ((_archiveItem.SupplyStatus & Is220AbsentMask) > 0) ? "авария" : "норма";
                    }
                    else
                    {
                        _supply220VStatus = "не конт.";
                    }
                }

                return _supply220VStatus;
            }
        }

        public string SupplyStatus
        {
            get
            {
                if (_supplyStatus == null)
                {
                    if ((_archiveItem.SupplyStatus & IsPowerControlledMask) > 0)
                    {
                        _supplyStatus = ((_archiveItem.SupplyStatus & IsPowerFailureMask) > 0) ? "авария" : "норма";
                    }
                    else
                    {
                        _supplyStatus = "не конт.";
                    }
                }

                return _supplyStatus;
            }
        }

        public int ControllerAddress
        {
            get
            {
                return _archiveItem.ControllerAddress;
            }
        }

        public string ControllerAddressText
        {
            get
            {
                return _controllerAddressText ?? (_controllerAddressText = _archiveItem.ControllerAddress.ToString());
            }
        }

        public int RecordIndex
        {
            get
            {
                return _archiveItem.Index + 1;
            }
        }

        public Brush Background => GetBackground((ushort)(_archiveItem.HasErrors ? 0 : _archiveItem.Code));

        public Brush Foreground => GetForeground((ushort)(_archiveItem.HasErrors ? 0 : _archiveItem.Code));

        public System.Collections.Generic.IList<EventTable.Group> Groups
        {
            get { return _archiveItem.Groups; }
        }

        private Brush GetBackground(ushort code)
        {
            EventTable.Item item;
            var background = EventTable.FindItem(code, _archiveItem.Attribute, out item) ? item.Background : "DefaultBg";

            return GetBrush(PluginSettings.Instance.GetColor(background) ?? PluginSettings.Instance.GetColor("DefaultBg"));
        }

        private Brush GetForeground(ushort code)
        {
            EventTable.Item item;
            var foreground = EventTable.FindItem(code, _archiveItem.Attribute, out item) ? item.Foreground : "DefaultFg";

            return GetBrush(PluginSettings.Instance.GetColor(foreground) ?? PluginSettings.Instance.GetColor("DefaultFg"));
        }

        private static Brush GetBrush(string value)
        {
            var converter = new BrushConverter();

            return (Brush)converter.ConvertFrom(value);
        }
    }
}
