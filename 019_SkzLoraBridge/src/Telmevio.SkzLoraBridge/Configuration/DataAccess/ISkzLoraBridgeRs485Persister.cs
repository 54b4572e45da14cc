using System.Collections.Generic;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.SkzLoraBridge.Configuration.Domain;
using Telmevio.SkzLoraBridge.Configuration.Domain.Rs485;

namespace Telmevio.SkzLoraBridge.Configuration.DataAccess
{
    public interface ISkzLoraBridgeRs485Persister
    {
        IModbusChannel Channel { get; }

        GeneralInfo ReadGeneralInfo(byte address, out CurrentState state);

        Rs485Config ReadRs485Config(byte address, ushort generalRegNum);

        Rs485MasterConfig ReadMasterConfig(byte address, ushort stateReg);

        Rs485SlaveConfig ReadSlaveConfig(byte address, ushort stateReg);

        IEnumerable<ArchiveItem> ReadArchive(byte address, uint startRecord, uint recordsCount, uint recordIndex);

        uint ReadArchiveRecordsCount(byte address);

        uint ReadArchiveLastWrited(byte address);

        CurrentState ReadCurrentState(byte address);

        void WriteCurrentDateTime(DeviceSkzLoraBridge device);

        void UpdateSerialNumber(byte address, GeneralInfo general);

        void WriteServiceModeRegisters(DeviceSkzLoraBridge device);

        void WriteGeneralInfo(DeviceSkzLoraBridge device);

        void SaveToFile(DeviceSkzLoraBridge device, string fileName);

        DeviceSkzLoraBridge LoadFromFile(string fileName);
    }
}
