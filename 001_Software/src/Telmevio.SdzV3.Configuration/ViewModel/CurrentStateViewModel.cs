using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SdzV3.Configuration.DataAccess;
using Telmevio.SdzV3.Configuration.Domain;

namespace Telmevio.SdzV3.Configuration.ViewModel
{
    /// <summary>
    /// Текущее состояние СДЗ для показа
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

        public ushort BatteryVoltage => _currentState.BatteryVoltage;

        public string GsmLvl => _currentState.GSMLvl.HasValue ? _currentState.GSMLvl.Value.ToString() : "-";

        public ushort GsmStatus => _currentState.GsmStatus;

        public ushort LastGsmError => _currentState.LastGsmError;

        public bool IsGprsConnected => (_currentState.NetworkTypesFlags & NetworkTypes.Gprs) != 0;

        public bool IsCsdConnected => (_currentState.NetworkTypesFlags & NetworkTypes.Csd) != 0;

        public bool IsEthernetConnected => (_currentState.NetworkTypesFlags & NetworkTypes.Ethernet) != 0;

        public string SimCcid => _currentState.SimCcid;

        public string SimOperatorName => _currentState.SimOperatorName;

        /// <summary>Потенциал, В</summary>
        public double Potential => AdcConverters.AdcToVoltage(_currentState.ZpVal, AdcConverters.ScaleTypes.UPotential);

        /// <summary>Напряжение в рельсах, В</summary>
        public double VoltageRail => AdcConverters.AdcToVoltage(_currentState.VoltageRail, AdcConverters.ScaleTypes.URail);

        /// <summary>Ток дренажа, А</summary>
        public double Drainage => AdcConverters.AdcToAmpers(_currentState.Drainage, _generalInfo.Shunt);

        public DateTime CurrentTime => new DateTime(1970, 1, 1).AddSeconds(_currentState.CurrentTime);

        public ushort State => _currentState.State;

        public bool IsDoorOpened => (_currentState.IsDoorOpened & 0x0001) != 0;

        public bool IsControlDoorOpened => (_currentState.IsDoorOpened & 0x0002) != 0;

        public bool IsBatteryDoorOpened => (_currentState.IsDoorOpened & 0x0004) != 0;

        public double Temperature => _currentState.Temperature;

        /// <summary>Реле включено (бит 1 регистра управления)</summary>
        public bool IsRelayOn => (_currentState.ControlMask & 0x0002) != 0;

        public bool ServiceModeEnable => _currentState.ServiceModeEnable != 0;
    }
}
