/*
 * Adapts one programmable output record for a WPF editor. Most properties read and write the
 * wrapped PgmOut directly, mark the view model dirty on a real change and raise change
 * notifications for bindings. AdvancedEnabled, TimeEnable, the per-event ...Enabled flags and
 * PhoneNAccessible have no backing fields: they are computed on every read from Enabled, Action
 * and the injected event capabilities. So changing Enabled or Action must re-raise all of them
 * through UpdateAdvancedEnabledDependencies. Phone numbers are validated through IDataErrorInfo,
 * and the result depends on whether each number is currently accessible, so any accessibility
 * change also revalidates all four numbers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MitanoKalancha.Configuration.Domain;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    public class PgmOutViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// The wrapped record; setters change it in place, and the explicit conversion hands this
        /// same instance back out.
        /// </summary>
        private readonly PgmOut _pgmOut;
        /// <summary>
        /// Per-event availability reported for the device, combined with AdvancedEnabled in the
        /// ...Enabled flags below.
        /// </summary>
        private readonly IEventCapabilities _eventCaps;

        // ReSharper disable once SuggestBaseTypeForParameter
        public PgmOutViewModel(PgmOut pgmOut, IEventCapabilities eventCaps, ICommand testCommand)
        {
            _pgmOut = pgmOut;
            _eventCaps = eventCaps;
            TestPgmCommand = testCommand;
            // Also validates the stored phone numbers, so an accessible but malformed number shows
            // an error as soon as the editor opens.
            UpdateValue();
        }

        public ICommand TestPgmCommand { get; }

        public bool Enabled
        {
            get { return _pgmOut.Enabled; }
            set
            {
                if (_pgmOut.Enabled == value) return;
                _pgmOut.Enabled = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Enabled));

                // Enabled drives both the state indicator colour and every availability flag, so
                // the full refresh is needed here rather than only the dependency refresh.
                UpdateValue();
            }
        }

        /// <summary>
        /// Both are set only by UpdateValue, which raises their notifications explicitly because
        /// the private setters raise none.
        /// </summary>
        public Brush ValueBrush { get; private set; }
        public string ValueDescription { get; private set; }

        /// <summary>
        /// Static, so every view model exposes the same array instance through ActionOptions; each
        /// string is the label shown for its action.
        /// </summary>
        private static readonly KeyValuePair<PgmAction, string>[] ActionOptionsSet =
        {
            new KeyValuePair<PgmAction, string>(PgmAction.CloseForPeriod, "Замкнуть на время по событию"),
            new KeyValuePair<PgmAction, string>(PgmAction.OpenForPeriod, "Разомкнуть на время по событию"),
            new KeyValuePair<PgmAction, string>(PgmAction.DisarmOpenedArmClosed, "\"СНЯТ\" - разомкнут, \"ВЗЯТ\" - замкнут"),
            new KeyValuePair<PgmAction, string>(PgmAction.DisarmClosedArmOpened, "\"СНЯТ\" - замкнут, \"ВЗЯТ\" - разомкнут"),
            new KeyValuePair<PgmAction, string>(PgmAction.CloseForEvent, "Замкнуть по событию, разомкнуть по восстановлению"),
            new KeyValuePair<PgmAction, string>(PgmAction.CloseForRestore, "Разомкнуть по событию, замкнуть по восстановлению")
        };

        public KeyValuePair<PgmAction, string>[] ActionOptions => ActionOptionsSet;

        public PgmAction Action
        {
            get { return _pgmOut.Action; }
            set
            {
                if (_pgmOut.Action == value) return;
                _pgmOut.Action = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Action));

                // Action does not affect the state indicator, so only the availability flags and
                // phone validation are refreshed.
                UpdateAdvancedEnabledDependencies();
            }
        }

        public ushort PeriodSeconds
        {
            get { return _pgmOut.PeriodSeconds; }
            // The result of HandlePropertyChange is OR-ed into IsDirty, so a false result never
            // clears a dirty flag set by an earlier edit; the same pattern is used by the event
            // flags below.
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.PeriodSeconds, value, nameof(PeriodSeconds)); }
        }

        /// <summary>
        /// Example: Enabled with Action CloseForEvent gives true, while DisarmOpenedArmClosed or
        /// DisarmClosedArmOpened gives false, which in turn turns off every zone, event and phone
        /// flag built on it.
        /// </summary>
        public bool AdvancedEnabled => _pgmOut.Enabled && _pgmOut.Action != PgmAction.DisarmClosedArmOpened && _pgmOut.Action != PgmAction.DisarmOpenedArmClosed;

        /// <summary>
        /// The period only applies to the two timed actions, CloseForPeriod and OpenForPeriod.
        /// </summary>
        public bool TimeEnable => _pgmOut.Enabled && (_pgmOut.Action == PgmAction.CloseForPeriod || _pgmOut.Action == PgmAction.OpenForPeriod);
        
        /// <summary>
        /// Zone numbers are one-based while the arrays are zero-based: ZoneAlert1 reads index 0 and
        /// ZoneAlert8 reads index 7.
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

        /// <summary>
        /// Same one-based to zero-based mapping as the ZoneAlert properties, over the ZoneBroken
        /// array.
        /// </summary>
        public bool ZoneBroken1
        {
            get { return _pgmOut.ZoneBroken[0]; }
            set { SetZoneBroken(value, 0); }
        }

        public bool ZoneBroken2
        {
            get { return _pgmOut.ZoneBroken[1]; }
            set { SetZoneBroken(value, 1); }
        }

        public bool ZoneBroken3
        {
            get { return _pgmOut.ZoneBroken[2]; }
            set { SetZoneBroken(value, 2); }
        }

        public bool ZoneBroken4
        {
            get { return _pgmOut.ZoneBroken[3]; }
            set { SetZoneBroken(value, 3); }
        }

        public bool ZoneBroken5
        {
            get { return _pgmOut.ZoneBroken[4]; }
            set { SetZoneBroken(value, 4); }
        }

        public bool ZoneBroken6
        {
            get { return _pgmOut.ZoneBroken[5]; }
            set { SetZoneBroken(value, 5); }
        }

        public bool ZoneBroken7
        {
            get { return _pgmOut.ZoneBroken[6]; }
            set { SetZoneBroken(value, 6); }
        }

        public bool ZoneBroken8
        {
            get { return _pgmOut.ZoneBroken[7]; }
            set { SetZoneBroken(value, 7); }
        }

        /// <summary>
        /// A zone is editable only when the device reports it and the current action allows
        /// advanced options.
        /// </summary>
        public bool Zone1Enabled => _eventCaps.Zone1Enabled && AdvancedEnabled;
        public bool Zone2Enabled => _eventCaps.Zone2Enabled && AdvancedEnabled;
        public bool Zone3Enabled => _eventCaps.Zone3Enabled && AdvancedEnabled;
        public bool Zone4Enabled => _eventCaps.Zone4Enabled && AdvancedEnabled;
        public bool Zone5Enabled => _eventCaps.Zone5Enabled && AdvancedEnabled;
        public bool Zone6Enabled => _eventCaps.Zone6Enabled && AdvancedEnabled;
        public bool Zone7Enabled => _eventCaps.Zone7Enabled && AdvancedEnabled;
        public bool Zone8Enabled => _eventCaps.Zone8Enabled && AdvancedEnabled;
        public bool TamperOpenedEnabled => _eventCaps.TamperOpenedEnabled && AdvancedEnabled;
        public bool Power220FailedEnabled => _eventCaps.Power220FailedEnabled && AdvancedEnabled;
        public bool BatteryDischargedEnabled => _eventCaps.BatteryDischargedEnabled && AdvancedEnabled;
        public bool RrtArrivalEnabled => _eventCaps.RrtArrivalEnabled && AdvancedEnabled;
        public bool ForcedDisarmEnabled => _eventCaps.ForcedDisarmEnabled && AdvancedEnabled;
        public bool ArmedEnabled => _eventCaps.ArmedEnabled && AdvancedEnabled;
        public bool DisarmedEnabled => _eventCaps.DisarmedEnabled && AdvancedEnabled;

        /// <summary>
        /// Has no capability check; only Enabled and the action decide it.
        /// </summary>
        public bool CodeBruteforcedEnabled => AdvancedEnabled;

        public bool TamperOpened
        {
            get { return _pgmOut.TamperOpened; }
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.TamperOpened, value, nameof(TamperOpened)); }
        }

        public bool Power220Failed
        {
            get { return _pgmOut.Power220Failed; }
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.Power220Failed, value, nameof(Power220Failed)); }
        }

        public bool BatteryDischarged
        {
            get { return _pgmOut.BatteryDischarged; }
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.BatteryDischarged, value, nameof(BatteryDischarged)); }
        }

        public bool CodeBruteforced
        {
            get { return _pgmOut.CodeBruteforced; }
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.CodeBruteforced, value, nameof(CodeBruteforced)); }
        }

        public bool RrtArrival
        {
            get { return _pgmOut.RrtArrival; }
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.RrtArrival, value, nameof(RrtArrival)); }
        }

        public bool ForcedDisarm
        {
            get { return _pgmOut.ForcedDisarm; }
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.ForcedDisarm, value, nameof(ForcedDisarm)); }
        }

        public bool Armed
        {
            get { return _pgmOut.Armed; }
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.Armed, value, nameof(Armed)); }
        }

        public bool Disarmed
        {
            get { return _pgmOut.Disarmed; }
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.Disarmed, value, nameof(Disarmed)); }
        }

        #region Звонок на номер 1

        public bool Phone1Enabled
        {
            get { return _pgmOut.Phone1Enabled; }
            set
            {
                // The stored number is revalidated against the new enabled flag, and Phone1 is
                // re-raised so the binding re-reads its error through the indexer.
                IsDirty |= HandlePropertyChange(() => _pgmOut.Phone1Enabled, value, nameof(Phone1Enabled));
                ValidatePhoneNumber(_pgmOut.Phone1 ?? "", nameof(Phone1), _pgmOut.Phone1Enabled);

                OnPropertyChanged(nameof(Phone1));
                OnPropertyChanged(nameof(Phone1Accessible));
            }
        }

        public bool Phone1Accessible => AdvancedEnabled && _pgmOut.Phone1Enabled;

        public string Phone1
        {
            get { return _pgmOut.Phone1; }
            set
            {
                var text = value.Trim();
                // Validation runs before the equality check, so re-entering the same number still
                // refreshes its error; the stored value is the trimmed text, with brackets,
                // hyphens and inner spaces kept.
                ValidatePhoneNumber(text, nameof(Phone1), AdvancedEnabled && _pgmOut.Phone1Enabled);

                if (_pgmOut.Phone1 == text) return;
                _pgmOut.Phone1 = text;
                IsDirty = true;
                OnPropertyChanged(nameof(Phone1));
            }
        }

        public bool Phone1Answer1Sec
        {
            get { return _pgmOut.Phone1Answer1Sec; }
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.Phone1Answer1Sec, value, nameof(Phone1Answer1Sec)); }
        }

        #endregion

        #region Звонок на номер 2

        public bool Phone2Enabled
        {
            get { return _pgmOut.Phone2Enabled; }
            set
            {
                IsDirty |= HandlePropertyChange(() => _pgmOut.Phone2Enabled, value, nameof(Phone2Enabled));
                // Same steps as for Phone1Enabled, applied to the second number.
                ValidatePhoneNumber(_pgmOut.Phone2 ?? "", nameof(Phone2), _pgmOut.Phone2Enabled);

                OnPropertyChanged(nameof(Phone2));
                OnPropertyChanged(nameof(Phone2Accessible));
            }
        }

        public bool Phone2Accessible => AdvancedEnabled && _pgmOut.Phone2Enabled;

        public string Phone2
        {
            get { return _pgmOut.Phone2; }
            set
            {
                var text = value.Trim();
                // Same order as for Phone1: validate first, then store only if the trimmed text
                // differs.
                ValidatePhoneNumber(text, nameof(Phone2), AdvancedEnabled && _pgmOut.Phone2Enabled);

                if (_pgmOut.Phone2 == text) return;
                _pgmOut.Phone2 = text;
                IsDirty = true;
                OnPropertyChanged(nameof(Phone2));
            }
        }

        public bool Phone2Answer1Sec
        {
            get { return _pgmOut.Phone2Answer1Sec; }
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.Phone2Answer1Sec, value, nameof(Phone2Answer1Sec)); }
        }

        #endregion

        #region Звонок на номер 3

        public bool Phone3Enabled
        {
            get { return _pgmOut.Phone3Enabled; }
            set
            {
                IsDirty |= HandlePropertyChange(() => _pgmOut.Phone3Enabled, value, nameof(Phone3Enabled));
                // Same steps as for Phone1Enabled, applied to the third number.
                ValidatePhoneNumber(_pgmOut.Phone3 ?? "", nameof(Phone3), _pgmOut.Phone3Enabled);

                OnPropertyChanged(nameof(Phone3));
                OnPropertyChanged(nameof(Phone3Accessible));
            }
        }

        public bool Phone3Accessible => AdvancedEnabled && _pgmOut.Phone3Enabled;

        public string Phone3
        {
            get { return _pgmOut.Phone3; }
            set
            {
                var text = value.Trim();
                ValidatePhoneNumber(text, nameof(Phone3), AdvancedEnabled && _pgmOut.Phone3Enabled);

                if (_pgmOut.Phone3 == text) return;
                _pgmOut.Phone3 = text;
                IsDirty = true;
                OnPropertyChanged(nameof(Phone3));
            }
        }

        public bool Phone3Answer1Sec
        {
            get { return _pgmOut.Phone3Answer1Sec; }
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.Phone3Answer1Sec, value, nameof(Phone3Answer1Sec)); }
        }

        #endregion

        #region Вызов на номер 4

        public bool Phone4Enabled
        {
            get { return _pgmOut.Phone4Enabled; }
            set
            {
                IsDirty |= HandlePropertyChange(() => _pgmOut.Phone4Enabled, value, nameof(Phone4Enabled));
                // Same steps as for Phone1Enabled, applied to the fourth number.
                ValidatePhoneNumber(_pgmOut.Phone4 ?? "", nameof(Phone4), _pgmOut.Phone4Enabled);

                OnPropertyChanged(nameof(Phone4));
                OnPropertyChanged(nameof(Phone4Accessible));
            }
        }

        public bool Phone4Accessible => AdvancedEnabled && _pgmOut.Phone4Enabled;

        public string Phone4
        {
            get { return _pgmOut.Phone4; }
            set
            {
                var text = value.Trim();
                ValidatePhoneNumber(text, nameof(Phone4), AdvancedEnabled && _pgmOut.Phone4Enabled);

                if (_pgmOut.Phone4 == text) return;
                _pgmOut.Phone4 = text;
                IsDirty = true;
                OnPropertyChanged(nameof(Phone4));
            }
        }

        public bool Phone4Answer1Sec
        {
            get { return _pgmOut.Phone4Answer1Sec; }
            set { IsDirty |= HandlePropertyChange(() => _pgmOut.Phone4Answer1Sec, value, nameof(Phone4Answer1Sec)); }
        }

        #endregion

        /// <summary>
        /// Only the four phone numbers are validated; any other property name throws
        /// ArgumentException.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                if (propertyName == nameof(Phone1) ||
                    propertyName == nameof(Phone2) ||
                    propertyName == nameof(Phone3) ||
                    propertyName == nameof(Phone4))
                {
                    return GetError(propertyName);
                }
                throw new ArgumentException("Неизвестное значение.", nameof(propertyName));
            }
        }

        /// <summary>
        /// Reports the first non-null error in order Phone1 to Phone4, or null when all four are
        /// valid.
        /// </summary>
        public string Error => GetError(nameof(Phone1)) ??
                               GetError(nameof(Phone2)) ??
                               GetError(nameof(Phone3)) ??
                               GetError(nameof(Phone4));

        /// <summary>
        /// The only reader of _pgmOut.Value. Example: when the output is disabled it shows Gray and
        /// an empty description whatever Value holds; when it is enabled with Value true it shows
        /// Lime and "Замкнут"; when enabled with Value false it shows Yellow and "Разомкнут".
        /// </summary>
        public void UpdateValue()
        {
            ValueBrush = _pgmOut.Enabled ? _pgmOut.Value ? Brushes.Lime : Brushes.Yellow : Brushes.Gray;
            ValueDescription = _pgmOut.Enabled ? _pgmOut.Value ? "Замкнут" : "Разомкнут" : "";
            OnPropertyChanged(nameof(ValueBrush));
            OnPropertyChanged(nameof(ValueDescription));

            UpdateAdvancedEnabledDependencies();
        }

        /// <summary>
        /// Returns the wrapped record itself; a null view model converts to null.
        /// </summary>
        public static explicit operator PgmOut(PgmOutViewModel viewModel)
        {
            return viewModel?._pgmOut;
        }

        /// <summary>
        /// The notification name is built from the index, for example index 2 raises "ZoneAlert3",
        /// so it must stay in step with the property names.
        /// </summary>
        private void SetZoneAlert(bool value, int index)
        {
            if (_pgmOut.ZoneAlert[index] == value) return;
            _pgmOut.ZoneAlert[index] = value;
            IsDirty = true;
            OnPropertyChanged("ZoneAlert" + (index + 1));
        }

        private void SetZoneBroken(bool value, int index)
        {
            if (_pgmOut.ZoneBroken[index] == value) return;
            _pgmOut.ZoneBroken[index] = value;
            IsDirty = true;
            OnPropertyChanged("ZoneBroken" + (index + 1));
        }

        /// <summary>
        /// Raises every flag derived from Enabled, Action or the capabilities; phone validation
        /// comes last because it reads the PhoneNAccessible values raised just above.
        /// </summary>
        private void UpdateAdvancedEnabledDependencies()
        {
            OnPropertyChanged(nameof(AdvancedEnabled));
            OnPropertyChanged(nameof(TimeEnable));

            OnPropertyChanged(nameof(CodeBruteforcedEnabled));

            OnPropertyChanged(nameof(Zone1Enabled));
            OnPropertyChanged(nameof(Zone2Enabled));
            OnPropertyChanged(nameof(Zone3Enabled));
            OnPropertyChanged(nameof(Zone4Enabled));
            OnPropertyChanged(nameof(Zone5Enabled));
            OnPropertyChanged(nameof(Zone6Enabled));
            OnPropertyChanged(nameof(Zone7Enabled));
            OnPropertyChanged(nameof(Zone8Enabled));

            OnPropertyChanged(nameof(Phone1Accessible));
            OnPropertyChanged(nameof(Phone2Accessible));
            OnPropertyChanged(nameof(Phone3Accessible));
            OnPropertyChanged(nameof(Phone4Accessible));

            OnPropertyChanged(nameof(TamperOpenedEnabled));
            OnPropertyChanged(nameof(Power220FailedEnabled));
            OnPropertyChanged(nameof(BatteryDischargedEnabled));
            OnPropertyChanged(nameof(RrtArrivalEnabled));
            OnPropertyChanged(nameof(ForcedDisarmEnabled));
            OnPropertyChanged(nameof(ArmedEnabled));
            OnPropertyChanged(nameof(DisarmedEnabled));

            RevalidatePhoneNumbers();
        }

        /// <summary>
        /// Null numbers are validated as empty strings: an accessible empty number fails for
        /// lacking "+", while an inaccessible number has its error cleared. Raising PhoneN makes
        /// the binding re-query the error.
        /// </summary>
        private void RevalidatePhoneNumbers()
        {
            ValidatePhoneNumber(_pgmOut.Phone1 ?? "", nameof(Phone1), Phone1Accessible);
            OnPropertyChanged(nameof(Phone1));

            ValidatePhoneNumber(_pgmOut.Phone2 ?? "", nameof(Phone2), Phone2Accessible);
            OnPropertyChanged(nameof(Phone2));

            ValidatePhoneNumber(_pgmOut.Phone3 ?? "", nameof(Phone3), Phone3Accessible);
            OnPropertyChanged(nameof(Phone3));

            ValidatePhoneNumber(_pgmOut.Phone4 ?? "", nameof(Phone4), Phone4Accessible);
            OnPropertyChanged(nameof(Phone4));
        }

        /// <summary>
        /// Works on a local copy, so the stripping below never changes the stored number.
        /// </summary>
        private void ValidatePhoneNumber(string text, string propertyName, bool enabled)
        {
            var error = false;
            // Example: "+7 (912) 345-67-89" becomes "+79123456789" and passes, while "8 912 345"
            // fails because it has no leading "+".
            text = text.Replace("(", "").Replace(")", "").Replace("-", "").Replace(" ", "");
            // When the number is not enabled, no check runs and any earlier error is cleared.
            if (enabled)
            {
                if (!text.StartsWith("+")) error = true;

                // Only the leading "+" and the digits-only rule are checked, not the length; a
                // lone "+" passes because All over an empty string is true.
                if (!error && !text.Substring(1).All(char.IsDigit)) error = true;
            }
            if (error)
            {
                SetError(propertyName, "Номер должен быть в международном формате и начинаться со знака \"+\", " +
                                       "за которым должны следовать код страны и далее остальные цифры номера.");
            }
            else
            {
                SetError(propertyName, null);
            }
        }
    }
}
