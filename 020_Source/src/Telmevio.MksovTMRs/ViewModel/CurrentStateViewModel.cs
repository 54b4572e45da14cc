using System;
using System.Collections.Generic;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MksovTMRs.Configuration.Domain;

namespace Telmevio.MksovTMRs.Configuration.ViewModel
{
    /// <summary>
    /// Текущее состояние шлюза для показа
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
            return viewModel?._currentState;
        }

        public ushort GsmStatus => _currentState.GsmStatus;

        public ushort LastGsmError => _currentState.LastGsmError;

        public ushort GsmLvlPercentage => _currentState.GsmLvlPercentage;

        public ushort CurrentSimNum => _currentState.CurrentSimNum;

        public string CCID => _currentState.CurrentSimInfo.CCID;

        public string OperatorName => _currentState.CurrentSimInfo.OperatorName;

        public string LastIpAddress => _currentState.CurrentSimInfo.LastIpAddress;

        public int ClientsConnectedCount => _currentState.ClientsConnectedCount;

        public List<string> ClientsIpAddresses => _currentState.ClientsIpAddresses;

        public uint SecsFromLastGsmRequest => _currentState.SecsFromLastGsmRequest;

        public ushort PowerVoltage => _currentState.PowerVoltage;

        public DateTime CurrentDateTime => _currentState.CurrentDateTime;

        /// <summary>Значение канала: интерполированное, если интерполяция включена</summary>
        public ushort AnalogChannel1Value => _generalInfo.Analog1.UseInterpolation ? _currentState.AnalogChannel1ValueInter : _currentState.AnalogChannel1Value;

        public ushort AnalogChannel2Value => _generalInfo.Analog2.UseInterpolation ? _currentState.AnalogChannel2ValueInter : _currentState.AnalogChannel2Value;

        public ushort AnalogChannel3Value => _generalInfo.Analog3.UseInterpolation ? _currentState.AnalogChannel3ValueInter : _currentState.AnalogChannel3Value;

        public bool DiscreteChannel1Value => _currentState.DiscreteChannel1Value;

        public bool IsDeviceOpened => _currentState.IsDeviceOpened;
    }
}
