/*
 * Declares the calls for exchanging a controller's configuration, keys, sensors, PGM outputs and
 * event archive over an IModbusChannel, plus saving a device to a file and loading it back. Device
 * calls take a one-byte RS485 address; WriteGeneralInfo takes the whole device, and the file
 * methods work from a device object or a file name.
 */
using System;
using System.Collections.Generic;

using Telmevio.Mitano852U4.Configuration.Domain;

using Telmevio.Mitano.Configuration.Service;

using PgmOut = Telmevio.Mitano852U4.Configuration.Domain.PgmOut;

namespace Telmevio.Mitano852U4.Configuration.DataAccess
{
    public interface IISTOK852UBefore4Rs485Persister
    {
        IModbusChannel Channel { get;  }

        /// <summary>
        /// Returns the general information and, through the out parameter, the current state, so
        /// one call yields both.
        /// </summary>
        GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState);

        CurrentState ReadCurrentState(byte address);

        ConnectionProperties ReadConnectionProperties(byte address);

        ConnectionConfiguration[] ReadConnectionConfigurations(byte address);

        SensorConfiguration[] ReadSensorConfigurations(byte address);

        /// <summary>
        /// Считывает состояние шлейфов
        /// </summary>
        UInt16[] ReadSensors(byte address);

        /// <summary>
        /// Takes the array to fill instead of returning a new one.
        /// </summary>
        void ReadKeys(byte address, Key[] keys);

        Key ReadKey(byte address, int keyIndex);

        IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount);

        void WriteDateTime(byte address, DateTime dateTime);

        void WriteGeneralInfo(DeviceMITANO852UBefore4 device);

        void WriteConnectionProperties(byte address, ConnectionProperties connectionProperties);

        void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations);

        void WriteSensorConfigurations(byte address, SensorConfiguration[] sensorConfigurations);

        void WriteKeys(byte address, Key[] keys);

        void WriteKey(byte address, int index, Key key);

        /// <summary>
        /// The boolean first picks one of the two PGM outputs; WritePgmValue and ReadPgm use the
        /// same flag.
        /// </summary>
        void WritePgmOut(byte address, bool first, PgmOut pgmOut);

        void WritePgmValue(byte address, bool first, bool closed, bool enabled, PgmAction action);

        void SetProgrammingMode(byte address, bool enabled);

        void StartScanKey(byte address, int keyIndex);

        bool IsKeyScanned(byte address);

        void CancelKeyScanning(byte address);

        void SaveToFile(DeviceMITANO852UBefore4 device, string fileName);

        DeviceMITANO852UBefore4 LoadFromFile(string fileName);

        int ReadLastRecordIndex(byte address);

        PgmOut ReadPgm(byte address, bool first);
    }
}
