/*
 * Exposes one GeneralInfo configuration object to a bound UI. Each scalar property reads from the
 * wrapped object and writes to it, raises change notification and marks the model dirty. Fixed
 * option tables pair stored codes with display labels for selection lists. Six child view models
 * are built from sub-objects of the same GeneralInfo when the model is constructed, and the dirty
 * flag combines their state with this model's own. The explicit conversion returns the wrapped
 * GeneralInfo so a caller can take the edited values.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Telmevio.MksovTMRs.Configuration.Domain;

namespace Telmevio.MksovTMRs.Configuration.ViewModel
{
    public class GeneralInfoViewModel : Mitano.Configuration.ViewModel.ViewModelBase
    {
        /// <summary>
        /// The wrapped configuration that every scalar property reads and writes directly, so edits
        /// live in this object rather than in fields of the view model.
        /// </summary>
        private readonly GeneralInfo                _generalInfo;
        /// <summary>
        /// Stored as given and may be null, since the constructor does not check it.
        /// </summary>
        private readonly DeviceViewModel            _device;

        /// <summary>
        /// Keys are seconds and become the value of MaxClientMsgWaitTimeSec, while the strings are
        /// only shown; picking the "1 мин" entry stores 60, and 0 comes first with its own label.
        /// </summary>
        public KeyValuePair<ushort, string>[] MaxClientMsgWaitTimeSecOptions { get; } = new KeyValuePair<ushort, string>[]
        {
            new KeyValuePair<ushort, string>(0, "Отключен"),
            new KeyValuePair<ushort, string>(10, "10 сек"),
            new KeyValuePair<ushort, string>(30, "30 сек"),
            new KeyValuePair<ushort, string>(60, "1 мин"),
            new KeyValuePair<ushort, string>(180, "3 мин"),
            new KeyValuePair<ushort, string>(300, "5 мин"),
            new KeyValuePair<ushort, string>(600, "10 мин"),
            new KeyValuePair<ushort, string>(1800, "30 мин"),
            new KeyValuePair<ushort, string>(3600, "1 час")
        };

        /// <summary>
        /// Keys are minutes; the largest, 10080, is seven days of 1440 minutes and still fits in a
        /// ushort, whose limit is 65535.
        /// </summary>
        public KeyValuePair<ushort, string>[] MaxClientConnectWaitTimeMinOptions { get; } = new KeyValuePair<ushort, string>[]
        {
            new KeyValuePair<ushort, string>(10, "10 мин"),
            new KeyValuePair<ushort, string>(30, "30 мин"),
            new KeyValuePair<ushort, string>(60, "1 час"),
            new KeyValuePair<ushort, string>(180, "3 часа"),
            new KeyValuePair<ushort, string>(360, "6 часов"),
            new KeyValuePair<ushort, string>(720, "12 часов"),
            new KeyValuePair<ushort, string>(1440, "1 сутки"),
            new KeyValuePair<ushort, string>(2880, "2 суток"),
            new KeyValuePair<ushort, string>(10080, "7 суток")
        };

        /// <summary>
        /// Keys are the enum members themselves, so binding stores an AnalogChannelMode value
        /// rather than a numeric code.
        /// </summary>
        public KeyValuePair<AnalogChannelMode, string>[] AnalogChannelModeOptions { get; } = new KeyValuePair<AnalogChannelMode, string>[]
        {
            new KeyValuePair<AnalogChannelMode, string>(AnalogChannelMode.Mode420Ma, "4-20 мА"),
            new KeyValuePair<AnalogChannelMode, string>(AnalogChannelMode.Mode020Ma, "0-20 мА")
        };

        /// <summary>
        /// Keys are indices 0 to 10, not rates: choosing the "9600" entry stores 2 in
        /// Rs485BaudRate, so the meaning of the stored value depends on this table's order.
        /// </summary>
        public KeyValuePair<ushort, string>[] Rs485BaudRateOptions { get; } = new KeyValuePair<ushort, string>[]
        {
            new KeyValuePair<ushort, string>(0, "2400"),
            new KeyValuePair<ushort, string>(1, "4800"),
            new KeyValuePair<ushort, string>(2, "9600"),
            new KeyValuePair<ushort, string>(3, "14400"),
            new KeyValuePair<ushort, string>(4, "19200"),
            new KeyValuePair<ushort, string>(5, "28800"),
            new KeyValuePair<ushort, string>(6, "38400"),
            new KeyValuePair<ushort, string>(7, "57600"),
            new KeyValuePair<ushort, string>(8, "76800"),
            new KeyValuePair<ushort, string>(9, "115200"),
            new KeyValuePair<ushort, string>(10, "230400")
        };

        /// <summary>
        /// Parity is stored as a code, 0, 1 or 2, that matches the position of its label.
        /// </summary>
        public KeyValuePair<ushort, string>[] Rs485ParityOptions { get; } = new KeyValuePair<ushort, string>[]
        {
            new KeyValuePair<ushort, string>(0, "Нет"),
            new KeyValuePair<ushort, string>(1, "Четный"),
            new KeyValuePair<ushort, string>(2, "Нечетный")
        };

        /// <summary>
        /// Unlike the baud and parity tables, keys equal the shown numbers, so the stored value is
        /// the literal stop-bit count.
        /// </summary>
        public KeyValuePair<ushort, string>[] Rs485StopBitsOptions { get; } = new KeyValuePair<ushort, string>[]
        {
            new KeyValuePair<ushort, string>(1, "1"),
            new KeyValuePair<ushort, string>(2, "2")
        };

        /// <summary>
        /// Keys equal the data-bit counts 5 to 8, so the stored value is the count itself.
        /// </summary>
        public KeyValuePair<ushort, string>[] Rs485DataBitsOptions { get; } = new KeyValuePair<ushort, string>[]
        {
            new KeyValuePair<ushort, string>(5, "5"),
            new KeyValuePair<ushort, string>(6, "6"),
            new KeyValuePair<ushort, string>(7, "7"),
            new KeyValuePair<ushort, string>(8, "8")
        };

        public GeneralInfoViewModel(GeneralInfo generalInfo, DeviceViewModel device) 
        {
            // A null configuration fails at once, because every property getter dereferences it.
            _generalInfo = generalInfo ?? throw new ArgumentNullException(nameof(generalInfo));
            _device      = device;

            // Children are created once here and exposed through get-only properties, so IsDirty
            // can rely on all six being non-null for the object's whole lifetime.
            Sim1Settings       = new SimSettingsViewModel(_generalInfo.Sim1Settings);
            Sim2Settings       = new SimSettingsViewModel(_generalInfo.Sim2Settings);
            AnalogChannel1     = new AnalogChannelViewModel(_generalInfo.Analog1);
            AnalogChannel2     = new AnalogChannelViewModel(_generalInfo.Analog2);
            AnalogChannel3     = new AnalogChannelViewModel(_generalInfo.Analog3);
            DiscreteChannel1   = new DiscreteChannelViewModel(_generalInfo.Discrete1);
        }

        public override bool IsDirty 
        {
            get
            {
                // Reports a change if this model or any child does; editing only a field of
                // AnalogChannel2 makes the whole model dirty.
                return base.IsDirty || Sim1Settings.IsDirty || Sim2Settings.IsDirty || AnalogChannel1.IsDirty || AnalogChannel2.IsDirty || AnalogChannel3.IsDirty || DiscreteChannel1.IsDirty;
            }
            set
            {
                // Writes the same value to the base flag and all six children. Assigning false
                // clears every flag in one step, and each setter below that assigns true marks
                // every child dirty as well.
                base.IsDirty                = value;
                Sim1Settings.IsDirty        = value;
                Sim2Settings.IsDirty        = value;
                AnalogChannel1.IsDirty      = value;
                AnalogChannel2.IsDirty      = value;
                AnalogChannel3.IsDirty      = value;
                DiscreteChannel1.IsDirty    = value;
            }
        }

        public ushort ServerPort
        {
            get => _generalInfo.ServerPort;
            set
            {
                // Returns early on an equal value, so reassigning the same port neither sets the
                // dirty flag nor raises PropertyChanged.
                if (_generalInfo.ServerPort == value) { return; }
                _generalInfo.ServerPort = value;
                IsDirty = true;
                OnPropertyChanged(nameof(ServerPort));
            }
        }

        public SimSettingsViewModel             Sim1Settings    { get; }
        public SimSettingsViewModel             Sim2Settings    { get; }

        public AnalogChannelViewModel           AnalogChannel1  { get; }
        public AnalogChannelViewModel           AnalogChannel2  { get; }
        public AnalogChannelViewModel           AnalogChannel3  { get; }

        public DiscreteChannelViewModel         DiscreteChannel1  { get; }

        public ushort Rs485Address
        {
            get => _generalInfo.Rs485Address;
            // The base SetValue receives an expression that names the backing member; only when it
            // returns true is the model marked dirty. Every Rs485 property follows this pattern.
            set { if (SetValue(() => _generalInfo.Rs485Address, value, nameof(Rs485Address))) IsDirty = true; }
        }

        public ushort Rs485BaudRate
        {
            get => _generalInfo.Rs485BaudRate;
            // Holds the index from Rs485BaudRateOptions, not the rate in bits per second.
            set { if (SetValue(() => _generalInfo.Rs485BaudRate, value, nameof(Rs485BaudRate))) IsDirty = true; }
        }

        public ushort Rs485DataBits
        {
            get => _generalInfo.Rs485DataBits;
            set { if (SetValue(() => _generalInfo.Rs485DataBits, value, nameof(Rs485DataBits))) IsDirty = true; }
        }

        public ushort Rs485Parity
        {
            get => _generalInfo.Rs485Parity;
            set { if (SetValue(() => _generalInfo.Rs485Parity, value, nameof(Rs485Parity))) IsDirty = true; }
        }

        public ushort Rs485StopBits
        {
            get => _generalInfo.Rs485StopBits;
            set { if (SetValue(() => _generalInfo.Rs485StopBits, value, nameof(Rs485StopBits))) IsDirty = true; }
        }

        public ushort Rs485RetryCount
        {
            get => _generalInfo.Rs485RetryCount;
            set { if (SetValue(() => _generalInfo.Rs485RetryCount, value, nameof(Rs485RetryCount))) IsDirty = true; }
        }

        public ushort Rs485WaitRespMs
        {
            get => _generalInfo.Rs485WaitRespMs;
            set { if (SetValue(() => _generalInfo.Rs485WaitRespMs, value, nameof(Rs485WaitRespMs))) IsDirty = true; }
        }

        public bool Rs485SendTimeoutError
        {
            get => _generalInfo.Rs485SendTimeoutError;
            // The same SetValue pattern as the numeric properties, used here with a bool.
            set { if (SetValue(() => _generalInfo.Rs485SendTimeoutError, value, nameof(Rs485SendTimeoutError))) IsDirty = true; }
        }

        public ushort MaxClientMsgWaitTimeSec
        {
            get => _generalInfo.MaxClientMsgWaitTimeSec;
            set
            {
                // Compares, assigns, then marks dirty before notifying, so PropertyChanged
                // handlers already see IsDirty as true.
                if (value == _generalInfo.MaxClientMsgWaitTimeSec) { return; }
                _generalInfo.MaxClientMsgWaitTimeSec = value;
                IsDirty = true;
                OnPropertyChanged(nameof(MaxClientMsgWaitTimeSec));
            }
        }

        public ushort SimRetryCount
        {
            // No option table exists for this value, so any ushort the UI sends is stored.
            get => _generalInfo.SimRetryCount;
            set
            {
                if (value == _generalInfo.SimRetryCount) { return; }
                _generalInfo.SimRetryCount = value;
                IsDirty = true;
                OnPropertyChanged(nameof(SimRetryCount));
            }
        }

        public ushort MaxClientConnectWaitTimeMin
        {
            get => _generalInfo.MaxClientConnectWaitTimeMin;
            set
            {
                // Values are minutes that match the keys of MaxClientConnectWaitTimeMinOptions,
                // but the setter does not restrict them to that table.
                if (value == _generalInfo.MaxClientConnectWaitTimeMin) { return; }
                _generalInfo.MaxClientConnectWaitTimeMin = value;
                IsDirty = true;
                OnPropertyChanged(nameof(MaxClientConnectWaitTimeMin));
            }
        }

        public static explicit operator GeneralInfo(GeneralInfoViewModel generalInfoViewModel)
        {
            // Returns the same GeneralInfo instance this model edits, not a copy, so the caller
            // sees every change made through the properties; a null view model converts to null.
            if (generalInfoViewModel == null) { return null; }
            return generalInfoViewModel._generalInfo;
        }
    }
}
