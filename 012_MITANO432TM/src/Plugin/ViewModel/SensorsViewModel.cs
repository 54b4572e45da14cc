using System.Linq;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano432Tm.Configuration.Domain;

namespace Telmevio.Mitano432Tm.Configuration.ViewModel
{
    /// <summary>
    /// Свойства для интерфейсного отображения датчиков
    /// (класса Sensors) и конфигураций - SensorConfiguration.
    /// </summary>
    public class SensorsViewModel : ViewModelBase
    {
        /// <summary>
        /// Свойства одного шлейфа с датчиком.
        /// </summary>
        public SensorConfigurationViewModel[] SensorConfigurations { get; private set; }

        /// <summary>
        /// Устройство с датчиками.
        /// </summary>
        private readonly Sensors _sensors;

        /// <summary>
        /// Переопределяется доступ к модифицированности элементов, так как теперь их много
        /// и необходимо проверить все.
        /// </summary>
        public override bool IsDirty
        {
            get
            {
                // Reports modified when this object's own flag is set or any sensor view model is
                // dirty. The setter changes only the own flag, so assigning false does not clear
                // the children.
                return (base.IsDirty || SensorConfigurations.Any(sc => sc.IsDirty));
            }
            set
            {
                base.IsDirty = value;
            }
        }

        /// <summary>
        /// Виртуальное свойство для класса Sensors.
        /// </summary>
        public SensorsViewModel(Sensors sensors)
        {
            _sensors = sensors;

            // Предварительно создаётся фиксированное количество шлейфов.
            SensorConfigurations = new SensorConfigurationViewModel[4];
            // Requires _sensors.SensorConfigurations to have at least four elements, or an
            // IndexOutOfRangeException is thrown here. Each view model gets the element with the
            // same index.
            for (int i = 0; i < SensorConfigurations.Length; i++)
                SensorConfigurations[i] = new SensorConfigurationViewModel(_sensors.SensorConfigurations[i]);
        }

        #region General


        /// <summary>
        /// Количество попыток тревожного вызова.
        /// </summary>
        public ushort SensorConfigurationAlarmCount
        {
            get
            {
                return _sensors.SensorConfigurationAlarmCount;
            }
            set
            {
                // Assigning the current value returns early, so it neither marks the model
                // modified nor raises PropertyChanged. The setters below follow the same rule.
                if (value == _sensors.SensorConfigurationAlarmCount)
                    return;

                _sensors.SensorConfigurationAlarmCount = value;
                // The model is updated and the dirty flag set before the notification, so
                // PropertyChanged handlers already see the new value and IsDirty as true.
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Время блокировки выключения сирены на пульте. секунд 1-65535
        /// </summary>
        public ushort SensorConfigurationBlockTime
        {
            get
            {
                return _sensors.SensorConfigurationBlockTime;
            }
            set
            {
                // No range check is done here: 0 is stored as given, although ushort allows it.
                if (value == _sensors.SensorConfigurationBlockTime)
                    return;

                _sensors.SensorConfigurationBlockTime = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Время включения сирены на пульте. секунд 1-65535
        /// </summary>
        public ushort SensorConfigurationUnblockTime
        {
            get
            {
                return _sensors.SensorConfigurationUnblockTime;
            }
            set
            {
                if (value == _sensors.SensorConfigurationUnblockTime)
                    return;

                _sensors.SensorConfigurationUnblockTime = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Писать в архив аналоговые значения блока ИСТОК.
        /// </summary>
        public bool WriteAnalogValuesToArchive
        {
            get
            {
                return _sensors.WriteAnalogValuesToArchive;
            }
            set
            {
                if (_sensors.WriteAnalogValuesToArchive == value)
                    return;

                _sensors.WriteAnalogValuesToArchive = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Период отправки телеметрии в минутах. Если равен нулю - телеметрия не отправляется.
        /// </summary>
        public ushort TelemetryPeriodMinutes
        {
            get
            {
                return _sensors.TelemetryPeriodMinutes;
            }
            set
            {
                if (_sensors.TelemetryPeriodMinutes == value)
                    return;

                _sensors.TelemetryPeriodMinutes = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        #endregion General
    }
}
