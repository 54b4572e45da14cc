/*
 * Presents one sensor's settings for editing and shows its measured loop value as a colour and a
 * status text. Setters write straight into the wrapped SensorConfiguration, mark the model dirty
 * and raise change notifications. They notify the property itself and every computed enable flag
 * that depends on it, because those flags are recomputed from IsMonitored, Type and Monitor24Hours
 * on each read. The three delay fields keep the typed text separately and copy it into the
 * configuration only when it parses as a byte; the IDataErrorInfo indexer reports text that does
 * not. UpdateValueRepresentation recomputes ValueBrush and ValueDescription whenever the value,
 * type, Razdel or monitoring state changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano852U4.Configuration.Domain;

namespace Telmevio.Mitano852U4.Configuration.ViewModel
{
	public class SensorConfigurationViewModel : ViewModelBase, IDataErrorInfo
    {
        #region Поля

        /// <summary>
        /// Text last typed into each delay field. It may hold input that is not a valid byte, and
        /// such input never reaches the configuration.
        /// </summary>
        string _delaySirenText;
        string _delayArmingText;
        string _delayDisarmingText;
        readonly SensorConfiguration _sensorConfiguration;

        /// <summary>
        /// Static option lists shared by all instances. TypeOptions and RazdelOptions return these
        /// same arrays, and each entry pairs an enum value with the text shown for it.
        /// </summary>
        static readonly KeyValuePair<SensorType, String>[] TypeValues = new KeyValuePair<SensorType, String>[]
            {
                new KeyValuePair<SensorType, String>(SensorType.First, "ТС (шлейф тревожной сигнализации)"),
                new KeyValuePair<SensorType, String>(SensorType.Fire, "ПС (шлейф пожарный-комбинированный)"),
                new KeyValuePair<SensorType, String>(SensorType.GuardZone, "Зона охраны (шлейф охранной сигнализации)"),
                new KeyValuePair<SensorType, String>(SensorType.GuardPerimeter, "Периметр (шлейф охранной сигнализации)"),
                new KeyValuePair<SensorType, String>(SensorType.GuardVolume, "Обьем (шлейф охранной сигнализации)"),
				new KeyValuePair<SensorType, String>(SensorType.GuardEntranceArea, "Входная зона (шлейф охранной сигнализации)"),
				new KeyValuePair<SensorType, String>(SensorType.FirePcn, "ПС (шлейф пожанрый-ПЦН)")
			};

		static readonly KeyValuePair<RazdelType, String>[] RazdelValues = new KeyValuePair<RazdelType, String>[]
			{
				new KeyValuePair<RazdelType, String>(RazdelType.First, "1"),
				new KeyValuePair<RazdelType, String>(RazdelType.RazdelName2, "2"),
				new KeyValuePair<RazdelType, String>(RazdelType.RazdelName3, "3"),
				new KeyValuePair<RazdelType, String>(RazdelType.RazdelName4, "4"),
				new KeyValuePair<RazdelType, String>(RazdelType.RazdelName5, "5"),
				new KeyValuePair<RazdelType, String>(RazdelType.RazdelName6, "6"),
				new KeyValuePair<RazdelType, String>(RazdelType.RazdelName7, "7"),
				new KeyValuePair<RazdelType, String>(RazdelType.RazdelName8, "8"),
				new KeyValuePair<RazdelType, String>(RazdelType.RazdelCommon, "Общий")
			};

        /// <summary>
        /// Only these property names are validated; the indexer returns null for any other name.
        /// </summary>
        static readonly string[] ValidatedProperties = new string[] { "DelaySiren", "DelayArming", "DelayDisarming" };
        /// <summary>
        /// Cached result of the firmware version check, null until IsBeforeV308 is first read.
        /// </summary>
        bool? _isBefore308;

        #endregion

        #region Конструктор

        public SensorConfigurationViewModel(SensorConfiguration sensorConfiguration)
        {
            if (sensorConfiguration == null)
            {
                throw new ArgumentNullException("sensorConfiguration");
            }

            _sensorConfiguration = sensorConfiguration;

        	// Seeds the text fields from the stored delays, so the view starts with valid text and
        	// no errors.
        	_delaySirenText = _sensorConfiguration.DelaySiren.ToString();
            _delayArmingText = _sensorConfiguration.DelayArming.ToString();
            _delayDisarmingText = _sensorConfiguration.DelayDisarming.ToString();

            // Fills ValueBrush and ValueDescription, which stay unset until the first relevant
            // change otherwise.
            UpdateValueRepresentation();
        }

        #endregion

        #region Свойства

        #region IsMonitored

        public bool IsMonitored
        {
            get { return _sensorConfiguration.IsMonitored; }
            set
            {
                if (value == _sensorConfiguration.IsMonitored)
                {
                    return;
                }

                _sensorConfiguration.IsMonitored = value;
                IsDirty = true;
                OnPropertyChanged("IsMonitored");
                // Each of these flags is computed from IsMonitored, so the view must be told to
                // re-read them. A new flag that depends on IsMonitored needs its name added here.
                OnPropertyChanged("BuzzerDisabledEnable");
                OnPropertyChanged("IsSirenDelayEnabled");
                OnPropertyChanged("IsArmDisarmDelaysEnabled");
                OnPropertyChanged("Monitor24HoursEnabled");
                OnPropertyChanged("FastArmingEnabled");
                OnPropertyChanged("FastAlarmEnabled");
                OnPropertyChanged("MonitorLoopRecoveryEnabled");
                OnPropertyChanged("DelayRecoveryControlEnabled");
                // Turning monitoring off shows the value as disabled whatever it is, so the
                // representation is recomputed.
                UpdateValueRepresentation();
            }
        }

        #endregion

        #region Value

        public ushort Value
        {
            get { return _sensorConfiguration.Value; }
            // Setting Value refreshes its colour and text. Unlike the other setters, it does not
            // set IsDirty.
            set
            {
                if (value == _sensorConfiguration.Value)
                {
                    return;
                }

                _sensorConfiguration.Value = value;
                OnPropertyChanged("Value");
                UpdateValueRepresentation();
            }
        }

        #endregion

        #region ValueBrush

        /// <summary>
        /// Set only by UpdateValueRepresentation, which raises the change notifications for both
        /// properties.
        /// </summary>
        public Brush ValueBrush { get; private set; }

        #endregion

        #region ValueDescription

        public string ValueDescription { get; private set; }

        #endregion 

        #region TypeOptions

		public KeyValuePair<SensorType, String>[] TypeOptions
        {
            get { return TypeValues; }
        }

		public KeyValuePair<RazdelType, String>[] RazdelOptions
		{
			get { return RazdelValues; }
		}

		#endregion

		#region Type

        public SensorType Type
        {
            get { return _sensorConfiguration.Type; }
            set
            {
                if (value == _sensorConfiguration.Type)
                {
                    return;
                }

                _sensorConfiguration.Type = value;
                IsDirty = true;
                OnPropertyChanged("Type");
                // The enable flags below also depend on Type. BuzzerDisabledEnable does not, so it
                // is not raised again here.
                OnPropertyChanged("IsSirenDelayEnabled");
                OnPropertyChanged("IsArmDisarmDelaysEnabled");
                OnPropertyChanged("Monitor24HoursEnabled");
                OnPropertyChanged("FastArmingEnabled");
                OnPropertyChanged("MonitorLoopRecoveryEnabled");
                OnPropertyChanged("DelayRecoveryControlEnabled");
                // Fire types use a different value scale, so a type change can change the shown
                // status for the same value.
                UpdateValueRepresentation();
            }
        }

		#endregion

		#region Razdel

		/// <summary>
		/// A Razdel change also recomputes the value display, though the mapping reads only
		/// monitoring, type and value.
		/// </summary>
		public RazdelType Razdel
		{
			get { return _sensorConfiguration.Razdel; }
			set
			{
				if (value == _sensorConfiguration.Razdel)
				{
					return;
				}

				_sensorConfiguration.Razdel = value;
				IsDirty = true;
				OnPropertyChanged("Razdel");
				UpdateValueRepresentation();
			}
		}

		#endregion

		#region  IsIndicationEnable

		public bool IsIndicationEnable
        {
            get
            {
                return _sensorConfiguration.IsIndicationEnable;
            }
            set
            {
                if (value == _sensorConfiguration.IsIndicationEnable)
                    return;
                _sensorConfiguration.IsIndicationEnable = value;
                IsDirty = true;
                OnPropertyChanged("IsIndicationEnable");
            }
        }

        #endregion

        #region IsBlockEnable

        public bool IsBlockEnable
        {
            get
            {
                return _sensorConfiguration.IsBlockEnable;
            }
            set
            {
                if (value == _sensorConfiguration.IsBlockEnable)
                    return;
                _sensorConfiguration.IsBlockEnable = value;
                IsDirty = true;
                OnPropertyChanged("IsBlockEnable");
            }
        }

        #endregion

        #region IsSirenDelayEnabled

        /// <summary>
        /// True only for guard-type sensors, as IsGuard reports them, that are also monitored.
        /// </summary>
        public bool IsSirenDelayEnabled
        {
            get
            {
                return _sensorConfiguration.Type.IsGuard() &&
                    _sensorConfiguration.IsMonitored;
            }
        }

        #endregion

        #region IsArmDisarmDelaysEnabled

        /// <summary>
        /// The arming and disarming delays also require that the sensor is not monitored around the
        /// clock. Monitor24Hours forces both delays to zero when it is switched on.
        /// </summary>
        public bool IsArmDisarmDelaysEnabled
        {
            get
            {
                return _sensorConfiguration.Type.IsGuard() &&
                    _sensorConfiguration.IsMonitored &&
                    !_sensorConfiguration.Monitor24Hours;
            }
        }

        #endregion

        #region Monitor24Hours

        public bool Monitor24Hours
        {
            get { return _sensorConfiguration.Monitor24Hours; }
            set
            {
                if (value == _sensorConfiguration.Monitor24Hours)
                {
                    return;
                }

                _sensorConfiguration.Monitor24Hours = value;
                IsDirty = true;
                // Assigning through the DelayArming and DelayDisarming setters, not through the
                // fields, keeps the text, the stored byte and their notifications in step. When
                // the text is already "0", those setters return without doing anything.
                if (value)
                {
                    DelayArming = "0";
                    DelayDisarming = "0";
                }
                OnPropertyChanged("Monitor24Hours");
                OnPropertyChanged("IsArmDisarmDelaysEnabled");
            }
        }

        #endregion

        #region Monitor24HoursEnabled

        /// <summary>
        /// Hidden for both fire types and for unmonitored sensors; FastArmingEnabled uses the same
        /// rule.
        /// </summary>
        public bool Monitor24HoursEnabled
        {
            get { return IsMonitored && Type != SensorType.Fire && Type != SensorType.FirePcn; }
        }

        #endregion

        #region BuzzerDisabled

        public bool BuzzerDisabled
        {
            get { return _sensorConfiguration.BuzzerDisabled; }
            set
            {
                if (value == _sensorConfiguration.BuzzerDisabled)
                {
                    return;
                }

                _sensorConfiguration.BuzzerDisabled = value;
                IsDirty = true;
                OnPropertyChanged("BuzzerDisabled");
            }
        }

        #endregion 

        #region BuzzerDisabledEnable

        /// <summary>
        /// Depends only on monitoring, which is why IsMonitored raises it again and Type does not.
        /// </summary>
        public bool BuzzerDisabledEnable
        {
            get { return IsMonitored; }
        }

        #endregion

        #region ControlOutputLamp1

        public bool ControlOutputLamp1
        {
            get { return _sensorConfiguration.ControlOutputLamp1; }
            set
            {
                if (value == _sensorConfiguration.ControlOutputLamp1)
                {
                    return;
                }

                _sensorConfiguration.ControlOutputLamp1 = value;
                IsDirty = true;
                OnPropertyChanged("ControlOutputLamp1");
            }
        }

        #endregion

        #region ControlOutputLamp2

        public bool ControlOutputLamp2
        {
            get { return _sensorConfiguration.ControlOutputLamp2; }
            set
            {
                if (value == _sensorConfiguration.ControlOutputLamp2)
                {
                    return;
                }

                _sensorConfiguration.ControlOutputLamp2 = value;
                IsDirty = true;
                OnPropertyChanged("ControlOutputLamp2");
            }
        }

        #endregion

        #region ControlOutputSiren

        public bool ControlOutputSiren
        {
            get { return _sensorConfiguration.ControlOutputSiren; }
            set
            {
                if (value == _sensorConfiguration.ControlOutputSiren)
                {
                    return;
                }

                _sensorConfiguration.ControlOutputSiren = value;
                IsDirty = true;
                OnPropertyChanged("ControlOutputSiren");
            }
        }

        #endregion

        #region FastArming

        public bool FastArming
        {
            get { return _sensorConfiguration.FastArming; }
            set
            {
                if (value == _sensorConfiguration.FastArming)
                {
                    return;
                }

                _sensorConfiguration.FastArming = value;
                IsDirty = true;
                OnPropertyChanged("FastArming");
            }
        }

        #endregion

        #region FastArmingEnabled

        public bool FastArmingEnabled
        {
            get { return IsMonitored && Type != SensorType.Fire && Type != SensorType.FirePcn; }
        }

        #endregion

        #region DelaySiren

        public string DelaySiren
        {
            get { return _delaySirenText; }
            set
            {
                if (value == _delaySirenText)
                    return;

                _delaySirenText = value;
                // The text is kept even when it is invalid, so the view can show it together with
                // its error. Only a value that parses as 0 to 255 reaches the configuration;
                // otherwise the configuration keeps its last valid delay. For example, "300" is
                // stored as text, the indexer reports the range message, and the configuration's
                // DelaySiren is unchanged.
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelaySiren = byte.Parse(value);
                    IsDirty = true;
                }

                OnPropertyChanged("DelaySiren");
            }
        }

        #endregion

        #region DelayArming

        public string DelayArming
        {
            get { return _delayArmingText; }
            set
            {
                if (value == _delayArmingText)
                    return;

                _delayArmingText = value;
                // Same rule as DelaySiren. Monitor24Hours also drives this setter with "0".
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayArming = byte.Parse(value);
                    IsDirty = true;
                }

                OnPropertyChanged("DelayArming");
            }
        }

        #endregion

        #region DelayDisarming

        public string DelayDisarming
        {
            get { return _delayDisarmingText; }
            set
            {
                if (value == _delayDisarmingText)
                    return;

                _delayDisarmingText = value;
                if (IsValidByteValue(value))
                {
                    _sensorConfiguration.DelayDisarming = byte.Parse(value);
                    IsDirty = true;
                }

                OnPropertyChanged("DelayDisarming");
            }
        }

        #endregion

        #region MonitorLoopRecoveryEnabled

        /// <summary>
        /// Unlike Monitor24HoursEnabled, this excludes only SensorType.Fire, so a monitored FirePcn
        /// sensor still gets this option.
        /// </summary>
        public bool MonitorLoopRecoveryEnabled
        {
            get
            {
                return _sensorConfiguration.Type != SensorType.Fire &&
                       _sensorConfiguration.IsMonitored;
            }
        }

        #endregion

        #region MonitorLoopRecovery

        public bool MonitorLoopRecovery
        {
            get { return _sensorConfiguration.MonitorLoopRecovery; }
            set
            {
                if (value == _sensorConfiguration.MonitorLoopRecovery)
                {
                    return;
                }

                _sensorConfiguration.MonitorLoopRecovery = value;
                IsDirty = true;
                OnPropertyChanged("MonitorLoopRecovery");
				OnPropertyChanged("DelayRecoveryControlEnabled");
			}
		}

        #endregion

        #region IsBeforeV308
        bool IsBeforeV308
        {
            get
            {
                if (_isBefore308 == null)
                    return (bool)(_isBefore308 = DeviceMITANO852UBefore4.SwVersion < new Version(3, 8, 0, 0));
                return (bool)_isBefore308;
            }
        }
        #endregion

        #endregion

        #region Методы

        /// <summary>
        /// Unmonitored sensors always show gray with the disabled text, whatever the value. Fire
        /// and FirePcn sensors use bands: a low yellow band, red up to 454, green from 455 to 670,
        /// red from 671 to 729, and yellow from 730 up. So 500 shows as normal and 700 as an alarm.
        /// Other types are green only from 460 to 710 inclusive; 459 or 711 show red.
        /// </summary>
        void UpdateValueRepresentation()
        {
            ushort v = _sensorConfiguration.Value;

            if (!IsMonitored)
            {
                ValueBrush = Brushes.Gray;
                ValueDescription = "Отключен";
            }
            else if (Type == SensorType.Fire || Type == SensorType.FirePcn)
            {
                // && binds tighter than ||, so the low yellow band ends at 160 inclusive before
                // version 3.8, and below 70 from 3.8 on. For example, v = 100 shows yellow on
                // older firmware. On newer firmware it falls through to the next test and shows
                // red.
                if (IsBeforeV308 && v <= 160 || !IsBeforeV308 && v < 70)
                {
                    ValueBrush = Brushes.Yellow;
                    ValueDescription = "КЗ";
                }
                else if (v <= 454)
                {
                    ValueBrush = Brushes.Red;
                    ValueDescription = "Тревога";
                }
                else if (v <= 670)
                {
                    ValueBrush = Brushes.Lime;
                    ValueDescription = "Норма";
                }
                else if (v <= 729)
                {
                    ValueBrush = Brushes.Red;
                    ValueDescription = "Тревога";
                }
                else 
                {
                    ValueBrush = Brushes.Yellow;
                    ValueDescription = "Обрыв";
                }
            }
            else if (460 <= v && v <= 710)
            {
                ValueBrush = Brushes.Lime;
                ValueDescription = "Норма";
            }
            else
            {
                ValueBrush = Brushes.Red;
                ValueDescription = "Тревога";
            }
            // Raised on every call, including from the constructor, because both properties have
            // private setters that do not notify.
            OnPropertyChanged("ValueBrush");
            OnPropertyChanged("ValueDescription");
        }

        /// <summary>
        /// Returns null for names outside ValidatedProperties, so the indexer can be asked about
        /// any bound property. Each delay is checked from its stored text, not from the
        /// configuration.
        /// </summary>
        string GetValidationError(string propertyName)
        {
            if (Array.IndexOf(ValidatedProperties, propertyName) < 0)
            {
                return null;
            }

			string error;
			switch (propertyName)
			{
				case "DelaySiren": error = ValidateByteValue(_delaySirenText); break;
				case "DelayArming": error = ValidateByteValue(_delayArmingText); break;
				case "DelayDisarming": error = ValidateByteValue(_delayDisarmingText); break;
				default: throw new ArgumentException("Неизвестное значение.", "propertyName");
			}

			return error;
		}

		/// <summary>
		/// byte.TryParse with the current culture accepts whole numbers from 0 to 255. Empty text,
		/// negative numbers, decimals and 256 all fail.
		/// </summary>
		static bool IsValidByteValue(string value)
		{
			byte result;
			return byte.TryParse(value, out result);
		}

		/// <summary>
		/// Returns the message shown beside a delay field, or null when the text parses.
		/// </summary>
		static string ValidateByteValue(string value)
		{
			if (!IsValidByteValue(value))
			{
				return "Ожидается значение от 0 до 255.";
			}

			return null;
		}

		#endregion

		#region Реализация IDataErrorInfo

		public string this[string propertyName]
		{
			get { return GetValidationError(propertyName); }
		}

		/// <summary>
		/// No object-level error is reported; each delay field must be checked through the indexer.
		/// </summary>
		public string Error
		{
			get { return null; }
		}

		#endregion
	}
}
