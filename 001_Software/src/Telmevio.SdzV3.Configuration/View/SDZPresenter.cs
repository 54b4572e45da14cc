using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SdzV3.Configuration.DataAccess;
using Telmevio.SdzV3.Configuration.Domain;
using Telmevio.SdzV3.Configuration.ViewModel;

namespace Telmevio.SdzV3.Configuration.View
{
    public class SDZPresenter
    {
        private IConfigSDZRs485View _view;
        private readonly ISDZRs485Persister _persister;
        private readonly DeviceSDZViewModel _deviceViewModel;
        private delegate void WorkerEventHandler(AsyncOperation asyncOperation);
        private readonly IMyLog _log;
        private AsyncOperation _readCurrentStateAsyncOperation;
        private bool _readingGeneralInfoCurrentState;
        public readonly SdzV3 DeviceHost;

        public IConfigSDZRs485View View
        {
            get { return _view; }
        }

        public IModbusChannel Channel
        {
            get { return _persister.Channel; }
        }

        public event Action<Exception> OnConnectionError;

        public SDZPresenter(Rs485DeviceInfo deviceInfo, ISDZRs485Persister persister, IHost host, IConfigExtension devHost)
        {
            if (deviceInfo == null)
                throw new ArgumentNullException("deviceInfo");
            DeviceHost = (SdzV3)devHost;
            _persister = persister ?? throw new ArgumentNullException("persister");
            _log = host.GetLogger(typeof(SDZPresenter));
            var device = new DeviceSDZ(deviceInfo);
            _deviceViewModel = new DeviceSDZViewModel(device, this);
        }

        public void Bind(IConfigSDZRs485View view)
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
            var slaveId = ((DeviceSDZ)_deviceViewModel).DeviceInfo.Address;
            CurrentState currentState;
            var generalInfo = _persister.ReadGeneralInfo(slaveId, out currentState);
            _deviceViewModel.SetGeneralInfo(generalInfo);
            _deviceViewModel.SetCurrentState(currentState);
        }

        public bool Disconnect(Exception exception)
        {
            if (_deviceViewModel.FwLoading) return false;
            StopReadingCurrentState();
            var currentDevice = (DeviceSDZ)_deviceViewModel;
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
            _persister.SaveToFile((DeviceSDZ)_deviceViewModel, fileName);
        }

        public void LoadFromFile(string fileName)
        {
            var device = _persister.LoadFromFile(fileName);
            // в файле нет высокого потенциала и управляющих регистров: они остаются прочитанными из прибора
            var read = ((DeviceSDZ)_deviceViewModel).GeneralInfo;
            device.GeneralInfo.HighPotentialValue = read.HighPotentialValue;
            device.GeneralInfo.HighPotentialTimePerDay = read.HighPotentialTimePerDay;
            device.GeneralInfo.ControlRegister = read.ControlRegister;
            device.GeneralInfo.ServiceModeEnable = read.ServiceModeEnable;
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
            _persister.WriteControlRegister((DeviceSDZ)_deviceViewModel);
        }

        public void WriteServiceModeRegister()
        {
            _persister.WriteServiceModeRegisters((DeviceSDZ)_deviceViewModel);
        }

        public void WriteCurrentDateTime()
        {
            _persister.WriteCurrentDateTime((DeviceSDZ)_deviceViewModel);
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

                    var slaveId = ((DeviceSDZ)_deviceViewModel).DeviceInfo.Address;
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
            if (pageName == DeviceSDZViewModel.GeneralPage)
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
            if (ShowPageIfHasErrors(DeviceSDZViewModel.GeneralPage)) return;
            throw new InvalidOperationException("Не найдена страница с ошибкой.");
        }

        private void WriteGeneralInfo()
        {
            _persister.WriteGeneralInfo((DeviceSDZ)_deviceViewModel);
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
