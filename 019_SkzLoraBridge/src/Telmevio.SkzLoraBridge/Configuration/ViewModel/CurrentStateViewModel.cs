using System;
using System.Collections.Generic;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SkzLoraBridge.Configuration.Domain;

namespace Telmevio.SkzLoraBridge.Configuration.ViewModel
{
    /// <summary>
    /// Текущее состояние моста для показа
    /// </summary>
    public class CurrentStateViewModel : ViewModelBase
    {
        private readonly CurrentState _currentState;
        private readonly GeneralInfo _generalInfo;

        public CurrentStateViewModel(CurrentState currentState, GeneralInfo generalInfo)
        {
            _currentState = currentState ?? throw new ArgumentNullException(nameof(currentState));
            _generalInfo = generalInfo ?? throw new ArgumentNullException(nameof(generalInfo));
        }

        public static explicit operator CurrentState(CurrentStateViewModel viewModel)
        {
            return viewModel == null ? null : viewModel._currentState;
        }

        public ushort BatteryLvl => _currentState.BatteryLvl;

        public bool IsBatteryCharging => _currentState.IsBatteryCharging;

        public bool IsPowerEnable => _currentState.IsPowerEnable;

        public DateTime CurrentDateTime => _currentState.CurrentDateTime;

        public ushort CurrentLoraStatus => _currentState.CurrentLoraStatus;

        public ushort PrevLoraStatus => _currentState.PrevLoraStatus;

        public ushort FindedInBroadcastDevices => _currentState.FindedInBroadcastDevices;

        public ushort WorkingLoraChannelNum => _currentState.WorkingLoraChannelNum;

        public List<LoraNode> VisibleNodes => _currentState.VisibleNodes;

        /// <summary>Сервисный режим (последнее записанное в прибор значение)</summary>
        public bool ServiceModeEnable => _generalInfo.ServiceModeEnable != 0;
    }
}
