using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.Mitano.Configuration.ViewModel
{
    /// <summary>
    /// Диалог настроек: правка копии настроек, сохранение передаёт их программе
    /// </summary>
    public class OptionsViewModel : ViewModelBase
    {
        private readonly Options _options;
        private Options _original;
        private readonly Func<Options, Task> _onSave;

        public OptionsViewModel(Options options, Func<Options, Task> onSave)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _original = options.ShallowClone();
            _onSave = onSave;
        }

        public override bool IsDirty => !_options.Equals(_original);

        public IEnumerable<string> SerialPortNames => SerialPort.GetPortNames();

        public IEnumerable<int> BaudRates => new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

        public IEnumerable<Parity> Parities => (Parity[])Enum.GetValues(typeof(Parity));

        public IEnumerable<StopBits> StopBitsValues => new[] { StopBits.One, StopBits.OnePointFive, StopBits.Two };

        public bool SerialEnable { get => _options.SerialEnable; set { _options.SerialEnable = value; OnPropertyChanged(); } }
        public string SerialPortName { get => _options.SerialPortName; set { _options.SerialPortName = value; OnPropertyChanged(); } }
        public int SerialPortBaudRate { get => _options.SerialPortBaudRate; set { _options.SerialPortBaudRate = value; OnPropertyChanged(); } }
        public int SerialPortDataBits { get => _options.SerialPortDataBits; set { _options.SerialPortDataBits = value; OnPropertyChanged(); } }
        public Parity SerialPortParity { get => _options.SerialPortParity; set { _options.SerialPortParity = value; OnPropertyChanged(); } }
        public StopBits SerialPortStopBits { get => _options.SerialPortStopBits; set { _options.SerialPortStopBits = value; OnPropertyChanged(); } }
        public int ReadTimeoutMilliseconds { get => _options.ReadTimeoutMilliseconds; set { _options.ReadTimeoutMilliseconds = value; OnPropertyChanged(); } }
        public bool ConnectToServer { get => _options.ConnectToServer; set { _options.ConnectToServer = value; OnPropertyChanged(); } }
        public string ServerAddress { get => _options.ServerAddress; set { _options.ServerAddress = value; OnPropertyChanged(); } }
        public ushort ServerPort { get => _options.ServerPort; set { _options.ServerPort = value; OnPropertyChanged(); } }
        public string ServerLogin { get => _options.ServerLogin; set { _options.ServerLogin = value; OnPropertyChanged(); } }
        public string ServerPassword { get => _options.ServerPassword; set { _options.ServerPassword = value; OnPropertyChanged(); } }
        public bool WifiEnable { get => _options.WifiEnable; set { _options.WifiEnable = value; OnPropertyChanged(); } }
        public string WifiIpAddress { get => _options.WifiIpAddress; set { _options.WifiIpAddress = value; OnPropertyChanged(); } }
        public ushort WifiPort { get => _options.WifiPort; set { _options.WifiPort = value; OnPropertyChanged(); } }
        public int WifiReadTimeoutMilliseconds { get => _options.WifiReadTimeoutMilliseconds; set { _options.WifiReadTimeoutMilliseconds = value; OnPropertyChanged(); } }
        public bool UseDirectConnection { get => _options.UseDirectConnection; set { _options.UseDirectConnection = value; OnPropertyChanged(); } }
        public string DirectConnectHost { get => _options.DirectConnectHost; set { _options.DirectConnectHost = value; OnPropertyChanged(); } }
        public int DirectConnectPort { get => _options.DirectConnectPort; set { _options.DirectConnectPort = value; OnPropertyChanged(); } }
        public int DirectConnectMsgTimeout { get => _options.DirectConnectMsgTimeout; set { _options.DirectConnectMsgTimeout = value; OnPropertyChanged(); } }

        /// <summary>
        /// Передать настройки программе; false - настройки не годятся
        /// </summary>
        public bool Save()
        {
            if (ReadTimeoutMilliseconds < 1 || WifiReadTimeoutMilliseconds < 1 || DirectConnectMsgTimeout < 1)
                return false;
            _onSave?.Invoke(_options);
            _original = _options.ShallowClone();
            return true;
        }
    }
}
