using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MksovTMMeasure2.Configuration.Domain;

namespace Telmevio.MksovTMMeasure2.Configuration.ViewModel
{
    /// <summary>
    /// Текущее состояние модуля: каналы, питание, счётчики, дискретные входы и выходы, часы
    /// </summary>
    public class CurrentStateViewModel : ViewModelBase
    {
        private readonly CurrentState _currentState;

        public CurrentStateViewModel(CurrentState currentState, GeneralInfo generalInfo)
        {
            _currentState = currentState ?? throw new ArgumentNullException(nameof(currentState));
        }

        public AnalogInState AnalogIn1 => _currentState.AnalogIn1;
        public AnalogInState AnalogIn2 => _currentState.AnalogIn2;
        public AnalogInState AnalogIn3 => _currentState.AnalogIn3;
        public AnalogOutState AnalogOut1 => _currentState.AnalogOut1;

        public InputPowerType InputPowerType => _currentState.InputPowerType;
        public float InputPowerVoltage => _currentState.InputPowerVoltage;

        public bool DiscreteIn1 => _currentState.DiscreteIn1State;
        public bool DiscreteIn2 => _currentState.DiscreteIn2State;
        public float DiscreteIn1CounterKwh => _currentState.DiscreteIn1CounterKwh;
        public float DiscreteIn2CounterKwh => _currentState.DiscreteIn2CounterKwh;

        public bool DiscreteOut1 => _currentState.DiscreteOut1State;
        public bool DiscreteOut2 => _currentState.DiscreteOut2State;

        public string CurrentDateTime => _currentState.CurrentDateTime == DateTime.MinValue ? "-" : _currentState.CurrentDateTime.ToString();

        public static explicit operator CurrentState(CurrentStateViewModel currentStateViewModel)
        {
            return currentStateViewModel?._currentState;
        }
    }
}
