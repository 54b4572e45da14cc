/*
 * This contract covers the same device operations as the RS485 persister, but over an
 * IRemoteChannel. It reads and writes configuration sections, keys, PGM outputs, RS485 device
 * lists and archive records for the controller at a given byte address, and it saves or loads a
 * device as a file. It differs in two ways: WritePgmValue takes only the output selector and its
 * closed state, and an extra SaveConfig member takes just an address. Key scanning again uses a
 * start, poll and cancel trio.
 */
using System;
using System.Collections.Generic;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.MitanoKalancha.Configuration.Domain;

namespace Telmevio.MitanoKalancha.Configuration.DataAccess
{
    public interface IMitanoKalanchaTcpRemotePersister
    {
        /// <summary>
        /// The channel is an IRemoteChannel, where the RS485 contract uses an IModbusChannel.
        /// </summary>
        IRemoteChannel Channel { get; }
        /// <summary>
        /// General info comes back as the return value and the current state comes through the out
        /// parameter, both from one call.
        /// </summary>
        GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState);
        CurrentState ReadCurrentState(byte address);
        ConnectionProperties ReadConnectionProperties(byte address);
        ConnectionConfiguration[] ReadConnectionConfigurations(byte address);
        SensorConfiguration[] ReadSensorConfigurations(byte address);
        ushort[] ReadSensors(byte address);

        /// <summary>
        /// Returns nothing, so the keys it reads must be stored in the array the caller passes in.
        /// </summary>
        void ReadKeys(byte address, Key[] keys);

        Key ReadKey(byte address, int keyIndex);

        Key ReadKeyTemplate(byte address);

        IEnumerable<Rs485DeviceConfiguration> ReadRs485DeviceConfigurations(byte address, DevicesTypes currentType, ushort currentDevNumber);

        /// <summary>
        /// recordIndex and recordsCount select a window of archive records, and the result is a
        /// sequence.
        /// </summary>
        IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount);

        void WriteConfigDateTime(byte address);

        void WriteDateTime(byte address, DateTime dateTime);

        void WriteTempPassword(byte address, uint password);

        void WriteGeneralInfo(DeviceMitanoKalancha device);

        void WriteConnectionProperties(byte address, ConnectionProperties connectionProperties);

        void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations);

        void WriteSensorConfigurations(byte address, SensorConfiguration[] sensorConfigurations);

        void WriteKeys(byte address, Key[] keys);

        void WriteKey(byte address, int index, Key key);

        void WritePgmOut(byte address, bool first, PgmOut pgmOut);


        /// <summary>
        /// Only first and closed are passed here. There is no enabled flag or PgmAction as in the
        /// RS485 contract, and the address parameter is named unitAddress.
        /// </summary>
        void WritePgmValue(byte unitAddress, bool first, bool closed);

        void WriteRs485Config(byte address, Rs485DeviceConfiguration[] config);

        void SetProgrammingMode(byte address, bool enabled);

        /// <summary>
        /// This member exists only in the TCP contract and takes nothing but the unit address.
        /// </summary>
        void SaveConfig(byte address);


        /// <summary>
        /// Starts, polls and cancels key scanning for the unit at the given address.
        /// </summary>
        void StartScanKey(byte address, int keyIndex);
        bool IsKeyScanned(byte address);
        void CancelKeyScanning(byte address);

        void SaveToFile(DeviceMitanoKalancha device, string fileName);
        DeviceMitanoKalancha LoadFromFile(string fileName);

        int ReadLastRecordIndex(byte address);

        PgmOut ReadPgm(byte address, bool first);
    }
}
