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
using Telmevio.MksovTMMeasure2.Configuration.DataAccess;
using Telmevio.MksovTMMeasure2.Configuration.Domain;
using Telmevio.MksovTMMeasure2.Configuration.ViewModel;

namespace Telmevio.MksovTMMeasure2.Configuration.View
{
    /// <summary>
    /// Презентер модуля МКСОВ ТМ Measure2: чтение, запись, опрос состояния, команды, архив и файлы конфигурации
    /// </summary>
    public class Presenter
    {
        private delegate void WorkerEventHandler(AsyncOperation asyncOperation);

        private IConfigView _view;
        private readonly IPersister _persister;
        private readonly DeviceViewModel _deviceViewModel;
        private readonly IMyLog _log;
        private AsyncOperation _readCurrentStateAsyncOperation;
        private bool _readingCurrentState;

        public readonly IConfigExtension DeviceHost;

        public event Action<Exception> OnConnectionError;

        public Presenter(Rs485DeviceInfo deviceInfo, IPersister persister, IHost host, IConfigExtension devHost)
        {
            if (deviceInfo == null)
                throw new ArgumentNullException(nameof(deviceInfo));
            DeviceHost = devHost;
            _persister = persister ?? throw new ArgumentNullException(nameof(persister));
            _log = host.GetLogger(typeof(Presenter));
            _deviceViewModel = new DeviceViewModel(new Device(deviceInfo), this);
        }

        public IConfigView View => _view;

        public IModbusChannel Channel => _persister.Channel;

        private Device Device => (Device)_deviceViewModel;

        private byte Address => Device.DeviceInfo.Address;

        public void Bind(IConfigView view)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _view.Bind(this, _deviceViewModel);
        }

        public Action<int>[] GetReadingSteps(WorkerInfo workerInfo)
        {
            return new Action<int>[]
            {
                totalSteps =>
                {
                    _log.Debug("Reading general info...");
                    ReadGeneralInfo();
                    workerInfo.Progress("Общие настройки, 100%", 100);
                }
            };
        }

        public void ReadGeneralInfo()
        {
            CurrentState currentState;
            var generalInfo = _persister.ReadGeneralInfo(Address, out currentState);
            _deviceViewModel.SetGeneralInfo(generalInfo);
            _deviceViewModel.SetCurrentState(currentState);
        }

        public bool Disconnect(Exception exception)
        {
            if (_deviceViewModel.FwLoading)
                return false;
            StopReadingCurrentState();
            if (exception != null)
                _log.ErrorFormat("Device disconnected ({0}): {1}.", Device.DeviceInfo.Name, exception);
            if (_deviceViewModel.IsDirty && _view != null && !_view.QueryCloseAndLooseChanges())
                return false;
            if (_view != null)
            {
                _view.Close();
                _view = null;
            }
            Device.DeviceInfo.NotifyDisconnected(_persister.Channel, exception);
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
        }

        public bool SaveToDevice()
        {
            var saved = false;
            return SaveToDeviceTemplate(() => saved = _view.ShowProgressDialog(SaveAllToDeviceMethod, "Запись")) && saved;
        }

        public void WriteCurrentDateTime()
        {
            _persister.WriteCurrentDateTime(Device);
        }

        public void CalibrateChannel(byte channel, float voltage)
        {
            _persister.CalibrateChannel(Device, channel, voltage);
        }

        public void ChangeDiscreteOut(ushort num, bool value)
        {
            _persister.ChangeDiscreteOut(Device, num, value);
        }

        public void SetOutputVoltage(byte channel, float voltage)
        {
            _persister.SetOutputVoltage(Device, channel, voltage);
        }

        public void ResetCounterValue(int chNum, float value)
        {
            _persister.ResetCounterValue(Device, chNum, value);
        }

        public void ReadArchive()
        {
            if (_view.ShowProgressDialog(ReadArchiveMethod, "Чтение архива."))
                _deviceViewModel.SetArchiveAndNotify(Device.Archive);
        }

