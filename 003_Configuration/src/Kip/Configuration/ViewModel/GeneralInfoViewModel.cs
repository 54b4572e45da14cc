/*
 * Wraps one GeneralInfo record as a bindable, validating view model for a device's general
 * settings. Each editable property reads and writes the wrapped record directly. A setter that
 * really changes a value marks the model dirty and raises a change notification; an equal value
 * returns early with neither. Text input for the identifier and both GPS coordinates goes through
 * private parsers that record or clear a per-property error, which the IDataErrorInfo members then
 * expose to the view. The alarm-mask child model is built in the constructor and its dirty state
 * is folded into this model's IsDirty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Kip.Configuration.DataAccess;
using Telmevio.Kip.Configuration.Domain;

namespace Telmevio.Kip.Configuration.ViewModel
{
    public class GeneralInfoViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Throws when generalInfo is null, because every property dereferences the wrapped record.
        /// The device argument may be null, since the shown code only stores it.
        /// </summary>
        public GeneralInfoViewModel(GeneralInfo generalInfo, DeviceKipViewModel device)
        {
            _generalInfo = generalInfo ?? throw new ArgumentNullException(nameof(generalInfo));
            _device = device;
            
            // The child model is given the same record, so its edits land in the same object that
            // the explicit cast returns.
            AlarmsMask = new AlarmsEnableMaskViewModel(_generalInfo);
            AlarmsMask.PropertyChanged += (sender, args) =>
            {
                // This model's IsDirty getter ORs in the child's flag, so a change to the child's
                // dirty state is passed on as a change to this model's IsDirty; otherwise bound
                // views would not see it.
                if (args.PropertyName.Equals(ViewModelExtensions.GetPropertyName(() => AlarmsMask.IsDirty)))
                {
                    OnPropertyChanged(ViewModelExtensions.GetPropertyName(() => IsDirty));
                }
            };
        }

        public string Id
        {
            // Shown as plain decimal text so the view can edit it as a string; the setter parses
            // it back.
            get => _generalInfo.Id.ToString();
            set
            {
                // A null result means the text was not a valid unsigned integer. The parser has
                // already recorded the error, so the stored Id stays as it was.
                uint? id = ParseIDText(value);

                if (!id.HasValue)
                {
                    return;
                }

                // Re-entering the same number, such as "0012" when Id is 12, counts as no change:
                // no dirty flag and no notification.
                if (_generalInfo.Id == id.Value)
                {
                    return;
                }
                _generalInfo.Id = id.Value;

                IsDirty = true;
                OnPropertyChanged(nameof(Id));
            }
        }

        public ushort DeviceType
        {
            get => _generalInfo.DeviceType;
            set
            {
                // Same pattern as the other numeric setters: compare with the stored value, write
                // it, set IsDirty, then notify under this property's own name.
                if (value == _generalInfo.DeviceType)
                {
                    return;
                }

                _generalInfo.DeviceType = value;

                IsDirty = true;
                OnPropertyChanged(nameof(DeviceType));
            }
        }

        public string SerialNumber
        {
            // Joins the elements of the record's serial number with no separator. The property is
            // read-only here.
            get => string.Join("", _generalInfo.SerialNumber);
        }

        public string GPSLat
        {
            // Whole degrees are padded to at least two digits and the fraction to at least six;
            // for example, hi 5 and low 750000 give "05.750000".
            get => $"{_generalInfo.GpsLatHi:00}.{_generalInfo.GpsLatLow:000000}";
            set
            {
                // Null means blank or unparseable input, and the stored coordinate is left
                // unchanged. For blank input, ParseGpsCoord also leaves any earlier error in
                // place.
                var parsed = ParseGpsCoord(value, nameof(GPSLat));
                if (parsed == null)
                {
                    return;
                }

                // Both parts must match before the edit is treated as a no-op, because only the
                // fraction may differ, e.g. "55.7" against a stored 55.750000.
                if (_generalInfo.GpsLatHi == parsed.Item1 && _generalInfo.GpsLatLow == parsed.Item2)
                {
                    return;
                }

                _generalInfo.GpsLatHi = parsed.Item1;
                _generalInfo.GpsLatLow = parsed.Item2;

                IsDirty = true;
                OnPropertyChanged(nameof(GPSLat));
            }
        }

        public string GPSLong
        {
            get => $"{_generalInfo.GpsLongHi:00}.{_generalInfo.GpsLongLow:000000}";
            set
            {
                // Same parsing and formatting rules as GPSLat, applied to the longitude fields of
                // the record.
                var parsed = ParseGpsCoord(value, nameof(GPSLong));
                if (parsed == null)
                {
                    return;
                }

                if (_generalInfo.GpsLongHi == parsed.Item1 && _generalInfo.GpsLongLow == parsed.Item2)
                {
                    return;
                }

                _generalInfo.GpsLongHi = parsed.Item1;
                _generalInfo.GpsLongLow = parsed.Item2;

                IsDirty = true;
                OnPropertyChanged(nameof(GPSLong));
            }
        }

        public ushort SendRetryCount
        {
            get => _generalInfo.SendRetryCount;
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

        public ushort HighDataCollectingBatteryLvl
        {
            get => _generalInfo.HighDataCollectingBatteryLvl;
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

        public ushort DataCollectingInterval
        {
            get => _generalInfo.DataCollectingInterval;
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
        public ushort PolLineMeasureInterval
        {
            get => _generalInfo.PolLineMeasureInterval;
            set
            {
                if (_generalInfo.PolLineMeasureInterval == value)
                {
                    return;
                }

                _generalInfo.PolLineMeasureInterval = value;

                IsDirty = true;
                OnPropertyChanged(nameof(PolLineMeasureInterval));
            }
        }

        public ushort HighPotentialAlarmValue
        {
            get => _generalInfo.HighPotentialAlarmValue;
            set
            {
                if (value == _generalInfo.HighPotentialAlarmValue)
                {
                    return;
                }

                _generalInfo.HighPotentialAlarmValue = value;

                IsDirty = true;
                OnPropertyChanged(nameof(HighPotentialAlarmValue));

                // The order check is queued on the dispatcher rather than run inline, so it
                // happens after this setter and its notification have finished.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // For example, high 10 with low 20 becomes high 20 and low 10. The swap raises
                    // notifications for both properties but does not set IsDirty again, because
                    // this setter already set it.
                    if (_generalInfo.HighPotentialAlarmValue < _generalInfo.LowPotentialAlarmValue)
                    {
                        var high = _generalInfo.HighPotentialAlarmValue;
                        _generalInfo.HighPotentialAlarmValue = _generalInfo.LowPotentialAlarmValue;
                        _generalInfo.LowPotentialAlarmValue = high;
                        
                        OnPropertyChanged(nameof(LowPotentialAlarmValue));
                        OnPropertyChanged(nameof(HighPotentialAlarmValue));
                    }
                }), DispatcherPriority.Normal, new object[0]);
            }
        }
        public ushort LowPotentialAlarmValue
        {
            get => _generalInfo.LowPotentialAlarmValue;
            set
            {
                if (value == _generalInfo.LowPotentialAlarmValue)
                {
                    return;
                }

                _generalInfo.LowPotentialAlarmValue = value;

                IsDirty = true;
                OnPropertyChanged(nameof(LowPotentialAlarmValue));

                // Mirror of the check in HighPotentialAlarmValue, so editing either bound keeps
                // high at or above low once the queued work runs.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_generalInfo.HighPotentialAlarmValue < _generalInfo.LowPotentialAlarmValue)
                    {
                        var low = _generalInfo.LowPotentialAlarmValue;
                        _generalInfo.LowPotentialAlarmValue = _generalInfo.HighPotentialAlarmValue;
                        _generalInfo.HighPotentialAlarmValue = low;

                        OnPropertyChanged(nameof(HighPotentialAlarmValue));
                        OnPropertyChanged(nameof(LowPotentialAlarmValue));
                    }
                }), DispatcherPriority.Normal, new object[0]);
            }
        }

        public bool DoorControlEnable
        {
            get => _generalInfo.DoorControlEnable;
            set
            {
                if (value == _generalInfo.DoorControlEnable)
                {
                    return;
                }

                _generalInfo.DoorControlEnable = value;

                IsDirty = true;
                OnPropertyChanged(nameof(DoorControlEnable));
            }
        }

        public ushort DoorControllerType
        {
            get => _generalInfo.DoorControllerTypeNew;
            set
            {
                if (value == _generalInfo.DoorControllerTypeNew)
                {
                    return;
                }

                _generalInfo.DoorControllerTypeNew = value;

                IsDirty = true;
                OnPropertyChanged(nameof(DoorControllerType));
            }
        }

        public string TubeName
        {
            get => _generalInfo.TubeName;
            set
            {
                // Surrounding spaces are dropped before comparing, so "abc " entered over "abc" is
                // not a change.
                value = value.Trim();
                if (_generalInfo.TubeName.Equals(value))
                {
                    return;
                }
                _generalInfo.TubeName = value;

                IsDirty = true;
                OnPropertyChanged(nameof(TubeName));
            }
        }

        public float TubeKilometer
        {
            get => _generalInfo.TubeKilometer;
            set
            {
                // Exact float comparison: any difference in the value, however small, counts as an
                // edit.
                if (_generalInfo.TubeKilometer.Equals(value))
                {
                    return;
                }
                _generalInfo.TubeKilometer = value;

                IsDirty = true;
                OnPropertyChanged(nameof(TubeKilometer));
            }
        }

        public string DocumentSerialNumber
        {
            get => _generalInfo.DocumentSerialNumber;
            set
            {
                _generalInfo.DocumentSerialNumber = value;

                IsDirty = true;
                OnPropertyChanged(nameof(DocumentSerialNumber));
            }
        }

        public DateTime? DocumentBuildDate
        {
            get => _generalInfo.DocumentBuildDate;
            set
            {
                if (_generalInfo.DocumentBuildDate == value)
                {
                    return;
                }
                // A cleared date is stored as the current local time, so after clearing, the
                // getter returns that time and not null.
                _generalInfo.DocumentBuildDate = value ?? DateTime.Now;

                IsDirty = true;
                OnPropertyChanged(nameof(DocumentBuildDate));
            }
        }

        public ushort PolarizationMetalSize
        {
            get => _generalInfo.PolarizationMetalSize;
            set
            {
                if (_generalInfo.PolarizationMetalSize == value)
                {
                    return;
                }

                _generalInfo.PolarizationMetalSize = value;

                IsDirty = true;
                OnPropertyChanged(nameof(PolarizationMetalSize));
            }
        }

        /// <summary>
        /// Each of these lists exposes a shared static table of stored value and display label
        /// pairs for selection controls; the keys are the raw values written to the record.
        /// </summary>
        public KeyValuePair<ushort, string>[] PolarizationMetalSizeOptions => _polarizationMetalSizeOptions;

        public KeyValuePair<ushort, string>[] DataCollectingIntervalOptions => _dataCollectingIntervalValues;

        public KeyValuePair<ushort, string>[] PolLineMeasureIntervalOptions => _polLineMeasureIntervalValues;

        public KeyValuePair<ushort, string>[] PotentialVoltageOptions => _potentialVoltageValues;

        public KeyValuePair<ushort, string>[] BatteryLevelsOptions => _batteryLevelsValues;

        public KeyValuePair<ushort, string>[] DataSendIntervalOptions => _dataSendIntervalValues;

        public KeyValuePair<ushort, string>[] SendRetryIntervalOptions => _sendRetryIntervalValues;

        public KeyValuePair<ushort, string>[] DoorControllerTypesOptions => _doorControllerTypesValues;

        public KeyValuePair<ushort, string>[] DeviceTypesOptions => _deviceTypesValues;

        public AlarmsEnableMaskViewModel AlarmsMask { get; }

        /// <summary>
        /// True if either this model's own flag or the alarm mask's flag is set.
        /// </summary>
        public override bool IsDirty => base.IsDirty || AlarmsMask.IsDirty;

        /// <summary>
        /// Hands back the wrapped instance itself, not a copy, so it already holds every edit made
        /// through this model and its alarm mask; a null view model gives null.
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
        /// Parses base-10 text into a uint and records the result under Id's error key: a format
        /// message on failure, or null to clear it on success. Negative, fractional or too-large
        /// numbers all fail.
        /// </summary>
        private uint? ParseIDText(string text)
        {
            if (!uint.TryParse(text, out var result))
            {
                SetError(nameof(Id), "Неверный формат");

                return null;
            }

            SetError(nameof(Id), null);
            return result;
        }

        /// <summary>
        /// Turns "degrees.fraction" text into the byte and uint pair that the record stores.
        /// Returns null on any failure and sets or clears the error under the given property name.
        /// </summary>
        private Tuple<byte, uint> ParseGpsCoord(string val, string propertyName)
        {
            // Blank input is ignored without touching the error state, so it neither clears nor
            // raises a message.
            if (string.IsNullOrWhiteSpace(val))
            {
                return null;
            }

            // A comma or a point can separate the parts, so "55,75" and "55.75" parse the same.
            // Empty pieces are dropped, so "55." yields a single chunk.
            var chunks = val.Split(new[] { ',', '.' }, StringSplitOptions.RemoveEmptyEntries);

            // Reachable only for input made entirely of separators, such as ".,", since blank text
            // returned above.
            if (chunks.Length == 0)
            {
                SetError(propertyName, "Необходимо указать координаты");

                return null;
            }

            Tuple<byte, uint> result;
            // The fraction is right-padded to six digits, so "55.75" gives hi 55 and low 750000. A
            // third chunk is ignored. A minus sign or degrees above 255 fail the byte parse.
            if (chunks.Length > 1 && byte.TryParse(chunks[0], out var hi) && uint.TryParse(chunks[1].PadRight(6, '0'), out var low))
            {
                result = new Tuple<byte, uint>(hi, low);
            }
            else
            {
                SetError(propertyName, "Неверный формат");
                return null;
            }

            // A successful parse clears any earlier error for this property.
            SetError(propertyName, null);

            return result;
        }

        /// <summary>
        /// Keys are minutes, as the labels show: 60 is one hour and 120 is two.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _sendRetryIntervalValues = new[]
        {
            new KeyValuePair<ushort, string>(5, "5 минут"),
            new KeyValuePair<ushort, string>(10, "10 минут"),
            new KeyValuePair<ushort, string>(20, "20 минут"),
            new KeyValuePair<ushort, string>(30, "30 минут"),
            new KeyValuePair<ushort, string>(40, "40 минут"),
            new KeyValuePair<ushort, string>(60, "1 час"),
            new KeyValuePair<ushort, string>(120, "2 часа")
        };

        /// <summary>
        /// Keys are seconds: 300 is five minutes and 10800 is three hours.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _dataCollectingIntervalValues = new[]
        {
            new KeyValuePair<ushort, string>(1, "1 секунда"),
            new KeyValuePair<ushort, string>(5, "5 секунд"),
            new KeyValuePair<ushort, string>(10, "10 секунд"),
            new KeyValuePair<ushort, string>(30, "30 секунд"),
            new KeyValuePair<ushort, string>(60, "1 минута"),
            new KeyValuePair<ushort, string>(300, "5 минут"),
            new KeyValuePair<ushort, string>(600, "10 минут"),
            new KeyValuePair<ushort, string>(1200, "20 минут"),
            new KeyValuePair<ushort, string>(1800, "30 минут"),
            new KeyValuePair<ushort, string>(3600, "1 час"),
            new KeyValuePair<ushort, string>(7200, "2 час"),
            new KeyValuePair<ushort, string>(10800, "3 часа"),
        };

        /// <summary>
        /// Keys are hours: 24 is one day and 672 is 28 days.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[]  _polLineMeasureIntervalValues = new[]
        {
            new KeyValuePair<ushort, string>(1, "1 час"),
            new KeyValuePair<ushort, string>(5, "5 часов"),
            new KeyValuePair<ushort, string>(10, "10 часов"),
            new KeyValuePair<ushort, string>(24, "1 день"),
            new KeyValuePair<ushort, string>(48, "2 дня"),
            new KeyValuePair<ushort, string>(72, "3 дня"),
            new KeyValuePair<ushort, string>(168, "7 дней"),
            new KeyValuePair<ushort, string>(336, "14 дней"),
            new KeyValuePair<ushort, string>(504, "21 день"),
            new KeyValuePair<ushort, string>(672, "28 дней"),
        };

        /// <summary>
        /// Two controller kinds, keyed 0 and 1, used by the DoorControllerType list.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _doorControllerTypesValues = new[]
        {
            new KeyValuePair<ushort, string>(0, "Нормально разомкнутый"),
            new KeyValuePair<ushort, string>(1, "Нормально замкнутый"),
        };

        /// <summary>
        /// Keys are whole percentages from 5 to 90 in steps of 5.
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
            new KeyValuePair<ushort, string>(90, "90%"),
        };

        /// <summary>
        /// Keys are minutes: 1440 is one day and 10080 is seven days.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _dataSendIntervalValues = new[]
        {
            new KeyValuePair<ushort, string>(60, "1 час"),
            new KeyValuePair<ushort, string>(120, "2 часа"),
            new KeyValuePair<ushort, string>(180, "3 часа"),
            new KeyValuePair<ushort, string>(240, "4 часа"),
            new KeyValuePair<ushort, string>(300, "5 часов"),
            new KeyValuePair<ushort, string>(360, "6 часов"),
            new KeyValuePair<ushort, string>(600, "10 часов"),
            new KeyValuePair<ushort, string>(720, "12 часов"),
            new KeyValuePair<ushort, string>(1440, "1 день"),
            new KeyValuePair<ushort, string>(2880, "2 дня"),
            new KeyValuePair<ushort, string>(4320, "3 дня"),
            new KeyValuePair<ushort, string>(5760, "4 дня"),
            new KeyValuePair<ushort, string>(7200, "5 дней"),
            new KeyValuePair<ushort, string>(8640, "6 дней"),
            new KeyValuePair<ushort, string>(10080, "7 дней"),
        };


        /// <summary>
        /// Only the keys 2 and 3 are offered for DeviceType; other stored values have no matching
        /// entry.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _deviceTypesValues = new[]
        {
            new KeyValuePair<ushort, string>(2, "Ретранслятор"),
            new KeyValuePair<ushort, string>(3, "Передатчик")
        };

        /// <summary>
        /// Keys are the area in hundredths of the labelled unit: 156 is 1.56 and 1250 is 12.5.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _polarizationMetalSizeOptions = new[]
        {
            new KeyValuePair<ushort, string>(156, "1.56 см2"),
            new KeyValuePair<ushort, string>(312, "3.12 см2"),
            new KeyValuePair<ushort, string>(625, "6.25 см2"),
            new KeyValuePair<ushort, string>(1250, "12.5 см2"),
        };

        /// <summary>
        /// Builds 41 entries for -4.0 V to 0.0 V in steps of 0.1 V (i from -40 through 0, divided
        /// by 10). Each key is the converter's ushort value for that voltage on the potential
        /// scale, and each label is the voltage itself.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _potentialVoltageValues = (
            from i in Enumerable.Range(-40, 41)
            select new KeyValuePair<ushort, string>(
                AdcConverters.VoltageToAdc(i / 10.0, AdcConverters.ScaleTypes.UPotential),
                $"{i / 10.0} В")).ToArray();


        /// <summary>
        /// Shared with the alarm-mask model and written directly by every setter; it is never
        /// replaced after construction.
        /// </summary>
        private readonly GeneralInfo _generalInfo;
        private readonly DeviceKipViewModel _device;

        #region IDataErrorInfo Members

        /// <summary>
        /// Lets the view query the message stored for one property, which the parsers set or clear.
        /// </summary>
        public string this[string propertyName] => GetError(propertyName);

        /// <summary>
        /// Reports the first error found, checking Id, then GPSLat, then GPSLong, or null when none
        /// of the three has one.
        /// </summary>
        public string Error => GetError(nameof(Id)) ?? GetError(nameof(GPSLat)) ?? GetError(nameof(GPSLong));

        #endregion
    }
}
