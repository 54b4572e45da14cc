using System;
using System.Windows.Media;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.Domain;

namespace Telmevio.Mitano852Pe.Configuration.ViewModel
{
    /// <summary>
    /// Presents a CurrentState snapshot for display. The supply-presence flag and the discharge
    /// voltage come from outside and are updated through the two methods below.
    /// </summary>
    public class CurrentStateViewModel : ViewModelBase
    {
        #region Вспомогательные поля.

        /// <summary>
        /// Снимок состояния.
        /// </summary>
        private readonly CurrentState _currentState;

        /// <summary>
        /// True -- контролируется наличие внешнего питания; в противном случае false.
        /// </summary>
        private bool _isSupplyPresenceControled;

        /// <summary>
        /// Напряжение разряда основной аккумуляторной батареи.
        /// </summary>
        private double _dischargeVoltage;

        #endregion

        #region Конструкторы.
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="CurrentStateViewModel"/>.
        /// </summary>
        /// <param name="currentState">Снимок состояния.</param>
        /// <param name="isSupplyPresenceControled">True -- контролируется наличие внешнего питания; в противном случае false.</param>
        /// <param name="dischargeVoltage">Напряжение разряда основной аккумуляторной батареи.</param>
        public CurrentStateViewModel(CurrentState currentState, bool isSupplyPresenceControled, float dischargeVoltage)
        {
            if (currentState == null)
            {
                throw new ArgumentNullException("currentState");
            }

            _currentState = currentState;
            _isSupplyPresenceControled = isSupplyPresenceControled;
            // The float threshold is widened to double for the comparison in SupplyVoltageBrush.
            _dischargeVoltage = dischargeVoltage;
        }

        #endregion

        #region Свойства.

        /// <summary>
        /// Дата и время снимка состояния. 
        /// </summary>
        public string DateTime
        {
            get
            {
                // Formatted with the current culture.
                return _currentState.DateTime.ToString();
            }
        }

        /// <summary>
        /// Уровень сигнала.
        /// </summary>
        public byte SignalStrength
        {
            get
            {
                // A value of 255 is treated like a missing reading and shown as 0.
                if (_currentState.SignalStrength == null || _currentState.SignalStrength.Value == 255)
                {
                    return 0x00;
                }

                // Scales the 0..31 range to a percentage with integer division, e.g. 15 * 100 / 31
                // = 48 and 31 gives 100.
                return (byte)(_currentState.SignalStrength.Value * 100 / 31);
            }
        }

        /// <summary>
        /// Уровень сигнала, дБм.
        /// </summary>
        public string SignalStrengthText
        {
            get
            {
                // Unlike SignalStrength, 255 is passed on to GsmUtil. If GsmUtil rejects it, its
                // exception message is shown instead of a value.
                if (_currentState.SignalStrength == null)
                {
                    return "?";
                }

                try
                {
                    return GsmUtil.ToSignalStrength(_currentState.SignalStrength.Value) + " дБм";
                }
                catch (ArgumentException e)
                {
                    return e.Message;
                }
            }
        }

        /// <summary>
        /// Качество сигнала.
        /// </summary>
        public byte SignalQuality
        {
            get
            {
                if (_currentState.BitErrorRate == null)
                {
                    return 0x00;
                }

                return (byte)GsmUtil.ErrorRateToSignalQuality(_currentState.BitErrorRate.Value);
            }
        }

        /// <summary>
        /// Качество сигнала, %.
        /// </summary>
        public string SignalQualityText
        {
            get
            {
                if (_currentState.BitErrorRate == null)
                {
                    return "?";
                }

                return GsmUtil.ErrorRateToSignalQuality(_currentState.BitErrorRate.Value) + " %";
            }
        }

        /// <summary>
        /// Напряжение питания.
        /// </summary>
        public float SupplyVoltage
        {
            get
            {
                return _currentState.SupplyVoltage;
            }
        }

        /// <summary>
        /// Напряжение питания, В.
        /// </summary>
        public string SupplyVoltageText
        {
            get
            {
                // One decimal place in the current culture, e.g. 12.46 becomes "12.5".
                return _currentState.SupplyVoltage.ToString("F1");
            }
        }

        /// <summary>
        /// Обеспечивает отображение индикатора напряжения..
        /// </summary>
        public Brush SupplyVoltageBrush
        {
            get
            {
                // Lime only when the supply is strictly above the discharge voltage; equal counts
                // as Red.
                return _dischargeVoltage < _currentState.SupplyVoltage ? Brushes.Lime : Brushes.Red;
            }
        }

        /// <summary>
        /// Обеспечивает отображение контролируемого параметра.
        /// </summary>
        public Brush IsSupplyPresentBrush
        {
            get
            {
                // Gray whenever presence is not monitored, regardless of the snapshot's
                // IsSupplyPresent.
                return _isSupplyPresenceControled
                    ? (_currentState.IsSupplyPresent ? Brushes.Lime : Brushes.Red)
                    : Brushes.Gray;
            }
        }

        /// <summary>
        /// Мещает описание к отображаемому индикатору контролируемого параметра.
        /// </summary>
        public string IsSupplyPresentDescription
        {
            get
            {
                return _isSupplyPresenceControled
                    ? (_currentState.IsSupplyPresent ? "Присутствует" : "Отсутствует")
                    : "Не контролируется";
            }
        }
        #endregion

        #region Явные операторы.

        /// <summary>
        /// Выполняет явное преобразование в снимок состояния.
        /// </summary>
        /// <param name="currentStateViewModel">Выбранное состояние.</param>
        /// <returns>Экземпляр типа <see cref="CurrentState"/>.</returns>
        public static explicit operator CurrentState(CurrentStateViewModel currentStateViewModel)
        {
            return currentStateViewModel == null ? null : currentStateViewModel._currentState;
        }

        #endregion

        #region Вспомогательные методы.

        /// <summary>
        /// Выполняет обновление состояния.
        /// </summary>
        /// <param name="isSupplyPresenceControled">True -- контролируется наличие внешнего питания; в противном случае false.</param>
        public void IsSupplyPresenceControlledChanged(bool isSupplyPresenceControled)
        {
            _isSupplyPresenceControled = isSupplyPresenceControled;
            // Only these two properties depend on the flag, so only they are refreshed.
            OnPropertyChanged("IsSupplyPresentBrush");
            OnPropertyChanged("IsSupplyPresentDescription");
        }

        /// <summary>
        /// Выполняет обновление состояния.
        /// </summary>
        /// <param name="dischargeVoltage">Напряжение разряда основной аккумуляторной батареи.</param>
        public void DischargeVoltageChanged(float dischargeVoltage)
        {
            _dischargeVoltage = dischargeVoltage;
            OnPropertyChanged("SupplyVoltageBrush");
        }
        #endregion

    }
}