        /// <summary>
        /// Дочитать архив: новые записи после последней прочитанной, не более 1000, пакетами по 36
        /// </summary>
        public void ReadArchiveMethod(WorkerInfo workerInfo)
        {
            var lastWrited = _persister.ReadArchiveLastWrited(Address);
            var count = Math.Min(1000u, Math.Min(lastWrited, _persister.ReadArchiveRecordsCount(Address)));
            var archive = Device.Archive;
            var startRecord = archive.Count > 0 ? Math.Max(archive.Max(i => i.RecordNum) + 1, lastWrited - count + 1) : lastWrited - count + 1;
            var readCount = lastWrited + 1 - startRecord;
            for (uint read = 0; read < readCount; )
            {
                if (workerInfo.IsCancelled)
                    return;
                var number = Math.Min(36u, readCount - read);
                archive.AddRange(_persister.ReadArchive(Address, startRecord + read, number, read));
                read += number;
                workerInfo.Progress($"Архив, {100 * read / readCount}%", (int)(100 * read / readCount));
            }
            var ordered = archive.OrderByDescending(i => i.RecordNum).ToList();
            for (int i = 0; i < ordered.Count; i++)
                ordered[i].Index = (uint)i;
            archive.Clear();
            archive.AddRange(ordered);
            Device.LastRecordIndex = lastWrited;
            Device.ArchiveReadTime = DateTime.Now;
        }

        public void SetCurrentPage(string pageName)
        {
            if (pageName == DeviceViewModel.GeneralPage || pageName == DeviceViewModel.InputsPage)
                StartReadingCurrentState();
            else
                StopReadingCurrentState();
        }

        public void Close()
        {
            StopReadingCurrentState();
        }

        /// <summary>
        /// Записать всю конфигурацию; новый адрес RS-485 уходит вместе с настройками линии
        /// </summary>
        public void SaveAllToDeviceMethod(WorkerInfo info)
        {
            if (info.IsCancelled)
                return;
            info.Progress("Общие настройки", 0);
            Device.GeneralInfo.Rs485Address = Device.NewAddress;
            _persister.WriteGeneralInfo(Device);
            Device.DeviceInfo.Address = Device.NewAddress;
            info.Progress("Завершено", 100);
        }

        private bool SaveToDeviceTemplate(Action saveProc)
        {
            if (_deviceViewModel.HasErrors)
            {
                _view.ShowErrorForTab(DeviceViewModel.GeneralPage, _deviceViewModel.GetError(DeviceViewModel.GeneralPage));
                return false;
            }
            var wasReading = _readingCurrentState;
            if (wasReading)
            {
                StopReadingCurrentState();
                while (_readingCurrentState)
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

        private void StartReadingCurrentState()
        {
            if (_readCurrentStateAsyncOperation != null)
                return;
            _readCurrentStateAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
            new WorkerEventHandler(ReadCurrentStateProc).BeginInvoke(_readCurrentStateAsyncOperation, null, null);
        }

        private void StopReadingCurrentState()
        {
            _readCurrentStateAsyncOperation = null;
        }

        private void ReadCurrentStateProc(AsyncOperation asyncOperation)
        {
            _readingCurrentState = true;
            try
            {
                var sw = new Stopwatch();
                var interval = TimeSpan.FromMilliseconds(350);
                while (true)
                {
                    sw.Restart();
                    while (sw.Elapsed < interval)
                    {
                        Thread.Sleep(10);
                        if (_readCurrentStateAsyncOperation != asyncOperation)
                            return;
                    }
                    try
                    {
                        var state = _persister.ReadCurrentState(Address);
                        _readCurrentStateAsyncOperation?.Post(s => _deviceViewModel.SetCurrentState((CurrentState)s), state);
                    }
                    catch (Exception e)
                    {
                        _readCurrentStateAsyncOperation?.Post(ex => OnConnectionError?.Invoke((Exception)ex), e);
                        _log.Error("Current state read error. " + e.Message);
                        return;
                    }
                }
            }
            finally
            {
                _readingCurrentState = false;
            }
        }
    }
}
