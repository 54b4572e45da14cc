using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SKZV2.Configuration.DataAccess;
using Telmevio.SKZV2.Configuration.Domain;

namespace Telmevio.SKZV2.Configuration.ViewModel
{
    /// <summary>
    /// Текущее состояние СКЗ для страницы состояния: значения АЦП пересчитаны в вольты и амперы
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

        public ushort BatteryLvl => _currentState.BatteryLvl;

        public ushort BatteryVoltage => _currentState.BatteryVoltage;

        public bool IsBatteryCharging => _currentState.IsBatteryCharging;

        public bool V220IsAvailable => _currentState.V220IsAvailable;

        public string GsmLvl => _currentState.GSMLvl.HasValue ? _currentState.GSMLvl.Value.ToSignalStrength() : GsmUtil.NotKnownOrNotDetectable;

        public ushort GsmStatus => _currentState.GSMStatus;

        public ushort LastGsmError => _currentState.LastGsmError;

        public ushort SecsFromLastGsmRequest => _currentState.SecsFromLastGsmRequest;

        public string SimCcid => _currentState.SimCCID;

        public string OperatorName => _currentState.OperatorName;

        public string DeviceIpAddress => _currentState.DeviceIpAddress;

        public bool ClientConnected => _currentState.ClientConnected;

        public string ClientIpAddress => _currentState.ClientIpAddress;

        public double SummPotential => AdcConverters.AdcToVoltage(_currentState.SummPotentialVal, AdcConverters.ScaleTypes.UPotential);

        public double SkzVoltage => AdcConverters.AdcToVoltage(_currentState.SKZVoltage, AdcConverters.ScaleTypes.USKZ);

        public double SkzAmperage => AdcConverters.AdcToAmpers(_currentState.SKZAmperage, _generalInfo.Shunt);

        public double Temperature => _currentState.Temperature;

        public bool IsDoorOpened => _currentState.IsDoorOpened > 0;

        public bool ServiceModeEnable => _currentState.ServiceModeEnable > 0;

        public DateTime CurrentDateTime => _currentState.CurrentDateTime;

        public uint ElectricCounter => _currentState.ElectricCounter;

        public string ElectricCounterInKwh => $"{_currentState.ElectricCounterInKwh}.{_currentState.ElectricCounterInKwhAfterPoint}";

        public uint OperatingTimeCounter220V => _currentState.OperatingTimeCounter220V;

        public uint OperatingTimeCounterPotential => _currentState.OperatingTimeCounterPotential;

        public static explicit operator CurrentState(CurrentStateViewModel currentStateViewModel)
        {
            return currentStateViewModel?._currentState;
        }
    }
}
