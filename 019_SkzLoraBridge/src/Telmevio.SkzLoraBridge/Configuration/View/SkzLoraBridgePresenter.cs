using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SkzLoraBridge.Configuration.DataAccess;
using Telmevio.SkzLoraBridge.Configuration.Domain;
using Telmevio.SkzLoraBridge.Configuration.ViewModel;

namespace Telmevio.SkzLoraBridge.Configuration.View
{
    public class SkzLoraBridgePresenter
    {
        private IConfigSkzLoraBridgeRs485View _view;
        private readonly ISkzLoraBridgeRs485Persister _persister;
        private readonly DeviceSkzLoraBridgeViewModel _deviceViewModel;
        private delegate void WorkerEventHandler(AsyncOperation asyncOperation);
        private readonly IMyLog _log;
        private AsyncOperation _readCurrentStateAsyncOperation;
        private bool _readingGeneralInfoCurrentState;
        private DateTime? _filterFrom;
        private DateTime? _filterTo;
        public readonly SkzLoraBridge DeviceHost;

        public IConfigSkzLoraBridgeRs485View View
        {
            get { return _view; }
        }

        public IModbusChannel Channel
        {
            get { return _persister.Channel; }
        }

        public event Action<Exception> OnConnectionError;

        public SkzLoraBridgePresenter(Rs485DeviceInfo deviceInfo, ISkzLoraBridgeRs485Persister persister, IHost host, IConfigExtension devHost)
        {
            if (deviceInfo == null)
                throw new ArgumentNullException("deviceInfo");
            DeviceHost = (SkzLoraBridge)devHost;
            _persister = persister ?? throw new ArgumentNullException("persister");
            _log = host.GetLogger(typeof(SkzLoraBridgePresenter));
            var device = new DeviceSkzLoraBridge(deviceInfo);
            _deviceViewModel = new DeviceSkzLoraBridgeViewModel(device, this);
            EnableTimeFilter(false);
        }

        public void Bind(IConfigSkzLoraBridgeRs485View view)
        {
            _view = view ?? throw new ArgumentNullException("view");
            _view.Bind(this, _deviceViewModel);
        }

        public Action<int>[] GetReadingSteps(WorkerInfo workerInfo)
        {
            var procs = new List<Action<int>>();
            procs.Add(totalSteps =>
            {
                _log.Debug("Reading general info...");
                ReadGeneralInfo();
                _log.Debug("General info read successfully...");
                var percents = 100 / totalSteps;
                workerInfo.Progress(string.Format("Общие настройки, {0}%", percents), percents);
            });
            return procs.ToArray();
        }

        public void ReadGeneralInfo()
        {
            var slaveId = ((DeviceSkzLoraBridge)_deviceViewModel).DeviceInfo.Address;
            CurrentState currentState;
            var generalInfo = _persister.ReadGeneralInfo(slaveId, out currentState);
            _deviceViewModel.SetGeneralInfo(generalInfo);
            _deviceViewModel.SetCurrentState(currentState);
        }

        public bool Disconnect(Exception exception)
        {
            if (_deviceViewModel.FwLoading) return false;
            StopReadingCurrentState();
            var currentDevice = (DeviceSkzLoraBridge)_deviceViewModel;
            if (exception != null)
            {
                _log.ErrorFormat("Device disconnected ({0}): {1}.", currentDevice.DeviceInfo.Name, exception);
            }
            if (_deviceViewModel.IsDirty && _view != null)
            {
                if (!_view.QueryCloseAndLooseChanges())
                {
                    return false;
                }
            }
            if (_view != null)
            {
                _view.Close();
                _view = null;
            }
            currentDevice.DeviceInfo.NotifyDisconnected(_persister.Channel, exception);
            return true;
        }

        public void SaveToFile(string fileName)
        {
            _persister.SaveToFile((DeviceSkzLoraBridge)_deviceViewModel, fileName);
        }

        public void LoadFromFile(string fileName)
        {
            var device = _persister.LoadFromFile(fileName);
            // файл несёт только Id, дверь и маску тревог: они ложатся на настройки, прочитанные из прибора
            var settings = ((DeviceSkzLoraBridge)_deviceViewModel).GeneralInfo;
            settings.DoorControlEnable = device.GeneralInfo.DoorControlEnable;
            settings.DoorControllerType = settings.DoorControllerTypeNew = device.GeneralInfo.DoorControllerType;
            _deviceViewModel.GeneralInfo.Id = device.GeneralInfo.Id.ToString();
            _deviceViewModel.GeneralInfo.AlarmsMask.Mask = device.GeneralInfo.AlarmsEnableMask;
            _deviceViewModel.GeneralInfo.IsDirty = true;
        }

        public bool SaveToDevice()
        {
            var saved = false;
            Action saveProc = delegate { saved = _view.ShowProgressDialog(SaveAllToDeviceMethod, "Запись"); };
            return SaveToDeviceTemplate(saveProc) && saved;
        }

        public bool SaveGeneralInfoToDevice()
        {
            return SaveToDeviceTemplate(WriteGeneralInfo);
        }

