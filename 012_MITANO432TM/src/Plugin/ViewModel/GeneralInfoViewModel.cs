namespace Telmevio.Mitano432Tm.Configuration.ViewModel
{
    using Mitano.Configuration.ViewModel;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;

    using Telmevio.Mitano.Configuration;
    using Domain;

    using Telmevio.Mitano432Tm.Configuration.ViewModel;

    public class GeneralInfoViewModel : ViewModelBase, IDataErrorInfo
    {
        private readonly GeneralInfo _generalInfo;
        public GeneralInfoViewModel(GeneralInfo generalInfo, DeviceMITANO432TMViewModel device)
        {
            if (generalInfo == null)
            {
                throw new ArgumentNullException(nameof(generalInfo));
            }
            _generalInfo = generalInfo;
            this._device = device;
        }

        private static readonly KeyValuePair<ushort, string>[] _razdelValues =
            Enumerable
            .Range(0, 0x41)
            .Select(
                n =>
                    new KeyValuePair<ushort, string>((byte)n, n.ToString())).ToArray();
        public KeyValuePair<ushort, string>[] RazdelOptions { get { return _razdelValues; } }

        #region ID по сети

        public const string IdPropertyName = "Id";
        public IPAddress Id
        {
            get
            {
                return new IPAddress((long)BitUtils.NetworkToHostOrder(_generalInfo.Id));
            }
            set
            {
                if (value == null)
                {
                    SetError(IdPropertyName, "Неверный формат значения. Пример: \"0.0.1.255\".");
                    return;
                }

                SetError(IdPropertyName, null);

                var newId = BitUtils.NetworkToHostOrder(BitConverter.ToUInt32(value.GetAddressBytes(), 0));
                if (_generalInfo.Id == newId)
                {
                    return;
                }

                _generalInfo.Id = newId;
                DeviceIdOrNumChanged = true;
                IsDirty = true;
                OnPropertyChanged(IdPropertyName);
            }
        }

        #endregion

        /// <summary>
        /// Изменены идентификатор или номер прибора: после записи прибор переподключается к серверу
        /// </summary>
        public bool DeviceIdOrNumChanged { get; set; }

        #region Пароль доступа

        public const string PasswordPropertyName = "Password";
        #endregion

        #region Алармный номер
        public const string NumberPropertyName = "Number";
        public string Number
        {
            get
            {
                return _generalInfo.Number.ToString();
            }
            set
            {
                var field = ParseNumberText(value);
                if (field == null)
                {
                    return;
                }

                if (_generalInfo.Number == field.Value)
                {
                    return;
                }

                _generalInfo.Number = field.Value;
                DeviceIdOrNumChanged = true;
                IsDirty = true;
                OnPropertyChanged(NumberPropertyName);
            }
        }
        #endregion


        #region Детектор радиопомех

        public bool IsJammDetectEnabled
        {
            get
            {
                return _generalInfo.IsJammDetectEnabled;
            }
            set
            {
                if (_generalInfo.IsJammDetectEnabled == value)
                {
                    return;
                }

                _generalInfo.IsJammDetectEnabled = value;
                IsDirty = true;
                OnPropertyChanged(IsJammDetectEnabledPropertyName);
            }
        }
        public const string IsJammDetectEnabledPropertyName = "IsJammDetectEnabled";

        public bool IsJammDetectSilent
        {
            get
            {
                return _generalInfo.IsJammDetectSilent;
            }
            set
            {
                if (_generalInfo.IsJammDetectSilent == value)
                {
                    return;
                }

                _generalInfo.IsJammDetectSilent = value;
                IsDirty = true;
                OnPropertyChanged(IsJammDetectSilentPropertyName);
            }
        }
        public const string IsJammDetectSilentPropertyName = "IsJammDetectSilent";

        public bool IsJammDetectSirenaOn
        {
            get
            {
                return _generalInfo.IsJammDetectSirenaOn;
            }
            set
            {
                if (_generalInfo.IsJammDetectSirenaOn == value)
                {
                    return;
                }

                _generalInfo.IsJammDetectSirenaOn = value;
                IsDirty = true;
                OnPropertyChanged(IsJammDetectSirenaOnPropertyName);
            }
        }
        public const string IsJammDetectSirenaOnPropertyName = "IsJammDetectSirenaOn";

        public bool IsJammDetectLampa1On
        {
            get
            {
                return _generalInfo.IsJammDetectLampa1On;
            }
            set
            {
                if (_generalInfo.IsJammDetectLampa1On == value)
                {
                    return;
                }

                _generalInfo.IsJammDetectLampa1On = value;
                IsDirty = true;
                OnPropertyChanged(IsJammDetectLampa1OnPropertyName);
            }
        }
        public const string IsJammDetectLampa1OnPropertyName = "IsJammDetectLampa1On";

        public const string IsJammDetectLampa2OnPropertyName = "IsJammDetectLampa2On";

        public KeyValuePair<ushort, string>[] JammDetectSensivityOptions
        {
            get
            {
                return new[]
                {
                    new KeyValuePair<ushort, string>(1, "Низкая"),
                    new KeyValuePair<ushort, string>(2, "Средняя"),
                    new KeyValuePair<ushort, string>(3, "Высокая"),
                };
            }
        }

        public ushort JammDetectSensivity
        {
            get
            {
                return _generalInfo.JammDetectSensivity;
            }
            set
            {
                if (value == _generalInfo.JammDetectSensivity)
                {
                    return;
                }

                _generalInfo.JammDetectSensivity = value;
                IsDirty = true;
                OnPropertyChanged(JammDetectSensivityPropertyName);
            }
        }
        public const string JammDetectSensivityPropertyName = "JammDetectSensivity";
        #endregion


        #region Контроль напряжения питания

        public bool IsSupplyVoltageControled
        {
            get
            {
                return _generalInfo.IsSupplyVoltageControled;
            }
            set
            {
                if (value == _generalInfo.IsSupplyVoltageControled)
                {
                    return;
                }

                _generalInfo.IsSupplyVoltageControled = value;
                IsDirty = true;
                OnPropertyChanged(IsSupplyVoltageControledPropertyName);
            }
        }
        public const string IsSupplyVoltageControledPropertyName = "IsSupplyVoltageControled";

        public bool IsSupplyPresenceControled
        {
            get
            {
                return _generalInfo.IsSupplyPresenceControled;
            }
            set
            {
                if (value == _generalInfo.IsSupplyPresenceControled)
                {
                    return;
                }

                _generalInfo.IsSupplyPresenceControled = value;
                IsDirty = true;
                OnPropertyChanged(IsSupplyPresenceControledPropertyName);
                _device.IsSupplyPresenceControledChanged();
            }
        }
        public const string IsSupplyPresenceControledPropertyName = "IsSupplyPresenceControled";

        public bool IsCaseOpeningControled
        {
            get
            {
                return _generalInfo.IsCaseOpeningControled;
            }
            set
            {
                if (value == _generalInfo.IsCaseOpeningControled)
                {
                    return;
                }

                _generalInfo.IsCaseOpeningControled = value;
                IsDirty = true;
                OnPropertyChanged(IsCaseOpeningControledPropertyName);
                _device.IsCaseOpeningControledChanged();
            }
        }
        public const string IsCaseOpeningControledPropertyName = "IsCaseOpeningControled";

        public const string IsSupplyVoltageZoneNumPropertyName = "IsSupplyVoltageZoneNum";
        public const string IsSupplyVoltageSectionNumPropertyName = "IsSupplyVoltageSectionNum";
        public const string IsSupplyPresenceZoneNumPropertyName = "IsSupplyPresenceZoneNum";
        public const string IsSupplyPresenceSectionNumPropertyName = "IsSupplyPresenceSectionNum";
        public const string IsCaseOpeningZoneNumPropertyName = "IsCaseOpeningZoneNum";
        public const string IsCaseOpeningSectionNumPropertyName = "IsCaseOpeningSectionNum";
        #endregion


        #region Оповещение в случае неконтроля напряжения

        public const string IsSoundAlertWhenLowBatteryPropertyName = "IsSoundAlertWhenLowBattery";
        public const string IsSoundAlertAlarm220VPropertyName = "IsSoundAlertAlarm220V";
        public const string IsSoundAlertTamperPropertyName = "IsSoundAlertTamper";
        public bool IsSoundAlertTamper
        {
            get
            {
                return _generalInfo.IsSoundAlertTamper;
            }
            set
            {
                if (_generalInfo.IsSoundAlertTamper == value)
                {
                    return;
                }

                _generalInfo.IsSoundAlertTamper = value;
                IsDirty = true;
                OnPropertyChanged(IsSoundAlertTamperPropertyName);
            }
        }
        public const string IsSoundAlertWhenNotConnectionPropertyName = "IsSoundAlertWhenNoConnection";
        public bool IsSoundAlertWhenNotConnection
        {
            get
            {
                return _generalInfo.IsSoundAlertWhenNoConnection;
            }
            set
            {
                if (value == _generalInfo.IsSoundAlertWhenNoConnection)
                {
                    return;
                }

                _generalInfo.IsSoundAlertWhenNoConnection = value;
                IsDirty = true;
                OnPropertyChanged(IsSoundAlertWhenNotConnectionPropertyName);
            }
        }

        public const string IsSoundAlertWhenArmDisarmPropertyName = "IsSoundAlertWhenArmDisarm";
        public bool IsSoundAlertWhenArmDisarm
        {
            get
            {
                return _generalInfo.IsSoundAlertWhenArmDisarm;
            }
            set
            {
                if (value == _generalInfo.IsSoundAlertWhenArmDisarm)
                {
                    return;
                }

                _generalInfo.IsSoundAlertWhenArmDisarm = value;
                IsDirty = true;
                OnPropertyChanged(IsSoundAlertWhenArmDisarmPropertyName);
            }
        }
        #endregion


        #region Время контроля напряжения

        public string SupplyControlTimeSeconds
        {
            get
            {
                return _generalInfo.SupplyControlTimeSeconds.ToString();
            }
            set
            {
                if (value == _generalInfo.SupplyControlTimeSeconds.ToString())
                {
                    return;
                }

                _generalInfo.SupplyControlTimeSeconds = byte.Parse(value);
                IsDirty = true;
                OnPropertyChanged(SupplyControlTimeSecondsPropertyName);
            }
        }
        public const string SupplyControlTimeSecondsPropertyName = "SupplyControlTimeSeconds";
        #endregion


        #region Пороговое напряжение

        public float DischargeVoltageMulByTen
        {
            get
            {
                return (float)Math.Round(_generalInfo.DischargeVoltage * 10);
            }
            set
            {
                if (Math.Round(value) == Math.Round(_generalInfo.DischargeVoltage * 10))
                {
                    return;
                }

                var newVal = value / 10;
                _generalInfo.DischargeVoltage = newVal;
                IsDirty = true;
                OnPropertyChanged(DischargeVoltageMulByTenPropertyName);
                OnPropertyChanged(DischargeVoltageTextPropertyName);
                _device.DischargeVoltageChanged(newVal);
            }
        }
        public const string DischargeVoltageMulByTenPropertyName = "DischargeVoltageMulByTen";

        public string DischargeVoltageText
        {
            get
            {
                return _generalInfo.DischargeVoltage.ToString("F1");
            }
            set
            {
                float? nullableFloat = ParseDischargeVoltageText(value);

                if (nullableFloat == null)
                {
                    return;
                }
                DischargeVoltageMulByTen = nullableFloat.Value * 10;
            }
        }
        public const string DischargeVoltageTextPropertyName = "DischargeVoltageText";
        #endregion


        #region Длительность разряда аккумулятора

        public string DischargeTimeSeconds
        {
            get
            {
                return _generalInfo.DischargeTimeSeconds.ToString();
            }
            set
            {
                if (value == _generalInfo.DischargeTimeSeconds.ToString())
                {
                    return;
                }

                _generalInfo.DischargeTimeSeconds = byte.Parse(value);
                IsDirty = true;
                OnPropertyChanged(DischargeTimeSecondsPropertyName);
            }
        }
        public const string DischargeTimeSecondsPropertyName = "DischargeTimeSeconds";
        #endregion


        #region Интервал ping-ов GPRS
        public ushort GprsPingTimerSeconds
        {
            get
            {
                return _generalInfo.GprsPingTimerSeconds;
            }
            set
            {
                if (value == _generalInfo.GprsPingTimerSeconds)
                {
                    return;
                }

                _generalInfo.GprsPingTimerSeconds = value;
                IsDirty = true;
                OnPropertyChanged(GprsPingTimerSecondsPropertyName);
            }
        }

        public const string GprsPingTimerSecondsPropertyName = "GprsPingTimerSeconds";

        public KeyValuePair<ushort, string>[] GprsPingTimerSecondsOptions
        {
            get
            {
                return new[]
                {
                    new KeyValuePair<ushort, string>(30, "30 сек"),
                    new KeyValuePair<ushort, string>(60, "1 мин"),
                    new KeyValuePair<ushort, string>(90, "1,5 мин"),
                    new KeyValuePair<ushort, string>(120, "2 мин"),
                    new KeyValuePair<ushort, string>(150, "2,5 мин"),
                    new KeyValuePair<ushort, string>(180, "3 мин"),
                    new KeyValuePair<ushort, string>(210, "3,5 мин"),
                    new KeyValuePair<ushort, string>(240, "4 мин"),
                    new KeyValuePair<ushort, string>(270, "4,5 мин"),
                    new KeyValuePair<ushort, string>(300, "5 мин"),
                    new KeyValuePair<ushort, string>(330, "5,5 мин"),
                    new KeyValuePair<ushort, string>(360, "6 мин"),
                    new KeyValuePair<ushort, string>(390, "6,5 мин"),
                    new KeyValuePair<ushort, string>(420, "7 мин"),
                    new KeyValuePair<ushort, string>(450, "7,5 мин"),
                    new KeyValuePair<ushort, string>(480, "8 мин"),
                    new KeyValuePair<ushort, string>(510, "8,5 мин"),
                    new KeyValuePair<ushort, string>(540, "9 мин"),
                    new KeyValuePair<ushort, string>(570, "9,5 мин"),
                    new KeyValuePair<ushort, string>(600, "10 мин"),
                };
            }
        }


        public const string CsdPingTimerMinutesPropertyName = "CsdPingTimerMinutes";



        #endregion


        public ushort IsSupplyVoltageZoneNum
        {
            get
            {
                return _generalInfo.IsSupplyVoltageZoneNum;
            }

            set
            {
                if (value != _generalInfo.IsSupplyVoltageZoneNum)
                {
                    _generalInfo.IsSupplyVoltageZoneNum = value;
                    IsDirty = true;

                    OnPropertyChanged(IsSupplyVoltageZoneNumPropertyName);
                }
            }
        }

        public ushort IsSupplyVoltageSectionNum
        {
            get
            {
                return _generalInfo.IsSupplyVoltageSectionNum;
            }

            set
            {
                if (value != _generalInfo.IsSupplyVoltageSectionNum)
                {
                    _generalInfo.IsSupplyVoltageSectionNum = value;
                    IsDirty = true;

                    OnPropertyChanged(IsSupplyVoltageSectionNumPropertyName);
                }
            }
        }

        public ushort IsSupplyPresenceZoneNum
        {
            get
            {
                return _generalInfo.IsSupplyPresenceZoneNum;
            }

            set
            {
                if (value != _generalInfo.IsSupplyPresenceZoneNum)
                {
                    _generalInfo.IsSupplyPresenceZoneNum = value;
                    IsDirty = true;

                    OnPropertyChanged(IsSupplyPresenceZoneNumPropertyName);
                }
            }
        }

        public ushort IsSupplyPresenceSectionNum
        {
            get
            {
                return _generalInfo.IsSupplyPresenceSectionNum;
            }

            set
            {
                if (value != _generalInfo.IsSupplyPresenceSectionNum)
                {
                    _generalInfo.IsSupplyPresenceSectionNum = value;
                    IsDirty = true;

                    OnPropertyChanged(IsSupplyPresenceSectionNumPropertyName);
                }
            }
        }

        public ushort IsCaseOpeningZoneNum
        {
            get
            {
                return _generalInfo.IsCaseOpeningZoneNum;
            }

            set
            {
                if (value != _generalInfo.IsCaseOpeningZoneNum)
                {
                    _generalInfo.IsCaseOpeningZoneNum = value;
                    IsDirty = true;

                    OnPropertyChanged(IsCaseOpeningZoneNumPropertyName);
                }
            }
        }

        public ushort IsCaseOpeningSectionNum
        {
            get
            {
                return _generalInfo.IsCaseOpeningSectionNum;
            }

            set
            {
                if (value != _generalInfo.IsCaseOpeningSectionNum)
                {
                    _generalInfo.IsCaseOpeningSectionNum = value;
                    IsDirty = true;

                    OnPropertyChanged(IsCaseOpeningSectionNumPropertyName);
                }
            }
        }

        public bool IsSoundAlertWhenLowBattery
        {
            get
            {
                return _generalInfo.IsSoundAlertWhenLowBattery;
            }

            set
            {
                if (_generalInfo.IsSoundAlertWhenLowBattery != value)
                {
                    _generalInfo.IsSoundAlertWhenLowBattery = value;
                    IsDirty = true;

                    OnPropertyChanged(IsSoundAlertWhenLowBatteryPropertyName);
                }
            }
        }

        public bool IsSoundAlertAlarm220V
        {
            get
            {
                return _generalInfo.IsSoundAlertAlarm220V;
            }

            set
            {
                if (_generalInfo.IsSoundAlertAlarm220V != value)
                {
                    _generalInfo.IsSoundAlertAlarm220V = value;
                    IsDirty = true;

                    OnPropertyChanged(IsSoundAlertAlarm220VPropertyName);
                }
            }
        }

        public const string NotArmedIfAlarm220VPropertyName = "NotArmedIfAlarm220V";
        public bool NotArmedIfAlarm220V
        {
            get
            {
                return _generalInfo.NotArmedIfAlarm220V;
            }

            set
            {
                if (_generalInfo.NotArmedIfAlarm220V != value)
                {
                    _generalInfo.NotArmedIfAlarm220V = value;
                    IsDirty = true;

                    OnPropertyChanged(NotArmedIfAlarm220VPropertyName);
                }
            }
        }

        public static explicit operator GeneralInfo(GeneralInfoViewModel generalInfoViewModel)
        {
            return generalInfoViewModel == null ? null : generalInfoViewModel._generalInfo;
        }

        private readonly DeviceMITANO432TMViewModel _device;
        #region Validate

        private float? ParseDischargeVoltageText(string text)
        {
            try
            {
                var val = float.Parse(text);
                if (val < 0f || val > 25.5f)
                {
                    SetError(DischargeVoltageTextPropertyName,
                        string.Format("Значение должно быть в диапазоне 0-{0:F1}.",
                            25.5f));
                    return null;
                }

                SetError(DischargeVoltageTextPropertyName, null);

                return (float)Math.Round(val, 1);

            }
            catch (Exception e)
            {
                SetError(DischargeVoltageTextPropertyName, e.Message);
                return null;
            }
        }

        private uint? ParsePasswordText(string text)
        {
            uint val;
            if (!uint.TryParse(text, out val) || val < 10000 || val > 59999)
            {
                SetError(PasswordPropertyName, "Значение должно быть в диапазоне 10000-59999.");
                return null;
            }

            SetError(PasswordPropertyName, null);

            return val;
        }

        private ushort? ParseNumberText(string text)
        {
            ushort val;
            if (!ushort.TryParse(text, out val) || val < 1 || val > 9999)
            {
                SetError(NumberPropertyName, "Значение должно быть в диапазоне 1-9999.");
                return null;
            }

            SetError(NumberPropertyName, null);

            return val;
        }


        public string this[string propertyName]
        {
            get
            {
                if (propertyName == DischargeVoltageTextPropertyName || propertyName == IdPropertyName ||
                    propertyName == NumberPropertyName)
                {
                    return GetError(propertyName);
                }

                throw new ArgumentException("Неизвестное значение.", nameof(propertyName));
            }
        }

        public string Error
        {
            get
            {
                return GetError(DischargeVoltageTextPropertyName) ??
                       GetError(IdPropertyName) ??
                       GetError(NumberPropertyName);
            }
        }
        #endregion
    }
}
