/*
 * Edits a device's GeneralInfo settings through bindable properties. Each setter writes into the
 * wrapped GeneralInfo only when the value differs, then marks the view model dirty and raises
 * change notification. Three settings (supply presence control, case opening control and discharge
 * voltage) also call the owning DeviceMITANO850RsViewModel. The discharge voltage can be edited as
 * a tenths-of-a-volt number or as text; the text path is validated. Its error is exposed through
 * IDataErrorInfo along with the Id and Password errors, all kept through SetError and GetError.
 * Seconds values are edited as strings and parsed to bytes.
 */
namespace Telmevio.Mitano850Rs.Configuration.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Telmevio.Mitano.Configuration.ViewModel;
    using Telmevio.Mitano850Rs.Configuration.DataAccess;
    using Telmevio.Mitano850Rs.Configuration.Domain;

    public class GeneralInfoViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Property-name constants used for change notification and as error keys; Id and Password
        /// are used here only as error keys.
        /// </summary>
        public const string IdPropertyName = "Id";
        public const string PasswordPropertyName = "Password";
        public const string IsSupplyVoltageControledPropertyName = "IsSupplyVoltageControled";
        public const string IsSupplyPresenceControledPropertyName = "IsSupplyPresenceControled";
        public const string IsCaseOpeningControledPropertyName = "IsCaseOpeningControled";
        public const string SupplyControlTimeSecondsPropertyName = "SupplyControlTimeSeconds";
        public const string DischargeVoltageMulByTenPropertyName = "DischargeVoltageMulByTen";
        public const string DischargeVoltageTextPropertyName = "DischargeVoltageText";
        public const string DischargeTimeSecondsPropertyName = "DischargeTimeSeconds";
        public const string IsSupplyVoltageZoneNumPropertyName = "IsSupplyVoltageZoneNum";
        public const string IsSupplyVoltageSectionNumPropertyName = "IsSupplyVoltageSectionNum";
        public const string IsSupplyPresenceZoneNumPropertyName = "IsSupplyPresenceZoneNum";
        public const string IsSupplyPresenceSectionNumPropertyName = "IsSupplyPresenceSectionNum";
        public const string IsCaseOpeningZoneNumPropertyName = "IsCaseOpeningZoneNum";
        public const string IsCaseOpeningSectionNumPropertyName = "IsCaseOpeningSectionNum";
        public const string IsSoundAlertWhenLowBatteryPropertyName = "IsSoundAlertWhenLowBattery";
        public const string IsSoundAlertAlarm220VPropertyName = "IsSoundAlertAlarm220V";
        public const string IsSoundAlertTamperPropertyName = "IsSoundAlertTamper";
        public const string IsSoundAlertWhenNotConnectionPropertyName = "IsSoundAlertWhenNoConnection";
        public const string IsSoundAlertWhenArmDisarmPropertyName = "IsSoundAlertWhenArmDisarm";

        /// <summary>
        /// Options 0 through 64 (65 entries) for the Razdel selectors, with the same number as key
        /// and display text. The array is built once and shared by all instances.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _razdelValues = Enumerable.Range(0, 1 + 64)
            .Select(n => new KeyValuePair<ushort, string>((byte)n, n.ToString()))
            .ToArray();

        private readonly GeneralInfo _generalInfo;
        /// <summary>
        /// The owning device view model is not null-checked. The supply presence, case opening and
        /// discharge voltage setters call it, so it must be set before those settings change.
        /// </summary>
        private readonly DeviceMITANO850RsViewModel _device;

        public GeneralInfoViewModel(GeneralInfo generalInfo, DeviceMITANO850RsViewModel device)
        {
            if (generalInfo == null)
            {
                throw new ArgumentNullException("generalInfo");
            }

            _generalInfo = generalInfo;
            _device = device;
        }

        public KeyValuePair<ushort, string>[] RazdelOptions
        {
             get
             { 
                 return _razdelValues;
             }
        }

        public bool IsSupplyVoltageControled
        {
            get
            {
                return _generalInfo.IsSupplyVoltageControled;
            }

            set
            {
                // Every setter follows this pattern: the equality check stops a re-bind of the
                // same value from marking the settings dirty or raising a needless notification.
                if (value != _generalInfo.IsSupplyVoltageControled)
                {
                    _generalInfo.IsSupplyVoltageControled = value;
                    IsDirty = true;

                    OnPropertyChanged(IsSupplyVoltageControledPropertyName);
                }
            }
        }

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
                    // Zone and section numbers are stored without a range check; any ushort the
                    // binding sends is accepted.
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

        public bool IsSupplyPresenceControled
        {
            get
            {
                return _generalInfo.IsSupplyPresenceControled;
            }

            set
            {
                if (value != _generalInfo.IsSupplyPresenceControled)
                {
                    _generalInfo.IsSupplyPresenceControled = value;
                    IsDirty = true;

                    OnPropertyChanged(IsSupplyPresenceControledPropertyName);

                    // The new value is already in GeneralInfo and announced before the device view
                    // model is called, so anything it reads there sees the change.
                    _device.IsSupplyPresenceControledChanged();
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

        public bool IsCaseOpeningControled
        {
            get
            {
                return _generalInfo.IsCaseOpeningControled;
            }

            set
            {
                if (value != _generalInfo.IsCaseOpeningControled)
                {
                    _generalInfo.IsCaseOpeningControled = value;
                    IsDirty = true;

                    OnPropertyChanged(IsCaseOpeningControledPropertyName);

                    // Same order as for supply presence: store, notify, then call the device view
                    // model.
                    _device.IsCaseOpeningControledChanged();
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

        public bool IsSoundAlertTamper
        {
            get
            {
                return _generalInfo.IsSoundAlertTamper;
            }

            set
            {
                if (_generalInfo.IsSoundAlertTamper != value)
                {
                    _generalInfo.IsSoundAlertTamper = value;
                    IsDirty = true;

                    OnPropertyChanged(IsSoundAlertTamperPropertyName);
                }
            }
        }

        public bool IsSoundAlertWhenArmDisarm
        {
            get
            {
                return _generalInfo.IsSoundAlertWhenArmDisarm;
            }

            set
            {
                if (value != _generalInfo.IsSoundAlertWhenArmDisarm)
                {
                    _generalInfo.IsSoundAlertWhenArmDisarm = value;
                    IsDirty = true;
                    OnPropertyChanged(IsSoundAlertWhenArmDisarmPropertyName);
                }
            }
        }

        public bool IsSoundAlertWhenNotConnection
        {
            get
            {
                // Reads and writes the domain's IsSoundAlertWhenNoConnection flag.
                return _generalInfo.IsSoundAlertWhenNoConnection;
            }

            set
            {
                if (value != _generalInfo.IsSoundAlertWhenNoConnection)
                {
                    _generalInfo.IsSoundAlertWhenNoConnection = value;
                    IsDirty = true;

                    OnPropertyChanged(IsSoundAlertWhenNotConnectionPropertyName);
                }
            }
        }

        public string SupplyControlTimeSeconds
        {
            get
            {
                return _generalInfo.SupplyControlTimeSeconds.ToString();
            }

            set
            {
                // The value is edited and compared as text, so "07" counts as a change from 7: it
                // parses to the same byte but still marks the settings dirty. byte.Parse throws on
                // non-numeric text or values above 255, and the exception leaves GeneralInfo
                // unchanged.
                if (value != _generalInfo.SupplyControlTimeSeconds.ToString())
                {
                    _generalInfo.SupplyControlTimeSeconds = byte.Parse(value);
                    IsDirty = true;

                    OnPropertyChanged(SupplyControlTimeSecondsPropertyName);
                }
            }
        }

        public float DischargeVoltageMulByTen
        {
            get
            {
                // The voltage in tenths, rounded: 11.5 V reads as 115.
                return (float)Math.Round(_generalInfo.DischargeVoltage * 10.0F);
            }

            set
            {
                // Compares rounded tenths, so a value that rounds to the current one is ignored:
                // with 11.5 V stored, 115.4 rounds to 115 and nothing changes. On a change the
                // value is divided by ten but not rounded, so 115.6 stores 11.56.
                if (Math.Round(value) != Math.Round(_generalInfo.DischargeVoltage * 10.0F))
                {
                    var voltage = (value / 10.0F);
                    _generalInfo.DischargeVoltage = voltage;
                    IsDirty = true;

                    // Both notifications go out because the getters of both properties derive from
                    // the same stored voltage.
                    OnPropertyChanged(DischargeVoltageMulByTenPropertyName);
                    OnPropertyChanged(DischargeVoltageTextPropertyName);

                    _device.DischargeVoltageChanged();
                }
            }
        }

        public string DischargeVoltageText
        {
            get
            {
                // One decimal place in the current culture.
                return _generalInfo.DischargeVoltage.ToString("F1");
            }

            set
            {
                // Invalid text only records an error and leaves the voltage unchanged, so the
                // getter still shows the old value. Valid text, already rounded to one decimal,
                // goes through DischargeVoltageMulByTen and gets the same change check, dirty flag
                // and device call: "12.34" becomes 12.3 and is set as 123.
                var voltage = ParseDischargeVoltageText(value);

                if (voltage.HasValue)
                {
                    DischargeVoltageMulByTen = (voltage.Value * 10.0F);
                }
            }
        }

        public string DischargeTimeSeconds
        {
            get
            {
                return _generalInfo.DischargeTimeSeconds.ToString();
            }

            set
            {
                if (value != _generalInfo.DischargeTimeSeconds.ToString())
                {
                    // Same string comparison and byte.Parse rules as SupplyControlTimeSeconds.
                    _generalInfo.DischargeTimeSeconds = byte.Parse(value);
                    IsDirty = true;

                    OnPropertyChanged(DischargeTimeSecondsPropertyName);
                }
            }
        }

        /// <summary>
        /// Returns the wrapped GeneralInfo itself, carrying every edit made through this view
        /// model; null converts to null.
        /// </summary>
        public static explicit operator GeneralInfo(GeneralInfoViewModel generalInfoViewModel)
        {
            if (generalInfoViewModel == null)
            {
                return null;
            }

            return generalInfoViewModel._generalInfo;
        }

        private float? ParseDischargeVoltageText(string text)
        {
            try
            {
                // float.Parse uses the current culture, so the decimal separator follows the
                // user's locale. Null or non-numeric text throws and is caught below.
                var d = float.Parse(text);

                // Accepts 0 to 25.5 inclusive; outside that range an error is stored and null is
                // returned.
                if (d < 0.0F || d > 25.5)
                {
                    SetError(DischargeVoltageTextPropertyName, string.Format("Значение должно быть в диапазоне 0-{0:F1}.", 25.5));
                
                    return null;
                }
                else
                {
                    // Clearing the error on valid input removes any message left by an earlier bad
                    // entry.
                    SetError(DischargeVoltageTextPropertyName, null);
                    // Rounded to one decimal: 12.34 gives 12.3.
                    return (float)Math.Round(d, 1);
                }
            }
            catch (Exception ex)
            {
                // A parse failure's message becomes the error text for the field, and no value is
                // returned.
                SetError(DischargeVoltageTextPropertyName, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Gets the error message for the property with the given name.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                // Only these three names have errors. A binding that asks IDataErrorInfo about any
                // other property, including the settings above, gets an ArgumentException.
                switch (propertyName)
                {
                    case IdPropertyName:
                    case PasswordPropertyName:
                    case DischargeVoltageTextPropertyName:
                        return GetError(propertyName);
                }

                throw new ArgumentException("Неизвестное значение.", "propertyName");
            }
        }

        public string Error
        {
            get
            {
                // Reports the first non-null of the discharge voltage, Id and Password errors, in
                // that order; null when none is set.
                return GetError(DischargeVoltageTextPropertyName) ?? GetError(IdPropertyName) ?? GetError(PasswordPropertyName);
            }
        }
    }
}
