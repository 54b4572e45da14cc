/*
 * Wraps one GeneralInfo object so a bound UI can edit it. Each property reads straight from that
 * object. Each setter parses or compares the incoming value, writes it back only when it changed,
 * sets IsDirty and raises PropertyChanged. Text fields (ID, coordinates, ports, addresses, APN) go
 * through private parsers that record or clear a per-property message with SetError, and the
 * IDataErrorInfo indexer and Error read those messages back with GetError. Static value/label
 * arrays feed the selection lists, while a nested AlarmsEnableMaskViewModel edits the same
 * GeneralInfo and its dirty state is folded into IsDirty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SdzV3.Configuration.Domain;

namespace Telmevio.SdzV3.Configuration.ViewModel
{
    /// <summary>
    /// Rejected text keeps its error message while the model keeps its last accepted value. The APN
    /// is the exception: it is stored even when flagged.
    /// </summary>
    public class GeneralInfoViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// The edited domain object. Every property reads and writes it directly, so changes are
        /// visible at once to AlarmsMask and to whatever the explicit cast hands it to.
        /// </summary>
        private readonly GeneralInfo _generalInfo;
        /// <summary>
        /// Read only by the two software-version flags below.
        /// </summary>
        private readonly DeviceSDZViewModel _device;

        /// <summary>
        /// Choices for GprsPingIntervalHours, keyed in hours from 1 to 168 (a week). The key is
        /// stored as-is and the string is only the display label.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _gprsPingIntervalHoursValues =
        {
            new KeyValuePair<ushort, string>(1, "1 час"),
            new KeyValuePair<ushort, string>(2, "2 часа"),
            new KeyValuePair<ushort, string>(4, "4 часа"),
            new KeyValuePair<ushort, string>(8, "8 часов"), 
            new KeyValuePair<ushort, string>(12, "12 часов"), 
            new KeyValuePair<ushort, string>(16, "16 часов"),
            new KeyValuePair<ushort, string>(24, "24 часа (1 день)"),
            new KeyValuePair<ushort, string>(48, "2 дня"),
            new KeyValuePair<ushort, string>(72, "3 дня"),
            new KeyValuePair<ushort, string>(168, "7 дней"),
        };

        /// <summary>
        /// The array is static, so every instance returns the same one.
        /// </summary>
        public KeyValuePair<ushort, string>[] GprsPingIntervalHoursOptions
        {
            get { return _gprsPingIntervalHoursValues; }
        }

        /// <summary>
        /// SendRetryInterval choices keyed in seconds: 60 is one minute and 7200 is two hours.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _sendRetryIntervalValues =
        {
            new KeyValuePair<ushort, string>(60, "1 минута"),
            new KeyValuePair<ushort, string>(120, "2 минуты"),
            new KeyValuePair<ushort, string>(300, "5 минут"),
            new KeyValuePair<ushort, string>(600, "10 минут"),
            new KeyValuePair<ushort, string>(1200, "20 минут"),
            new KeyValuePair<ushort, string>(1800, "30 минут"),
            new KeyValuePair<ushort, string>(2400, "40 минут"),
            new KeyValuePair<ushort, string>(3600, "1 час"),
            new KeyValuePair<ushort, string>(7200, "2 часа"),
        };

        public KeyValuePair<ushort, string>[] SendRetryIntervalOptions
        {
            get { return _sendRetryIntervalValues; }
        }

        /// <summary>
        /// Battery-percentage choices from 5 to 90 in steps of 5, where key and label carry the
        /// same number.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _batteryLevelsValues = new[]
        {
            new KeyValuePair<ushort, string>(5, "5%"),
            new KeyValuePair<ushort, string>(10, "10%"),
            new KeyValuePair<ushort, string>(15, "15%"),
            new KeyValuePair<ushort, string>(20, "20%"), 
            new KeyValuePair<ushort, string>(25, "25%"), 
            new KeyValuePair<ushort, string>(30, "30%"),
            new KeyValuePair<ushort, string>(35, "35%"),
            new KeyValuePair<ushort, string>(40, "40%"),
            new KeyValuePair<ushort, string>(45, "45%"),
            new KeyValuePair<ushort, string>(50, "50%"),
            new KeyValuePair<ushort, string>(55, "55%"),
            new KeyValuePair<ushort, string>(60, "60%"),
            new KeyValuePair<ushort, string>(65, "65%"),
            new KeyValuePair<ushort, string>(70, "70%"),
            new KeyValuePair<ushort, string>(75, "75%"),
            new KeyValuePair<ushort, string>(80, "80%"),
            new KeyValuePair<ushort, string>(85, "85%"),
            new KeyValuePair<ushort, string>(90, "90%")
        };

        public KeyValuePair<ushort, string>[] BatteryLevelsOptions
        {
            get { return _batteryLevelsValues; }
        }

        /// <summary>
        /// FrameCollectingInterval choices in hours. Key 0 is the entry labelled as having no
        /// interval, and the rest run from 1 to 168 hours.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _frameCollectingIntervalValues =
        {
            new KeyValuePair<ushort, string>(0, "Без интервала"),
            new KeyValuePair<ushort, string>(1, "1 час"),
            new KeyValuePair<ushort, string>(2, "2 часа"),
            new KeyValuePair<ushort, string>(3, "3 часа"),
            new KeyValuePair<ushort, string>(4, "4 часа"), 
            new KeyValuePair<ushort, string>(8, "8 часов"), 
            new KeyValuePair<ushort, string>(12, "12 часов"), 
            new KeyValuePair<ushort, string>(24, "24 часа (1 день)"),
            new KeyValuePair<ushort, string>(48, "2 дня"),
            new KeyValuePair<ushort, string>(72, "3 дня"),
            new KeyValuePair<ushort, string>(168, "7 дней"),
        };

        public KeyValuePair<ushort, string>[] FrameCollectingIntervalOptions
        {
            get { return _frameCollectingIntervalValues; }
        }

        /// <summary>
        /// DataCollectingPeriod choices in hours, from 1 to 24.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _dataCollectingPeriodValues =
        {
            new KeyValuePair<ushort, string>(1, "1 час"),
            new KeyValuePair<ushort, string>(2, "2 часа"),
            new KeyValuePair<ushort, string>(3, "3 часа"),
            new KeyValuePair<ushort, string>(4, "4 часа"),
            new KeyValuePair<ushort, string>(8, "8 часов"),
            new KeyValuePair<ushort, string>(12, "12 часов"),
            new KeyValuePair<ushort, string>(24, "24 часа")
        };

        public KeyValuePair<ushort, string>[] DataCollectingPeriodOptions
        {
            get { return _dataCollectingPeriodValues; }
        }

        /// <summary>
        /// DataCollectingInterval choices in seconds, from 1 up to 43200 (12 hours). The largest
        /// still fits a ushort, whose maximum is 65535.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _dataCollectingIntervalValues =
        {
            new KeyValuePair<ushort, string>(1, "1 секунда"),
            new KeyValuePair<ushort, string>(5, "5 секунд"),
            new KeyValuePair<ushort, string>(10, "10 секунд"),
            new KeyValuePair<ushort, string>(30, "30 секунд"),
            new KeyValuePair<ushort, string>(60, "1 минута"), 
            new KeyValuePair<ushort, string>(600, "10 минут"),
            new KeyValuePair<ushort, string>(1800, "30 минут"),
            new KeyValuePair<ushort, string>(3600, "1 час"),
            new KeyValuePair<ushort, string>(7200, "2 часа"), 
            new KeyValuePair<ushort, string>(10800, "3 часа"), 
            new KeyValuePair<ushort, string>(18000, "5 часов"),
            new KeyValuePair<ushort, string>(36000, "10 часов"),
            new KeyValuePair<ushort, string>(43200, "12 часов"),
        };

        public KeyValuePair<ushort, string>[] DataCollectingIntervalOptions
        {
            get { return _dataCollectingIntervalValues; }
        }

        /// <summary>
        /// Door sensor codes stored in DoorControllerType: 0 is the normally open contact and 1 the
        /// normally closed one.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _doorControllerTypesValues =
        {
            new KeyValuePair<ushort, string>(0, "Нормально разомкнутый"),
            new KeyValuePair<ushort, string>(1, "Нормально замкнутый")
        };

        public KeyValuePair<ushort, string>[] DoorControllerTypesOptions
        {
            get { return _doorControllerTypesValues; }
        }

        /// <summary>
        /// Built from i = 0..15 divided by -10.0, giving 0, -0.1, -0.2 … -1.5 volts. The
        /// interpolated label uses the current culture, so its decimal separator follows system
        /// settings.
        /// </summary>
        private static readonly KeyValuePair<double, string>[] _potentialValues = Enumerable
            .Range(0, 16)
            .Select(i => new KeyValuePair<double, string>(i / -10.0, $"{i / -10.0} В"))
            .ToArray();

        public KeyValuePair<double, string>[] PotentialValues
        {
            get { return _potentialValues; }
        }
        
        /// <summary>
        /// Range(3, 13) yields 3..15 minutes. The key is converted to seconds (3 → 180, 15 → 900),
        /// while the label keeps minutes.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _highPotentialTimeValues = Enumerable
            .Range(3, 13)
            .Select(i => new KeyValuePair<ushort, string>((ushort)(i * 60), $"{i} мин"))
            .ToArray();

        public KeyValuePair<ushort, string>[] HighPotentialTimeValues
        {
            get { return _highPotentialTimeValues; }
        }

        public GeneralInfoViewModel(
            GeneralInfo generalInfo, 
            DeviceSDZViewModel device)
        {
            // GeneralInfo is mandatory because every property dereferences it; device is stored
            // without a check.
            _generalInfo = generalInfo ?? throw new ArgumentNullException(nameof(generalInfo));
            _device = device;
            // The mask wraps the same GeneralInfo, so alarm edits end up in the object the
            // explicit cast returns.
            AlarmsMask = new AlarmsEnableMaskViewModel(_generalInfo);
            // The mask keeps its own dirty flag. This handler re-raises IsDirty here whenever the
            // mask's IsDirty changes, since the overridden IsDirty getter depends on it and
            // bindings would otherwise not refresh.
            AlarmsMask.PropertyChanged +=
                (sender, args) =>
                {
                    if (args.PropertyName.Equals(ViewModelExtensions.GetPropertyName(() => AlarmsMask.IsDirty)))
                    {
                        OnPropertyChanged(ViewModelExtensions.GetPropertyName(() => IsDirty));
                    }
                };
        }

        /// <summary>
        /// True only when the device reports software version 2. SoftwareVersion3 tests for 3, and
        /// any other version makes both false.
        /// </summary>
        public bool SoftwareVersion2
        {
            get { return _device.SoftwareVersion == 2; }
        }

        public bool SoftwareVersion3
        {
            get { return _device.SoftwareVersion == 3; }
        }


        /// <summary>
        /// Shown as decimal text. The setter accepts text only after ParseIDText has checked the
        /// 1–9999 range.
        /// </summary>
        public string Id
        {
            get { return _generalInfo.Id.ToString(); }
            set
            {
                // Invalid text gives null after ParseIDText has stored an error, so the model
                // keeps its previous id while the UI shows the message.
                var val = ParseIDText(value);

                if (!val.HasValue)
                {
                    return;
                }

                // Re-entering the current id has already cleared any error above, but it raises no
                // change and leaves IsDirty alone.
                if (_generalInfo.Id == val.Value)
                {
                    return;
                }

                _generalInfo.Id = val.Value;
                IsDirty = true;
                OnPropertyChanged(nameof(Id));
            }
        }

        public string GPSLat
        {
            // The whole part is padded to two digits and the fraction to four: Hi 5 and Low 750
            // display as "05.0750".
            get { return $"{_generalInfo.GPSLatHi:00}.{_generalInfo.GPSLatLow:0000}"; }
            set
            {
                // Blank input returns null without touching the error; ParseGPSCoord explains how
                // the fraction is scaled.
                var coords = ParseGPSCoord(value, "GPSLat");

                if (coords == null)
                {
                    return;
                }

                // Both halves are compared, so changing only the fractional part still counts as a
                // change.
                if (_generalInfo.GPSLatHi == coords.Item1 && _generalInfo.GPSLatLow == coords.Item2)
                {
                    return;
                }

                _generalInfo.GPSLatHi = coords.Item1;
                _generalInfo.GPSLatLow = coords.Item2;

                IsDirty = true;
                OnPropertyChanged(nameof(GPSLat));
            }
        }

        public string GPSLong
        {
            // Same format and parsing as GPSLat, applied to the longitude pair.
            get { return $"{_generalInfo.GPSLongHi:00}.{_generalInfo.GPSLongLow:0000}"; }
            set
            {
                var coords = ParseGPSCoord(value, "GPSLong");

                if (coords == null)
                {
                    return;
                }

                if (_generalInfo.GPSLongHi == coords.Item1 && _generalInfo.GPSLongLow == coords.Item2)
                {
                    return;
                }

                _generalInfo.GPSLongHi = coords.Item1;
                _generalInfo.GPSLongLow = coords.Item2;
                IsDirty = true;
                OnPropertyChanged(nameof(GPSLong));
            }
        }

        public IPAddress PrimaryServerIP
        {
            get { return _generalInfo.PrimaryServerIP; }
            set
            {
                // A null address is reported as a required-field error and leaves the stored
                // address unchanged.
                if (value == null)
                {
                    SetError(nameof(PrimaryServerIP), "Необходимо указать IP-адрес. Пример: \"127.40.117.3\".");
                    return;
                }

                // The error is cleared before the equality check, so a valid address equal to the
                // current one still removes an earlier message.
                SetError(nameof(PrimaryServerIP), null);

                // IPAddress.Equals compares address values, so a new instance holding the same
                // address doesn't mark the view model dirty.
                if (_generalInfo.PrimaryServerIP.Equals(value))
                {
                    return;
                }

                _generalInfo.PrimaryServerIP = value;
                IsDirty = true;
                OnPropertyChanged(nameof(PrimaryServerIP));
            }
        }

        public string PrimaryServerPort
        {
            get { return _generalInfo.PrimaryServerPort.ToString(); }
            set
            {
                // Input is trimmed first, so "8080 " is accepted as 8080. The property name tells
                // ParsePortString which field's error to set, and any other name makes it throw.
                var val = ParsePortString(value.Trim(), nameof(PrimaryServerPort));

                if (!val.HasValue)
                {
                    return;
                }

                if (_generalInfo.PrimaryServerPort == val.Value)
                {
                    return;
                }

                _generalInfo.PrimaryServerPort = val.Value;
                IsDirty = true;
                OnPropertyChanged(nameof(PrimaryServerPort));
            }
        }

        public IPAddress SecondaryServerIP
        {
            get { return _generalInfo.SecondaryServerIP; }
            set
            {
                // Same rules as PrimaryServerIP, applied to the secondary server's address.
                if (value == null)
                {
                    SetError(nameof(SecondaryServerIP), "Необходимо указать IP-адрес. Пример: \"127.40.117.3\".");
                    return;
                }

                SetError(nameof(SecondaryServerIP), null);

                if (_generalInfo.SecondaryServerIP.Equals(value))
                {
                    return;
                }

                _generalInfo.SecondaryServerIP = value;
                IsDirty = true;
                OnPropertyChanged(nameof(SecondaryServerIP));
            }
        }

        public string SecondaryServerPort
        {
            get { return _generalInfo.SecondaryServerPort.ToString(); }
            set
            {
                // Same trimming and parsing as PrimaryServerPort, with errors filed under
                // SecondaryServerPort.
                var val = ParsePortString(value.Trim(), nameof(SecondaryServerPort));

                if (!val.HasValue)
                {
                    return;
                }

                if (_generalInfo.SecondaryServerPort == val.Value)
                {
                    return;
                }

                _generalInfo.SecondaryServerPort = val.Value;
                IsDirty = true;
                OnPropertyChanged(nameof(SecondaryServerPort));
            }
        }

        /// <summary>
        /// The numeric settings from here on don't pass through a parser. Each setter only skips an
        /// unchanged value, writes the model and flags it dirty, so any ushort is accepted.
        /// </summary>
        public ushort SendRetryCount
        {
            get { return _generalInfo.SendRetryCount; }
            set
            {
                if (value == _generalInfo.SendRetryCount)
                {
                    return;
                }
                _generalInfo.SendRetryCount = value;
                IsDirty = true;
                OnPropertyChanged(nameof(SendRetryCount));
            }
        }

        public ushort SendRetryInterval
        {
            get { return _generalInfo.SendRetryInterval; }
            set
            {
                if (value == _generalInfo.SendRetryInterval)
                {
                    return;
                }
                _generalInfo.SendRetryInterval = value;
                IsDirty = true;
                OnPropertyChanged(nameof(SendRetryInterval));
            }
        }

        public ushort LowPingBatteryLvl
        {
            get { return _generalInfo.LowPingBatteryLvl; }
            set
            {
                if (value == _generalInfo.LowPingBatteryLvl)
                {
                    return;
                }
                _generalInfo.LowPingBatteryLvl = value;
                IsDirty = true;
                OnPropertyChanged(nameof(LowPingBatteryLvl));
            }
        }

        /// <summary>
        /// Wraps a model field with a different name, GeneralInfo.PingInterval, in the hours listed
        /// in GprsPingIntervalHoursOptions.
        /// </summary>
        public ushort GprsPingIntervalHours
        {
            get { return _generalInfo.PingInterval; }
            set
            {
                if (value == _generalInfo.PingInterval)
                {
                    return;
                }
                _generalInfo.PingInterval = value;
                IsDirty = true;
                OnPropertyChanged(nameof(GprsPingIntervalHours));
            }
        }

        public ushort HighDataCollectingBatteryLvl
        {
            get { return _generalInfo.HighDataCollectingBatteryLvl; }
            set
            {
                if (value == _generalInfo.HighDataCollectingBatteryLvl)
                {
                    return;
                }
                _generalInfo.HighDataCollectingBatteryLvl = value;
                IsDirty = true;
                OnPropertyChanged(nameof(HighDataCollectingBatteryLvl));
            }
        }

        /// <summary>
        /// 0 is a legitimate value here: it is the "without interval" option in
        /// FrameCollectingIntervalOptions.
        /// </summary>
        public ushort FrameCollectingInterval
        {
            get { return _generalInfo.FrameCollectingInterval; }
            set
                {
                    if (value == _generalInfo.FrameCollectingInterval)
                    {
                        return;
                    }
                    _generalInfo.FrameCollectingInterval = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(FrameCollectingInterval));
                }
        }

        /// <summary>
        /// Seconds, matching the keys of DataCollectingIntervalOptions.
        /// </summary>
        public ushort DataCollectingInterval
        {
            get { return _generalInfo.DataCollectingInterval; }
            set
            {
                if (value == _generalInfo.DataCollectingInterval)
                {
                    return;
                }
                _generalInfo.DataCollectingInterval = value;
                IsDirty = true;
                OnPropertyChanged(nameof(DataCollectingInterval));
            }
        }

        /// <summary>
        /// Hours, matching the keys of DataCollectingPeriodOptions.
        /// </summary>
        public ushort DataCollectingPeriod
        {
            get { return _generalInfo.DataCollectingPeriod; }
            set
            {
                if (value == _generalInfo.DataCollectingPeriod)
                {
                    return;
                }
                _generalInfo.DataCollectingPeriod = value;
                IsDirty = true;
                OnPropertyChanged(nameof(DataCollectingPeriod));
            }
        }

        public ushort Shunt
        {
            get { return _generalInfo.Shunt; }
            set
            {
                if (value == _generalInfo.Shunt)
                {
                    return;
                }
                _generalInfo.Shunt = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Shunt));
            }
        }

        public string SimApn
        {
            get { return _generalInfo.SimApn; }
            set
            {
                // Trimmed before validation and storage. An empty or whitespace-only entry gets an
                // error from ValidateApnString.
                var trimVal = value.Trim();
                // Validation only sets or clears the message; it doesn't prevent the assignment
                // below, so an empty APN still reaches the model.
                ValidateApnString(trimVal, nameof(SimApn));

                if (_generalInfo.SimApn == trimVal)
                {
                    return;
                }
                _generalInfo.SimApn = trimVal;
                IsDirty = true;
                OnPropertyChanged(nameof(SimApn));
            }
        }

        public string SimLogin
        {
            get { return _generalInfo.SimLogin; }
            set
            {
                // Trimmed, then stored without further checks, so an empty login is accepted.
                value = value.Trim();

                if (_generalInfo.SimLogin == value)
                {
                    return;
                }
                _generalInfo.SimLogin = value;
                IsDirty = true;
                OnPropertyChanged(nameof(SimLogin));
            }
        }

        public string SimPassword
        {
            get { return _generalInfo.SimPassword; }
            set
            {
                // Handled like SimLogin: trimmed, not validated.
                value = value.Trim();

                if (_generalInfo.SimPassword == value)
                {
                    return;
                }
                _generalInfo.SimPassword = value;
                IsDirty = true;
                OnPropertyChanged(nameof(SimPassword));
            }
        }

        public bool DoorControlEnable
        {
            get { return _generalInfo.DoorControlEnable; }
            set
            {
                if (value == _generalInfo.DoorControlEnable)
                {
                    return;
                }

                _generalInfo.DoorControlEnable = value;
                IsDirty = true;

                // GetPropertyName over the lambda yields the property's own name, the same string
                // nameof would give.
                OnPropertyChanged(ViewModelExtensions.GetPropertyName(() => DoorControlEnable));
            }
        }

        /// <summary>
        /// Holds one of the codes from DoorControllerTypesOptions.
        /// </summary>
        public ushort DoorControllerType
        {
            get { return _generalInfo.DoorControllerType; }
            set
            {
                if (value == _generalInfo.DoorControllerType)
                {
                    return;
                }

                _generalInfo.DoorControllerType = value;
                IsDirty = true;

                OnPropertyChanged(ViewModelExtensions.GetPropertyName(() => DoorControllerType));
            }
        }

        /// <summary>
        /// Created once in the constructor, so bindings and the IsDirty handler keep referring to
        /// the same instance.
        /// </summary>
        public AlarmsEnableMaskViewModel AlarmsMask { get; private set; }

        public double HighPotentialValue
        {
            get { return _generalInfo.HighPotentialValue; }
            set
            {
                // Compared within 0.001 rather than with ==, because the option values come from
                // division and may differ from the stored double in the last bits. The 0.1 spacing
                // between options keeps real changes well outside that tolerance.
                if (Math.Abs(_generalInfo.HighPotentialValue - value) < 0.001)
                {
                    return;
                }
                _generalInfo.HighPotentialValue = value;
                IsDirty = true;
                OnPropertyChanged(nameof(HighPotentialValue));
            }
        }

        /// <summary>
        /// Seconds, as in HighPotentialTimeValues (180 to 900).
        /// </summary>
        public ushort HighPotentialTimePerDay
        {
            get { return _generalInfo.HighPotentialTimePerDay; }
            set
            {
                // This setter has no equality check, so every assignment marks the view model
                // dirty and raises PropertyChanged, even with the same value.
                _generalInfo.HighPotentialTimePerDay = value;
                IsDirty = true;
                OnPropertyChanged(nameof(HighPotentialTimePerDay));
            }
        }

        /// <summary>
        /// Dirty when either this view model's own flag or the alarm mask's flag is set. Clearing
        /// only the base flag leaves it dirty while the mask still has changes.
        /// </summary>
        public override bool IsDirty => base.IsDirty || AlarmsMask.IsDirty;

        /// <summary>
        /// Unwraps to the same GeneralInfo instance the setters have been writing, so all accepted
        /// edits are in it. A null view model gives null instead of throwing.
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
        /// Разобрать строковое представление идентификатора.
        /// </summary>
        /// <param name="text">Строковое представление идентификатора.</param>
        /// <returns>Разобранное значение если операция прошла успешно.</returns>
        private ushort? ParseIDText(string text)
        {
            // TryParse fails for non-numbers, negatives and anything above 65535, and the range
            // test then narrows to 1–9999. So "0" and "10000" parse but are rejected, while "42"
            // gives 42.
            if (!ushort.TryParse(text, out var newId) || newId < 1 || newId > 9999)
            {
                SetError(nameof(Id), "Значение должно быть в диапазоне 1-9999.");
                return null;
            }

            // Null clears the earlier message for Id, which the indexer and Error then report as
            // valid.
            SetError(nameof(Id), null);
            return newId;
        }

        /// <summary>
        /// Разобрать строковое представление порта сервера на устройстве.
        /// </summary>
        /// <param name="text">Строковое представление порта.</param>
        /// <param name="propertyName">Свойство, которому принадлежит text</param>
        /// <returns>Разобранное значение если операция прошла успешно.</returns>
        private ushort? ParsePortString(string text, string propertyName)
        {
            ushort serverPort;
            // Only the two port properties are accepted. Any other name throws instead of filing
            // an error under an unknown field.
            if (propertyName == nameof(PrimaryServerPort) || propertyName == nameof(SecondaryServerPort))
            {
                // "0", "abc" and "70000" (too large for ushort) all fail here, while "443" passes.
                if (!ushort.TryParse(text, out serverPort) || serverPort < 1 ||
                    serverPort > 65535)
                {
                    SetError(propertyName, "Необходимо указать число в диапазоне 1-65535.");
                    return null;
                }
            }
            else
            {
                throw new ArgumentException("Неизвестное значение.", nameof(propertyName));
            }

            // Reached only on success, so a valid port clears that field's earlier error.
            SetError(propertyName, null);
            return serverPort;
        }

        /// <summary>
        /// Проверить строковое представление точки доступа в сеть.
        /// </summary>
        /// <param name="text">Строковое представление точки доступа в сеть.</param>
        /// <param name="propertyName">Свойство, которому принадлежит text</param>
        private void ValidateApnString(string text, string propertyName)
        {
            // Same name guard as ParsePortString, accepting only SimApn.
            if (propertyName == nameof(SimApn))
            {
                // The caller trims first, so whitespace-only text arrives empty and is rejected as
                // well.
                if (string.IsNullOrEmpty(text))
                {
                    SetError(propertyName, "Необходимо указать APN.");
                    return;
                }

                SetError(propertyName, null);
            }
            else
            {
                throw new ArgumentException("Неизвестное значение.", nameof(propertyName));
            }
        }


        /// <summary>
        /// Splits on '.' or ',' so either decimal separator works, then reads the whole part and
        /// the fraction as two ushorts. For example, "55,75" gives "55" and "75", the fraction is
        /// padded to "7500", and the result (55, 7500) is shown as "55.7500".
        /// </summary>
        private Tuple<ushort, ushort> ParseGPSCoord(string val, string propertyName)
        {
            // Blank input returns null without setting an error, so the previous value stays and
            // any earlier message is left in place.
            if (string.IsNullOrWhiteSpace(val))
            {
                return null;
            }

            // Empty pieces are dropped, so "55..75" still gives "55" and "75", while ".75" gives
            // just "75" and later fails for lacking a fraction. Pieces after the second, as in
            // "55.75.10", are ignored.
            var coords = val.Split(new[]
                {
                    ',', '.'
                },
                StringSplitOptions.RemoveEmptyEntries);
            // Text made only of separators, such as ".", splits to nothing and gets the
            // "coordinates required" message.
            if (coords.Length == 0)
            {
                SetError(propertyName, "Необходимо указать координаты");
                return null;
            }

            Tuple<ushort, ushort> value;
            // A sign makes ushort parsing fail, so "-55.75" is rejected as a format error.
            if (ushort.TryParse(coords[0], out var latHi))
            {
                // PadRight scales the fraction to four digits: "5" becomes 5000 and "0075" stays
                // 75. A fraction such as "123456" can't fit a ushort and is rejected.
                if (coords.Length > 1 && ushort.TryParse(coords[1].PadRight(4, '0'), out var latLow))
                {
                    value = new Tuple<ushort, ushort>(latHi, latLow);
                }
                else
                {
                    SetError(propertyName, "Неверный формат");
                    return null;
                }
            }
            else
            {
                SetError(propertyName, "Неверный формат");
                return null;
            }

            // Reached only after both parts parsed, so the format message stays visible while the
            // text is incomplete.
            SetError(propertyName, null);
            return value;
        }

        /// <summary>
        /// Returns the stored message for the listed properties, or null when one is valid. Any
        /// other name, including DataCollectingPeriod and the door and potential properties, throws
        /// ArgumentException.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case nameof(Id):
                    case nameof(PrimaryServerPort):
                    case nameof(PrimaryServerIP):
                    case nameof(SecondaryServerPort):
                    case nameof(SecondaryServerIP):
                    case nameof(GprsPingIntervalHours):
                    case nameof(LowPingBatteryLvl):
                    case nameof(SendRetryCount):
                    case nameof(SendRetryInterval):
                    case nameof(FrameCollectingInterval):
                    case nameof(DataCollectingInterval):
                    case nameof(HighDataCollectingBatteryLvl):
                    case nameof(SimApn):
                    case nameof(Shunt):
                    case nameof(GPSLat):
                    case nameof(GPSLong):
                    case nameof(SimLogin):
                    case nameof(SimPassword):
                        return GetError(propertyName);
                    default:
                        throw new ArgumentException("Неизвестное значение.", nameof(propertyName));
                }
            }
        }

        /// <summary>
        /// The ?? chain returns the first non-null message in this fixed order, so with a bad Id
        /// and a bad port only the Id message appears. Null means no listed field has an error.
        /// </summary>
        public string Error => GetError(nameof(Id)) ??
                               GetError(nameof(PrimaryServerIP)) ??
                               GetError(nameof(PrimaryServerPort)) ??
                               GetError(nameof(SecondaryServerIP)) ??
                               GetError(nameof(SecondaryServerPort)) ??
                               GetError(nameof(GprsPingIntervalHours)) ??
                               GetError(nameof(SimApn)) ??
                               GetError(nameof(SimLogin)) ??
                               GetError(nameof(SimPassword)) ??
                               GetError(nameof(GPSLat)) ??
                               GetError(nameof(GPSLong)) ??
                               GetError(nameof(SendRetryCount)) ??
                               GetError(nameof(SendRetryInterval)) ??
                               GetError(nameof(LowPingBatteryLvl)) ??
                               GetError(nameof(HighDataCollectingBatteryLvl)) ??
                               GetError(nameof(FrameCollectingInterval)) ??
                               GetError(nameof(DataCollectingInterval)) ??
                               GetError(nameof(DataCollectingPeriod)) ??
                               GetError(nameof(Shunt));
    }
}