        public void WriteServiceModeRegister()
        {
            _persister.WriteServiceModeRegisters((DeviceSkzLoraBridge)_deviceViewModel);
        }

        public void WriteCurrentDateTime()
        {
            _persister.WriteCurrentDateTime((DeviceSkzLoraBridge)_deviceViewModel);
        }

        public void UpdateSerialNumber()
        {
            var device = (DeviceSkzLoraBridge)_deviceViewModel;
            _persister.UpdateSerialNumber(device.DeviceInfo.Address, device.GeneralInfo);
        }

        public void ReadArchive()
        {
            Action<WorkerInfo> readProc = ReadArchiveMethod;

            if (!_view.ShowProgressDialog(readProc, "Чтение архива."))
                return;

            UpdateArchiveItemsView();
        }

        public void ChangeFilter(string from, string to)
        {
            DateTime? timeFrom = null, timeTo = null;

            if (DateTime.TryParse(from, out DateTime parsedTime))
                timeFrom = parsedTime;
            if (DateTime.TryParse(to, out parsedTime))
            {
                timeTo = parsedTime;
                if (timeTo.Value.TimeOfDay == TimeSpan.Zero)
                {
                    DateTime dateTime = parsedTime.AddDays(1);
                    timeTo = dateTime.AddSeconds(-1);
                }
            }

            if (_filterFrom == timeFrom && _filterTo == timeTo)
                return;
            _filterFrom = timeFrom;
            _filterTo = timeTo;

            UpdateArchiveItemsView();
        }

        public void EnableTimeFilter(bool enabled)
        {
            PluginSettings.Instance.IsTimeFilterEnabled = enabled;
            UpdateArchiveItemsView();
        }

        private void UpdateArchiveItemsView()
        {
            var device = (DeviceSkzLoraBridge)_deviceViewModel;
            var items = GetFilteredArchiveItems(device.Archive);
            _deviceViewModel.SetArchiveAndNotify(items);
        }

        private IEnumerable<ArchiveItem> GetFilteredArchiveItems(IEnumerable<ArchiveItem> items)
        {
            return items.Where(i =>
            {
                if (i.HasErrors)
                    return true;

                if (PluginSettings.Instance.IsTimeFilterEnabled)
                {
                    if (_filterFrom.HasValue && i.MeasureTime < _filterFrom.Value)
                        return false;
                    if (_filterTo.HasValue && i.MeasureTime > _filterTo.Value)
                        return false;
                }

                return true;
            });
        }

        private void ReadArchiveMethod(WorkerInfo workerInfo)
        {
            try
            {
                _log.Debug("Reading archive...");

                var lastWritedIndex = ReadArchiveLastWrited();
                var count = ReadArchiveRecordsCount();
                var maxAvailableIndex = Math.Min(lastWritedIndex, count);
                var appendCount = 0u;
                var readCount = Math.Min(1000u, maxAvailableIndex);
                var startRecord = lastWritedIndex - readCount + 1;

                var archiveItems = ((DeviceSkzLoraBridge)_deviceViewModel).Archive;
                if (archiveItems.Count > 0)
                {
                    var newestItem = archiveItems.FindLast(t => !t.IsSended);

                    if (newestItem != null)
                    {
                        readCount = startRecord + readCount - newestItem.RecordNum;
                        appendCount = 0;
                        startRecord = newestItem.RecordNum;
                    }
                    else
                    {
                        var olderItem = archiveItems.FirstOrDefault(t => t.Index == 0);
                        appendCount = (uint)archiveItems.Count(t => t.RecordNum >= startRecord);
                        startRecord = olderItem.RecordNum + 1;
                    }
                }

                while (appendCount < readCount)
                {
                    var numberToRead = Math.Min(36u, readCount - appendCount);

                    _log.DebugFormat("Reading archive {0}-{1}...", startRecord, startRecord + numberToRead);
                    var items = ReadArchive(startRecord, numberToRead, appendCount).ToArray();
                    var compareResult = archiveItems.Except(items, new ArchiveItemComparer()).ToList();
                    compareResult.AddRange(items);

                    archiveItems.Clear();
                    archiveItems.AddRange(compareResult);

                    _log.DebugFormat("Archive read successfully {0}-{1}...", startRecord, startRecord + numberToRead);

                    var pos = 100 * appendCount / readCount;
                    workerInfo.Progress($"Архив, {pos}%", (int)pos);

                    if (workerInfo.IsCancelled)
                    {
                        workerInfo.Progress("Прервано пользователем", 100);
                        return;
                    }
                    startRecord += numberToRead;
                    appendCount += numberToRead;
                }
                archiveItems = archiveItems.OrderByDescending(t => t.Id).ToList();
                for (int i = 0; i < archiveItems.Count; i++) archiveItems[i].Index = (uint)i;
                ((DeviceSkzLoraBridge)_deviceViewModel).ArchiveReadTime = DateTime.Now;
                ((DeviceSkzLoraBridge)_deviceViewModel).LastRecordIndex = lastWritedIndex;
                _log.Debug("Archive read successfully...");
            }
            catch (Exception e)
            {
                workerInfo.Progress("Ошибка чтения", 100);
                _log.ErrorFormat("Read error: {0}.", e);
                throw;
            }
        }

