using System;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano850Rs.Configuration.Domain;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano850Rs.Configuration.View
{
    public interface IISTOK850RsPresenter
    {
        event Action<Exception> OnConnectionError;
        IModbusChannel Channel { get; }
        MITANO850Rs DeviceHost { get; }
        void Bind(IConfig850RsView view);
        void OnSettingsChanged(object sender, EventArgs e);
        Action<int>[] GetReadingSteps(WorkerInfo workerInfo);
        void ReadGeneralInfo();
        void ReadSensorConfigurations();
        void ReadKeys();
        void ReadPgmOut(bool first);
        void TestPgm(bool first);
        void ReadArchive();
        void SynchronizeTime();
        bool Disconnect(Exception exception);
        void SaveToFile(string fileName);
        void LoadFromFile(string fileName);
        bool SaveToDevice();
        bool SaveGeneralInfoToDevice();
        bool SaveSensorsToDevice();
        bool SaveKeysToDevice();
        bool SavePgmOutToDevice(bool first);
        void DeleteKey(int index);
        void StartSendKeepAlive();
        void StopSendKeepAlive();
        void ScanKey(int keyIndex);
        void ReadKeyWorkerMethod(WorkerInfo workerInfo);
        void SetCurrentPage(string pageName);
        void EditKeyId(int index);
        void ExportArchiveToPdf();
        void ChangeFilter(EventTable.Group group, bool isSelected);
        void EnableTimeFilter(bool enabled);
        void ChangeFilter(string from, string to);
        void Close();
    }

    public interface IConfig850RsView
    {
        void Bind(IISTOK850RsPresenter presenter, ViewModel.DeviceMITANO850RsViewModel model);
        void SetFilters(System.Collections.Generic.KeyValuePair<EventTable.Group, bool>[] groups);
        void SetTimeFilter(bool isEnabled, DateTime? from, DateTime? to);
        void Close();
        Key ShowReadKeyFromReaderDialog(int keyIndex);
        void ShowErrorForTab(string tabName, string error);
        void ShowError(string message);
        bool QueryCloseAndLooseChanges();
        bool ShowProgressDialog(Action<WorkerInfo> workerMethod, string title);
        bool QueryCanDeleteKey(int index);
        byte[] EditKeyId(byte[] id);
        string QueryFileToExport(string defaultExtention, string filter);
        void SaveAllToFile();
        bool QuerySaveAllToFile();
    }
}
