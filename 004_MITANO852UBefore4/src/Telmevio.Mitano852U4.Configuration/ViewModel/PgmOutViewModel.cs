/*
 * Lets a view edit one programmable output, held in a domain PgmOut. Setters write into the
 * wrapped object, mark it dirty and raise notifications. AdvancedEnabled is derived from Enabled
 * and Action and gates the zone, device-event and phone options together with the device's event
 * capabilities. Changing Enabled or Action re-raises every property derived from it and
 * revalidates the four phone numbers. Errors for those numbers are kept per property and exposed
 * through IDataErrorInfo. UpdateValue turns the output's current state into a display brush and
 * caption.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Telmevio.Mitano852U4.Configuration.Domain;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.Mitano852U4.Configuration.ViewModel
{
	public class PgmOutViewModel : ViewModelBase, IDataErrorInfo
	{
		#region Доступ данных

		/// <summary>
		/// Mutated in place by all setters and returned as-is by the explicit conversion.
		/// </summary>
		private readonly PgmOut _pgmOut;

		#endregion //Доступ данных


		#region Члены данных

		/// <summary>
		/// Device capability flags; each is ANDed with AdvancedEnabled to give the per-event
		/// Enabled properties.
		/// </summary>
		private readonly IEventCapabilities _eventCaps;

		#endregion //Члены данных


		/// <summary>
		/// Calls UpdateValue so ValueBrush and ValueDescription hold values before any binding
		/// reads them.
		/// </summary>
		public PgmOutViewModel(PgmOut pgmOut, IEventCapabilities eventCaps)
		{
			_pgmOut = pgmOut;
			_eventCaps = eventCaps;
			UpdateValue();
		}


		#region Параметры и действия
		#region Базовые параметры и действия

		public bool Enabled
		{
			get { return _pgmOut.Enabled; }
			// UpdateValue runs because a disabled output shows gray with no caption. The
			// dependency refresh follows because AdvancedEnabled includes Enabled.
			set
			{
				if (_pgmOut.Enabled == value)
					return;

				_pgmOut.Enabled = value;
				IsDirty = true;
				OnPropertyChanged("Enabled");

				UpdateValue();
				UpdateAdvancedEnabledDependencies();
			}
		}

		#endregion //Базовые параметры и действия

		#region Выход +12В/Логический

		/// <summary>
		/// Set only by UpdateValue: Lime when closed, Yellow when open, Gray when the output is
		/// disabled.
		/// </summary>
		public Brush ValueBrush { get; private set; }

		public string ValueDescription { get; private set; }

		#endregion //Выход +12В/Логический


		/// <summary>
		/// Every instance shares the same static array of action and caption pairs.
		/// </summary>
		public KeyValuePair<PgmAction, string>[] ActionOptions
		{
			get { return ActionOptionsSet; }
		}

		public PgmAction Action
		{
			get { return _pgmOut.Action; }
			// Switching to or from either arm/disarm-following mode changes AdvancedEnabled, hence
			// the dependency refresh.
			set
			{
				if (_pgmOut.Action == value)
					return;

				_pgmOut.Action = value;
				IsDirty = true;
				OnPropertyChanged("Action");
				UpdateAdvancedEnabledDependencies();
			}
		}

		public ushort PeriodSeconds
		{
			get { return _pgmOut.PeriodSeconds; }
			set
			{
				// The result is ORed in, so an unchanged value never clears a dirty flag that is
				// already set.
				IsDirty |= HandlePropertyChange(() => _pgmOut.PeriodSeconds, value, "PeriodSeconds");
			}
		}

		#endregion //Параметры и действия


		#region Дополнительные возможности

		public bool AdvancedEnabled
		{
			// Computed on each read, with nothing stored, so the Enabled and Action setters must
			// raise its notification. Example: Enabled with CloseForPeriod gives true; Enabled
			// with DisarmOpenedArmClosed gives false.
			get { return _pgmOut.Enabled && _pgmOut.Action != PgmAction.DisarmClosedArmOpened && _pgmOut.Action != PgmAction.DisarmOpenedArmClosed; }
		}


		#region ПГМ конфигурируется по событиям

		/// <summary>
		/// The ZoneAlert array is zero-based, so ZoneAlert1 to ZoneAlert8 map to elements 0 to 7
		/// through SetZoneAlert.
		/// </summary>
		public bool ZoneAlert1
		{
			get { return _pgmOut.ZoneAlert[0]; }
			set { SetZoneAlert(value, 0); }
		}

		public bool ZoneAlert2
		{
			get { return _pgmOut.ZoneAlert[1]; }
			set { SetZoneAlert(value, 1); }
		}

		public bool ZoneAlert3
		{
			get { return _pgmOut.ZoneAlert[2]; }
			set { SetZoneAlert(value, 2); }
		}

		public bool ZoneAlert4
		{
			get { return _pgmOut.ZoneAlert[3]; }
			set { SetZoneAlert(value, 3); }
		}

		public bool ZoneAlert5
		{
			get { return _pgmOut.ZoneAlert[4]; }
			set { SetZoneAlert(value, 4); }
		}

		public bool ZoneAlert6
		{
			get { return _pgmOut.ZoneAlert[5]; }
			set { SetZoneAlert(value, 5); }
		}

		public bool ZoneAlert7
		{
			get { return _pgmOut.ZoneAlert[6]; }
			set { SetZoneAlert(value, 6); }
		}

		public bool ZoneAlert8
		{
			get { return _pgmOut.ZoneAlert[7]; }
			set { SetZoneAlert(value, 7); }
		}

		#endregion //ПГМ конфигурируется по событиям		


		#region Доступность по событиям

		/// <summary>
		/// A zone option is usable only if the device can raise that event and the output is in a
		/// period mode; the remaining Enabled properties repeat this.
		/// </summary>
		public bool Zone1Enabled
		{
			get { return _eventCaps.Zone1Enabled && AdvancedEnabled; }
		}

		public bool Zone2Enabled
		{
			get { return _eventCaps.Zone2Enabled && AdvancedEnabled; }
		}

		public bool Zone3Enabled
		{
			get { return _eventCaps.Zone3Enabled && AdvancedEnabled; }
		}

		public bool Zone4Enabled
		{
			get { return _eventCaps.Zone4Enabled && AdvancedEnabled; }
		}

		public bool Zone5Enabled
		{
			get { return _eventCaps.Zone5Enabled && AdvancedEnabled; }
		}

		public bool Zone6Enabled
		{
			get { return _eventCaps.Zone6Enabled && AdvancedEnabled; }
		}

		public bool Zone7Enabled
		{
			get { return _eventCaps.Zone7Enabled && AdvancedEnabled; }
		}

		public bool Zone8Enabled
		{
			get { return _eventCaps.Zone8Enabled && AdvancedEnabled; }
		}

		public bool TamperOpenedEnabled
		{
			get { return _eventCaps.TamperOpenedEnabled && AdvancedEnabled; }
		}

		public bool Power220FailedEnabled
		{
			get { return _eventCaps.Power220FailedEnabled && AdvancedEnabled; }
		}

		public bool BatteryDischargedEnabled
		{
			get { return _eventCaps.BatteryDischargedEnabled && AdvancedEnabled; }
		}

		public bool RrtArrivalEnabled
		{
			get { return _eventCaps.RrtArrivalEnabled && AdvancedEnabled; }
		}

		public bool ForcedDisarmEnabled
		{
			get { return _eventCaps.ForcedDisarmEnabled && AdvancedEnabled; }
		}

		public bool ArmedEnabled
		{
			get { return _eventCaps.ArmedEnabled && AdvancedEnabled; }
		}

		public bool DisarmedEnabled
		{
			get { return _eventCaps.DisarmedEnabled && AdvancedEnabled; }
		}

		#endregion //Доступность по событиям

		#region ПГМ конфигурируется по тревогам по прибору

		/// <summary>
		/// The device-event flags are stored regardless of their Enabled counterparts; only the
		/// view uses those counterparts.
		/// </summary>
		public bool TamperOpened
		{
			get { return _pgmOut.TamperOpened; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.TamperOpened, value, "TamperOpened");
			}
		}

		public bool Power220Failed
		{
			get { return _pgmOut.Power220Failed; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.Power220Failed, value, "Power220Failed");
			}
		}

		public bool BatteryDischarged
		{
			get { return _pgmOut.BatteryDischarged; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.BatteryDischarged, value, "BatteryDischarged");
			}
		}

		public bool CodeBruteforced
		{
			get { return _pgmOut.CodeBruteforced; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.CodeBruteforced, value, "CodeBruteforced");
			}
		}

		public bool RrtArrival
		{
			get { return _pgmOut.RrtArrival; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.RrtArrival, value, "RrtArrival");
			}
		}

		public bool ForcedDisarm
		{
			get { return _pgmOut.ForcedDisarm; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.ForcedDisarm, value, "ForcedDisarm");
			}
		}

		public bool Armed
		{
			get { return _pgmOut.Armed; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.Armed, value, "Armed");
			}
		}

		public bool Disarmed
		{
			get { return _pgmOut.Disarmed; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.Disarmed, value, "Disarmed");
			}
		}

		#endregion //ПГМ конфигурируется по тревогам по прибору


		#region ПГМ назначения номеров для тональной панели

		/// <summary>
		/// After the toggle, the stored number is revalidated against the new flag, and a null
		/// number counts as empty. Enabling with no number therefore shows the format error.
		/// "Phone1" is raised so the binding rereads that error.
		/// </summary>
		public bool Phone1Enabled
		{
			get { return _pgmOut.Phone1Enabled; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.Phone1Enabled, value, "Phone1Enabled");
				ValidatePhoneNumber(_pgmOut.Phone1 ?? "", "Phone1", _pgmOut.Phone1Enabled);
				OnPropertyChanged("Phone1");
				OnPropertyChanged("Phone1Accessible");
			}
		}

		/// <summary>
		/// A number is validated and editable only when the output allows advanced options and this
		/// phone slot is switched on.
		/// </summary>
		public bool Phone1Accessible
		{
			get { return AdvancedEnabled && _pgmOut.Phone1Enabled; }
		}

		/// <summary>
		/// Validation runs before the equality check, so retyping the same text still refreshes its
		/// error. An invalid number is still stored. The stored text is only trimmed, so separators
		/// remain: "+1 (234) 56-78" is kept as typed.
		/// </summary>
		public string Phone1
		{
			get { return _pgmOut.Phone1; }
			set
			{
				string phone1 = value.Trim();

				//Валидация
				ValidatePhoneNumber(phone1, "Phone1", AdvancedEnabled && _pgmOut.Phone1Enabled);

				//Установка значения
				if (_pgmOut.Phone1 == phone1)
					return;
				_pgmOut.Phone1 = phone1;
				IsDirty = true;
				OnPropertyChanged("Phone1");
			}
		}

		public bool Phone1Answer1Sec
		{
			get { return _pgmOut.Phone1Answer1Sec; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.Phone1Answer1Sec, value, "Phone1Answer1Sec");
			}
		}

		/// <summary>
		/// Phones 2 to 4 repeat the Phone1 pattern for their own slot.
		/// </summary>
		public bool Phone2Enabled
		{
			get { return _pgmOut.Phone2Enabled; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.Phone2Enabled, value, "Phone2Enabled");
				ValidatePhoneNumber(_pgmOut.Phone2 ?? "", "Phone2", _pgmOut.Phone2Enabled);
				OnPropertyChanged("Phone2");
				OnPropertyChanged("Phone2Accessible");
			}
		}

		public bool Phone2Accessible
		{
			get { return AdvancedEnabled && _pgmOut.Phone2Enabled; }
		}

		public string Phone2
		{
			get { return _pgmOut.Phone2; }
			set
			{
				string phone2 = value.Trim();

				//Валидация
				ValidatePhoneNumber(phone2, "Phone2", AdvancedEnabled && _pgmOut.Phone2Enabled);

				//Установка значения
				if (_pgmOut.Phone2 == phone2)
					return;
				_pgmOut.Phone2 = phone2;
				IsDirty = true;
				OnPropertyChanged("Phone2");
			}
		}

		public bool Phone2Answer1Sec
		{
			get { return _pgmOut.Phone2Answer1Sec; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.Phone2Answer1Sec, value, "Phone2Answer1Sec");
			}
		}

		public bool Phone3Enabled
		{
			get { return _pgmOut.Phone3Enabled; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.Phone3Enabled, value, "Phone3Enabled");
				ValidatePhoneNumber(_pgmOut.Phone3 ?? "", "Phone3", _pgmOut.Phone3Enabled);
				OnPropertyChanged("Phone3");
				OnPropertyChanged("Phone3Accessible");
			}
		}

		public bool Phone3Accessible
		{
			get { return AdvancedEnabled && _pgmOut.Phone3Enabled; }
		}

		public string Phone3
		{
			get { return _pgmOut.Phone3; }
			set
			{
				string phone3 = value.Trim();

				//Валидация
				ValidatePhoneNumber(phone3, "Phone3", AdvancedEnabled && _pgmOut.Phone3Enabled);

				//Установка значения
				if (_pgmOut.Phone3 == phone3)
					return;
				_pgmOut.Phone3 = phone3;
				IsDirty = true;
				OnPropertyChanged("Phone3");
			}
		}

		public bool Phone3Answer1Sec
		{
			get { return _pgmOut.Phone3Answer1Sec; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.Phone3Answer1Sec, value, "Phone3Answer1Sec");
			}
		}



		public bool Phone4Enabled
		{
			get { return _pgmOut.Phone4Enabled; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.Phone4Enabled, value, "Phone4Enabled");
				ValidatePhoneNumber(_pgmOut.Phone4 ?? "", "Phone4", _pgmOut.Phone4Enabled);
				OnPropertyChanged("Phone4");
				OnPropertyChanged("Phone4Accessible");
			}
		}

		public bool Phone4Accessible
		{
			get { return AdvancedEnabled && _pgmOut.Phone4Enabled; }
		}

		public string Phone4
		{
			get { return _pgmOut.Phone4; }
			set
			{
				string phone4 = value.Trim();

				//Валидация
				ValidatePhoneNumber(phone4, "Phone4", AdvancedEnabled && _pgmOut.Phone4Enabled);

				//Установка значения
				if (_pgmOut.Phone4 == phone4)
					return;
				_pgmOut.Phone4 = phone4;
				IsDirty = true;
				OnPropertyChanged("Phone4");
			}
		}

		public bool Phone4Answer1Sec
		{
			get { return _pgmOut.Phone4Answer1Sec; }
			set
			{
				IsDirty |= HandlePropertyChange(() => _pgmOut.Phone4Answer1Sec, value, "Phone4Answer1Sec");
			}
		}

		#endregion //ПГМ назначения номеров для тональной панели

		#endregion //Дополнительные возможности

		/// <summary>
		/// Only the four phone properties are validated; any other name throws ArgumentException.
		/// </summary>
		public string this[string propertyName] 
		{
			get
			{
				switch (propertyName)
				{
					case "Phone1":
					case "Phone2":
					case "Phone3":
					case "Phone4":
						return GetError(propertyName);
					default:
						throw new ArgumentException("Неизвестное значение.", "propertyName");
				}
			}
		}

		/// <summary>
		/// Returns the first error in slot order. If only Phone3 and Phone4 are invalid, Phone3's
		/// message is reported.
		/// </summary>
		public string Error
		{
			get
			{
				return GetError("Phone1") ?? GetError("Phone2") ?? GetError("Phone3") ?? GetError("Phone4");
			}
		}


		/// <summary>
		/// Reads Value only while the output is enabled. Enabled with Value true gives Lime and
		/// "Замкнут"; Enabled with false gives Yellow and "Разомкнут"; disabled gives Gray and an
		/// empty caption.
		/// </summary>
		public void UpdateValue()
		{
			ValueBrush = _pgmOut.Enabled ? (_pgmOut.Value ? Brushes.Lime : Brushes.Yellow) : Brushes.Gray;
			ValueDescription = (_pgmOut.Enabled ? (_pgmOut.Value ? "Замкнут" : "Разомкнут") : "");

			OnPropertyChanged("ValueBrush");
			OnPropertyChanged("ValueDescription");
		}

		/// <summary>
		/// A null view model maps to null; otherwise the wrapped PgmOut instance itself is
		/// returned.
		/// </summary>
		public static explicit operator PgmOut(PgmOutViewModel viewModel)
		{
			if (viewModel == null)
				return null;

			return viewModel._pgmOut;
		}


		#region Внутренние функции

		/// <summary>
		/// Writes into the ZoneAlert array in place. The notification name is one-based, so index 2
		/// raises "ZoneAlert3".
		/// </summary>
		private void SetZoneAlert(bool value, int index)
		{
			if (_pgmOut.ZoneAlert[index] == value)
				return;

			_pgmOut.ZoneAlert[index] = value;
			IsDirty = true;
			OnPropertyChanged(String.Format("ZoneAlert{0}", index + 1));
		}

		/// <summary>
		/// Re-raises every name derived from AdvancedEnabled. It then revalidates the phones,
		/// because gaining or losing access can turn an empty number's error on or off.
		/// </summary>
		private void UpdateAdvancedEnabledDependencies()
		{
			//Обновить возможности по событиям
			OnPropertyChanged("AdvancedEnabled");
			OnPropertyChanged("Zone1Enabled");
			OnPropertyChanged("Zone2Enabled");
			OnPropertyChanged("Zone3Enabled");
			OnPropertyChanged("Zone4Enabled");
			OnPropertyChanged("Zone5Enabled");
			OnPropertyChanged("Zone6Enabled");
			OnPropertyChanged("Zone7Enabled");
			OnPropertyChanged("Zone8Enabled");
			OnPropertyChanged("Phone1Accessible");
			OnPropertyChanged("Phone2Accessible");
			OnPropertyChanged("Phone3Accessible");
			OnPropertyChanged("Phone4Accessible");
			OnPropertyChanged("TamperOpenedEnabled");
			OnPropertyChanged("Power220FailedEnabled");
			OnPropertyChanged("BatteryDischargedEnabled");
			OnPropertyChanged("RrtArrivalEnabled");
			OnPropertyChanged("ForcedDisarmEnabled");
			OnPropertyChanged("ArmedEnabled");
			OnPropertyChanged("DisarmedEnabled");

			RevalidatePhoneNumbers();
		}

		/// <summary>
		/// Each number is checked against its Accessible value, then its property is raised so the
		/// view picks up the new error state.
		/// </summary>
		private void RevalidatePhoneNumbers()
		{
			ValidatePhoneNumber(_pgmOut.Phone1 ?? "", "Phone1", Phone1Accessible);
			OnPropertyChanged("Phone1");
			ValidatePhoneNumber(_pgmOut.Phone2 ?? "", "Phone2", Phone2Accessible);
			OnPropertyChanged("Phone2");
			ValidatePhoneNumber(_pgmOut.Phone3 ?? "", "Phone3", Phone3Accessible);
			OnPropertyChanged("Phone3");
			ValidatePhoneNumber(_pgmOut.Phone4 ?? "", "Phone4", Phone4Accessible);
			OnPropertyChanged("Phone4");
		}

		/// <summary>
		/// Strips parentheses, hyphens and spaces before checking. When the slot is not enabled,
		/// any error is cleared. Otherwise the text must start with "+" and the rest must be
		/// digits: "+1 (234) 56-78" passes as "+12345678", while "8 912" fails. A lone "+" passes,
		/// because All is true on an empty sequence.
		/// </summary>
		private void ValidatePhoneNumber(string text, string propertyName, bool enabled)
		{
			var isInvalid = false;

			//Очистить от разделителей
			text = text.Replace("(", "").Replace(")", "").Replace("-", "").Replace(" ", "");

			//Проверка
			if (enabled)
			{
				if (!text.StartsWith("+"))
					isInvalid = true;
				if (!isInvalid && !text.Substring(1).All(char.IsDigit))
					isInvalid = true;
			}

			//Установка ошибки
			if (isInvalid)
				SetError(propertyName, "Номер должен быть в международном формате и начинаться со знака \"+\", за которым должны следовать код страны и далее остальные цифры номера.");
			else
				SetError(propertyName, null);
		}
		#endregion //Внутренние функции

		#region Статические поля

		/// <summary>
		/// The array order is the display order. The last two entries are the modes that turn
		/// AdvancedEnabled off.
		/// </summary>
		private static readonly KeyValuePair<PgmAction, string>[] ActionOptionsSet = new KeyValuePair<PgmAction, string>[]
		{
			new KeyValuePair<PgmAction, string>(PgmAction.CloseForPeriod, "Замкнуть на время по событию"),
			new KeyValuePair<PgmAction, string>(PgmAction.OpenForPeriod, "Разомкнуть на время по событию"),
			new KeyValuePair<PgmAction, string>(PgmAction.DisarmClosedArmOpened, "\"СНЯТ\" - замкнут, \"ВЗЯТ\" - разомкнут"),
			new KeyValuePair<PgmAction, string>(PgmAction.DisarmOpenedArmClosed, "\"СНЯТ\" - разомкнут, \"ВЗЯТ\" - замкнут"),
		};

		#endregion //Статические поля
	}
}
