using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.MitanoDtr.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.MitanoDtr.Configuration.Domain;
using Telmevio.MitanoDtr.Configuration.View;

namespace Telmevio.MitanoDtr.Configuration.View
{
    public class MitanoDtrPresenter
    {
        private IConfigDtrView _view;
        private readonly IMitanoDtrRs485Persister _persister;
        private readonly Telmevio.MitanoDtr.Configuration.ViewModel.DeviceMitanoDtrViewModel _deviceViewModel;
        private readonly IMyLog _log;
        private readonly DeviceMitanoDtr _device;

        public readonly MitanoDtr DeviceHost;

        public event Action<Exception> OnConnectionError;

        private AsyncOperation _readGeneralInfoAsyncOperation;
        private bool _readingGeneralInfoCurrentState;

        private bool _isConnectionPropertiesCached;
        private AsyncOperation _keepAliveAsyncOperation;
        private readonly Dispatcher _dispatcher;
        private DateTime? _filterFrom;
        private DateTime? _filterTo;
        public IModbusChannel Channel => _persister.Channel;

        public MitanoDtrPresenter(Telmevio.Mitano.Configuration.Domain.Rs485DeviceInfo deviceInfo, IMitanoDtrRs485Persister persister, IHost host, IConfigExtension devHost)
        {
            if (deviceInfo == null)
                throw new ArgumentNullException("deviceInfo");
            if (persister == null)
                throw new ArgumentNullException("persister");

            DeviceHost = (MitanoDtr)devHost;
            _persister = persister;
            _log = host.GetLogger(typeof(MitanoDtrPresenter));
            _device = new DeviceMitanoDtr(deviceInfo);
            _deviceViewModel = new Telmevio.MitanoDtr.Configuration.ViewModel.DeviceMitanoDtrViewModel(_device, this);
            _deviceViewModel.Clean();
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        public void Bind(IConfigDtrView view)
        {
            if (view == null)
                throw new ArgumentNullException("view");

            _view = view;
            _view.Bind(this, _deviceViewModel);
            _view.SetFilters(PluginSettings.Instance.ArchiveFilterGroups);
            _filterTo = DateTime.Today;
            _filterFrom = _filterTo.Value.AddMonths(-3);
            _filterTo = _filterTo.Value.AddDays(1).AddSeconds(-1);
            _view.SetTimeFilter(PluginSettings.Instance.IsTimeFilterEnabled, _filterFrom, _filterTo);
        }

        public void OnSettingsChanged(object sender, EventArgs e)
        {
            UpdateArchiveItemsView();
        }

        public Action<int>[] GetReadingSteps(WorkerInfo workerInfo)
        {
            var result = new List<Action<int>>();
            result.Add((totalSteps) =>
                {
                    _log.Debug("Reading general info...");
                    ReadGeneralInfo();
                    _log.Debug("General info read successfully...");
                    int step = 100 / totalSteps;
                    workerInfo.Progress(string.Format("Общие настройки, {0}%", step), step);
                });
            result.Add((totalSteps) =>
            {
                _log.Debug("Reading connection properties...");
                ReadConnectionProperties();
                _log.Debug("Connection properties read successfully...");
                int step = 200 / totalSteps;
                workerInfo.Progress(string.Format("Параметры связи, {0}%", step), step);
            });
            result.Add((totalSteps) =>
            {
                _log.Debug("Reading connection configuration...");
                ReadConnectionConfiguration();
                _log.Debug("Connection configuration read successfully...");
                workerInfo.Progress(string.Format("Каналы связи, {0}%", 100), 100);
            });

            return result.ToArray();
        }

        public void ReadGeneralInfo()
        {
            byte address = _device.DeviceInfo.Address;
            _deviceViewModel.SetGeneralInfo(_persister.ReadGeneralInfo(address, out var state));
            _deviceViewModel.SetCurrentState(state);
        }

        public void ReadConnectionProperties()
        {
            byte address = _device.DeviceInfo.Address;
            _deviceViewModel.SetConnectionProperties(_persister.ReadConnectionProperties(address));
            _isConnectionPropertiesCached = true;
        }

        public void ReadConnectionConfiguration()
        {
            if (!_isConnectionPropertiesCached)
                ReadConnectionProperties();

            byte address = _device.DeviceInfo.Address;
            _deviceViewModel.SetConnectionConfiguration(_persister.ReadConnectionConfigurations(address));
        }





        public void ReadArchive()
        {
            if (!_view.ShowProgressDialog(ReadArchiveMethod, "Чтение архива."))
                return;

            UpdateArchiveItemsView();
        }

        private void ReadArchiveMethod(WorkerInfo workerInfo)
        {
            try
            {
                _log.Debug("Reading archive...");
                int recordIndex = 0;
                List<ArchiveItem> archive = _device.Archive;
                archive.Clear();

                while (recordIndex < 1000)
                {
                    _log.DebugFormat("Reading archive {0}-{1}...", recordIndex, recordIndex + 8);
                    archive.AddRange(ReadArchive(recordIndex, Math.Min(8, 1000 - recordIndex)));
                    _log.DebugFormat("Archive read successfully {0}-{1}...", recordIndex, recordIndex + 8);

                    int progress = 100 * recordIndex / 1000;
                    workerInfo.Progress(string.Format("Архив, {0}%", progress), progress);
                    if (workerInfo.IsCancelled)
                    {
                        workerInfo.Progress("Прервано пользователем", 100);
                        return;
                    }

                    recordIndex += 8;
                }
                _device.LastRecordIndex = ReadLastRecordIndex();
                _device.ArchiveReadTime = DateTime.Now;
                _log.Debug("Archive read successfully...");
            }
            catch (Exception ex)
            {
                workerInfo.Progress("Ошибка чтения", 100);
                _log.ErrorFormat("Read error: {0}.", ex);
                throw;
            }
        }

        public IEnumerable<ArchiveItem> ReadArchive(int recordIndex, int recordsCount)
        {
            byte address = _device.DeviceInfo.Address;
            return _persister.ReadArchive(address, recordIndex, recordsCount);
        }

        private int ReadLastRecordIndex()
        {
            byte address = _device.DeviceInfo.Address;
            return _persister.ReadLastRecordIndex(address);
        }

        public void SynchronizeTime()
        {
            bool readingGeneralInfoCurrentStateRun = _readingGeneralInfoCurrentState;
            if (readingGeneralInfoCurrentStateRun)
            {
                StopReadingGeneralInfoCurrentState();
                while (_readingGeneralInfoCurrentState)
                    Thread.Sleep(50);
            }

            try
            {
                _persister.WriteDateTime(_device.DeviceInfo.Address, DateTime.Now);
            }
            catch (TimeoutException ex)
            {
                _view.ShowError("Произошла ошибка.\n\n" + ex.Message);
            }
            finally
            {
                if (readingGeneralInfoCurrentStateRun)
                    StartReadingGeneralInfoCurrentState();
            }
        }

        public bool Disconnect(Exception exception)
        {
            StopSendKeepAlive();
            StopReadingGeneralInfoCurrentState();

            var device = _device;
            if (exception != null)
                _log.ErrorFormat("Device disconnected ({0}): {1}.", device.DeviceInfo.Name, exception);

            if (_deviceViewModel.IsDirty && !_view.QueryCloseAndLooseChanges())
                return false;

            try
            {
                _log.DebugFormat("Switching \"{0}\" off from programming mode...", device.DeviceInfo.Name);
                _persister.SetProgrammingMode(device.DeviceInfo.Address, false);
                _log.InfoFormat("Device \"{0}\" switched off from programming mode...", device.DeviceInfo.Name);
            }
            catch (TimeoutException)
            {
            }
            finally
            {
                if (_view != null)
                {
                    _view.Close();
                    _view = null;
                }
                device.DeviceInfo.NotifyDisconnected((IChannel)_persister.Channel, exception);
            }

            return true;
        }

        public void SaveToFile(string fileName)
        {
            _persister.SaveToFile(_device, fileName);
        }

        public void LoadFromFile(string fileName)
        {
            DeviceMitanoDtr settings = _persister.LoadFromFile(fileName);

            _deviceViewModel.SetGeneralInfo(settings.GeneralInfo);
            _deviceViewModel.GeneralInfo.IsDirty = true;

            _deviceViewModel.SetConnectionProperties(settings.ConnectionProperties);
            _deviceViewModel.ConnectionProperties.IsDirty = true;

            _deviceViewModel.SetConnectionConfiguration(settings.ConnectionConfigurations);
            foreach (var item in _deviceViewModel.ConnectionConfigurations)
                item.IsDirty = true;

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

        public bool SaveConnectionPropertiesToDevice()
        {
            return SaveToDeviceTemplate(WriteConnectionProperties);
        }

        public bool SaveConnectionConfigurationToDevice()
        {
            return SaveToDeviceTemplate(WriteConnectionConfiguration);
        }





        private void StartReadingGeneralInfoCurrentState()
        {
            if (_readGeneralInfoAsyncOperation != null)
                return;

            _readGeneralInfoAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
            new WorkerEventHandler(ReadCurrentStateProc).BeginInvoke(_readGeneralInfoAsyncOperation, null, null);
        }

        private void StopReadingGeneralInfoCurrentState()
        {
            _readGeneralInfoAsyncOperation = null;
        }

        private delegate void WorkerEventHandler(AsyncOperation asyncOperation);

        public void StartSendKeepAlive()
        {
            if (_keepAliveAsyncOperation != null)
                return;

            _keepAliveAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
            new WorkerEventHandler(SendKeepAliveProc).BeginInvoke(_keepAliveAsyncOperation, null, null);
        }

        public void StopSendKeepAlive()
        {
            _keepAliveAsyncOperation = null;
        }

        private void SendKeepAliveProc(AsyncOperation asyncOperation)
        {
            var sw = new Stopwatch();
            TimeSpan timeout = TimeSpan.FromMilliseconds(3000);
            while (true)
            {
                sw.Restart();
                while (sw.Elapsed < timeout)
                {
                    Thread.Sleep(10);
                    if (_keepAliveAsyncOperation == null)
                        return;
                }

                try
                {
                    _persister.SetProgrammingMode(_device.DeviceInfo.Address, true);
                }
                catch (DeviceBusyException)
                {
                    _log.Debug("Device is busy. Keep alive continue");
                }
                catch (Exception ex)
                {
                    NotifyConnectionError(_keepAliveAsyncOperation, ex);
                    _log.Error("KeepAlive write error. " + ex.Message);
                    break;
                }
            }
        }

        private void ReadCurrentStateProc(AsyncOperation asyncoperation)
        {
            _readingGeneralInfoCurrentState = true;
            var sw = new Stopwatch();
            TimeSpan timeout = TimeSpan.FromMilliseconds(1000);
            try
            {
                while (true)
                {
                    sw.Restart();
                    while (sw.Elapsed < timeout)
                    {
                        Thread.Sleep(10);
                        if (_readGeneralInfoAsyncOperation != asyncoperation)
                            return;
                    }

                    byte address = _device.DeviceInfo.Address;
                    try
                    {
                        var state = _persister.ReadCurrentState(address);
                        NotifyGeneralInfoCurrentState(state);
                    }
                    catch (Exception ex)
                    {
                        NotifyConnectionError(_readGeneralInfoAsyncOperation, ex);
                        _log.Error("Current state read error. " + ex.Message);
                        break;
                    }
                }
            }
            finally
            {
                _readingGeneralInfoCurrentState = false;
            }
        }

        private void NotifyGeneralInfoCurrentState(CurrentState currentState)
        {
            var asyncOperation = _readGeneralInfoAsyncOperation;
            if (asyncOperation != null)
                asyncOperation.Post(ReportGeneralInfoCurrentState, currentState);
        }

        private void ReportGeneralInfoCurrentState(object state)
        {
            _deviceViewModel.SetCurrentState((CurrentState)state);
        }

        private void NotifyConnectionError(AsyncOperation asyncOperation, Exception exception)
        {
            if (asyncOperation != null)
                asyncOperation.Post(ReportConnectionError, exception);
        }

        private void ReportConnectionError(object state)
        {
            ReportConnectionError((Exception)state);
        }

        private void ReportConnectionError(Exception exception)
        {
            var handler = OnConnectionError;
            if (handler != null)
                handler(exception);
        }



        public void SetCurrentPage(string pageName)
        {
            // вне страницы "General" опроса нет: режим программирования поддерживается посылками keep-alive
            if (pageName == "General")
            {
                StopSendKeepAlive();
                StartReadingGeneralInfoCurrentState();
            }
            else
            {
                StopReadingGeneralInfoCurrentState();
                StartSendKeepAlive();
            }

            _deviceViewModel.SetCurrentPage(pageName);
        }

        private void ShowError()
        {
            if (ShowPageIfHasErrors("General"))
                return;

            if (ShowPageIfHasErrors("ConnectionProperties"))
                return;

            if (ShowPageIfHasErrors("ConnectionConfigurations"))
                return;


            throw new InvalidOperationException("Не найдена страница с ошибкой.");
        }

        private void WriteGeneralInfo()
        {
            var device = _device;
            _persister.WriteGeneralInfo(device);
        }

        private void WriteConnectionProperties()
        {
            DeviceMitanoDtr device = _device;
            _persister.WriteConnectionProperties(device.DeviceInfo.Address, device.ConnectionProperties);
        }

        private void WriteConnectionConfiguration()
        {
            DeviceMitanoDtr device = _device;
            _persister.WriteConnectionConfigurations(device.DeviceInfo.Address, device.ConnectionConfigurations);
        }




        private void SaveAllToDeviceMethod(WorkerInfo info)
        {
            info.Progress("Общие настройки", 0);
            WriteGeneralInfo();
            if(info.IsCancelled)
                return;

            info.Progress("Параметры связи", 100 / 3);
            WriteConnectionProperties();
            if(info.IsCancelled)
                return;

            info.Progress("Каналы связи", 200 / 3);
            WriteConnectionConfiguration();
            if(info.IsCancelled)
                return;

            info.Progress("Завершено", 100);
        }

        private bool SaveToDeviceTemplate(Action saveProc)
        {
            if (_deviceViewModel.HasErrors)
            {
                ShowError();
                return false;
            }

            bool readingGeneralInfoCurrentStateRun = _readingGeneralInfoCurrentState;
            if (readingGeneralInfoCurrentStateRun)
            {
                StopReadingGeneralInfoCurrentState();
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
                if (readingGeneralInfoCurrentStateRun)
                    StartReadingGeneralInfoCurrentState();
            }
        }

        private bool ShowPageIfHasErrors(string propertyName)
        {
            bool result = false;

            string errorText = _deviceViewModel.GetError(propertyName);
            if (errorText != null)
            {
                _view.ShowErrorForTab(propertyName, errorText);
                result = true;
            }

            return result;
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

            DateTime tmp;
            if (DateTime.TryParse(from, out tmp))
                newFrom = tmp;

            if (DateTime.TryParse(to, out tmp))
            {
                newTo = tmp;
                if (newTo.Value.TimeOfDay == TimeSpan.Zero)
                    newTo = tmp.AddDays(1).AddSeconds(-1);
            }

            if (_filterFrom == newFrom && _filterTo == newTo)
                return;

            _filterFrom = newFrom;
            _filterTo = newTo;

            UpdateArchiveItemsView();
        }

        private void UpdateArchiveItemsView()
        {
            DeviceMitanoDtr device = _device;
            var items = GetFilteredArchiveItems(device.Archive);
            _deviceViewModel.SetArchiveAndNotify(items);
        }

        private IEnumerable<ArchiveItem> GetFilteredArchiveItems(IEnumerable<ArchiveItem> items)
        {
            var groups = PluginSettings.Instance.ArchiveFilterGroups
                .Where(kv => kv.Value)
                .Select(kv => kv.Key)
                .ToArray();

            return items.Where(i =>
            {
                if (i.HasErrors)
                    return true;

                if (PluginSettings.Instance.IsTimeFilterEnabled)
                {
                    if (_filterFrom.HasValue && i.Registered < _filterFrom)
                        return false;

                    if (_filterTo.HasValue && _filterTo < i.Registered)
                        return false;
                }

                if (!i.Groups.Intersect(groups).Any())
                    return false;

                return true;
            });
        }

        public void Close()
        {
            StopSendKeepAlive();
            StopReadingGeneralInfoCurrentState();
        }
    }
}
