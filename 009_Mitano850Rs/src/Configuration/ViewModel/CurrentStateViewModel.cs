/*
 * Presents a device's current state for display: text and coloured indicators for the time, supply
 * voltage, case opening and supply presence. Each indicator is judged against the settings in a
 * GeneralInfo. The indicators depend on those settings, but nothing here watches them. The three
 * ...Changed methods must therefore be called after a setting changes so that bindings re-read the
 * affected brushes and descriptions.
 */
namespace Telmevio.Mitano850Rs.Configuration.ViewModel
{
    using System;
    using System.Windows.Media;
    using Telmevio.Mitano.Configuration.ViewModel;
    using Telmevio.Mitano850Rs.Configuration.Domain;

    public class CurrentStateViewModel : ViewModelBase
    {
        private readonly CurrentState _currentState;
        private readonly GeneralInfo _generalInfo;

        /// <summary>
        /// generalInfo is not checked for null, yet every brush and description getter reads it, so
        /// it must be supplied before those are bound.
        /// </summary>
        public CurrentStateViewModel(CurrentState currentState, GeneralInfo generalInfo)
        {
            if (currentState == null)
            {
                throw new ArgumentNullException("currentState");
            }

            _currentState = currentState;
            _generalInfo = generalInfo;
        }

        public string DateTime
        {
            get
            {
                return _currentState.DateTime.ToString();
            }
        }

        public float SupplyVoltage
        {
            get
            {
                return _currentState.SupplyVoltage;
            }
        }

        public string SupplyVoltageText
        {
            get
            {
                return _currentState.SupplyVoltage.ToString("F1");
            }
        }

        public Brush SupplyVoltageBrush
        {
            get
            {
                // Lime only when the voltage is strictly above the discharge threshold: with a
                // threshold of 11.5, a reading of 11.5 shows red.
                return (_generalInfo.DischargeVoltage < _currentState.SupplyVoltage) ? Brushes.Lime : Brushes.Red;
            }
        }

        public Brush CaseOpenBrush
        {
            get
            {
                if (_generalInfo.IsCaseOpeningControled)
                {
                    return _currentState.IsCaseOpen ? Brushes.Red : Brushes.Lime;
                }
                
                // Gray marks an input that is not monitored; red and lime are used only while
                // monitoring is on.
                return Brushes.Gray;
            }
        }

        public string CaseOpenDescription
        {
            get
            {
                if (_generalInfo.IsCaseOpeningControled)
                {
                    return _currentState.IsCaseOpen ? "Открыт" : "Закрыт";
                }

                return "Не контролируется";
            }
        }

        public Brush IsSupplyPresentBrush
        {
            get
            {
                if (!_generalInfo.IsSupplyPresenceControled)
                {
                    return Brushes.Gray;
                }

                return _currentState.IsSupplyPresent ? Brushes.Lime : Brushes.Red;
            }
        }

        public string IsSupplyPresentDescription
        {
            get
            {
                if (!_generalInfo.IsSupplyPresenceControled)
                {
                    return "Не контролируется";
                }

                return _currentState.IsSupplyPresent ? "Присутствует" : "Отсутствует";
            }
        }

        /// <summary>
        /// Hands back the wrapped CurrentState itself; a null view model converts to null.
        /// </summary>
        public static explicit operator CurrentState(CurrentStateViewModel currentStateViewModel)
        {
            if (currentStateViewModel == null)
            {
                return null;
            }

            return currentStateViewModel._currentState;
        }

        /// <summary>
        /// Raises change notification for both case-opening members, since their values depend on
        /// GeneralInfo.IsCaseOpeningControled.
        /// </summary>
        public void IsCaseOpeningControledChanged()
        {
            OnPropertyChanged("CaseOpenBrush");
            OnPropertyChanged("CaseOpenDescription");
        }

        public void IsSupplyPresenceControlledChanged()
        {
            OnPropertyChanged("IsSupplyPresentBrush");
            OnPropertyChanged("IsSupplyPresentDescription");
        }

        public void DischargeVoltageChanged()
        {
            OnPropertyChanged("SupplyVoltageBrush");
        }
    }
}
