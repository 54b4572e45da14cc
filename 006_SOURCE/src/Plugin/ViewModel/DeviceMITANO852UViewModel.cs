using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano852U.Configuration.Domain;
using Telmevio.Mitano852U.Configuration.View;

namespace Telmevio.Mitano852U.Configuration.ViewModel
{
    public class DeviceMITANO852UViewModel : ViewModelBase
    {
        public const string SensorsPage = "Sensors";
        public const string Rs485Page = "Rs485ConfigPage";
        public const string TelemetryPage = "Telemetry";

        private readonly DeviceMITANO852U _device;
        private string _currentPage = SensorsPage;

        public DeviceMITANO852UViewModel(DeviceMITANO852U device, Mitano852UPresenter presenter)
        {
            _device = device;
            SensorConfigurations = new ObservableCollection<SensorConfigurationViewModel>(
                device.SensorConfigurations.Select(s => new SensorConfigurationViewModel(s, device)));
            RsIntegrationConfig = new Rs485IntegrationViewModel(device.Rs485DeviceConfigurations);
            Telemetry = new TelemetryViewModel(device.TelemetryConfiguration, device);

            SaveToDeviceCommand = new RelayCommand(o => presenter.SaveToDevice(), o => IsDirty && !HasErrors);
            SavePageToDeviceCommand = new RelayCommand(o => presenter.SavePageToDevice(CurrentPage), o => !HasErrors);
            OrderRs485Command = new RelayCommand(o => RsIntegrationConfig.Order());
        }

        public ObservableCollection<SensorConfigurationViewModel> SensorConfigurations { get; }

        public Rs485IntegrationViewModel RsIntegrationConfig { get; }

        public TelemetryViewModel Telemetry { get; }

        public string Type => _device.DeviceInfo.Type.GetDescription();

        public string SoftwareRevision => _device.DeviceInfo.SoftwareVersion.ToString();

        public ICommand SaveToDeviceCommand { get; }

        public ICommand SavePageToDeviceCommand { get; }

        public ICommand OrderRs485Command { get; }

        public string CurrentPage
        {
            get { return _currentPage; }
            set
            {
                _currentPage = value;
                OnPropertyChanged("CurrentPage");
            }
        }

        public override bool IsDirty
        {
            get => SensorConfigurations.Any(s => s.IsDirty) || RsIntegrationConfig.IsDirty || Telemetry.IsDirty;
            set
            {
                foreach (var s in SensorConfigurations) s.IsDirty = value;
                RsIntegrationConfig.IsDirty = value;
                Telemetry.IsDirty = value;
                OnPropertyChanged("IsDirty");
            }
        }

        public override bool HasErrors =>
            SensorConfigurations.Any(s => s.HasErrors) || RsIntegrationConfig.HasErrors || Telemetry.HasErrors;

        /// <summary> Конфигурация интеграции RS-485 в том виде, в котором она записывается в прибор </summary>
        public Rs485DeviceConfiguration[] GetRs485Config()
        {
            return RsIntegrationConfig.RsDevicesConfigurations.Select(c => (Rs485DeviceConfiguration)c).ToArray();
        }

        public void SetSensorValues(ushort[] values)
        {
            for (int i = 0; i < values.Length && i < SensorConfigurations.Count; i++)
                SensorConfigurations[i].Value = values[i];
        }

        public static explicit operator DeviceMITANO852U(DeviceMITANO852UViewModel viewModel)
        {
            return viewModel?._device;
        }
    }
}
