/*
 * Presents one CurrentState reading for display, turning raw signal, voltage, case and supply
 * values into percentages, text and traffic-light brushes. Colours and descriptions for voltage,
 * case and supply also depend on thresholds and monitoring flags in a GeneralInfo. Those are read
 * each time a property is fetched, so nothing is cached. The three *Changed methods are how
 * settings edits reach this object: two of them first write the new setting into GeneralInfo, the
 * case-opening one does not, and all three then raise PropertyChanged for the derived properties
 * so bound views re-read them.
 */
using System;
using System.Windows.Media;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MitanoKalancha.Configuration.DataAccess;
using Telmevio.MitanoKalancha.Configuration.Domain;
using GsmUtil = Telmevio.Mitano852U4.Configuration.DataAccess.GsmUtil;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    public class CurrentStateViewModel : ViewModelBase
    {
        /// <summary>
        /// The wrapped reading; the explicit conversion near the end hands this same instance back.
        /// </summary>
        private readonly CurrentState _currentState;
        /// <summary>
        /// Source of the discharge thresholds and the case and supply monitoring flags; unlike
        /// currentState it is stored exactly as given.
        /// </summary>
        private readonly GeneralInfo _generalInfo;

        public CurrentStateViewModel(CurrentState currentState, GeneralInfo generalInfo)
        {
            if (currentState == null)
            {
                throw new ArgumentNullException(nameof(currentState));
            }
            _currentState = currentState;
            _generalInfo = generalInfo;
        }

        public string DateTime => _currentState.DateTime.ToString();

        /// <summary>
        /// Scales the raw value by value*100/31, so 31 gives 100 and 15 gives 1500/31, truncated to
        /// 48. A missing value and the value 255 both yield 0.
        /// </summary>
        public byte SignalStrength
        {
            get
            {
                if (!_currentState.SignalStrength.HasValue || _currentState.SignalStrength.Value == 255)
                {
                    return 0;
                }
                return (byte)(_currentState.SignalStrength.Value * 100 / 31);
            }
        }

        /// <summary>
        /// The text comes from GsmUtil.ToSignalStrength with a dBm unit appended. If that call
        /// rejects the value with an ArgumentException, the exception message is shown instead of a
        /// number.
        /// </summary>
        public string SignalStrengthText
        {
            get
            {
                if (!_currentState.SignalStrength.HasValue)
                {
                    return "?";
                }
                try
                {
                    return GsmUtil.ToSignalStrength(_currentState.SignalStrength.Value) + " дБм";
                }
                catch (ArgumentException ex)
                {
                    return ex.Message;
                }
            }
        }

        /// <summary>
        /// Percentage from GsmUtil.ErrorRateToSignalQuality cast to byte; a missing bit error rate
        /// gives 0.
        /// </summary>
        public byte SignalQuality
        {
            get
            {
                if (!_currentState.BitErrorRate.HasValue)
                {
                    return 0;
                }
                return (byte)GsmUtil.ErrorRateToSignalQuality(_currentState.BitErrorRate.Value);
            }
        }

        /// <summary>
        /// Same conversion as SignalQuality with a percent sign, but "?" when no rate is known, so
        /// here 0 and unknown can be told apart.
        /// </summary>
        public string SignalQualityText
        {
            get
            {
                if (!_currentState.BitErrorRate.HasValue)
                {
                    return "?";
                }
                return GsmUtil.ErrorRateToSignalQuality(_currentState.BitErrorRate.Value).ToString() + " %";
            }
        }

        public float SupplyVoltage1 => _currentState.SupplyVoltage1;

        /// <summary>
        /// "F1" gives one decimal place in the current culture, e.g. 12.34 becomes "12.3".
        /// </summary>
        public string SupplyVoltageText1 => _currentState.SupplyVoltage1.ToString("F1");

        /// <summary>
        /// Lime only when the supply voltage is strictly above the discharge threshold; equal or
        /// lower is Red, so a reading of 11.0 against a threshold of 11.0 shows Red.
        /// </summary>
        public Brush SupplyVoltageBrush1
        {
            get
            {
                if (_generalInfo.DischargeVoltage1 < _currentState.SupplyVoltage1)
                {
                    return (Brush)Brushes.Lime;
                } 
                else
                {
                    return (Brush)Brushes.Red;
                }
            }
        }

        public float SupplyVoltage2 => _currentState.SupplyVoltage2;

        public string SupplyVoltageText2 => _currentState.SupplyVoltage2.ToString("F1");

        /// <summary>
        /// Same rule as SupplyVoltageBrush1, applied to the second supply and its own threshold.
        /// </summary>
        public Brush SupplyVoltageBrush2
        {
            get
            {
                if (_generalInfo.DischargeVoltage2 < _currentState.SupplyVoltage2)
                {
                    return (Brush)Brushes.Lime;
                }
                else
                {
                    return (Brush)Brushes.Red;
                }
            }
        }

        /// <summary>
        /// Gray whenever case opening is not monitored, whatever IsCaseOpen says; otherwise Red for
        /// open and Lime for closed.
        /// </summary>
        public Brush CaseOpenBrush
        {
            get
            {
                if (_generalInfo.IsCaseOpeningControlled)
                {
                    return (Brush)(_currentState.IsCaseOpen ? Brushes.Red : Brushes.Lime);
                }

                return (Brush)Brushes.Gray;
            }
        }

        /// <summary>
        /// The texts mean open, closed and not monitored, chosen by the same checks as
        /// CaseOpenBrush so colour and text agree.
        /// </summary>
        public string CaseOpenDescription
        {
            get
            {
                if (_generalInfo.IsCaseOpeningControlled)
                {
                    return _currentState.IsCaseOpen ? "Открыт" : "Закрыт";
                }

                return "Не контролируется";
            }
        }

        /// <summary>
        /// Gray when supply presence is not monitored; otherwise Lime when present and Red when
        /// absent.
        /// </summary>
        public Brush IsSupplyPresentBrush
        {
            get
            {
                if (!_generalInfo.IsSupplyPresenceControlled)
                {
                    return Brushes.Gray;
                }

                return _currentState.IsSupplyPresent
                    ? (Brush)Brushes.Lime
                    : Brushes.Red;
            }
        }

        /// <summary>
        /// The texts mean not monitored, present and absent, following the same checks as
        /// IsSupplyPresentBrush.
        /// </summary>
        public string IsSupplyPresentDescription
        {
            get
            {
                if (!_generalInfo.IsSupplyPresenceControlled)
                {
                    return "Не контролируется";
                }

                return _currentState.IsSupplyPresent ? "Присутствует" : "Отсутствует";
            }
        }

        /// <summary>
        /// Returns the wrapped CurrentState object itself and null for a null view model, so
        /// changes made through the result are seen by this view model.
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
        /// Stores the flag in GeneralInfo before raising events, because both supply-presence
        /// properties read it when the view re-fetches them.
        /// </summary>
        public void IsSupplyPresenceControlledChanged(bool isSupplyPresenceControled)
        {
            _generalInfo.IsSupplyPresenceControlled = isSupplyPresenceControled;

            OnPropertyChanged(nameof(IsSupplyPresentBrush));
            OnPropertyChanged(nameof(IsSupplyPresentDescription));
        }

        /// <summary>
        /// Raises events only and does not touch GeneralInfo, so the case-opening flag must already
        /// hold its new value there when this is called.
        /// </summary>
        public void CaseOpeningControledChanged()
        {
            OnPropertyChanged(nameof(CaseOpenBrush));
            OnPropertyChanged(nameof(CaseOpenDescription));
        }

        /// <summary>
        /// num picks the supply, 1 or 2; any other number is ignored, with nothing stored or
        /// raised. Only the matching brush is re-raised, since the voltage and its text do not
        /// depend on the threshold.
        /// </summary>
        public void DischargeVoltageChanged(int num, float dischargeVoltage)
        {
            switch (num)
            {
                case 1:
                    _generalInfo.DischargeVoltage1 = dischargeVoltage;
                    OnPropertyChanged(nameof(SupplyVoltageBrush1));
                    break;
                case 2:
                    _generalInfo.DischargeVoltage2 = dischargeVoltage;
                    OnPropertyChanged(nameof(SupplyVoltageBrush2));
                    break;
            }
        }
    }
}
