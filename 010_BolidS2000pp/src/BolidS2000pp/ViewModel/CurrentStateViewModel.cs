using System;
using Telmevio.BolidS2000pp.Configuration.Domain;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.BolidS2000pp.Configuration.ViewModel
{
    /// <summary>
    /// Текущее состояние С2000-ПП: часы прибора
    /// </summary>
    public class CurrentStateViewModel : ViewModelBase
    {
        private readonly CurrentState _currentState;

        public CurrentStateViewModel(CurrentState currentState, GeneralInfo generalInfo)
        {
            _currentState = currentState ?? throw new ArgumentNullException(nameof(currentState));
        }

        public string CurrentDateTime => _currentState.CurrentDateTime == DateTime.MinValue ? "-" : _currentState.CurrentDateTime.ToString();

        public static explicit operator CurrentState(CurrentStateViewModel currentStateViewModel)
        {
            return currentStateViewModel?._currentState;
        }
    }
}
