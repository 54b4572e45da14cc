using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano850Rs.Configuration.DataAccess;
using Telmevio.Mitano850Rs.Configuration.Domain;
using Telmevio.Mitano850Rs.Configuration.ViewModel;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using PluginSettings = Telmevio.Mitano850Rs.Configuration.DataAccess.PluginSettings;
using PdfReportData = Telmevio.Mitano850Rs.Configuration.DataAccess.PdfReportData;
using PdfExporter = Telmevio.Mitano850Rs.Configuration.DataAccess.PdfExporter;

namespace Telmevio.Mitano850Rs.Configuration.View
{
    /// <summary>
    /// Презентер ИСТОК 850RS: один на оба канала, работает через хранилище своего канала (RS-485 или удалённый сервер)
    /// </summary>
    public class MITANO850RsPresenter : IISTOK850RsPresenter
    {
        private IConfig850RsView _view;
        private readonly IISTOK850RsPersister _persister;
        private readonly IModbusChannel _channel;
        private readonly DeviceMITANO850RsViewModel _deviceViewModel;
        private readonly IMyLog _log;
        private AsyncOperation _readGeneralInfoAsyncOperation;
        private AsyncOperation _keepAliveAsyncOperation;
        private bool _readingGeneralInfoCurrentState;
        private string _exportArchivefileName;
        private readonly RecurrentTask _sensorValuesReader;
        private readonly Dispatcher _dispatcher;

        private DateTime? _filterFrom;
        private DateTime? _filterTo;

        public event Action<Exception> OnConnectionError;

        public IModbusChannel Channel => _channel;

        public MITANO850Rs DeviceHost { get; }

        public MITANO850RsPresenter(DeviceInfo deviceInfo, IISTOK850RsRs485Persister persister, IHost host, IConfigExtension devHost)
            : this(deviceInfo, persister, persister?.Channel, host, devHost)
        {
        }

        public MITANO850RsPresenter(DeviceInfo deviceInfo, IISTOK850RsTcpRemotePersister persister, IHost host, IConfigExtension devHost)
            : this(deviceInfo, persister, persister?.Channel, host, devHost)
        {
        }

        private MITANO850RsPresenter(DeviceInfo deviceInfo, IISTOK850RsPersister persister, IModbusChannel channel, IHost host, IConfigExtension devHost)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException(nameof(deviceInfo));
            }

            DeviceHost = (MITANO850Rs)devHost;
            _persister = persister ?? throw new ArgumentNullException(nameof(persister));
            _channel = channel;
            _log = host.GetLogger(typeof(MITANO850RsPresenter));

            var device = new DeviceMITANO850Rs(deviceInfo);
            _deviceViewModel = new DeviceMITANO850RsViewModel(device, this);
            _deviceViewModel.Clean();
            _dispatcher = Dispatcher.CurrentDispatcher;

