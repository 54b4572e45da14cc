using System.Collections.Generic;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Kip.Configuration.Domain;

namespace Telmevio.Kip.Configuration.DataAccess
{
    /// <summary>
    /// Чтение и запись КИП по Modbus
    /// </summary>
    public interface IKipRs485Persister
    {
        IModbusChannel Channel { get; }

        GeneralInfo ReadGeneralInfo(byte address, out CurrentState state);

        CurrentState ReadCurrentState(byte address);

        IEnumerable<ArchiveItem> ReadArchive(byte address, uint startRecord, uint recordsCount, uint recordIndex);

        uint ReadArchiveRecordsCount(byte address);

        uint ReadArchiveLastWrited(byte address);

        void WriteCommandToSendMeasurements(byte address);

        void WriteCurrentDateTime(DeviceKip device);

        void UpdateSerialNumber(byte address, GeneralInfo general);

        void WriteControlRegister(DeviceKip device);

        void WriteServiceModeRegisters(DeviceKip device);

        void WriteMsteSendCalibrateGndCommand(DeviceKip device);

        void WriteMsteSendCalibrateCurrentCommand(DeviceKip device, ushort calibrate);

        void WriteMsteChangeRelayOnCommand(DeviceKip device);

        void WriteMsteChangeRelayOffCommand(DeviceKip device);

        void WriteMsteSaveConfigCommand(DeviceKip device);

        void WriteMsteSetCurrentValueCommand(DeviceKip device, ushort value);

        void WriteMippReadVirtualGndCommand(DeviceKip device);

        void WriteMippCalibrateChannelCommand(DeviceKip device, ushort channelNum, short calibrateVal);

        void WriteMippKeyPotentialDelay(DeviceKip device, ushort value);

        void WriteMippSaveConfigCommand(DeviceKip device);

        void WriteGeneralInfo(DeviceKip device);

        void SaveToFile(DeviceKip device, string fileName);

        DeviceKip LoadFromFile(string fileName);
    }
}
