using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SKZV2.Configuration.DataAccess;
using Telmevio.SKZV2.Configuration.View;

namespace Telmevio.SKZV2.Configuration
{
    /// <summary>
    /// Расширение конфигуратора для СКЗ v1.2 (СКЗ V2): RS-485 и прямое подключение Modbus TCP
    /// </summary>
    [Export(typeof(IConfigExtension))]
    public class SKZV2Extension : IConfigExtension
    {
        private readonly Dictionary<DeviceInfo, SKZPresenter> _presenters = new Dictionary<DeviceInfo, SKZPresenter>();

        public void Init(IHost host)
        {
            Host = host ?? throw new ArgumentNullException(nameof(host));
            PluginSettings.Instance.Bind(host.Settings);
        }

        public IHost Host { get; private set; }

        public IEnumerable<DevicesTypes> SupportedDevices => new[] { DevicesTypes.SKZH120 };

        public IDictionary<DevicesTypes, ChannelType[]> SupportedChannels => new Dictionary<DevicesTypes, ChannelType[]>
        {
            { DevicesTypes.SKZH120, new[] { ChannelType.COM, ChannelType.TcpDirect, ChannelType.WiFi } }
        };

        public Version SupportedVersionBegin => new Version(0, 0);

        public Version SupportedVersionEnd => new Version(255, 255, 0, 0);

        public UIElement Connect(Window owner, DeviceInfo deviceInfo, IChannel channel)
        {
            var persister = new SKZRs485Persister((IModbusChannel)channel);
            var presenter = new SKZPresenter((Rs485DeviceInfo)deviceInfo, persister, Host);
            var view = new SKZRs485View();
            presenter.Bind(view);

            var read = ProgressDialogWindow.Execute(owner, "Чтение настроек", workerInfo =>
            {
                var steps = presenter.GetReadingSteps(workerInfo);
                foreach (var step in steps)
                    step(steps.Length);
            });
            if (!read)
                return null;

            presenter.OnConnectionError += exception => presenter.Disconnect(exception);
            _presenters[deviceInfo] = presenter;
            presenter.SetCurrentPage(ViewModel.DeviceSKZViewModel.GeneralPage);
            return view;
        }

        public void Disconnect(DeviceInfo deviceInfo, IChannel channel, Exception exception)
        {
            SKZPresenter presenter;
            if (!_presenters.TryGetValue(deviceInfo, out presenter))
                return;
            if (presenter.Disconnect(exception))
                _presenters.Remove(deviceInfo);
        }
    }
}
