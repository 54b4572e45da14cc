using System;
using System.Collections.Generic;

using Telmevio.Mitano432Pe126.Configuration.Domain;

using Telmevio.Mitano.Configuration.Service;
using PgmAction = Telmevio.Mitano852U4.Configuration.Domain.PgmAction;

namespace Telmevio.Mitano432Pe126.Configuration.DataAccess
{
    public interface IISTOK432PEBefore126Rs485Persister
    {
        IModbusChannel Channel { get; }

        GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState);

        CurrentState ReadCurrentState(byte address);

        ConnectionProperties ReadConnectionProperties(byte address);

        ConnectionConfiguration[] ReadConnectionConfigurations(byte address);

        Sensors ReadSensorConfigurations(DeviceMITANO432PEBefore126 device);

        /// <summary>
        /// Считывает состояние шлейфов
        /// </summary>
        UInt16[] ReadSensors(byte address);

        void ReadKeys(byte address, Key[] keys);

        Key ReadKey(byte address, int keyIndex);

        IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount);

        int ReadLastRecordIndex(byte address);

        PgmOut ReadPgm(byte unitAddress);

        void WritePgmValue(byte unitAddress, bool closed, bool enabled, PgmAction action);

        void StartScanKey(byte address, int keyIndex);

        bool IsKeyScanned(byte address);

        void CancelKeyScanning(byte address);

        void WriteDateTime(byte address, DateTime dateTime);

        void WriteConnectionProperties(byte address, ConnectionProperties connectionProperties);

        void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations);

        void WriteSensorConfigurations(DeviceMITANO432PEBefore126 device, Sensors sensors);

        void WriteKeys(byte address, Key[] keys);

        void WriteKey(byte address, int index, Key key);

        void WritePgmOut(byte unitAddress, PgmOut pgmOut);

        void SetProgrammingMode(byte address, bool enabled);

        void WriteGeneralInfo(DeviceMITANO432PEBefore126 device);

        void SaveToFile(DeviceMITANO432PEBefore126 device, string fileName);

        DeviceMITANO432PEBefore126 LoadFromFile(string fileName);
    }
}
