/*
 * Exposes telemetry settings of a TelemetryConfiguration. TelemetryViewModel edits the send period
 * and owns the per-sensor view models. TemperatureSensorViewModel maps one bit of the shared
 * SensorsMask to an on/off flag. Sensor changes reach the parent through PropertyChanged and mark
 * it dirty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano852U.Configuration.Domain;

namespace Telmevio.Mitano852U.Configuration.ViewModel
{
    /// <summary>
    /// All instances built on the same TelemetryConfiguration share its SensorsMask, and each one
    /// owns only the bit at its Number.
    /// </summary>
    public class TemperatureSensorViewModel : ViewModelBase
    {
        private bool _enabled;

        private readonly TelemetryConfiguration _config;
        public TemperatureSensorViewModel(TelemetryConfiguration config, int number)
        {
            _config = config;
            // Bit Number of the mask decides the initial state. For Number 0 that is mask & 1, and
            // for Number 2 it is mask & 4.
            _enabled = (config.SensorsMask & (1 << number)) > 0;
            Number = number;
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                // No equality check: every assignment rewrites the bit and marks dirty. IsDirty is
                // set before the Enabled event so the parent's handler already sees the sensor as
                // dirty.
                _enabled = value;
                if (value)
                    _config.SensorsMask |= (ushort)(1 << Number);
                else _config.SensorsMask &= (ushort)~(1 << Number);
                IsDirty = true;
                OnPropertyChanged("Enabled");
            }
        }

        public int Number { get; }
        /// <summary>
        /// Number counts from 0, and the display name counts from 1.
        /// </summary>
        public string Name => "Датчик №" + (Number + 1);

    }

    public class TelemetryViewModel : ViewModelBase, IDataErrorInfo
    {
        private readonly TelemetryConfiguration _config;
        /// <summary>
        /// Keys are minutes, the unit of SendPeriodMinutes. For example, 1440 is shown as 24 hours.
        /// </summary>
        public List<KeyValuePair<ushort, string>> SendPeriodsValues { get; } = new List<KeyValuePair<ushort, string>>
        {
            new KeyValuePair<ushort, string>(1, "1 минута"),
            new KeyValuePair<ushort, string>(2, "2 минуты"),
            new KeyValuePair<ushort, string>(3, "3 минуты"),
            new KeyValuePair<ushort, string>(4, "4 минуты"),
            new KeyValuePair<ushort, string>(5, "5 минут"),
            new KeyValuePair<ushort, string>(10, "10 минут"),
            new KeyValuePair<ushort, string>(15, "15 минут"),
            new KeyValuePair<ushort, string>(20, "20 минут"),
            new KeyValuePair<ushort, string>(30, "30 минут"),
            new KeyValuePair<ushort, string>(60, "1 час"),
            new KeyValuePair<ushort, string>(120, "2 часа"),
            new KeyValuePair<ushort, string>(180, "3 часа"),
            new KeyValuePair<ushort, string>(360, "6 часов"),
            new KeyValuePair<ushort, string>(720, "12 часов"),
            new KeyValuePair<ushort, string>(1440, "24 часа"),
            new KeyValuePair<ushort, string>(2880, "48 часов")
        };

        public TelemetryViewModel(TelemetryConfiguration config, DeviceMITANO852U device)
        {
            _config = config;
            Enabled = device.DeviceInfo.SoftwareVersion >= new Version(5, 20, 0, 0);
            // The array holds a single sensor, which maps to mask bit 0. Each sensor is subscribed
            // so its edits can mark this view model dirty.
            TemperatureSensors = new TemperatureSensorViewModel[1];
            for (int i = 0; i < 1; i++)
            {
                TemperatureSensors[i] = new TemperatureSensorViewModel(config, i);
                TemperatureSensors[i].PropertyChanged += OnTemperatureSensorPropertyChanged;
            }
        }

        public bool Enabled { get; }
        public TemperatureSensorViewModel[] TemperatureSensors { get; }
        public ushort SendPeriod
        {
            get { return _config.SendPeriodMinutes; }
            set
            {
                _config.SendPeriodMinutes = value;
                IsDirty = true;
                OnPropertyChanged("SendPeriod");
            }
        }


        public override bool IsDirty
        {
            get => base.IsDirty;

            // Clearing the flag also clears every sensor. Setting it true leaves the sensors
            // unchanged.
            set
            {
                base.IsDirty = value;

                if (!value)
                {
                    for (int i = 0; i < TemperatureSensors.Length; i++)
                        TemperatureSensors[i].IsDirty = value;
                }

                OnPropertyChanged("IsDirty");
            }
        }

        private void OnTemperatureSensorPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Any sensor event sets the flag if a sensor is dirty. Otherwise the current value is
            // kept and never cleared here.
            IsDirty = IsDirty || TemperatureSensors.Any(x => x.IsDirty);
        }

        /// <summary>
        /// No per-field validation: every column returns null, and Error is never assigned, so it
        /// is always null.
        /// </summary>
        public string this[string columnName] => null;

        public string Error { get; }
    }
}
