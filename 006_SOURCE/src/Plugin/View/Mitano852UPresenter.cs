using System;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano852U.Configuration.DataAccess;
using Telmevio.Mitano852U.Configuration.Domain;
using Telmevio.Mitano852U.Configuration.ViewModel;

namespace Telmevio.Mitano852U.Configuration.View
{
    /// <summary>
    /// Шлейфы, интеграция RS-485 и телеметрия ИСТОК 852U (с версии ПО 4)
    /// </summary>
    public class Mitano852UPresenter
    {
        private static readonly Version TelemetryVersion = new Version(5, 20, 0, 0);

        private readonly DeviceInfo _deviceInfo;
        private readonly Mitano852URs485Persister _persister;
        private readonly IMyLog _log;
        private readonly RecurrentTask _sensorsTask;
        private readonly DeviceMITANO852U _device;
        private IMitano852UView _view;
        private DeviceMITANO852UViewModel _viewModel;

        public Mitano852UPresenter(DeviceInfo deviceInfo, Mitano852URs485Persister persister, IHost host)
        {
            _deviceInfo = deviceInfo;
            _persister = persister;
            _log = host.GetLogger(typeof(Mitano852UPresenter));
            _device = new DeviceMITANO852U(deviceInfo);
            _sensorsTask = new RecurrentTask(TimeSpan.FromMilliseconds(200), ReadSensorValues);
        }

        public event Action<Exception> OnConnectionError;

        private byte Address => _deviceInfo.Address;

        private bool IsTelemetrySupported => _deviceInfo.SoftwareVersion >= TelemetryVersion;

        public void Bind(IMitano852UView view)
        {
            _view = view;
        }

        public Action<int>[] GetReadingSteps(WorkerInfo workerInfo)
        {
            return new Action<int>[]
            {
                n =>
                {
                    workerInfo.Progress("Чтение шлейфов", 100 / n);
                    _device.SensorConfigurations = _persister.ReadSensorConfigurations(Address);
                },
                n =>
                {
                    workerInfo.Progress("Чтение интеграции RS-485", 200 / n);
                    _device.Rs485DeviceConfigurations.Clear();
                    _device.Rs485DeviceConfigurations.AddRange(_persister.ReadRs485DeviceConfigurations(Address));
                },
                n =>
                {
                    workerInfo.Progress("Чтение телеметрии", 100);
                    if (IsTelemetrySupported)
                        _device.TelemetryConfiguration = _persister.ReadTelemetry(Address);
                }
            };
        }

        /// <summary> Показывает прочитанную конфигурацию </summary>
        public void ShowDevice()
        {
            _viewModel = new DeviceMITANO852UViewModel(_device, this);
            _view.Bind(this, _viewModel);
            SetCurrentPage(_viewModel.CurrentPage);
        }

        public void SetCurrentPage(string page)
        {
            _viewModel.CurrentPage = page;
            if (page == DeviceMITANO852UViewModel.SensorsPage)
                _sensorsTask.Start();
            else
                _sensorsTask.Stop();
        }

        public void SaveToDevice()
        {
            if (!_view.ShowProgressDialog("Запись конфигурации", w =>
            {
                WritePage(DeviceMITANO852UViewModel.SensorsPage);
                WritePage(DeviceMITANO852UViewModel.Rs485Page);
                WritePage(DeviceMITANO852UViewModel.TelemetryPage);
            }))
                return;
            _viewModel.IsDirty = false;
        }

        public void SavePageToDevice(string page)
        {
            if (!_view.ShowProgressDialog("Запись конфигурации", w => WritePage(page)))
                return;
            switch (page)
            {
                case DeviceMITANO852UViewModel.SensorsPage:
                    foreach (var s in _viewModel.SensorConfigurations) s.IsDirty = false;
                    break;
                case DeviceMITANO852UViewModel.Rs485Page:
                    _viewModel.RsIntegrationConfig.IsDirty = false;
                    break;
                case DeviceMITANO852UViewModel.TelemetryPage:
                    _viewModel.Telemetry.IsDirty = false;
                    break;
            }
        }

        private void WritePage(string page)
        {
            switch (page)
            {
                case DeviceMITANO852UViewModel.SensorsPage:
                    _persister.WriteSensorConfigurations(Address, _device.SensorConfigurations);
                    break;
                case DeviceMITANO852UViewModel.Rs485Page:
                    _persister.WriteRs485Config(Address, _viewModel.GetRs485Config());
                    break;
                case DeviceMITANO852UViewModel.TelemetryPage:
                    if (IsTelemetrySupported)
                        _persister.WriteTelemetry(Address, _device.TelemetryConfiguration);
                    break;
            }
        }

        private void ReadSensorValues()
        {
            try
            {
                _viewModel.SetSensorValues(_persister.ReadSensors(Address));
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                _sensorsTask.Stop();
                OnConnectionError?.Invoke(ex);
            }
        }

        public void Close()
        {
            _sensorsTask.Stop();
        }

        public bool Disconnect(Exception exception)
        {
            _sensorsTask.Stop();
            try
            {
                _persister.SetProgrammingMode(Address, false);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }

            _view?.Close();
            _deviceInfo.NotifyDisconnected(_persister.Channel, exception);
            return true;
        }
    }
}
