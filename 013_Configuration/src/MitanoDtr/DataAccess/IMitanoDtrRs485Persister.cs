using System;
using System.Collections.Generic;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.MitanoDtr.Configuration.Domain;

namespace Telmevio.MitanoDtr.Configuration.DataAccess
{
    public interface IMitanoDtrRs485Persister
    {
        IModbusChannel Channel { get; }

        GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState);

        CurrentState ReadCurrentState(byte address);

        ConnectionProperties ReadConnectionProperties(byte address);

        ConnectionConfiguration[] ReadConnectionConfigurations(byte address);

        IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount);

        int ReadLastRecordIndex(byte address);

        void WriteDateTime(byte address, DateTime dateTime);

        void WriteGeneralInfo(DeviceMitanoDtr device);

        void WriteConnectionProperties(byte address, ConnectionProperties connectionProperties);

        void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations);

        void SetProgrammingMode(byte address, bool enabled);

        void SaveToFile(DeviceMitanoDtr device, string fileName);

        DeviceMitanoDtr LoadFromFile(string fileName);
    }
}
