using System;
using System.Collections.Generic;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano850Rs.Configuration.Domain;

namespace Telmevio.Mitano850Rs.Configuration.DataAccess
{
    /// <summary>
    /// Чтение и запись настроек ИСТОК 850RS, общие для обоих каналов
    /// </summary>
    public interface IISTOK850RsPersister
    {
        GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState);
        CurrentState ReadCurrentState(byte address);
        SensorsGeneralInfo ReadSensorConfigurations(byte address);
        ushort[] ReadSensors(byte address);
        void ReadKeys(byte address, Key[] keys);
        Key ReadKey(byte address, int keyIndex);
        IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount);
        int ReadLastRecordIndex(byte address);
        PgmOut ReadPgm(byte unitAddress, bool first);
        void WritePgmValue(byte unitAddress, bool first, bool closed, bool enabled, PgmAction action);
        void StartScanKey(byte address, int keyIndex);
        bool IsKeyScanned(byte address);
        void CancelKeyScanning(byte address);
        void WriteConfigDateTime(byte address);
        void WriteDateTime(byte address, DateTime dateTime);
        void WriteSensorConfigurations(byte address, SensorsGeneralInfo sensorConfigurations);
        void WriteKeys(byte address, Key[] keys);
        void WriteKey(byte address, int index, Key key);
        void WritePgmOut(byte unitAddress, bool first, PgmOut pgmOut);
        void SetProgrammingMode(byte address, bool enabled);
        void WriteGeneralInfo(DeviceMITANO850Rs device);
        void SaveToFile(DeviceMITANO850Rs device, string fileName);
        DeviceMITANO850Rs LoadFromFile(string fileName);
    }

    public interface IISTOK850RsRs485Persister : IISTOK850RsPersister
    {
        IModbusChannel Channel { get; }
    }

    public interface IISTOK850RsTcpRemotePersister : IISTOK850RsPersister
    {
        IRemoteChannel Channel { get; }
    }
}
