using System;
using System.Windows.Media;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.Domain;

namespace Telmevio.Mitano852U4.Configuration.ViewModel
{
    /// <summary>View-модель текущего состояния контроллера.</summary>
    public class CurrentStateViewModel : ViewModelBase
    {
        /// <summary>Текущее состояние контроллера.</summary>
        private readonly CurrentState _currentState;

        /// <summary>Общая информация о контроллере.</summary>
        private readonly GeneralInfo _generalInfo;

        /// <summary>Инициализирует экземпляр класса <see cref="CurrentStateViewModel" />.</summary>
        /// <param name="currentState">Текущее состояние контроллера.</param>
        /// <param name="generalInfo">Общая информация о контроллере.</param>
        /// <exception cref="ArgumentNullException"><paramref name="currentState" /> равен <c>null</c>.</exception>
        public CurrentStateViewModel(CurrentState currentState, GeneralInfo generalInfo)
        {
            if (currentState == null)
                throw new ArgumentNullException("currentState");

            _currentState = currentState;
            _generalInfo = generalInfo;
        }

        /// <summary>Получает дату и время последнего обновления данных о состоянии контроллера.</summary>
        /// <value>Дата и время последнего обновления данных о состоянии контроллера.</value>
        public string DateTime
        {
            get
            {
                return _currentState.DateTime.ToString();
            }
        }

        /// <summary>Получает уровень сигнала GSM-модуля (может принимать значения от 0 до 31 или 255 - нет возможности определить уровень сигнала).</summary>
        /// <value>Уровень сигнала GSM-модуля.</value>
        public byte SignalStrength
        {
            get
            {
                if (!_currentState.SignalStrength.HasValue || _currentState.SignalStrength.Value == 255)
                    return 0;
                return (byte)((_currentState.SignalStrength.Value * 100) / 31);
            }
        }

        /// <summary>Получует текст, описывающий уровень сигнала GSM-модуля.</summary>
        /// <value>Текст, описывающий уровень сигнала GSM-модуля.</value>
        public string SignalStrengthText
        {
            get
            {
                if (_currentState.SignalStrength == null)
                    return "?";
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

        /// <summary>Получает качество сигнала GSM-модуля в процентах.</summary>
        /// <value>Качество сигнала GSM-модуля.</value>
        public byte SignalQuality
        {
            get
            {
                if (!_currentState.BitErrorRate.HasValue)
                    return 0;
                return (byte)GsmUtil.ErrorRateToSignalQuality(_currentState.BitErrorRate.Value);
            }
        }

        /// <summary>Получует текст, описывающий качество сигнала GSM-модуля в процентах.</summary>
        /// <value>Текст, описывающий качество сигнала GSM-модуля в процентах.</value>
        public string SignalQualityText
        {
            get
            {
                if (_currentState.BitErrorRate == null)
                    return "?";
                return GsmUtil.ErrorRateToSignalQuality(_currentState.BitErrorRate.Value) + " %";
            }
        }

        /// <summary>Получает напряжение резервного аккумулятора.</summary>
        /// <value>Напряжение резервного аккумулятора.</value>
        public float SupplyVoltage
        {
            get
            {
                return _currentState.SupplyVoltage;
            }
        }

        /// <summary>Получает текст, описывающий напряжение резервного аккумулятора.</summary>
        /// <value>Текст, описывающий напряжение резервного аккумулятора.</value>
        public string SupplyVoltageText
        {
            get
            {
                return _currentState.SupplyVoltage.ToString("F1");
            }
        }

        /// <summary>Получает значение, указывающее, в каком состоянии следует отобращать напряжение резервного аккумулятора.</summary>
        /// <value>Brush, определяющий состояние напряжения резервного аккумулятора.</value>
        public Brush SupplyVoltageBrush
        {
            get
            {
                return _generalInfo.DischargeVoltage < _currentState.SupplyVoltage
                           ? Brushes.Lime
                           : Brushes.Red;
            }
        }

        /// <summary>Получает значение, указывающее, в каком состоянии следует отобращать состояние контроля вскрытия корпуса.</summary>
        /// <value>Brush, определяющий состояние контроля вскрытия корпуса.</value>
        public Brush CaseOpenBrush
        {
            get
            {
                return _generalInfo.IsCaseOpeningControled
                           ? (!_currentState.IsCaseOpen ? Brushes.Lime : Brushes.Red)
                           : Brushes.Gray;
            }
        }

        /// <summary>Получает текст, описывающий состояние контроля вскрытия корпуса.</summary>
        /// <value>Текст, описывающий состояние контроля вскрытия корпуса.</value>
        public string CaseOpenDescription
        {
            get
            {
                return _generalInfo.IsCaseOpeningControled
                           ? (!_currentState.IsCaseOpen ? "Закрыт" : "Открыт")
                           : "Не контролируется";
            }
        }

        /// <summary>Получает значение, указывающее, в каком состоянии следует отобращать состояние контроля наличия основного питания контроллера.</summary>
        /// <value>Brush, определяющий состояние контроля наличия основного питания контроллера.</value>
        public Brush IsSupplyPresentBrush
        {
            get
            {
                return !_generalInfo.IsSupplyPresenceControled
                           ? Brushes.Gray
                           : (!_currentState.IsSupplyPresent ? Brushes.Red : Brushes.Lime);
            }
        }

        /// <summary>Получает текст, описывающий состояние контроля наличия основного питания контроллера.</summary>
        /// <value>Текст, описывающий состояние контроля наличия основного питания контроллера.</value>
        public string IsSupplyPresentDescription
        {
            get
            {
                return !_generalInfo.IsSupplyPresenceControled
                           ? "Не контролируется"
                           : (!_currentState.IsSupplyPresent ? "Отсутствует" : "Присутствует");
            }
        }

        /// <summary>Выполняет явное преобразование значения типа <see cref="CurrentStateViewModel" /> в значение типа <see cref="CurrentState" />.</summary>
        /// <param name="currentStateViewModel">View-модель текущего состояния контроллера, которая будет явно преобразована в значение типа <see cref="CurrentState" />.</param>
        /// <returns>Результат выполнения явного преобразования значения типа <see cref="CurrentStateViewModel" /> в значение типа <see cref="CurrentState" />.</returns>
        public static explicit operator CurrentState(CurrentStateViewModel currentStateViewModel)
        {
            return currentStateViewModel == null
                       ? null
                       : currentStateViewModel._currentState;
        }

        /// <summary>Обработчик события изменения конфигурации контроля наличия питания контроллера.</summary>
        /// <param name="isSupplyPresenceControled">Новое значение, указывающее контролируется ли наличия основного питания контроллера.</param>
        public void IsSupplyPresenceControlledChanged(bool isSupplyPresenceControled)
        {
            _generalInfo.IsSupplyPresenceControled = isSupplyPresenceControled;

            OnPropertyChanged("IsSupplyPresentBrush");
            OnPropertyChanged("IsSupplyPresentDescription");
        }

        /// <summary>Обработчик события изменения конфигурации контроля вскрытия корпуса контроллера.</summary>
        public void CaseOpeningControledChanged()
        {
            OnPropertyChanged("CaseOpenBrush");
            OnPropertyChanged("CaseOpenDescription");
        }

        /// <summary>Обработчик события изменения минимального напряжения резервного аккумулятора.</summary>
        /// <param name="dischargeVoltage">Новое значение минимального напряжения резервного аккумулятора.</param>
        public void DischargeVoltageChanged(float dischargeVoltage)
        {
            _generalInfo.DischargeVoltage = dischargeVoltage;

            OnPropertyChanged("SupplyVoltageBrush");
        }
    }
}
