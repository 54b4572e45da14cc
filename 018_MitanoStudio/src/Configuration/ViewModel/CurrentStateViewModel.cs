using System;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SKZV110.Configuration.DataAccess;
using Telmevio.SKZV110.Configuration.Domain;

namespace Telmevio.SKZV110.Configuration.ViewModel
{
    /// <summary>
    /// Текущее состояние СКЗ v1.1 для страницы состояния: значения АЦП пересчитаны в вольты и амперы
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

        public string GsmLvl => _currentState.GsmLvl.HasValue ? _currentState.GsmLvl.Value.ToSignalStrength() : GsmUtil.NotKnownOrNotDetectable;

        public ushort GsmStatus => _currentState.GsmStatus;

        public ushort SecsFromLastGsmRequest => _currentState.SecsFromLastGsmRequest;

        public string SimCcid => _currentState.SimCcid;

        public string OperatorName => _currentState.OperatorName;

        public string DeviceIpAddress => _currentState.DeviceIpAddress;

        public bool ClientConnected => _currentState.ClientConnected;

        public string ClientIpAddress => _currentState.ClientIpAddress;

        public double SummPotential => AdcConverters.AdcToPotential(_currentState.SummPotentialVal);

        public double SkzVoltage => AdcConverters.AdcToVoltage(_currentState.SkzVoltage);

        public double SkzAmperage => AdcConverters.AdcToAmpers(_currentState.SkzAmperage, _generalInfo.Shunt);

        public short Temperature => _currentState.Temperature;

        public bool IsDoorOpened => _currentState.IsDoorOpened > 0;

        public double ElectricCounterInKwh => _currentState.ElectricCounterInKwh;

        public double OperatingTimeCounter220V => _currentState.OperatingTimeCounter220V;

        public double OperatingTimeCounterPotential => _currentState.OperatingTimeCounterPotential;

        public static explicit operator CurrentState(CurrentStateViewModel currentStateViewModel)
        {
            return currentStateViewModel?._currentState;
        }
    }
}
