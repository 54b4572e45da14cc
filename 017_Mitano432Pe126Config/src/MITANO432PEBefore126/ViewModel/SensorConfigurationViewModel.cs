/*
 * Wraps one loop's SensorConfiguration for editing. Plain settings pass straight through to the
 * model, while the three delay fields keep their own text so invalid input can be shown and
 * reported without reaching the model. Changing Type or IsMonitored raises change notifications
 * for the availability flags that depend on them. It also recomputes the colour and label of the
 * current loop reading. The Type and Monitor24Hours setters chain into other setters: choosing a
 * fire type switches on 24-hour monitoring, which resets the arming and disarming delays to zero.
 * Validation errors come only from the per-property indexer.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano432Pe126.Configuration.Domain;
using SensorType = Telmevio.Mitano852U4.Configuration.Domain.SensorType;

namespace Telmevio.Mitano432Pe126.Configuration.ViewModel
{
	public class SensorConfigurationViewModel : ViewModelBase, IDataErrorInfo
	{
		/// <summary>
		/// Pairs each selectable loop type with its display label. TypeOptions returns this same
		/// static array to every instance, so changing an entry would affect them all.
		/// </summary>
		private static readonly System.Collections.Generic.KeyValuePair<SensorType, string>[] _typeValues = new[]
		{
			new System.Collections.Generic.KeyValuePair<SensorType, string>(SensorType.First, "ТС (шлейф тревожной сигнализации)"),
			new System.Collections.Generic.KeyValuePair<SensorType, string>(SensorType.Fire, "ПС (шлейф пожарный-комбинированный)"),
			new System.Collections.Generic.KeyValuePair<SensorType, string>(SensorType.GuardZone, "Зона охраны (шлейф охранной сигнализации)"),
			new System.Collections.Generic.KeyValuePair<SensorType, string>(SensorType.GuardPerimeter, "Периметр (шлейф охранной сигнализации)"),
			new System.Collections.Generic.KeyValuePair<SensorType, string>(SensorType.GuardVolume, "Обьем (шлейф охранной сигнализации)"),
			new System.Collections.Generic.KeyValuePair<SensorType, string>(SensorType.GuardEntranceArea, "Входная зона (шлейф охранной сигнализации)"),
			new System.Collections.Generic.KeyValuePair<SensorType, string>(SensorType.FirePcn, "ПС (шлейф пожанрый-ПЦН)")
		};

		/// <summary>
		/// Pairs each section value with its label, "1" to "4" plus a common section, exposed
		/// through RazdelOptions.
		/// </summary>
		private static readonly System.Collections.Generic.KeyValuePair<RazdelType, string>[] _razdelValues = new[]
		{
			new System.Collections.Generic.KeyValuePair<RazdelType, string>(RazdelType.RazdelName1, "1"),
			new System.Collections.Generic.KeyValuePair<RazdelType, string>(RazdelType.RazdelName2, "2"),
			new System.Collections.Generic.KeyValuePair<RazdelType, string>(RazdelType.RazdelName3, "3"),
			new System.Collections.Generic.KeyValuePair<RazdelType, string>(RazdelType.RazdelName4, "4"),
			new System.Collections.Generic.KeyValuePair<RazdelType, string>(RazdelType.RazdelCommon, "Общий")
		};

		/// <summary>
		/// Only these names get a validation message from the indexer; every other property returns
		/// null.
		/// </summary>
		private static readonly string[] ValidatedProperties = { "DelaySiren", "DelayArming", "DelayDisarming" };

		/// <summary>
		/// Обнаружение ошибок строкового представление задержки выдачи сирены (входного значения)
		/// </summary>
		private string _delaySirenText;

		/// <summary>
		/// Обнаружение ошибок строкового представление задержки взятия на охрану(входного значения)
		/// </summary>
		private string _delayArmingText;

		/// <summary>
		/// Обнаружение ошибок строкового представление задержки снятия с охраны (входного значения)
		/// </summary>
		private string _delayDisarmingText;

		/// <summary>
		/// Конфигурация
		/// </summary>
		private readonly SensorConfiguration _sensorConfiguration;

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="sensorConfiguration">Конфигурация</param>
		public SensorConfigurationViewModel(SensorConfiguration sensorConfiguration)
		{
			if (sensorConfiguration == null)
			{
				throw new ArgumentNullException("sensorConfiguration");
			}
			_sensorConfiguration = sensorConfiguration;
			// Seeds the texts from the model's numbers, so each delay starts as valid text and the
			// indexer reports no error until the user types.
			_delaySirenText = _sensorConfiguration.DelaySiren.ToString();
			_delayArmingText = _sensorConfiguration.DelayArming.ToString();
			_delayDisarmingText = _sensorConfiguration.DelayDisarming.ToString();
			// Computes the brush and label here so they are already set when the first binding
			// reads them.
			UpdateValueRepresentation();
		}

		/// <summary>
		/// Контролируемый (Шлейф контролируется)
		/// </summary>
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
				// The availability flags below all read IsMonitored, so each must be re-evaluated
				// by the view. The colour of the reading also depends on it.
				OnPropertyChanged("IsMonitored");
				OnPropertyChanged("BuzzerDisabledEnable");
				OnPropertyChanged("IsSirenDelayEnabled");
				OnPropertyChanged("IsArmDisarmDelaysEnabled");
				OnPropertyChanged("Monitor24HoursEnabled");
				OnPropertyChanged("FastArmingEnabled");
				OnPropertyChanged("FastAlarmEnabled");
				OnPropertyChanged("MonitorLoopRecoveryEnabled");
				OnPropertyChanged("DelayRecoveryControlEnabled");
				UpdateValueRepresentation();
			}
		}

		/// <summary>
		/// Значение шлейфа.
		/// </summary>
		public ushort Value
		{
			get
			{
				return _sensorConfiguration.Value;
			}
			set
			{
				if (value == _sensorConfiguration.Value)
				{
					return;
				}
				_sensorConfiguration.Value = value;
				OnPropertyChanged("Value");
				// The colour and label depend on the reading, so they are recomputed after every
				// change.
				UpdateValueRepresentation();
			}
		}

		/// <summary>
		/// Цвет значения для визуализации.
		/// </summary>
		public Brush ValueBrush
		{
			get;
			private set;
		}

		/// <summary>
		/// Описание значения для визуализации.
		/// </summary>
		public string ValueDescription
		{
			get;
			private set;
		}

		/// <summary>
		/// Доступные типы
		/// </summary>
		public System.Collections.Generic.KeyValuePair<SensorType, string>[] TypeOptions
		{
			get
			{
				return _typeValues;
			}
		}

		/// <summary>
		/// Доступные тразделы
		/// </summary>
		public System.Collections.Generic.KeyValuePair<RazdelType, string>[] RazdelOptions
		{
			get
			{
				return _razdelValues;
			}
		}

		/// <summary>
		/// Тип шлейфа
		/// </summary>
		public SensorType Type
		{
			get
			{
				return _sensorConfiguration.Type;
			}
			set
			{
				if (value == _sensorConfiguration.Type)
				{
					return;
				}
				_sensorConfiguration.Type = value;

				// Fire loops are watched around the clock. When 24-hour monitoring was off, going
				// through the Monitor24Hours setter also resets the arming and disarming delay
				// texts to "0".
				if (value == SensorType.Fire || value == SensorType.FirePcn)
				{
					Monitor24Hours = true;
				}

				IsDirty = true;
				OnPropertyChanged("Type");
				// Siren, arm/disarm, 24-hour, fast-arming and recovery availability all depend on
				// the type, so each is notified.
				OnPropertyChanged("IsSirenDelayEnabled");
				OnPropertyChanged("IsArmDisarmDelaysEnabled");
				OnPropertyChanged("Monitor24Hours");
				OnPropertyChanged("Monitor24HoursEnabled");
				OnPropertyChanged("FastArmingEnabled");
				OnPropertyChanged("MonitorLoopRecoveryEnabled");
				OnPropertyChanged("DelayRecoveryControlEnabled");
				UpdateValueRepresentation();
			}
		}

		/// <summary>
		/// Индекс раздела (0 - общий, 1 - 1-й раздел, и т.д.)
		/// </summary>
		public RazdelType Razdel
		{
			get
			{
				return _sensorConfiguration.Razdel;
			}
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

		/// <summary>
		/// Использовать индикацию
		/// </summary>
		public bool IsIndicationEnable
		{
			get
			{
				return _sensorConfiguration.IsIndicationEnable;
			}
			set
			{
				if (value == _sensorConfiguration.IsIndicationEnable)
				{
					return;
				}
				_sensorConfiguration.IsIndicationEnable = value;
				IsDirty = true;
				OnPropertyChanged("IsIndicationEnable");
			}
		}

		/// <summary>
		/// Возможность блокировки
		/// </summary>
		public bool IsBlockEnable
		{
			get
			{
				return _sensorConfiguration.IsBlockEnable;
			}
			set
			{
				if (value == _sensorConfiguration.IsBlockEnable)
				{
					return;
				}
				_sensorConfiguration.IsBlockEnable = value;
				IsDirty = true;
				OnPropertyChanged("IsBlockEnable");
			}
		}

		/// <summary>
		/// Включена задержка выдачи Сир и Квт.
		/// </summary>
		public bool IsSirenDelayEnabled
		{
			get
			{
				return _sensorConfiguration.Type.IsGuard() && _sensorConfiguration.IsMonitored;
			}
		}

		/// <summary>
		/// Включены задержки взятия/снятия
		/// </summary>
		public bool IsArmDisarmDelaysEnabled
		{
			// Uses the same conditions as IsSirenDelayEnabled, plus 24-hour monitoring off. This
			// matches Monitor24Hours zeroing both delays when it is switched on.
			get { return _sensorConfiguration.Type.IsGuard() && _sensorConfiguration.IsMonitored && !_sensorConfiguration.Monitor24Hours; }
		}

		/// <summary>
		/// Ведение 24-часовое
		/// </summary>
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
				if (value)
				{
					// Sets the values through the string properties, not the model, so the stored
					// text, the model bytes and the validation state change together. Switching
					// 24-hour monitoring off leaves the delays at their current values.
					DelayArming = "0";
					DelayDisarming = "0";
				}
				OnPropertyChanged("Monitor24Hours");
				OnPropertyChanged("IsArmDisarmDelaysEnabled");
			}
		}

		/// <summary>
		/// Ведение 24-часовое доступно
		/// </summary>
		public bool Monitor24HoursEnabled
		{
			get
			{
				// The Type setter forces Fire and FirePcn loops into 24-hour mode, so this choice
				// is locked for them.
				return IsMonitored && Type != SensorType.Fire && Type != SensorType.FirePcn;
			}
		}

		/// <summary>
		/// Блокировка пищалки
		/// </summary>
		public bool BuzzerDisabled
		{
			get
			{
				return _sensorConfiguration.BuzzerDisabled;
			}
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

		/// <summary>
		/// доступность блокировки пищалки
		/// </summary>
		public bool BuzzerDisabledEnable
		{
			get
			{
				return IsMonitored;
			}
		}

		/// <summary>
		/// Управление выходом 'Лампа 1'
		/// </summary>
		public bool ControlOutputLamp1
		{
			get
			{
				return _sensorConfiguration.ControlOutputLamp1;
			}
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

		/// <summary>
		/// Управление выходом 'Лампа 2'
		/// </summary>
		public bool ControlOutputLamp2
		{
			get
			{
				return _sensorConfiguration.ControlOutputLamp2;
			}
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

		/// <summary>
		/// Управление выходом 'Сирена'
		/// </summary>
		public bool ControlOutputSiren
		{
			get
			{
				return _sensorConfiguration.ControlOutputSiren;
			}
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

		/// <summary>
		/// Быстрое взятие включено
		/// </summary>
		public bool FastArming
		{
			get
			{
				return _sensorConfiguration.FastArming;
			}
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

		/// <summary>
		/// Быстрое взятие доступно
		/// </summary>
		public bool FastArmingEnabled
		{
			get
			{
				// Same rule as Monitor24HoursEnabled: only monitored loops of a non-fire type
				// qualify.
				return IsMonitored && Type != SensorType.Fire && Type != SensorType.FirePcn;
			}
		}

		/// <summary>
		/// Задержка выдачи сирены input.
		/// </summary>
		public string DelaySiren
		{
			get
			{
				return _delaySirenText;
			}
			set
			{
				if (value == _delaySirenText)
				{
					return;
				}
				// The text is kept even when it fails to parse. For example, "300" stays in the
				// box and the indexer reports the range error, while the model keeps its previous
				// byte and IsDirty is not set.
				_delaySirenText = value;
				if (IsValidByteValue(value))
				{
					// Byte.Parse accepts exactly what IsValidByteValue accepted, so this call
					// cannot throw here.
					_sensorConfiguration.DelaySiren = Byte.Parse(value);
					IsDirty = true;
				}
				OnPropertyChanged("DelaySiren");
			}
		}

		/// <summary>
		/// Задержка взятия под охрану input.
		/// </summary>
		public string DelayArming
		{
			get
			{
				return _delayArmingText;
			}
			set
			{
				if (value == _delayArmingText)
				{
					return;
				}
				// Same scheme as DelaySiren: the text is always stored, but the model and IsDirty
				// change only on a valid byte.
				_delayArmingText = value;
				if (IsValidByteValue(value))
				{
					_sensorConfiguration.DelayArming = Byte.Parse(value);
					IsDirty = true;
				}
				OnPropertyChanged("DelayArming");
			}
		}

		/// <summary>
		/// Задержка снятия с охраны input.
		/// </summary>
		public string DelayDisarming
		{
			get
			{
				return _delayDisarmingText;
			}
			set
			{
				if (value == _delayDisarmingText)
				{
					return;
				}
				// Same scheme as DelaySiren: invalid text stays visible, and the model keeps its
				// old delay.
				_delayDisarmingText = value;
				if (IsValidByteValue(value))
				{
					_sensorConfiguration.DelayDisarming = Byte.Parse(value);
					IsDirty = true;
				}
				OnPropertyChanged("DelayDisarming");
			}
		}

		/// <summary>
		/// Есть возможность контроля шлейфа
		/// </summary>
		public bool MonitorLoopRecoveryEnabled
		{
			get
			{
				// Only Fire turns this flag off. A monitored FirePcn loop still has it enabled,
				// unlike Monitor24HoursEnabled and FastArmingEnabled.
				return _sensorConfiguration.Type != SensorType.Fire && _sensorConfiguration.IsMonitored;
			}
		}

		/// <summary>
		/// Контроль восстановления шлейфа
		/// </summary>
		public bool MonitorLoopRecovery
		{
			get
			{
				return _sensorConfiguration.MonitorLoopRecovery;
			}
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

		/// <summary>
		/// Обновление визуального представления текущего значения шлейфа.
		/// </summary>
		private void UpdateValueRepresentation()
		{
			ushort value = _sensorConfiguration.Value;
			// An unmonitored loop shows grey whatever its reading is.
			if (!IsMonitored)
			{
				ValueBrush = Brushes.Gray;
				ValueDescription = ("Отключен");
			}
			else if (Type == SensorType.Fire || Type == SensorType.FirePcn)
			{
				// Fire types use five bands: below 70 is a break, 70 to 125 is an alarm, 126 to
				// 384 is normal, 385 to 689 is an alarm, and 690 and up is a short circuit. For
				// example, 300 gives lime "Норма" and 700 gives yellow "КЗ".
				if (value < 70)
				{
					ValueBrush = Brushes.Yellow;
					ValueDescription = ("Обрыв");
				}
				else if (value < 126)
				{
					ValueBrush = Brushes.Red;
					ValueDescription = ("Тревога");
				}
				else if (value < 385)
				{
					ValueBrush = Brushes.Lime;
					ValueDescription = ("Норма");
				}
				else if (value < 690)
				{
					ValueBrush = Brushes.Red;
					ValueDescription = ("Тревога");
				}
				else
				{
					ValueBrush = Brushes.Yellow;
					ValueDescription = ("КЗ");
				}
			}
			else if (value >= 98 && value <= 380)
			{
				ValueBrush = Brushes.Lime;
				ValueDescription = ("Норма");
			}
			else
			{
				ValueBrush = Brushes.Red;
				ValueDescription = ("Тревога");
			}
			// ValueBrush and ValueDescription have private setters that raise no notification, so
			// these calls tell the view to read them again.
			OnPropertyChanged("ValueBrush");
			OnPropertyChanged("ValueDescription");
		}

		#region IDataErrorInfo members

		private string GetValidationError(string propertyName)
		{
			// Names outside ValidatedProperties return null here, so the default case is reached
			// only if this array and the switch list different names.
			if (Array.IndexOf(ValidatedProperties, propertyName) < 0)
			{
				return null;
			}

			string error;

			switch (propertyName)
			{
				case "DelaySiren":
					error = ValidateByteValue(_delaySirenText);
					break;
				case "DelayArming":
					error = ValidateByteValue(_delayArmingText);
					break;
				case "DelayDisarming":
					error = ValidateByteValue(_delayDisarmingText);
					break;
				default:
					throw new ArgumentException("Неизвестное значение.", "propertyName");
			}

			return error;
		}

		/// <summary>
		/// Accepts whole numbers from 0 to 255 in the current culture. Empty text, null, "256" and
		/// "abc" all fail.
		/// </summary>
		private static bool IsValidByteValue(string value)
		{
			byte temp;
			return Byte.TryParse(value, out temp);
		}

		private static string ValidateByteValue(string value)
		{
			if (!IsValidByteValue(value))
			{
				return "Ожидается значение от 0 до 255.";
			}
			return null;
		}

		public string this[string propertyName]
		{
			get
			{
				return GetValidationError(propertyName);
			}
		}

		public string Error
		{
			get
			{
				// The object-level error is always null; errors are reported only per property,
				// through the indexer.
				return null;
			}
		}
		#endregion
	}
}
