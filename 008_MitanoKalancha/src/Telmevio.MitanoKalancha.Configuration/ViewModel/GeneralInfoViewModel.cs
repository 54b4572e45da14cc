/*
 * Edits a GeneralInfo settings object for a bound view. Most setters write straight into the
 * wrapped model, return early when the value is unchanged, and otherwise set IsDirty and raise
 * PropertyChanged. Text fields are parsed and range-checked first; problems are recorded with
 * SetError and reported through IDataErrorInfo for the four validated properties. Some edits are
 * also pushed to the owning DeviceMitanoKalanchaViewModel: the discharge voltages, the
 * supply-presence and case-opening flags, and the device number, which is copied into the RS
 * integration entry marked as this device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MitanoKalancha.Configuration.DataAccess;
using Telmevio.MitanoKalancha.Configuration.Domain;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    public class GeneralInfoViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// The model that every property reads and writes; the explicit conversion near the end
        /// returns this same instance.
        /// </summary>
        private readonly GeneralInfo _generalInfo;
        /// <summary>
        /// Owner that is told about changes; used by Number, the discharge voltage setters and the
        /// two monitoring flags.
        /// </summary>
        private readonly DeviceMitanoKalanchaViewModel _device;
        /// <summary>
        /// Choices 0 through 64 from Enumerable.Range(0, 65), each pairing a number with its own
        /// text, e.g. 7 with "7". The array is built once for the whole type.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _razdelValues =
            (from n in Enumerable.Range(0, 65) select new KeyValuePair<ushort, string>((ushort)n, n.ToString())).ToArray();

        /// <summary>
        /// generalInfo must not be null; device is stored as given and is dereferenced only by the
        /// setters that notify or sync with it.
        /// </summary>
        public GeneralInfoViewModel(GeneralInfo generalInfo, DeviceMitanoKalanchaViewModel device)
        {
            _generalInfo = generalInfo ?? throw new ArgumentNullException(nameof(generalInfo));
            _device = device;
        }

        /// <summary>
        /// Every instance returns the same static array, so a change to its contents would be seen
        /// by all of them.
        /// </summary>
        public KeyValuePair<ushort, string>[] RazdelOptions => _razdelValues;

        /// <summary>
        /// Set to true when Id changes; nothing in this class clears it, so it stays true unless it
        /// is set from outside.
        /// </summary>
        public bool DeviceIdOrNumChanged { get; set; }

        /// <summary>
        /// Shown in dotted IPv4 form but stored in GeneralInfo as a number. Both directions pass
        /// through BitUtils.NetworkToHostOrder, so changing one conversion without the other
        /// changes which stored value a given dotted text maps to.
        /// </summary>
        public IPAddress Id
        {
            get
            {
                return new IPAddress(BitUtils.NetworkToHostOrder(_generalInfo.Id));
            }
            set
            {
                if (value == null)
                {
                    SetError(nameof(Id), "Неверный формат значения. Пример: \"0.0.1.2\".");
                }
                else
                {
                    // The error is cleared before the equality check, so re-entering the current
                    // Id still removes an earlier format error.
                    SetError(nameof(Id), null);

                    // GetAddressBytes returns the octets in network order, and BitConverter reads
                    // the first four in machine byte order before the NetworkToHostOrder
                    // conversion.
                    var localId = BitUtils.NetworkToHostOrder(BitConverter.ToUInt32(value.GetAddressBytes(), 0));
                    if (_generalInfo.Id == localId) return;
                    _generalInfo.Id = localId;
                    IsDirty = true;

                    DeviceIdOrNumChanged = true;
                    OnPropertyChanged(nameof(Id));
                }
            }
        }

        public string Number
        {
            get
            {
                // Plain ToString with no padding, so 42 displays as "42".
                return _generalInfo.Number.ToString();
            }

            set
            {
                // ParseNumberText records or clears the error itself; on invalid text it returns
                // null and the stored number stays as it was.
                var number = ParseNumberText(value);
                if (!number.HasValue) return;
                if (_generalInfo.Number == number.Value) return;
                _generalInfo.Number = number.Value;
                IsDirty = true;

                // Keeps the RS integration list in step: the first entry flagged IsThisDevice gets
                // the new number as text, so "0042" parses to 42 and is written as "42". With no
                // such entry, only the model changes.
                var thisDeviceConfiguration = _device.RsIntegrationConfig.RsDevicesConfigurations.FirstOrDefault(x => x.IsThisDevice);

                if (thisDeviceConfiguration != null)
                {
                    thisDeviceConfiguration.DeviceNumber = _generalInfo.Number.ToString();
                }

                OnPropertyChanged(nameof(Number));
            }
        }

        public bool IsJammDetectEnabled
        {
            get
            {
                return _generalInfo.IsJammDetectEnabled;
            }

            set
            {
                // An early return skips IsDirty, but nothing here resets IsDirty, so toggling a
                // flag and back still leaves the model dirty from the first change.
                if (_generalInfo.IsJammDetectEnabled == value) return;
                _generalInfo.IsJammDetectEnabled = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsJammDetectEnabled));
            }
        }

        public bool IsJammDetectSilent
        {
            get
            {
                return _generalInfo.IsJammDetectSilent;
            }

            set
            {
                if (_generalInfo.IsJammDetectSilent == value) return;
                _generalInfo.IsJammDetectSilent = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsJammDetectSilent));
            }
        }

        public bool IsJammDetectSirenaOn
        {
            get
            {
                return _generalInfo.IsJammDetectSirenaOn;
            }

            set
            {
                if (_generalInfo.IsJammDetectSirenaOn == value) return;
                _generalInfo.IsJammDetectSirenaOn = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsJammDetectSirenaOn));
            }
        }

        public bool IsJammDetectLampa1On
        {
            get
            {
                return _generalInfo.IsJammDetectLampa1On;
            }

            set
            {
                if (_generalInfo.IsJammDetectLampa1On == value) return;
                _generalInfo.IsJammDetectLampa1On = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsJammDetectLampa1On));
            }
        }

        public bool IsJammDetectLampa2On
        {
            get
            {
                return _generalInfo.IsJammDetectLampa2On;
            }

            set
            {
                if (_generalInfo.IsJammDetectLampa2On == value) return;
                _generalInfo.IsJammDetectLampa2On = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsJammDetectLampa2On));
            }
        }

        /// <summary>
        /// Builds a new three-element array on each get, with keys 1 to 3 labelled low, medium and
        /// high, of the same ushort type as JammDetectSensivity.
        /// </summary>
        public KeyValuePair<ushort, string>[] JammDetectSensivityOptions => new[]
            {
                new KeyValuePair<ushort, string>(1, "Низкая"),
                new KeyValuePair<ushort, string>(2, "Средняя"),
                new KeyValuePair<ushort, string>(3, "Высокая")
            };

        /// <summary>
        /// The setter itself does no range check and stores any ushort it receives.
        /// </summary>
        public ushort JammDetectSensivity
        {
            get
            {
                return _generalInfo.JammDetectSensivity;
            }

            set
            {
                if (value == _generalInfo.JammDetectSensivity) return;
                _generalInfo.JammDetectSensivity = value;
                IsDirty = true;

                OnPropertyChanged(nameof(JammDetectSensivity));
            }
        }

        public bool IsSupplyVoltageControlled1
        {
            get
            {
                return _generalInfo.IsSupplyVoltageControlled1;
            }

            set
            {
                if (value == _generalInfo.IsSupplyVoltageControlled1) return;
                _generalInfo.IsSupplyVoltageControlled1 = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSupplyVoltageControlled1));
            }
        }

        /// <summary>
        /// Zone and section numbers for both supplies, supply presence and case opening are plain
        /// ushorts that the setters store without a range check.
        /// </summary>
        public ushort IsSupplyVoltageZoneNum1
        {
            get
            {
                return _generalInfo.IsSupplyVoltageZoneNum1;
            }

            set
            {
                if (value == _generalInfo.IsSupplyVoltageZoneNum1) return;
                _generalInfo.IsSupplyVoltageZoneNum1 = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSupplyVoltageZoneNum1));
            }
        }

        public ushort IsSupplyVoltageSectionNum1
        {
            get
            {
                return _generalInfo.IsSupplyVoltageSectionNum1;
            }

            set
            {
                if (value == _generalInfo.IsSupplyVoltageSectionNum1) return;
                _generalInfo.IsSupplyVoltageSectionNum1 = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSupplyVoltageSectionNum1));
            }
        }

        /// <summary>
        /// The threshold times ten, rounded to a whole number, e.g. a stored 11.5 reads as 115.
        /// </summary>
        public float DischargeVoltageMulByTen1
        {
            get
            {
                return (float)Math.Round(_generalInfo.DischargeVoltage1 * 10);
            }

            set
            {
                // The comparison is on rounded tenths, so 117.6 against a stored 11.8 (118) counts
                // as no change. Otherwise the voltage becomes value/10 without rounding: 117.6
                // stores 11.76 while the getter reports 118.
                if (Math.Round(value) == Math.Round(_generalInfo.DischargeVoltage1 * 10)) return;
                var newValue = value / 10;
                _generalInfo.DischargeVoltage1 = newValue;
                IsDirty = true;

                // The scaled form and the text form come from the same field, so both are raised
                // to keep the two bound representations in step.
                OnPropertyChanged(nameof(DischargeVoltageMulByTen1));
                OnPropertyChanged(nameof(DischargeVoltageText1));

                // Tells the owner about the new threshold for supply 1, using the same (number,
                // voltage) pair that CurrentStateViewModel.DischargeVoltageChanged accepts.
                _device.DischargeVoltageChanged(1, newValue);
            }
        }

        public string DischargeVoltageText1
        {
            get
            {
                // "F1" in the current culture, so a stored 11.76 displays as "11.8".
                return _generalInfo.DischargeVoltage1.ToString("F1");
            }

            set
            {
                // Valid text such as "11.57" becomes 11.6, and ten times that goes through
                // DischargeVoltageMulByTen1, so storing, dirty marking and notifications all
                // happen there.
                var discVol = ParseDischargeVoltageText(value);
                if (!discVol.HasValue) return;
                DischargeVoltageMulByTen1 = discVol.Value * 10;
            }
        }

        /// <summary>
        /// Exposes a byte field as text; the equality check compares against the field's current
        /// text form.
        /// </summary>
        public string DischargeTimeSeconds1
        {
            get
            {
                return _generalInfo.DischargeTimeSeconds1.ToString();
            }

            set
            {
                if (value == _generalInfo.DischargeTimeSeconds1.ToString()) return;
                // byte.Parse throws on non-numeric text or anything above 255 before the
                // assignment, so a bad entry leaves the stored value as it was and the exception
                // leaves the setter.
                _generalInfo.DischargeTimeSeconds1 = byte.Parse(value);
                IsDirty = true;

                OnPropertyChanged(nameof(DischargeTimeSeconds1));
            }
        }

        public bool IsSoundAlertWhenLowBattery1
        {
            get
            {
                return _generalInfo.IsSoundAlertWhenLowBattery1;
            }

            set
            {
                if (_generalInfo.IsSoundAlertWhenLowBattery1 == value) return;
                _generalInfo.IsSoundAlertWhenLowBattery1 = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSoundAlertWhenLowBattery1));
            }
        }

        /// <summary>
        /// The second-supply properties behave like the first-supply ones above, working on the
        /// ...2 fields.
        /// </summary>
        public bool IsSupplyVoltageControlled2
        {
            get
            {
                return _generalInfo.IsSupplyVoltageControlled2;
            }

            set
            {
                if (value == _generalInfo.IsSupplyVoltageControlled2) return;
                _generalInfo.IsSupplyVoltageControlled2 = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSupplyVoltageControlled2));
            }
        }

        public ushort IsSupplyVoltageZoneNum2
        {
            get
            {
                return _generalInfo.IsSupplyVoltageZoneNum2;
            }

            set
            {
                if (value == _generalInfo.IsSupplyVoltageZoneNum2) return;
                _generalInfo.IsSupplyVoltageZoneNum2 = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSupplyVoltageZoneNum2));
            }
        }

        public ushort IsSupplyVoltageSectionNum2
        {
            get
            {
                return _generalInfo.IsSupplyVoltageSectionNum2;
            }

            set
            {
                if (value == _generalInfo.IsSupplyVoltageSectionNum2) return;
                _generalInfo.IsSupplyVoltageSectionNum2 = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSupplyVoltageSectionNum2));
            }
        }

        /// <summary>
        /// Same scaling and rounded comparison as DischargeVoltageMulByTen1, reported to the owner
        /// as supply 2.
        /// </summary>
        public float DischargeVoltageMulByTen2
        {
            get
            {
                return (float)Math.Round(_generalInfo.DischargeVoltage2 * 10);
            }

            set
            {
                if (Math.Round(value) == Math.Round(_generalInfo.DischargeVoltage2 * 10)) return;
                var newValue = value / 10;
                _generalInfo.DischargeVoltage2 = newValue;
                IsDirty = true;

                OnPropertyChanged(nameof(DischargeVoltageMulByTen2));
                OnPropertyChanged(nameof(DischargeVoltageText2));

                _device.DischargeVoltageChanged(2, newValue);
            }
        }

        /// <summary>
        /// Goes through DischargeVoltageMulByTen2 just as DischargeVoltageText1 does for supply 1.
        /// </summary>
        public string DischargeVoltageText2
        {
            get
            {
                return _generalInfo.DischargeVoltage2.ToString("F1");
            }

            set
            {
                var discVol = ParseDischargeVoltageText(value);
                if (!discVol.HasValue) return;
                DischargeVoltageMulByTen2 = discVol.Value * 10;
            }
        }

        /// <summary>
        /// Same text-over-byte handling and byte.Parse exceptions as DischargeTimeSeconds1.
        /// </summary>
        public string DischargeTimeSeconds2
        {
            get
            {
                return _generalInfo.DischargeTimeSeconds2.ToString();
            }

            set
            {
                if (value == _generalInfo.DischargeTimeSeconds2.ToString()) return;
                _generalInfo.DischargeTimeSeconds2 = byte.Parse(value);
                IsDirty = true;

                OnPropertyChanged(nameof(DischargeTimeSeconds2));
            }
        }

        public bool IsSoundAlertWhenLowBattery2
        {
            get
            {
                return _generalInfo.IsSoundAlertWhenLowBattery2;
            }

            set
            {
                if (_generalInfo.IsSoundAlertWhenLowBattery2 == value) return;
                _generalInfo.IsSoundAlertWhenLowBattery2 = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSoundAlertWhenLowBattery2));
            }
        }

        public bool IsSupplyPresenceControlled
        {
            get
            {
                return _generalInfo.IsSupplyPresenceControlled;
            }

            set
            {
                if (value == _generalInfo.IsSupplyPresenceControlled) return;
                _generalInfo.IsSupplyPresenceControlled = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSupplyPresenceControlled));
                // The owner is notified only after the flag is written, and the call passes no
                // value.
                _device.IsSupplyPresenceControlledChanged();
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
                if (value == _generalInfo.IsSupplyPresenceZoneNum) return;
                _generalInfo.IsSupplyPresenceZoneNum = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSupplyPresenceZoneNum));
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
                if (value == _generalInfo.IsSupplyPresenceSectionNum) return;
                _generalInfo.IsSupplyPresenceSectionNum = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSupplyPresenceSectionNum));
            }
        }

        public bool IsCaseOpeningControlled
        {
            get
            {
                return _generalInfo.IsCaseOpeningControlled;
            }

            set
            {
                if (value == _generalInfo.IsCaseOpeningControlled) return;
                _generalInfo.IsCaseOpeningControlled = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsCaseOpeningControlled));
                // As with supply presence, the owner hears of the change only after the flag is
                // stored; CurrentStateViewModel.CaseOpeningControledChanged likewise takes no
                // value and reads the flag when its properties are fetched.
                _device.IsCaseOpeningControlledChanged();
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
                if (value == _generalInfo.IsCaseOpeningZoneNum) return;
                _generalInfo.IsCaseOpeningZoneNum = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsCaseOpeningZoneNum));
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
                if (value == _generalInfo.IsCaseOpeningSectionNum) return;
                _generalInfo.IsCaseOpeningSectionNum = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsCaseOpeningSectionNum));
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
                if (_generalInfo.IsSoundAlertAlarm220V == value) return;
                _generalInfo.IsSoundAlertAlarm220V = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSoundAlertAlarm220V));
            }
        }

        public bool NotArmedIfAlarm220V
        {
            get
            {
                return _generalInfo.NotArmedIfAlarm220V;
            }

            set
            {
                if (_generalInfo.NotArmedIfAlarm220V == value) return;
                _generalInfo.NotArmedIfAlarm220V = value;
                IsDirty = true;

                OnPropertyChanged(nameof(NotArmedIfAlarm220V));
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
                if (_generalInfo.IsSoundAlertTamper == value) return;
                _generalInfo.IsSoundAlertTamper = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSoundAlertTamper));
            }
        }

        /// <summary>
        /// The bound name says NotConnection while the model field is IsSoundAlertWhenNoConnection;
        /// renaming either side must keep this mapping.
        /// </summary>
        public bool IsSoundAlertWhenNotConnection
        {
            get
            {
                return _generalInfo.IsSoundAlertWhenNoConnection;
            }

            set
            {
                if (value == _generalInfo.IsSoundAlertWhenNoConnection) return;
                _generalInfo.IsSoundAlertWhenNoConnection = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSoundAlertWhenNotConnection));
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
                if (value == _generalInfo.IsSoundAlertWhenArmDisarm) return;
                _generalInfo.IsSoundAlertWhenArmDisarm = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsSoundAlertWhenArmDisarm));
            }
        }

        /// <summary>
        /// Same text-over-byte handling as the discharge times: byte.Parse throws on bad text or
        /// text above 255 before anything is stored.
        /// </summary>
        public string SupplyControlTimeSeconds
        {
            get
            {
                return _generalInfo.SupplyControlTimeSeconds.ToString();
            }

            set
            {
                if (value == _generalInfo.SupplyControlTimeSeconds.ToString()) return;
                _generalInfo.SupplyControlTimeSeconds = byte.Parse(value);
                IsDirty = true;

                OnPropertyChanged(nameof(SupplyControlTimeSeconds));
            }
        }

        /// <summary>
        /// Stored in seconds with no range check; GprsPingTimerSecondsOptions lists labelled values
        /// from 30 to 600.
        /// </summary>
        public ushort GprsPingTimerSeconds
        {
            get
            {
                return _generalInfo.GprsPingTimerSeconds;
            }

            set
            {
                if (value == _generalInfo.GprsPingTimerSeconds) return;
                _generalInfo.GprsPingTimerSeconds = value;
                IsDirty = true;

                OnPropertyChanged(nameof(GprsPingTimerSeconds));
            }
        }

        /// <summary>
        /// The three sensor configuration values follow the plain pattern and have no range check.
        /// </summary>
        public ushort SensorConfigurationAlarmCount
        {
            get {
                return _generalInfo.SensorConfigurationAlarmCount;
            }
            set {
                if (value == _generalInfo.SensorConfigurationAlarmCount) return;
                _generalInfo.SensorConfigurationAlarmCount = value;
                IsDirty = true;

                OnPropertyChanged(nameof(SensorConfigurationAlarmCount));
            }
        }

        public ushort SensorConfigurationBlockTime
        {
            get {
                return _generalInfo.SensorConfigurationBlockTime;
            }
            set {
                if (value == _generalInfo.SensorConfigurationBlockTime) return;
                _generalInfo.SensorConfigurationBlockTime = value;
                IsDirty = true;

                OnPropertyChanged(nameof(SensorConfigurationBlockTime));
            }
        }

        public ushort SensorConfigurationUnblockTime
        {
            get {
                return _generalInfo.SensorConfigurationUnblockTime;
            }
            set {
                if (value == _generalInfo.SensorConfigurationUnblockTime) return;
                _generalInfo.SensorConfigurationUnblockTime = value;
                IsDirty = true;

                OnPropertyChanged(nameof(SensorConfigurationUnblockTime));
            }
        }

        /// <summary>
        /// Twenty fixed choices from 30 to 600 seconds in 30-second steps, labelled in seconds or
        /// minutes, e.g. 90 as 1.5 minutes. A new array is built on each get.
        /// </summary>
        public KeyValuePair<ushort, string>[] GprsPingTimerSecondsOptions => new[]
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
                new KeyValuePair<ushort, string>(600, "10 мин")
            };

        /// <summary>
        /// Returns the wrapped GeneralInfo itself, carrying every edit made through this view
        /// model, and null for a null argument.
        /// </summary>
        public static explicit operator GeneralInfo(GeneralInfoViewModel generalInfoViewModel)
        {
            if (generalInfoViewModel == null)
            {
                return null;
            }

            return generalInfoViewModel._generalInfo;
        }

        /// <summary>
        /// Shared by both voltage text setters. CallerMemberName fills propertyName with the
        /// calling property, e.g. DischargeVoltageText2, so the error is stored under the key the
        /// indexer reports.
        /// </summary>
        float? ParseDischargeVoltageText(string text, [CallerMemberName] string propertyName = null)
        {
            try
            {
                // byte.MaxValue / 10 gives 25.5, the upper bound also shown in the range message.
                const float maxVoltage = ((float)byte.MaxValue) / 10;
                // float.Parse uses the current culture and throws on null, empty or malformed
                // text; the catch below turns the exception message into the property error.
                var parsedValue = float.Parse(text);
                if (parsedValue < 0f || parsedValue > maxVoltage)
                {
                    SetError(propertyName, $"Значение должно быть в диапазоне 0-{maxVoltage:F1}.");
                    return null;
                }
                SetError(propertyName, null);
                // Math.Round to one decimal, e.g. 11.57 becomes 11.6; the caller then multiplies
                // by ten.
                return (float)Math.Round(parsedValue, 1);
            }
            catch (Exception exc)
            {
                SetError(propertyName, exc.Message);
                return null;
            }
        }

        /// <summary>
        /// TryParse already rejects non-numeric, negative and above-65535 text; the extra check
        /// narrows the range to 1–9999, so "0" and "10000" both record the error and return null.
        /// The error is always filed under Number.
        /// </summary>
        ushort? ParseNumberText(string text)
        {
            if (!ushort.TryParse(text, out var num) || num < 1 || num > 9999)
            {
                SetError(nameof(Number), "Значение должно быть в диапазоне 1-9999.");
                return null;
            }
            SetError(nameof(Number), null);
            return num;
        }

        #region IDataErrorInfo members

        #region IDataErrorInfo public members

        /// <summary>
        /// Only the four properties with parsing validation are answered, and any other name throws
        /// ArgumentException. A new validated property therefore needs a case here and in Error.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case nameof(DischargeVoltageText1):
                    case nameof(DischargeVoltageText2):
                    case nameof(Id):
                    case nameof(Number):
                        return GetError(propertyName);
                    default:
                        throw new ArgumentException("Неизвестное значение.", nameof(propertyName));
                }
            }
        }

        /// <summary>
        /// Returns the first recorded error in a fixed order (voltage 1, voltage 2, Id, Number), or
        /// null when all four lookups return null.
        /// </summary>
        public string Error
        {
            get
            {
                return GetError(nameof(DischargeVoltageText1))
                    ?? GetError(nameof(DischargeVoltageText2))
                    ?? GetError(nameof(Id))
                    ?? GetError(nameof(Number));
            }
        }

        #endregion

        #endregion
    }
}
