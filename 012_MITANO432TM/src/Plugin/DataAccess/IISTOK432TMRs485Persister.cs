/*
 * Declares the operations that read and write a MITANO 432TM unit over a Modbus channel. Most
 * calls take a one-byte address that picks the unit; reads return domain objects and writes send
 * them back. WriteGeneralInfo takes the whole DeviceMITANO432TM instead of an address. SaveToFile
 * and LoadFromFile take only a file name.
 */
using System;
using System.Collections.Generic;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano432Tm.Configuration.Domain;

namespace Telmevio.Mitano432Tm.Configuration.DataAccess
{
    public interface IISTOK432TMRs485Persister
    {
        IModbusChannel Channel { get; }

        /// <summary>
        /// Returns the general info and also passes back the current state through the out
        /// parameter. ReadCurrentState reads only the state.
        /// </summary>
        GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState);

        CurrentState ReadCurrentState(byte address);

        ConnectionProperties ReadConnectionProperties(byte address);

        ConnectionConfiguration[] ReadConnectionConfigurations(byte address);

        Sensors ReadSensorConfigurations(byte address);

        ushort[] ReadSensors(byte address);

        /// <summary>
        /// Returns nothing, so the caller supplies the Key array and its size. ReadKey gets one key
        /// by its index.
        /// </summary>
        void ReadKeys(byte address, Key[] keys);

        Key ReadKey(byte address, int keyIndex);

        Key ReadKeyTemplate(byte address);

        /// <summary>
        /// Reads recordsCount records starting at recordIndex. ReadLastRecordIndex gives an index
        /// to size that range.
        /// </summary>
        IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount);

        void WriteConfigDateTime(byte address);

        void WriteDateTime(byte address, DateTime dateTime);

        void WriteTempPassword(byte address, uint password);

        void WriteGeneralInfo(DeviceMITANO432TM device);

        void WriteConnectionProperties(byte address, ConnectionProperties connectionProperties);

        void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations);

        void WriteSensorConfigurations(byte address, Sensors sensorConfigurations);

        void WriteRs485Config(byte address, Rs485DeviceConfiguration[] config);

        void WriteKeys(byte address, Key[] keys);

        void WriteKey(byte address, int index, Key key);

        void WritePgmOut(byte address, PgmOut pgmOut);

        /// <summary>
        /// Sets the closed state, the enabled flag and the action in one call.
        /// </summary>
        void WritePgmValue(byte address, bool closed, bool enabled, PgmAction action);

        void SetProgrammingMode(byte address, bool enabled);

        /// <summary>
        /// StartScanKey, IsKeyScanned and CancelKeyScanning work together to start, poll and stop a
        /// key scan for slot keyIndex.
        /// </summary>
        void StartScanKey(byte address, int keyIndex);

        bool IsKeyScanned(byte address);

        void CancelKeyScanning(byte address);

        void SaveToFile(DeviceMITANO432TM device, string fileName);

        DeviceMITANO432TM LoadFromFile(string fileName);

        int ReadLastRecordIndex(byte address);

        PgmOut ReadPgm(byte address);

        /// <summary>
        /// Takes the current device type and number along with the bus address.
        /// </summary>
        IEnumerable<Rs485DeviceConfiguration> ReadRs485DeviceConfigurations(byte address, DevicesTypes currentType, ushort currentDevNumber);
    }
}
