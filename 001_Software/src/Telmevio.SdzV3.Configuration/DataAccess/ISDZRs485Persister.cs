using Telmevio.Mitano.Configuration.Service;
using Telmevio.SdzV3.Configuration.Domain;

namespace Telmevio.SdzV3.Configuration.DataAccess
{
    public interface ISDZRs485Persister
    {
        IModbusChannel Channel { get; }

        GeneralInfo ReadGeneralInfo(byte slaveId, out CurrentState currentState);

        CurrentState ReadCurrentState(byte slaveId);

        void WriteGeneralInfo(DeviceSDZ device);

        void WriteControlRegister(DeviceSDZ device);

        void WriteServiceModeRegisters(DeviceSDZ device);

        void WriteCurrentDateTime(DeviceSDZ device);

        void SaveToFile(DeviceSDZ device, string fileName);

        DeviceSDZ LoadFromFile(string fileName);
    }
}
