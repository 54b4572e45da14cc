/*
 * This contract covers the presenter that sits between the configuration view and a controller
 * reached over a Modbus channel. It binds to an IConfigRs485View and reads each configuration
 * section from the device. It also saves sections back, moves whole configurations to and from
 * files, and drives key scanning, PGM tests, time sync and archive export and filtering. Save
 * operations return bool, and several of them take an optional save flag that defaults to false.
 * Connection failures are raised through OnConnectionError.
 */
using System;
using System.Collections.Generic;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.MitanoKalancha.Configuration.DataAccess;
using Telmevio.MitanoKalancha.Configuration.Domain;
using EventTable = Telmevio.Mitano852U4.Configuration.DataAccess.EventTable;

namespace Telmevio.MitanoKalancha.Configuration.View
{
    public interface IMitanoKalanchaPresenter
    {
        /// <summary>
        /// Subscribers receive the exception behind a connection failure.
        /// </summary>
        event Action<Exception> OnConnectionError;
        IModbusChannel Channel { get; }
        MitanoKalancha DeviceHost { get; }
        void Bind(IConfigRs485View view);
        void OnSettingsChanged(object sender, EventArgs e);
        /// <summary>
        /// Returns the reading work as an array of steps built for the given WorkerInfo, where each
        /// step takes an int.
        /// </summary>
        Action<int>[] GetReadingSteps(WorkerInfo workerInfo);
        void ReadGeneralInfo();
        void ReadConnectionProperties();
        void ReadConnectionConfiguration();

        void ReadSensorConfigurations();
        void ReadKeys();
        void ReadPgmOut(bool first);
        void ReadRs485Config();
        void TestPgm(bool first);
        void ReadArchive();
        /// <summary>
        /// Unlike the parameterless ReadArchive, this overload returns a window of records chosen
        /// by start index and count.
        /// </summary>
        IEnumerable<ArchiveItem> ReadArchive(int recordIndex, int recordsCount);
        void SynchronizeTime();
        bool Disconnect(Exception exception);
        void SaveToFile(string fileName);
        void LoadFromFile(string fileName);
        /// <summary>
        /// When save is omitted it is false, and the same default applies to the three section
        /// savers below.
        /// </summary>
        bool SaveToDevice(bool save = false);
        bool SaveGeneralInfoToDevice(bool save = false);
        bool SaveConnectionPropertiesToDevice(bool save = false);
        bool SaveConnectionConfigurationToDevice(bool save = false);
        bool SaveSensorsToDevice();
        bool SaveKeysToDevice();
        bool SaveRs485ToDevice();
        
        void DeleteKey(int index);


        bool SavePgmOutToDevice(bool first);
        
        /// <summary>
        /// A start and stop pair for sending keep-alive messages.
        /// </summary>
        void StartSendKeepAlive();
        void StopSendKeepAlive();
        void ScanKey(int keyIndex);
        void ReadKeyWorkerMethod(WorkerInfo workerInfo);
        void SetCurrentPage(string pageName);
        void EditKeyId(int index);
        void ExportArchiveToPdf();
        /// <summary>
        /// One overload toggles a single event group, and the other sets the time range from two
        /// strings.
        /// </summary>
        void ChangeFilter(EventTable.Group group, bool isSelected);
        void EnableTimeFilter(bool enabled);
        void ChangeFilter(string from, string to);
        void Close();

        bool ShowQueryYesNo(string msg, string caption);
        void ShowErrorMessage(string msg);
        uint QueryTempPassword();
        bool QueryDeviceDisconnectedWhenSave();
        void WriteTempPassword(uint password);
    }
}
