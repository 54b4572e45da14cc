/*
 * Groups the per-loop view models with the shared loop-blocking settings of a Sensors model. The
 * constructor wraps the first SensorConfiguration.Count entries of the model's configuration
 * array, one child view model each. IsDirty reports true when this object or any child has
 * changes, so a save check only needs to look at this object. The three counters pass straight
 * through to the model.
 */
using System.Linq;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano432Pe126.Configuration.Domain;

namespace Telmevio.Mitano432Pe126.Configuration.ViewModel
{
	public class SensorsViewModel : ViewModelBase
	{
		private const string SensorConfigurationAlarmCountPropertyName = "SensorConfigurationAlarmCount";
		private const string SensorConfigurationBlockTimePropertyName = "SensorConfigurationBlockTime";
		private const string SensorConfigurationUnblockTimePropertyName = "SensorConfigurationUnblockTime";
		private Sensors _sensors;

		/// <summary>
		/// Признак того, что модель была изменена.
		/// </summary>
		public override bool IsDirty
		{
			get
			{
				// Checks this object's own flag first and scans the children only when it is
				// false. Setting the flag to false clears only this object's flag, so the getter
				// still returns true while any child stays dirty.
				if (!base.IsDirty)
				{
					return SensorConfigurations.Any(sc => sc.IsDirty);
				}
				return true;
			}

			set
			{
				base.IsDirty = value;
			}
		}

		/// <summary>
		/// Конфигурации шлейфов.
		/// </summary>
		public SensorConfigurationViewModel[] SensorConfigurations
		{
			get;
			private set;
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="sensors">The sensors.</param>
		public SensorsViewModel(Sensors sensors)
		{
			// The model must not be null and its array must hold at least
			// SensorConfiguration.Count entries. Otherwise the loop below throws
			// NullReferenceException or IndexOutOfRangeException.
			_sensors = sensors;
			SensorConfigurations = new SensorConfigurationViewModel[SensorConfiguration.Count];
			for (int i = 0; i < SensorConfigurations.Length; i++)
			{
				SensorConfigurations[i] = new SensorConfigurationViewModel(_sensors.SensorConfigurations[i]);
			}
		}

		/// <summary>
		/// вкидка Охранная сигнализация: кол-во попыток на взятие (1..255)
		/// </summary>
		public ushort SensorConfigurationAlarmCount
		{
			get { return _sensors.SensorConfigurationAlarmCount; }
			set
			{
				if (value == _sensors.SensorConfigurationAlarmCount)
				{
					return;
				}
				_sensors.SensorConfigurationAlarmCount = value;
				IsDirty = true;
				// Each property-name constant must equal the name of its property, or bindings on
				// that property will not refresh.
				OnPropertyChanged(SensorConfigurationAlarmCountPropertyName);
			}
		}

		/// <summary>
		/// Блокировка шлейфов, попыток (0..255)
		/// Блокировка шлейфов, минут (0..255)
		/// </summary>
		public ushort SensorConfigurationBlockTime
		{
			get { return _sensors.SensorConfigurationBlockTime; }
			set
			{
				if (value == _sensors.SensorConfigurationBlockTime)
				{
					return;
				}
				_sensors.SensorConfigurationBlockTime = value;
				IsDirty = true;
				OnPropertyChanged(SensorConfigurationBlockTimePropertyName);
			}
		}

		/// <summary>
		/// Разблокировка шлейфов #, попыток (0..255)
		/// Разблокировка шлейфов #, минут, (0..255)
		/// </summary>
		public ushort SensorConfigurationUnblockTime
		{
			get { return _sensors.SensorConfigurationUnblockTime; }
			set
			{
				if (value == _sensors.SensorConfigurationUnblockTime)
				{
					return;
				}
				_sensors.SensorConfigurationUnblockTime = value;
				IsDirty = true;
				OnPropertyChanged(SensorConfigurationUnblockTimePropertyName);
			}
		}
	}
}
