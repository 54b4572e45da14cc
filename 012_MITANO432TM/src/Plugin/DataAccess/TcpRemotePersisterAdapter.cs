using System;
using System.Collections.Generic;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano432Tm.Configuration.Domain;

namespace Telmevio.Mitano432Tm.Configuration.DataAccess
{
    /// <summary>
    /// Хранилище удалённого сервера в форме хранилища RS-485, чтобы один презентер работал с обоими каналами.
    /// Сервер сам решает, как переключить выход PGM: ему передаётся только новое состояние.
    /// </summary>
    public class TcpRemotePersisterAdapter : IISTOK432TMRs485Persister
    {
        private readonly IISTOK432TMTcpRemotePersister _persister;

        public TcpRemotePersisterAdapter(IISTOK432TMTcpRemotePersister persister)
        {
            _persister = persister ?? throw new ArgumentNullException(nameof(persister));
        }

        public IModbusChannel Channel => _persister.Channel;

        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState) => _persister.ReadGeneralInfo(address, out currentState);

        public CurrentState ReadCurrentState(byte address) => _persister.ReadCurrentState(address);

        public ConnectionProperties ReadConnectionProperties(byte address) => _persister.ReadConnectionProperties(address);

        public ConnectionConfiguration[] ReadConnectionConfigurations(byte address) => _persister.ReadConnectionConfigurations(address);

        public Sensors ReadSensorConfigurations(byte address) => _persister.ReadSensorConfigurations(address);

        public ushort[] ReadSensors(byte address) => _persister.ReadSensors(address);

        public void ReadKeys(byte address, Key[] keys) => _persister.ReadKeys(address, keys);

        public Key ReadKey(byte address, int keyIndex) => _persister.ReadKey(address, keyIndex);

        public Key ReadKeyTemplate(byte address) => _persister.ReadKeyTemplate(address);

        public IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount) => _persister.ReadArchive(address, recordIndex, recordsCount);

        public void WriteConfigDateTime(byte address) => _persister.WriteConfigDateTime(address);

        public void WriteDateTime(byte address, DateTime dateTime) => _persister.WriteDateTime(address, dateTime);

        public void WriteTempPassword(byte address, uint password) => _persister.WriteTempPassword(address, password);

        public void WriteGeneralInfo(DeviceMITANO432TM device) => _persister.WriteGeneralInfo(device);

        public void WriteConnectionProperties(byte address, ConnectionProperties connectionProperties) => _persister.WriteConnectionProperties(address, connectionProperties);

        public void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations) => _persister.WriteConnectionConfigurations(address, connectionConfigurations);

        public void WriteSensorConfigurations(byte address, Sensors sensorConfigurations) => _persister.WriteSensorConfigurations(address, sensorConfigurations);

        public void WriteRs485Config(byte address, Rs485DeviceConfiguration[] config) => _persister.WriteRs485Config(address, config);

        public void WriteKeys(byte address, Key[] keys) => _persister.WriteKeys(address, keys);

        public void WriteKey(byte address, int index, Key key) => _persister.WriteKey(address, index, key);

        public void WritePgmOut(byte address, PgmOut pgmOut) => _persister.WritePgmOut(address, pgmOut);

        public void WritePgmValue(byte address, bool closed, bool enabled, PgmAction action) => _persister.WritePgmValue(address, closed);

        public void SetProgrammingMode(byte address, bool enabled) => _persister.SetProgrammingMode(address, enabled);

        public void StartScanKey(byte address, int keyIndex) => _persister.StartScanKey(address, keyIndex);

        public bool IsKeyScanned(byte address) => _persister.IsKeyScanned(address);

        public void CancelKeyScanning(byte address) => _persister.CancelKeyScanning(address);

        public void SaveToFile(DeviceMITANO432TM device, string fileName) => _persister.SaveToFile(device, fileName);

        public DeviceMITANO432TM LoadFromFile(string fileName) => _persister.LoadFromFile(fileName);

        public int ReadLastRecordIndex(byte address) => _persister.ReadLastRecordIndex(address);

        public PgmOut ReadPgm(byte address) => _persister.ReadPgm(address);

        public IEnumerable<Rs485DeviceConfiguration> ReadRs485DeviceConfigurations(byte address, DevicesTypes currentType, ushort currentDevNumber) => _persister.ReadRs485DeviceConfigurations(address, currentType, currentDevNumber);
    }
}
