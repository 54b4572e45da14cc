/*
 * Wraps a GeneralInfo domain object so a view can bind to it: every property reads straight from
 * the wrapped object, and every setter returns early when nothing changes, otherwise writes
 * through, sets IsDirty and raises a change notification. Four text-entered values (Id, Password,
 * Number, DischargeVoltageText) are parsed and range-checked first; a failure is recorded with
 * SetError and leaves the stored value untouched, and the IDataErrorInfo indexer and Error read
 * those records back through GetError. Supply presence, case opening and discharge voltage changes
 * are also pushed to the owning device view model after the local update.
 */
namespace Telmevio.Mitano852U4.Configuration.ViewModel
{
    using Mitano.Configuration.ViewModel;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;

    using Telmevio.Mitano.Configuration;
    using Domain;

    using Telmevio.Mitano852U4.Configuration.ViewModel;

    public class GeneralInfoViewModel : ViewModelBase, IDataErrorInfo
    {
        private readonly GeneralInfo _generalInfo;
        /// <summary>
        /// generalInfo is required and checked; device is stored without a check and is called back
        /// from the IsSupplyPresenceControled, IsCaseOpeningControled and DischargeVoltageMulByTen
        /// setters.
        /// </summary>
        public GeneralInfoViewModel(GeneralInfo generalInfo, DeviceMITANO852UBefore4ViewModel device)
        {
            if (generalInfo == null)
            {
                throw new ArgumentNullException(nameof(generalInfo));
            }
            _generalInfo = generalInfo;
            this._device = device;
        }

        /// <summary>
        /// Built once and shared by every instance: Range(0, 0x41) yields 65 entries, keys 0
        /// through 64 with their decimal text as label, e.g. key 10 with "10"; all fit in the byte
        /// cast before widening to ushort.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _razdelValues =
            Enumerable
            .Range(0, 0x41)
            .Select(
                n =>
                    new KeyValuePair<ushort, string>((byte)n, n.ToString())).ToArray();
        /// <summary>
        /// Hands out the shared static array itself, so a caller that changes an element changes it
        /// for every instance.
        /// </summary>
        public KeyValuePair<ushort, string>[] RazdelOptions { get { return _razdelValues; } }

        #region ID по сети

        public const string IdPropertyName = "Id";
        /// <summary>
        /// The stored Id is a uint; the getter passes it through BitUtils.NetworkToHostOrder and
        /// widens it to long for the IPAddress constructor, and the setter runs the reverse path
        /// from the address bytes so the two compare in the same form.
        /// </summary>
        public IPAddress Id
        {
            get
            {
                return new IPAddress((long)BitUtils.NetworkToHostOrder(_generalInfo.Id));
            }
            set
            {
                // A null address records a format error and keeps the stored Id and dirty state as
                // they were.
                if (value == null)
                {
                    SetError(IdPropertyName, "Неверный формат значения. Пример: \"0.0.1.255\".");
                    return;
                }

                // The error is cleared before the equality check so re-entering the already stored
                // address still removes an earlier error.
                SetError(IdPropertyName, null);

                // BitConverter.ToUInt32 at offset 0 reads only the first four address bytes in
                // machine byte order; the result then goes through BitUtils.NetworkToHostOrder to
                // match the stored form.
                var newId = BitUtils.NetworkToHostOrder(BitConverter.ToUInt32(value.GetAddressBytes(), 0));
                if (_generalInfo.Id == newId)
                {
                    return;
                }

                _generalInfo.Id = newId;
                IsDirty = true;
                OnPropertyChanged(IdPropertyName);
            }
        }

        #endregion

        #region Пароль доступа

        public const string PasswordPropertyName = "Password";
        /// <summary>
        /// Shows the stored number as text; the setter lets ParsePasswordText set or clear the
        /// error, and on invalid text keeps the old stored value.
        /// </summary>
        public string Password
        {
            get
            {
                return _generalInfo.Password.ToString();
            }
            set
            {
                var field = ParsePasswordText(value);
                if (field == null)
                {
                    return;
                }

                // Compared after parsing, so text such as "010000" equals a stored 10000 and does
                // not mark the object dirty.
                if (_generalInfo.Password == field.Value)
                {
                    return;
                }

                _generalInfo.Password = field.Value;
                IsDirty = true;
                OnPropertyChanged(PasswordPropertyName);
            }
        }
        #endregion

