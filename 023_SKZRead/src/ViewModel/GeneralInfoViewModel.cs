/*
 * Wraps a GeneralInfo record so an editor form can bind to it. Each property reads from the
 * wrapped object. Each setter ignores unchanged values, writes the new value through, marks the
 * model dirty and raises a change notification. Fixed key/label arrays feed the pick lists, with
 * keys being the stored values. Errors for Id and SimApn are recorded through base-class helpers
 * and read back through IDataErrorInfo, which only answers for this type's public writable
 * property names. The explicit cast returns the same wrapped instance, so edits made here are
 * already in it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SKZV2.Configuration.DataAccess;
using Telmevio.SKZV2.Configuration.Domain;

namespace Telmevio.SKZV2.Configuration.ViewModel
{
    public class GeneralInfoViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// The wrapped record that every property setter mutates in place; the constructor
        /// guarantees it is not null.
        /// </summary>
        private readonly GeneralInfo _generalInfo;
        private readonly DeviceSKZViewModel _device;
        /// <summary>
        /// The list is built once, statically, from the field at the end of the class.
        /// </summary>
        public KeyValuePair<double, string>[] PotentialVoltageOptions => _potentialVoltageValues;
        public KeyValuePair<ushort, string>[] DoorControllerTypesOptions => _doorControllerTypesValues;

        /// <summary>
        /// Keys are the stored interval values and the strings are the labels shown to the user; a
        /// stored value not among the keys has no matching entry.
        /// </summary>
        public KeyValuePair<ushort, string>[] DataCollectingIntervalOptions { get; } = {
            new KeyValuePair<ushort, string>(1, "1 секунда"),
            new KeyValuePair<ushort, string>(5, "5 секунд"),
            new KeyValuePair<ushort, string>(10, "10 секунд"),
            new KeyValuePair<ushort, string>(30, "30 секунд"),
            new KeyValuePair<ushort, string>(60, "60 секунд"),
        };

        /// <summary>
        /// Key 0 is labelled as disabled; the other keys are seconds, so 3600 is shown as one hour.
        /// </summary>
        public KeyValuePair<ushort, string>[] MaxClientMsgWaitTimeSecOptions { get; } = {
            new KeyValuePair<ushort, string>(0, "Отключен"),
            new KeyValuePair<ushort, string>(10, "10 сек"),
            new KeyValuePair<ushort, string>(30, "30 сек"),
            new KeyValuePair<ushort, string>(60, "1 мин"),
            new KeyValuePair<ushort, string>(180, "3 мин"),
            new KeyValuePair<ushort, string>(300, "5 мин"),
            new KeyValuePair<ushort, string>(600, "10 мин"),
            new KeyValuePair<ushort, string>(1800, "30 мин"),
            new KeyValuePair<ushort, string>(3600, "1 час"),
        };

        /// <summary>
        /// Keys are minutes, so 1440 is one day and 10080 is seven days.
        /// </summary>
        public KeyValuePair<ushort, string>[] MaxClientConnectWaitTimeMinOptions { get; } = {
            new KeyValuePair<ushort, string>(10, "10 мин"),
            new KeyValuePair<ushort, string>(30, "30 мин"),
            new KeyValuePair<ushort, string>(60, "1 час"),
            new KeyValuePair<ushort, string>(180, "3 часа"),
            new KeyValuePair<ushort, string>(360, "6 часов"),
            new KeyValuePair<ushort, string>(720, "12 часов"),
            new KeyValuePair<ushort, string>(1440, "1 сутки"),
            new KeyValuePair<ushort, string>(2880, "2 суток"),
            new KeyValuePair<ushort, string>(10080, "7 суток"),
        };

        /// <summary>
        /// The device argument is stored without a null check, unlike generalInfo.
        /// </summary>
        public GeneralInfoViewModel(GeneralInfo generalInfo, DeviceSKZViewModel device)
        {
            if (generalInfo == null) throw new ArgumentNullException(nameof(generalInfo));
            _generalInfo = generalInfo;
            _device = device;
        }

        public string Id
        {
            // Exposed as text so that unparsable input can reach the setter and be reported as an
            // error instead of being rejected by the binding.
            get => _generalInfo.Id.ToString();
            set
            {
                // Invalid text leaves the stored Id unchanged and only records the error. For
                // example, "0", "10000" and "abc" all return null, while "42" stores 42.
                var val = ParseIDText(value);
                if (val == null)
                    return;
                if (_generalInfo.Id == val)
                    return;
                _generalInfo.Id = (ushort)val;
                IsDirty = true;
                OnPropertyChanged(nameof(Id));
            }
        }

        public ushort ServerPort
        {
            get => _generalInfo.ServerPort;
            set
            {
                if (_generalInfo.ServerPort == value)
                    return;
                _generalInfo.ServerPort = value;
                IsDirty = true;
                OnPropertyChanged(nameof(ServerPort));
            }
        }

        public ushort DataCollectingInterval
        {
            get => _generalInfo.DataCollectingInterval;
            set
            {
                if (value == _generalInfo.DataCollectingInterval)
                    return;
                _generalInfo.DataCollectingInterval = value;
                IsDirty = true;
                OnPropertyChanged(nameof(DataCollectingInterval));
            }
        }

        public ushort Shunt
        {
            get => _generalInfo.Shunt;
            set
            {
                if (value == _generalInfo.Shunt)
                    return;
                _generalInfo.Shunt = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Shunt));
            }
        }

        public string SimApn
        {
            get => _generalInfo.SimApn;
            set
            {
                // Trimming first means that input made only of spaces ends up as an empty string
                // and triggers the APN error below.
                value = value?.Trim();
                if (_generalInfo.SimApn == value)
                    return;
                // A null value is stored as an empty string, so the getter does not return null
                // after a null assignment.
                _generalInfo.SimApn = value ?? "";
                IsDirty = true;
                // The error is only checked when the value changes, because an equal value returns
                // before reaching this point.
                if (string.IsNullOrEmpty(value))
                    SetErrorMsg("Необходимо указать APN.", nameof(SimApn));
                else
                    ResetError(nameof(SimApn));
                OnPropertyChanged(nameof(SimApn));
            }
        }

        public string SimLogin
        {
            get => _generalInfo.SimLogin;
            set
            {
                // Trimming happens before the comparison, so re-entering the same text with extra
                // spaces does not mark the model dirty.
                value = value.Trim();
                if (_generalInfo.SimLogin == value)
                    return;
                _generalInfo.SimLogin = value;
                IsDirty = true;
                OnPropertyChanged(nameof(SimLogin));
            }
        }

        public string SimPassword
        {
            get => _generalInfo.SimPassword;
            set
            {
                value = value.Trim();
                if (_generalInfo.SimPassword == value)
                    return;
                _generalInfo.SimPassword = value;
                IsDirty = true;
                OnPropertyChanged(nameof(SimPassword));
            }
        }

        public bool DoorControlEnable
        {
            get => _generalInfo.DoorControlEnable;
            set
            {
                if (value == _generalInfo.DoorControlEnable)
                    return;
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
                    return;
                _generalInfo.DoorControllerTypeNew = value;
                IsDirty = true;
                OnPropertyChanged(nameof(DoorControllerType));
            }
        }

        public uint ElcounterImpulsesOnKwh
        {
            get => _generalInfo.ElcounterImpulsesOnKwh;
            set
            {
                if (value == _generalInfo.ElcounterImpulsesOnKwh)
                    return;
                _generalInfo.ElcounterImpulsesOnKwh = value;
                IsDirty = true;
                OnPropertyChanged(nameof(ElcounterImpulsesOnKwh));
            }
        }

        /// <summary>
        /// This separate dirty flag is set only by ElcounterStartKwh.
        /// </summary>
        private bool _elcounterStartKwhIsDirty;

        public bool ElcounterStartKwhIsDirty
        {
            get => _elcounterStartKwhIsDirty;
            set
            {
                if (value == _elcounterStartKwhIsDirty)
                    return;
                _elcounterStartKwhIsDirty = value;
                OnPropertyChanged(nameof(ElcounterStartKwhIsDirty));
            }
        }

        /// <summary>
        /// Unlike the other setters, this one sets ElcounterStartKwhIsDirty instead of IsDirty, so
        /// a change here is tracked on its own.
        /// </summary>
        public uint ElcounterStartKwh
        {
            get => _generalInfo.ElcounterStartKwh;
            set
            {
                if (value == _generalInfo.ElcounterStartKwh)
                    return;
                _generalInfo.ElcounterStartKwh = value;
                ElcounterStartKwhIsDirty = true;
                OnPropertyChanged(nameof(ElcounterStartKwh));
            }
        }

        public ushort MaxClientMsgWaitTimeSec
        {
            get => _generalInfo.MaxClientMsgWaitTimeSec;
            set
            {
                if (value == _generalInfo.MaxClientMsgWaitTimeSec)
                    return;
                _generalInfo.MaxClientMsgWaitTimeSec = value;
                IsDirty = true;
                OnPropertyChanged(nameof(MaxClientMsgWaitTimeSec));
            }
        }

        public ushort MaxClientConnectWaitTimeMin
        {
            get => _generalInfo.MaxClientConnectWaitTimeMin;
            set
            {
                if (value == _generalInfo.MaxClientConnectWaitTimeMin)
                    return;
                _generalInfo.MaxClientConnectWaitTimeMin = value;
                IsDirty = true;
                OnPropertyChanged(nameof(MaxClientConnectWaitTimeMin));
            }
        }

        /// <summary>
        /// The record stores a raw ADC value, and the property converts it to volts on every read
        /// using the UPotential scale.
        /// </summary>
        public double TimeCounterPotentialMin
        {
            get => AdcConverters.AdcToVoltage(_generalInfo.TimeCounterPotentialMin,
                        AdcConverters.ScaleTypes.UPotential);
            set
            {
                // The comparison is made against the converted stored value, so assigning the
                // voltage the getter already returns is a no-op.
                if (value == AdcConverters.AdcToVoltage(_generalInfo.TimeCounterPotentialMin,
                        AdcConverters.ScaleTypes.UPotential))
                    return;
                // The voltage is converted back to ADC units before storing, so a later read
                // returns whatever the round trip through both converters produces.
                _generalInfo.TimeCounterPotentialMin = AdcConverters.VoltageToAdc(value,
                        AdcConverters.ScaleTypes.UPotential);
                IsDirty = true;
                OnPropertyChanged(nameof(TimeCounterPotentialMin));
            }
        }

        public static explicit operator GeneralInfo(GeneralInfoViewModel generalInfoViewModel)
        {
            // Returns the wrapped object itself, not a copy, and returns null when the view model
            // is null.
            return generalInfoViewModel?._generalInfo;
        }

        private ushort? ParseIDText(string text)
        {
            // Accepts only values from 1 to 9999 inclusive; anything that does not parse as an
            // unsigned 16-bit number also fails here.
            if (!ushort.TryParse(text, out var result) ||
                    result < 1 ||
                    result > 9999)
            {
                SetError(nameof(Id), "Значение должно быть в диапазоне 1-9999.");
                return null;
            }

            // A successful parse clears any earlier Id error.
            SetError(nameof(Id), null);
            return result;
        }

        /// <summary>
        /// Built once per instance by reflection over public properties that have a setter. This
        /// list limits which names the indexer and Error will query.
        /// </summary>
        private List<string> AllProps { get; } = typeof(GeneralInfoViewModel)
                .GetProperties()
                .Where(x => x.CanWrite)
                .Select(x => x.Name)
                .ToList();

        /// <summary>
        /// Names outside AllProps, such as the read-only option lists, always report no error.
        /// </summary>
        public string this[string propertyName] =>
                AllProps.Contains(propertyName)
                        ? GetError(propertyName)
                        : null;

        /// <summary>
        /// Returns the first recorded error in AllProps order, or null when none is set.
        /// </summary>
        public string Error =>
                AllProps.Select(GetError)
                        .FirstOrDefault(x => x != null);

        private static readonly KeyValuePair<ushort, string>[] _doorControllerTypesValues = {
            new KeyValuePair<ushort, string>(0, "Нормально разомкнутый"),
            new KeyValuePair<ushort, string>(1, "Нормально замкнутый")
        };
        /// <summary>
        /// Range(-15, 30) produces i from -15 to 14. That gives 30 keys from -1.5 to 1.4 volts in
        /// steps of 0.1, each labelled with the value followed by "В".
        /// </summary>
        private static readonly KeyValuePair<double, string>[] _potentialVoltageValues =
                Enumerable.Range(-15, 30).Select(i => new KeyValuePair<double, string>(i / 10.0, $"{i / 10.0} В")).ToArray();
    }
}