        public IEnumerable<ArchiveItem> ReadArchive(uint startRecord, uint recordsCount, uint recordIndex)
        {
            var slaveId = ((DeviceSkzLoraBridge)_deviceViewModel).DeviceInfo.Address;
            return _persister.ReadArchive(slaveId, startRecord, recordsCount, recordIndex);
        }

        public uint ReadArchiveRecordsCount()
        {
            var slaveId = ((DeviceSkzLoraBridge)_deviceViewModel).DeviceInfo.Address;
            return _persister.ReadArchiveRecordsCount(slaveId);
        }

        public uint ReadArchiveLastWrited()
        {
            var slaveId = ((DeviceSkzLoraBridge)_deviceViewModel).DeviceInfo.Address;
            return _persister.ReadArchiveLastWrited(slaveId);
        }

        private void StartReadingCurrentState()
        {
            if (_readCurrentStateAsyncOperation != null)
                return;
            _readCurrentStateAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
            var proc = new WorkerEventHandler(ReadCurrentStateProc);
            proc.BeginInvoke(_readCurrentStateAsyncOperation, null, null);
        }

        private void StopReadingCurrentState()
        {
            _readCurrentStateAsyncOperation = null;
        }

        private void ReadCurrentStateProc(AsyncOperation asyncoperation)
        {
            _readingGeneralInfoCurrentState = true;
            try
            {
                var sw = new Stopwatch();
                var interval = TimeSpan.FromMilliseconds(350);

                while (true)
                {
                    sw.Start();
                    while (sw.Elapsed < interval)
                    {
                        Thread.Sleep(10);
                        if (_readCurrentStateAsyncOperation != asyncoperation)
                            return;
                    }

                    sw.Reset();

                    var slaveId = ((DeviceSkzLoraBridge)_deviceViewModel).DeviceInfo.Address;
                    try
                    {
                        var currentState = _persister.ReadCurrentState(slaveId);
                        NotifyCurrentState(currentState);
                    }
                    catch (Exception e)
                    {
                        NotifyConnectionError(_readCurrentStateAsyncOperation, e);
                        _log.Error("Current state read error. " + e.Message);
                        return;
                    }
                }
            }
            finally
            {
                _readingGeneralInfoCurrentState = false;
            }
        }

        private void NotifyCurrentState(CurrentState currentState)
        {
            var asyncOperation = _readCurrentStateAsyncOperation;
            if (asyncOperation != null)
            {
                asyncOperation.Post(ReportCurrentState, currentState);
            }
        }

        private void ReportCurrentState(object state)
        {
            _deviceViewModel.SetCurrentState((CurrentState)state);
        }

        private void NotifyConnectionError(AsyncOperation asyncOperation, Exception exception)
        {
            if (asyncOperation != null)
            {
                asyncOperation.Post(ReportConnectionError, exception);
            }
        }

        private void ReportConnectionError(object state)
        {
            var handler = OnConnectionError;
            if (handler != null) handler((Exception)state);
        }

        public void SetCurrentPage(string pageName)
        {
            if (pageName == DeviceSkzLoraBridgeViewModel.GeneralPage || pageName == DeviceSkzLoraBridgeViewModel.ConnectionsPage)
            {
                StartReadingCurrentState();
            }
            else
            {
                StopReadingCurrentState();
            }
            _deviceViewModel.SetCurrentPage(pageName);
        }

        private void ShowError()
        {
            if (ShowPageIfHasErrors(DeviceSkzLoraBridgeViewModel.GeneralPage)) return;
            throw new InvalidOperationException("Не найдена страница с ошибкой.");
        }

        private void WriteGeneralInfo()
        {
            _persister.WriteGeneralInfo((DeviceSkzLoraBridge)_deviceViewModel);
        }

        private void SaveAllToDeviceMethod(WorkerInfo info)
        {
            if (info.IsCancelled) return;
            info.Progress("Общие настройки", 0);
            WriteGeneralInfo();
            info.Progress("Завершено", 100);
        }

        private bool SaveToDeviceTemplate(Action saveProc)
        {
            if (_deviceViewModel.HasErrors)
            {
                ShowError();
                return false;
            }
            var wasReading = _readingGeneralInfoCurrentState;
            if (wasReading)
            {
                StopReadingCurrentState();
                while (_readingGeneralInfoCurrentState)
                {
                    Thread.Sleep(50);
                }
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
                if (wasReading)
                {
                    StartReadingCurrentState();
                }
            }
        }

        private bool ShowPageIfHasErrors(string propertyName)
        {
            var error = _deviceViewModel.GetError(propertyName);
            if (error == null)
                return false;
            _view.ShowErrorForTab(propertyName, error);
            return true;
        }

        public void Close()
        {
            StopReadingCurrentState();
        }
    }
}
