using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SkzLoraBridge.Configuration.DataAccess;
using Telmevio.SkzLoraBridge.Configuration.View;

namespace Telmevio.SkzLoraBridge.Configuration
{
    /// <summary>
    /// Расширение конфигуратора для моста СКЗ LoRa
    /// </summary>
    [Export(typeof(IConfigExtension))]
    public class SkzLoraBridge : IConfigExtension
    {
        private readonly List<KeyValuePair<DeviceInfo, SkzLoraBridgePresenter>> _presenters = new List<KeyValuePair<DeviceInfo, SkzLoraBridgePresenter>>();

        public void Init(IHost host)
        {
            Host = host ?? throw new ArgumentNullException(nameof(host));
            PluginSettings.Instance.Bind(host.Settings);
        }

        public IHost Host { get; private set; }

        public IEnumerable<DevicesTypes> SupportedDevices
        {
            get { return new[] { DevicesTypes.SkzLoraBridge }; }
        }

        public IDictionary<DevicesTypes, ChannelType[]> SupportedChannels
        {
            get { return new Dictionary<DevicesTypes, ChannelType[]> { { DevicesTypes.SkzLoraBridge, new[] { ChannelType.COM, ChannelType.TcpDirect, ChannelType.WiFi } } }; }
        }

        public Version SupportedVersionBegin
        {
            get { return new Version(0, 0); }
        }

        public Version SupportedVersionEnd
        {
            get { return new Version(255, 255, 0, 0); }
        }

        public UIElement Connect(Window owner, DeviceInfo deviceInfo, IChannel channel)
        {
            var persister = new SkzLoraBridgeRs485Persister((IModbusChannel)channel, deviceInfo);
            var presenter = new SkzLoraBridgePresenter((Rs485DeviceInfo)deviceInfo, persister, Host, this);
            var view = new SkzLoraBridgeView(owner);
            presenter.Bind(view);
            var read = ProgressDialogWindow.Execute(owner, "Чтение конфигурации", info =>
            {
                var steps = presenter.GetReadingSteps(info);
                foreach (var step in steps)
                {
                    if (info.IsCancelled)
                        return;
                    step(steps.Length);
                }
            });
            if (!read)
            {
                presenter.Close();
                return null;
            }
            presenter.OnConnectionError += exception => Disconnect(deviceInfo, channel, exception);
            _presenters.Add(new KeyValuePair<DeviceInfo, SkzLoraBridgePresenter>(deviceInfo, presenter));
            return view;
        }

        public void Disconnect(DeviceInfo deviceInfo, IChannel channel, Exception exception)
        {
            var connection = _presenters.FirstOrDefault(p => ReferenceEquals(p.Key, deviceInfo));
            if (connection.Value == null)
                return;
            if (connection.Value.Disconnect(exception))
                _presenters.Remove(connection);
        }
    }
}