            _sensorValuesReader = new RecurrentTask(
                TimeSpan.FromMilliseconds(500d),
                () =>
                {
                    try
                    {
                        var sensorValues = _persister.ReadSensors(Device.DeviceInfo.Address);
                        _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => _deviceViewModel.SetSensorValues(sensorValues)));
                    }
                    catch (Exception ex)
                    {
                        _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => ReportConnectionError(ex)));
                    }
                });
            _sensorValuesReader.Stop();
        }

        private DeviceMITANO850Rs Device => (DeviceMITANO850Rs)_deviceViewModel;

        public void Bind(IConfig850RsView view)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _view.Bind(this, _deviceViewModel);
            _view.SetFilters(PluginSettings.Instance.ArchiveFilterGroups);

            _filterTo = DateTime.Today;
            _filterFrom = _filterTo.Value.AddMonths(-3);
            _filterTo = _filterTo.Value.AddDays(1d).AddSeconds(-1d);
            _view.SetTimeFilter(PluginSettings.Instance.IsTimeFilterEnabled, _filterFrom, _filterTo);
        }

        public void OnSettingsChanged(object sender, EventArgs e)
        {
            UpdateArchiveItemsView();
        }

        public Action<int>[] GetReadingSteps(WorkerInfo workerInfo)
        {
            return new Action<int>[]
            {
                totalSteps =>
                {
                    workerInfo.Progress("Общие настройки, 0%", 0);
                    ReadGeneralInfo();
                    var progress = 100 / totalSteps;
                    workerInfo.Progress("Общие настройки, " + progress + "%", progress);
                },
                totalSteps =>
                {
                    ReadSensorConfigurations();
                    var progress = 200 / totalSteps;
                    workerInfo.Progress("Шлейфы, " + progress + "%", progress);
                },
                totalSteps =>
                {
                    ReadKeys();
                    var progress = 300 / totalSteps;
                    workerInfo.Progress("Ключи TM, " + progress + "%", progress);
                },
                totalSteps =>
                {
                    ReadPgmOut(true);
                    var progress = 400 / totalSteps;
                    workerInfo.Progress("Выход PGM 1, " + progress + "%", progress);
                },
                totalSteps =>
                {
                    ReadPgmOut(false);
                    var progress = 500 / totalSteps;
                    workerInfo.Progress("Выход PGM 2, " + progress + "%", progress);
                }
            };
        }

        public void ReadGeneralInfo()
        {
            CurrentState currentState;
            _deviceViewModel.SetGeneralInfo(_persister.ReadGeneralInfo(Device.DeviceInfo.Address, out currentState));
            _deviceViewModel.SetCurrentState(currentState);
        }

        public void ReadSensorConfigurations()
        {
            _deviceViewModel.SetSensorConfigurations(_persister.ReadSensorConfigurations(Device.DeviceInfo.Address));
        }

        public void ReadKeys()
        {
            var keys = Device.Keys.Select(k => new Key()).ToArray();
            _persister.ReadKeys(Device.DeviceInfo.Address, keys);
            _deviceViewModel.SetKeys(keys);
        }

        public void ReadPgmOut(bool first)
        {
            _deviceViewModel.SetPgmOut(_persister.ReadPgm(Device.DeviceInfo.Address, first), first);
        }

        public void TestPgm(bool first)
        {
            var pgmOut = first ? Device.PgmOut1 : Device.PgmOut2;
            var closed = !pgmOut.Value;
            _persister.WritePgmValue(Device.DeviceInfo.Address, first, closed, pgmOut.Enabled, pgmOut.Action);
            _deviceViewModel.SetPgmOutValue(closed, first);
        }

        public void ReadArchive()
        {
            if (!_view.ShowProgressDialog(ReadArchiveMethod, "Чтение архива."))
            {
                return;
            }

            UpdateArchiveItemsView();
        }

        private void ReadArchiveMethod(WorkerInfo workerInfo)
        {
            var address = Device.DeviceInfo.Address;
            var archive = Device.Archive;
            archive.Clear();
            for (var recordIndex = 0; recordIndex < DeviceMITANO850Rs.ArchiveItemCount; recordIndex += 8)
            {
                var recordsCount = Math.Min(8, DeviceMITANO850Rs.ArchiveItemCount - recordIndex);
                archive.AddRange(_persister.ReadArchive(address, recordIndex, recordsCount));
                var progress = 100 * recordIndex / DeviceMITANO850Rs.ArchiveItemCount;
                workerInfo.Progress("Архив, " + progress + "%", progress);
                if (workerInfo.IsCancelled)
                {
                    workerInfo.Progress("Прервано пользователем", 100);
                    return;
                }
            }

            Device.LastRecordIndex = _persister.ReadLastRecordIndex(address);
            Device.ArchiveReadTime = DateTime.Now;
        }

        public void SynchronizeTime()
        {
            bool readingCurrentState = _readingGeneralInfoCurrentState;
            if (readingCurrentState)
            {
                StopReadingGeneralInfoCurrentState();
                while (_readingGeneralInfoCurrentState)
                {
                    Thread.Sleep(50);
                }
            }

            try
            {
                _persister.WriteDateTime(Device.DeviceInfo.Address, DateTime.Now);
            }
            catch (TimeoutException ex)
            {
                _view.ShowError("Произошла ошибка.\n\n" + ex.Message);
            }
            finally
            {
                if (readingCurrentState)
                {
                    StartReadingGeneralInfoCurrentState();
                }
            }
        }

        public bool Disconnect(Exception exception)
        {
            StopSendKeepAlive();
            StopReadingGeneralInfoCurrentState();
            _sensorValuesReader.Stop();

            var device = Device;
            if (!(exception is RestartDeviceException) && !(exception is CloseViewException))
            {
                if (exception != null)
                {
                    _log.ErrorFormat("Device disconnected ({0}): {1}.", device.DeviceInfo.Name, exception);
                    _view.ShowError("Потеряна связь с устройством");
                    if (_deviceViewModel.IsDirty && _view.QuerySaveAllToFile())
                    {
                        _view.SaveAllToFile();
                    }

                    _view.Close();
                    _view = null;
                    device.DeviceInfo.NotifyDisconnected(_channel, null);
                    return true;
                }

                if (_deviceViewModel.IsDirty && !_view.QueryCloseAndLooseChanges())
                {
                    return false;
                }
            }

            try
            {
                if (!(exception is RestartDeviceException) && !(exception is CloseViewException))
                {
                    _persister.SetProgrammingMode(device.DeviceInfo.Address, false);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (_view != null)
                {
                    _view.Close();
                    _view = null;
                }

                device.DeviceInfo.NotifyDisconnected(_channel, exception);
            }

            return true;
        }

        public void SaveToFile(string fileName)
        {
            _persister.SaveToFile(Device, fileName);
        }

        public void LoadFromFile(string fileName)
        {
            var device = _persister.LoadFromFile(fileName);

            _deviceViewModel.SetGeneralInfo(device.GeneralInfo);
            _deviceViewModel.GeneralInfo.IsDirty = true;

            _deviceViewModel.SetSensorConfigurations(device.SensorsInfo);
            _deviceViewModel.SensorConfigurationsViewModel.IsDirty = true;

            _deviceViewModel.SetKeys(device.Keys);
            foreach (var item in _deviceViewModel.Keys)
            {
                item.IsDirty = true;
            }

            _deviceViewModel.SetPgmOut(device.PgmOut1, true);
            _deviceViewModel.PgmOut1.IsDirty = true;
            _deviceViewModel.SetPgmOut(device.PgmOut2, false);
            _deviceViewModel.PgmOut2.IsDirty = true;
        }

        public bool SaveToDevice()
        {
            var saved = false;
            return SaveToDeviceTemplate(() => saved = _view.ShowProgressDialog(SaveAllToDeviceMethod, "Запись")) && saved;
        }

        public bool SaveGeneralInfoToDevice()
        {
            return SaveToDeviceTemplate(WriteGeneralInfo);
        }

        public bool SaveSensorsToDevice()
        {
            return SaveToDeviceTemplate(WriteSensors);
        }

        public bool SaveKeysToDevice()
        {
            return SaveToDeviceTemplate(WriteKeys);
        }

        public bool SavePgmOutToDevice(bool first)
        {
            return SaveToDeviceTemplate(() => WritePgmOut(first));
        }

        public void DeleteKey(int index)
        {
            if (!_view.QueryCanDeleteKey(index))
            {
                return;
            }

            var key = _deviceViewModel.Keys[index];
            key.Clear();
            key.RazdelsEnabled = false;
            key.Razdel1 = key.Razdel2 = key.Razdel3 = key.Razdel4 = false;
            key.Razdel5 = key.Razdel6 = key.Razdel7 = key.Razdel8 = false;
        }

        private void StartReadingGeneralInfoCurrentState()
        {
            if (_readGeneralInfoAsyncOperation != null)
            {
                return;
            }

            _readGeneralInfoAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
            new WorkerEventHandler(ReadCurrentStateProc).BeginInvoke(_readGeneralInfoAsyncOperation, null, null);
        }

        private void StopReadingGeneralInfoCurrentState()
        {
            _readGeneralInfoAsyncOperation = null;
        }

        private void ReadCurrentStateProc(AsyncOperation asyncoperation)
        {
            _readingGeneralInfoCurrentState = true;
            var readingTimer = new Stopwatch();
            try
            {
                while (true)
                {
                    readingTimer.Restart();
                    while (readingTimer.ElapsedMilliseconds < 1000)
                    {
                        Thread.Sleep(10);
                        if (_readGeneralInfoAsyncOperation != asyncoperation)
                        {
                            return;
                        }
                    }

                    try
                    {
                        var currentState = _persister.ReadCurrentState(Device.DeviceInfo.Address);
                        _readGeneralInfoAsyncOperation?.Post(state => _deviceViewModel.SetCurrentState((CurrentState)state), currentState);
                    }
                    catch (Exception ex)
                    {
                        NotifyConnectionError(_readGeneralInfoAsyncOperation, ex);
                        _log.Error("Current state read error. " + ex.Message);
                        return;
                    }
                }
            }
            finally
            {
                _readingGeneralInfoCurrentState = false;
            }
        }

        public void StartSendKeepAlive()
        {
            if (_keepAliveAsyncOperation != null)
            {
                return;
            }

            _keepAliveAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
            new WorkerEventHandler(SendKeepAliveProc).BeginInvoke(_keepAliveAsyncOperation, null, null);
        }

        public void StopSendKeepAlive()
        {
            _keepAliveAsyncOperation = null;
        }

        private void SendKeepAliveProc(AsyncOperation asyncOperation)
        {
            var sendingTimer = new Stopwatch();
            while (true)
            {
                sendingTimer.Restart();
                while (sendingTimer.ElapsedMilliseconds < 3000)
                {
                    Thread.Sleep(10);
                    if (_keepAliveAsyncOperation == null)
                    {
                        return;
                    }
                }

                try
                {
                    _persister.SetProgrammingMode(Device.DeviceInfo.Address, true);
                }
                catch (Exception ex)
                {
                    NotifyConnectionError(_keepAliveAsyncOperation, ex);
                    _log.Error("KeepAlive write error. " + ex.Message);
                    break;
                }
            }
        }

        private delegate void WorkerEventHandler(AsyncOperation asyncOperation);

        private void NotifyConnectionError(AsyncOperation asyncOperation, Exception exception)
        {
            asyncOperation?.Post(state => ReportConnectionError((Exception)state), exception);
        }

        private void ReportConnectionError(Exception exception)
        {
            OnConnectionError?.Invoke(exception);
        }

        private bool CheckKey(byte[] id)
        {
            if (id.All(x => x == 0))
            {
                return false;
            }

            var key = _deviceViewModel.Keys.FirstOrDefault(x => x.Id.SequenceEqual(id));
            if (key != null)
            {
                throw new InvalidOperationException("Этот ключ уже записан в ячейку " + key.IndexText);
            }

            return true;
        }

        public void ScanKey(int keyIndex)
        {
            var key = _view.ShowReadKeyFromReaderDialog(keyIndex);
            if (key == null)
            {
                return;
            }

            _deviceViewModel.Keys[keyIndex].Id = key.Id;
            _deviceViewModel.Keys[keyIndex].Functions = key.Functions;
        }

        public void ReadKeyWorkerMethod(WorkerInfo workerInfo)
        {
            var keyIndex = (int)workerInfo.UserData;
            var address = Device.DeviceInfo.Address;
            _persister.StartScanKey(address, keyIndex);
            workerInfo.Progress(string.Format("Считывание ключа №{0}.", keyIndex + 1), 50);

            var readTimer = new Stopwatch();
            do
            {
                readTimer.Restart();
                while (readTimer.ElapsedMilliseconds < 100)
                {
                    Thread.Sleep(10);
                    if (workerInfo.IsCancelled)
                    {
                        _persister.CancelKeyScanning(address);
                        return;
                    }
                }
            }
            while (!_persister.IsKeyScanned(address));

            // ключ считан прибором в свою ячейку
            var readedKey = _persister.ReadKey(address, keyIndex);
            readedKey.Functions = KeyFunctions.OnOff;
            workerInfo.Result = readedKey;
        }

        public void SetCurrentPage(string pageName)
        {
            StartSendKeepAlive();
            if (pageName == DeviceMITANO850RsViewModel.GeneralPage)
            {
                StartReadingGeneralInfoCurrentState();
            }
            else
            {
                StopReadingGeneralInfoCurrentState();
            }

            if (pageName == DeviceMITANO850RsViewModel.SensorsPage)
            {
                _sensorValuesReader.Start();
            }
            else
            {
                _sensorValuesReader.Stop();
            }

            if (pageName == DeviceMITANO850RsViewModel.PgmOut1Page || pageName == DeviceMITANO850RsViewModel.PgmOut2Page)
            {
                _deviceViewModel.UpdateEventCapsDependencies();
            }

            if (pageName == DeviceMITANO850RsViewModel.KeysPage)
            {
                _deviceViewModel.UpdateEventCapsRazdels();
            }

            _deviceViewModel.SetCurrentPage(pageName);
        }

        private void ShowError()
        {
            foreach (var page in new[] { DeviceMITANO850RsViewModel.GeneralPage, DeviceMITANO850RsViewModel.KeysPage, DeviceMITANO850RsViewModel.PgmOut1Page, DeviceMITANO850RsViewModel.PgmOut2Page })
            {
                var error = _deviceViewModel.GetError(page);
                if (error != null)
                {
                    _view.ShowErrorForTab(page, error);
                    return;
                }
            }

            if (_deviceViewModel.SensorConfigurationsViewModel.SensorConfigurations.Any(s => s.HasErrors))
            {
                _view.ShowErrorForTab(DeviceMITANO850RsViewModel.SensorsPage, "Ошибка в параметрах шлейфов.");
                return;
            }

            throw new InvalidOperationException("Не найдена страница с ошибкой.");
        }

        private void WriteGeneralInfo()
        {
            _persister.WriteConfigDateTime(Device.DeviceInfo.Address);
            _persister.WriteGeneralInfo(Device);
        }

        private void WriteSensors()
        {
            _persister.WriteConfigDateTime(Device.DeviceInfo.Address);
            _persister.WriteSensorConfigurations(Device.DeviceInfo.Address, Device.SensorsInfo);
        }

        private void WriteKeys()
        {
            _persister.WriteConfigDateTime(Device.DeviceInfo.Address);
            _persister.WriteKeys(Device.DeviceInfo.Address, Device.Keys);
        }

        private void WritePgmOut(bool first)
        {
            _persister.WriteConfigDateTime(Device.DeviceInfo.Address);
            _persister.WritePgmOut(Device.DeviceInfo.Address, first, first ? Device.PgmOut1 : Device.PgmOut2);
        }

        private void SaveAllToDeviceMethod(WorkerInfo info)
        {
            var steps = new KeyValuePair<string, Action>[]
            {
                new KeyValuePair<string, Action>("Общие настройки", WriteGeneralInfo),
                new KeyValuePair<string, Action>("Шлейфы", WriteSensors),
                new KeyValuePair<string, Action>("Ключи TM", WriteKeys),
                new KeyValuePair<string, Action>("Выход PGM 1", () => WritePgmOut(true)),
                new KeyValuePair<string, Action>("Выход PGM 2", () => WritePgmOut(false)),
            };
            for (var i = 0; i < steps.Length; i++)
            {
                info.Progress(steps[i].Key, 100 * i / steps.Length);
                steps[i].Value();
                if (info.IsCancelled)
                {
                    return;
                }
            }

            info.Progress("Завершено", 100);
        }

        private bool SaveToDeviceTemplate(Action saveProc)
        {
            if (_deviceViewModel.HasErrors)
            {
                ShowError();
                return false;
            }

            bool readingCurrentState = _readingGeneralInfoCurrentState;
            if (readingCurrentState)
            {
                StopReadingGeneralInfoCurrentState();
                while (_readingGeneralInfoCurrentState)
                {
                    Thread.Sleep(50);
                }
            }

            bool readingSensorValues = _sensorValuesReader.IsRunning;
            if (readingSensorValues)
            {
                _sensorValuesReader.Stop();
            }

            try
            {
                saveProc();
                return true;
            }
            catch (TimeoutException ex)
            {
                _view.ShowError("Произошла ошибка сохранения.\n\n" + ex.Message);
                return false;
            }
            finally
            {
                if (readingCurrentState)
                {
                    StartReadingGeneralInfoCurrentState();
                }

                if (readingSensorValues)
                {
                    _sensorValuesReader.Start();
                }
            }
        }

        public void EditKeyId(int index)
        {
            var id = _view.EditKeyId((byte[])_deviceViewModel.Keys[index].Id.Clone());
            if (id == null || !CheckKey(id))
            {
                return;
            }

            _deviceViewModel.Keys[index].Id = id;
        }

        public void ExportArchiveToPdf()
        {
            if (Device.Archive.Count == 0)
            {
                _view.ShowError("Чтобы экспортировать архив в PDF сначала необходимо считать архив с устройства.");
                return;
            }

            _exportArchivefileName = _view.QueryFileToExport(".pdf", "Файлы PDF (*.pdf)|*.pdf");
            if (string.IsNullOrEmpty(_exportArchivefileName))
            {
                return;
            }

            _view.ShowProgressDialog(ExportArchiveToPdfMethod, "Экспорт...");
            try
            {
                Process.Start(_exportArchivefileName);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Can not open pdf file. {0}", ex);
            }
        }

        private void ExportArchiveToPdfMethod(WorkerInfo workerInfo)
        {
            workerInfo.Progress("Экспорт", 0);
            var reportData = new PdfReportData(Device.DeviceInfo.Address, Device.ArchiveReadTime,
                _deviceViewModel.Archive.OrderBy(v => v.Index).ToArray(),
                PluginSettings.Instance.IsTimeFilterEnabled ? _filterFrom : null,
                PluginSettings.Instance.IsTimeFilterEnabled ? _filterTo : null,
                PluginSettings.Instance.ArchiveFilterGroups.Where(kv => kv.Value).Select(kv => kv.Key));
            PdfExporter.Export(_exportArchivefileName, reportData);
            workerInfo.Progress("Выполнено", 100);
        }

        public void ChangeFilter(EventTable.Group group, bool isSelected)
        {
            PluginSettings.Instance.SelectArchiveFilterGroup(group, isSelected);
            UpdateArchiveItemsView();
        }

        public void EnableTimeFilter(bool enabled)
        {
            PluginSettings.Instance.IsTimeFilterEnabled = enabled;
            UpdateArchiveItemsView();
        }

        public void ChangeFilter(string from, string to)
        {
            DateTime? newFrom = null;
            DateTime? newTo = null;
            DateTime value;
            if (DateTime.TryParse(from, out value))
            {
                newFrom = value;
            }

            if (DateTime.TryParse(to, out value))
            {
                newTo = value.TimeOfDay == TimeSpan.Zero ? value.AddDays(1d).AddSeconds(-1d) : value;
            }

            if (_filterFrom == newFrom && _filterTo == newTo)
            {
                return;
            }

            _filterFrom = newFrom;
            _filterTo = newTo;
            UpdateArchiveItemsView();
        }

        private void UpdateArchiveItemsView()
        {
            var groups = PluginSettings.Instance.ArchiveFilterGroups.Where(kv => kv.Value).Select(kv => kv.Key).ToArray();
            var timeFilter = PluginSettings.Instance.IsTimeFilterEnabled;
            _deviceViewModel.SetArchiveAndNotify(Device.Archive.Where(i =>
                i.HasErrors ||
                ((!timeFilter || ((!_filterFrom.HasValue || i.Registered >= _filterFrom) && (!_filterTo.HasValue || i.Registered <= _filterTo)))
                 && i.Groups.Intersect(groups).Any())));
        }

        public void Close()
        {
            StopSendKeepAlive();
            StopReadingGeneralInfoCurrentState();
            _sensorValuesReader.Stop();
        }
    }
}