        #region Алармный номер
        public const string NumberPropertyName = "Number";
        /// <summary>
        /// Same path as Password, with ParseNumberText limiting the value to 1-9999 and recording
        /// its own error.
        /// </summary>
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
                IsDirty = true;
                OnPropertyChanged(NumberPropertyName);
            }
        }
        #endregion


        #region Детектор радиопомех

        /// <summary>
        /// This and the four jamming-detector flags below share one rule: write only on a real
        /// change, then IsDirty and a notification under the constant declared after each property.
        /// </summary>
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

        public bool IsJammDetectLampa2On
        {
            get
            {
                return _generalInfo.IsJammDetectLampa2On;
            }
            set
            {
                if (_generalInfo.IsJammDetectLampa2On == value)
                {
                    return;
                }

                _generalInfo.IsJammDetectLampa2On = value;
                IsDirty = true;
                OnPropertyChanged(IsJammDetectLampa2OnPropertyName);
            }
        }
        public const string IsJammDetectLampa2OnPropertyName = "IsJammDetectLampa2On";

        /// <summary>
        /// A new three-entry array on every read, keys 1 to 3; it is the only place the sensitivity
        /// range appears, since the setter below stores any ushort.
        /// </summary>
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

        /// <summary>
        /// Unlike the voltage flag above, a change here is also reported to the device view model.
        /// </summary>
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
                // Called after the stored value and the notification are updated, so the device
                // sees the new flag if it reads it back from this object.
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
                // Same ordering as for supply presence: the stored flag is already changed when
                // the device is told.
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

        /// <summary>
        /// Text view of a byte value; the setter compares against the stored value's text and only
        /// parses on a difference.
        /// </summary>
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

                // byte.Parse throws for text that is not a whole number in 0-255, e.g. "300" gives
                // an OverflowException; it escapes to the caller before IsDirty or the stored
                // value change.
                _generalInfo.SupplyControlTimeSeconds = byte.Parse(value);
                IsDirty = true;
                OnPropertyChanged(SupplyControlTimeSecondsPropertyName);
            }
        }
        public const string SupplyControlTimeSecondsPropertyName = "SupplyControlTimeSeconds";
        #endregion


        #region Пороговое напряжение

        /// <summary>
        /// Voltage in tenths as a whole number: a stored 12.34 gives 123.4, rounded to 123;
        /// Math.Round defaults to round-half-to-even, so 122.5 gives 122.
        /// </summary>
        public float DischargeVoltageMulByTen
        {
            get
            {
                return (float)Math.Round(_generalInfo.DischargeVoltage * 10);
            }
            set
            {
                // Both sides are rounded, so any value within the same tenth counts as unchanged,
                // e.g. 123.4 against a stored 12.3.
                if (Math.Round(value) == Math.Round(_generalInfo.DischargeVoltage * 10))
                {
                    return;
                }

                // Stored as value / 10 without rounding, so 124.6 becomes 12.46; the device
                // receives that same value.
                var newVal = value / 10;
                _generalInfo.DischargeVoltage = newVal;
                IsDirty = true;
                OnPropertyChanged(DischargeVoltageMulByTenPropertyName);
                // Both properties show the one stored voltage, so both bindings are refreshed.
                OnPropertyChanged(DischargeVoltageTextPropertyName);
                _device.DischargeVoltageChanged(newVal);
            }
        }
        public const string DischargeVoltageMulByTenPropertyName = "DischargeVoltageMulByTen";

        /// <summary>
        /// Read as one-decimal text in the current culture; the setter parses and range-checks it,
        /// then routes through DischargeVoltageMulByTen so the dirty flag, notifications and device
        /// callback happen in one place.
        /// </summary>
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
                // ParseDischargeVoltageText already rounded to one decimal, so e.g. "7.26" becomes
                // 7.3, then 73, which stores 7.3.
                DischargeVoltageMulByTen = nullableFloat.Value * 10;
            }
        }
        public const string DischargeVoltageTextPropertyName = "DischargeVoltageText";
        #endregion


        #region Длительность разряда аккумулятора

        /// <summary>
        /// Same text-to-byte path as SupplyControlTimeSeconds, including the exception from
        /// byte.Parse for text outside 0-255.
        /// </summary>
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
        /// <summary>
        /// Stores any ushort; the allowed choices come only from GprsPingTimerSecondsOptions.
        /// </summary>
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

        /// <summary>
        /// A new array on each read with 20 entries, 30 to 600 seconds in steps of 30, labelled in
        /// minutes from 1 minute on.
        /// </summary>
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


        /// <summary>
        /// Like the GPRS timer, but the stored unit is minutes.
        /// </summary>
        public ushort CsdPingTimerMinutes
        {
            get
            {
                return _generalInfo.CsdPingTimerMinutes;
            }
            set
            {
                if (value == _generalInfo.CsdPingTimerMinutes)
                {
                    return;
                }

                _generalInfo.CsdPingTimerMinutes = value;
                IsDirty = true;
                OnPropertyChanged(CsdPingTimerMinutesPropertyName);
            }
        }
        public const string CsdPingTimerMinutesPropertyName = "CsdPingTimerMinutes";

        public KeyValuePair<ushort, string>[] CsdPingTimerMinutesOptions
        {
            get
            {
                // Seven choices from 2 minutes to one day; 24 * 60 = 1440 minutes fits in a
                // ushort.
                return new[]
                {
                    new KeyValuePair<ushort, string>(2, "2 мин"),
                    new KeyValuePair<ushort, string>(5, "5 мин"),
                    new KeyValuePair<ushort, string>(10, "10 мин"),
                    new KeyValuePair<ushort, string>(20, "20 мин"),
                    new KeyValuePair<ushort, string>(30, "30 мин"),
                    new KeyValuePair<ushort, string>(60, "1 час"),
                    new KeyValuePair<ushort, string>(24 * 60, "1 сутки")
                };
            }
        }

        /// <summary>
        /// This and the two sensor-configuration properties below raise notifications with literal
        /// names and have no option lists or range checks.
        /// </summary>
        public ushort SensorConfigurationAlarmCount
        {
            get
            {
                return _generalInfo.SensorConfigurationAlarmCount;
            }
            set
            {
                if (value == _generalInfo.SensorConfigurationAlarmCount)
                {
                    return;
                }

                _generalInfo.SensorConfigurationAlarmCount = value;
                IsDirty = true;
                OnPropertyChanged("SensorConfigurationAlarmCount");
            }
        }
        public ushort SensorConfigurationBlockTime
        {
            get
            {
                return _generalInfo.SensorConfigurationBlockTime;
            }
            set
            {
                if (value == _generalInfo.SensorConfigurationBlockTime)
                {
                    return;
                }

                _generalInfo.SensorConfigurationBlockTime = value;
                IsDirty = true;
                OnPropertyChanged("SensorConfigurationBlockTime");
            }
        }
        public ushort SensorConfigurationUnblockTime
        {
            get
            {
                return _generalInfo.SensorConfigurationUnblockTime;
            }
            set
            {
                if (value == _generalInfo.SensorConfigurationUnblockTime)
                {
                    return;
                }

                _generalInfo.SensorConfigurationUnblockTime = value;
                IsDirty = true;
                OnPropertyChanged("SensorConfigurationUnblockTime");
            }
        }

        #endregion


        /// <summary>
        /// A null view model gives null; otherwise the wrapped instance itself is returned, so
        /// every edit already made through this view model is in it.
        /// </summary>
        public static explicit operator GeneralInfo(GeneralInfoViewModel generalInfoViewModel)
        {
            return generalInfoViewModel == null ? null : generalInfoViewModel._generalInfo;
        }

        private readonly DeviceMITANO852UBefore4ViewModel _device;
        #region Validate

        /// <summary>
        /// float.Parse uses the current culture; null, badly formatted or overflowing text throws,
        /// and the catch turns that exception's message into the field error.
        /// </summary>
        private float? ParseDischargeVoltageText(string text)
        {
            try
            {
                var val = float.Parse(text);
                // The bounds are inclusive, so 0 and 25.5 pass and 25.6 records the range message.
                if (val < 0f || val > 25.5f)
                {
                    SetError(DischargeVoltageTextPropertyName,
                        string.Format("Значение должно быть в диапазоне 0-{0:F1}.",
                            25.5f));
                    return null;
                }

                SetError(DischargeVoltageTextPropertyName, null);

                // Rounded to one decimal with Math.Round's default half-to-even rule before the
                // caller scales it by ten.
                return (float)Math.Round(val, 1);

            }
            catch (Exception e)
            {
                SetError(DischargeVoltageTextPropertyName, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Null text, non-numeric text and numbers outside the inclusive 10000-59999 range all
        /// produce the same message and a null result.
        /// </summary>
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

        /// <summary>
        /// ushort.TryParse also fails for text above 65535, e.g. "70000", which gets the same
        /// 1-9999 message.
        /// </summary>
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


        /// <summary>
        /// Answers only for the four parsed properties; asking for any other name throws
        /// ArgumentException.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                if (propertyName == DischargeVoltageTextPropertyName || propertyName == IdPropertyName || propertyName == PasswordPropertyName ||
                    propertyName == NumberPropertyName)
                {
                    return GetError(propertyName);
                }

                throw new ArgumentException("Неизвестное значение.", nameof(propertyName));
            }
        }

        /// <summary>
        /// Returns the first non-null GetError result, checked in the fixed order voltage text, Id,
        /// Password, Number.
        /// </summary>
        public string Error
        {
            get
            {
                return GetError(DischargeVoltageTextPropertyName) ??
                       GetError(IdPropertyName) ??
                       GetError(PasswordPropertyName) ??
                       GetError(NumberPropertyName);
            }
        }
        #endregion
    }
}
