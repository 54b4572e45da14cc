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
using Telmevio.SKZV2.Configuration.DataAccess;
using Telmevio.SKZV2.Configuration.Domain;
using Telmevio.SKZV2.Configuration.ViewModel;

namespace Telmevio.SKZV2.Configuration.View
{
    public class SKZPresenter
    {
        private IConfigSKZRs485View _view;
        private readonly ISKZRs485Persister _persister;
        private readonly DeviceSKZViewModel _deviceViewModel;
        private delegate void WorkerEventHandler(AsyncOperation asyncOperation);
        private readonly IMyLog _log;
        private AsyncOperation _readCurrentStateAsyncOperation;
        private bool _readingGeneralInfoCurrentState;

        private DateTime? _filterFrom;
        private DateTime? _filterTo;

        public IConfigSKZRs485View View => _view;

        public event Action<Exception> OnConnectionError;

        public SKZPresenter(Rs485DeviceInfo deviceInfo, ISKZRs485Persister persister, IHost host)
        {
            if (deviceInfo == null)
                throw new ArgumentNullException(nameof(deviceInfo));
            _persister = persister ?? throw new ArgumentNullException(nameof(persister));
            _log = host.GetLogger(typeof(SKZPresenter));
            var device = new DeviceSKZ(deviceInfo);
            _deviceViewModel = new DeviceSKZViewModel(device, this);
            EnableTimeFilter(false);
        }

        public void Bind(IConfigSKZRs485View view)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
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
                workerInfo.Progress($"Общие настройки, {percents}%", percents);
            });
            return procs.ToArray();
        }

        public void ReadGeneralInfo()
        {
            var slaveId = ((DeviceSKZ)_deviceViewModel).DeviceInfo.Address;
            CurrentState currentState;
            var generalInfo = _persister.ReadGeneralInfo(slaveId, out currentState);
            _deviceViewModel.SetGeneralInfo(generalInfo);
            _deviceViewModel.SetCurrentState(currentState);
        }

        public bool Disconnect(Exception exception)
        {
            StopReadingCurrentState();
            var currentDevice = (DeviceSKZ)_deviceViewModel;
            if (exception != null)
                _log.ErrorFormat("Device disconnected ({0}): {1}.", currentDevice.DeviceInfo.Name, exception);
            if (_deviceViewModel.IsDirty && _view != null)
            {
                if (!_view.QueryCloseAndLooseChanges())
                    return false;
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
            _persister.SaveToFile((DeviceSKZ)_deviceViewModel, fileName);
        }

        public void LoadFromFile(string fileName)
        {
            var device = _persister.LoadFromFile(fileName);
            _deviceViewModel.SetGeneralInfo(device.GeneralInfo);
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

        public void WriteControlRegister()
        {
            _persister.WriteControlRegister((DeviceSKZ)_deviceViewModel);
        }

        public void WriteServiceModeRegister()
        {
            _persister.WriteServiceModeRegisters((DeviceSKZ)_deviceViewModel);
        }

        public void WriteElcounterStartKwh()
        {
            _persister.WriteElcounterStartKwh((DeviceSKZ)_deviceViewModel);
        }

        public void WriteCurrentDateTime()
        {
            _persister.WriteCurrentDateTime((DeviceSKZ)_deviceViewModel);
        }

        public void ReadArchive()
        {
            if (!_view.ShowProgressDialog(ReadArchiveMethod, "Чтение архива."))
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
                    timeTo = parsedTime.AddDays(1).AddSeconds(-1);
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
            var device = (DeviceSKZ)_deviceViewModel;
            _deviceViewModel.SetArchiveAndNotify(GetFilteredArchiveItems(device.Archive));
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

                var device = (DeviceSKZ)_deviceViewModel;
                var archiveItems = device.Archive;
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
                device.ArchiveReadTime = DateTime.Now;
                device.LastRecordIndex = lastWritedIndex;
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
            var slaveId = ((DeviceSKZ)_deviceViewModel).DeviceInfo.Address;
            return _persister.ReadArchive(slaveId, startRecord, recordsCount, recordIndex);
        }

        public uint ReadArchiveRecordsCount()
        {
            var slaveId = ((DeviceSKZ)_deviceViewModel).DeviceInfo.Address;
            return _persister.ReadArchiveRecordsCount(slaveId);
        }

        public uint ReadArchiveLastWrited()
        {
            var slaveId = ((DeviceSKZ)_deviceViewModel).DeviceInfo.Address;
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

                    var slaveId = ((DeviceSKZ)_deviceViewModel).DeviceInfo.Address;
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
            asyncOperation?.Post(state => _deviceViewModel.SetCurrentState((CurrentState)state), currentState);
        }

        private void NotifyConnectionError(AsyncOperation asyncOperation, Exception exception)
        {
            asyncOperation?.Post(state => OnConnectionError?.Invoke((Exception)state), exception);
        }

        public void SetCurrentPage(string pageName)
        {
            if (pageName == DeviceSKZViewModel.GeneralPage || pageName == DeviceSKZViewModel.StatePage)
                StartReadingCurrentState();
            else
                StopReadingCurrentState();
            _deviceViewModel.SetCurrentPage(pageName);
        }

        private void ShowError()
        {
            if (ShowPageIfHasErrors(DeviceSKZViewModel.GeneralPage)) return;
            throw new InvalidOperationException("Не найдена страница с ошибкой.");
        }

        private void WriteGeneralInfo()
        {
            _persister.WriteGeneralInfo((DeviceSKZ)_deviceViewModel);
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
                    Thread.Sleep(50);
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
                    StartReadingCurrentState();
            }
        }

        private bool ShowPageIfHasErrors(string pageName)
        {
            var error = _deviceViewModel.GetError(pageName);
            if (error == null)
                return false;
            _view.ShowErrorForTab(pageName, error);
            return true;
        }

        public void Close()
        {
            StopReadingCurrentState();
        }
    }
}
