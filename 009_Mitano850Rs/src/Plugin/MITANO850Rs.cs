using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano850Rs.Configuration.DataAccess;
using Telmevio.Mitano850Rs.Configuration.View;

namespace Telmevio.Mitano850Rs.Configuration
{
    /// <summary>
    /// Расширение конфигуратора для ИСТОК 850RS (RS-485, прямое подключение Modbus TCP и удалённый сервер)
    /// </summary>
    [Export(typeof(IConfigExtension))]
    public class MITANO850Rs : IConfigExtension
    {
        private readonly Dictionary<DeviceInfo, MITANO850RsPresenter> _presenters = new Dictionary<DeviceInfo, MITANO850RsPresenter>();

        public void Init(IHost host)
        {
            Host = host;
        }

        public IHost Host { get; private set; }

        public IEnumerable<DevicesTypes> SupportedDevices
        {
            get { return new[] { DevicesTypes.MITANO850Rs }; }
        }

        public IDictionary<DevicesTypes, ChannelType[]> SupportedChannels
        {
            get { return new Dictionary<DevicesTypes, ChannelType[]> { { DevicesTypes.MITANO850Rs, new[] { ChannelType.COM, ChannelType.TcpDirect, ChannelType.WiFi, ChannelType.TCP } } }; }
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
            PluginSettings.Instance.Bind(Host.Settings);
            IISTOK850RsPersister persister;
            MITANO850RsPresenter presenter;
            var remoteChannel = channel as IRemoteChannel;
            if (remoteChannel != null)
            {
                var remotePersister = new Mitano850RsTcpRemotePersister(remoteChannel);
                presenter = new MITANO850RsPresenter(deviceInfo, remotePersister, Host, this);
                persister = remotePersister;
            }
            else
            {
                var rs485Persister = new Mitano850RsRs485Persister((IModbusChannel)channel);
                presenter = new MITANO850RsPresenter(deviceInfo, rs485Persister, Host, this);
                persister = rs485Persister;
            }

            var view = new Config850RsView(owner);
            presenter.Bind(view);

            persister.SetProgrammingMode(deviceInfo.Address, true);
            bool isRead = ProgressDialogWindow.Execute(owner, "Чтение конфигурации", workerInfo =>
            {
                var steps = presenter.GetReadingSteps(workerInfo);
                foreach (var step in steps)
                {
                    if (workerInfo.IsCancelled)
                        return;
                    step(steps.Length);
                }
            });
            if (!isRead)
            {
                presenter.Close();
                try
                {
                    persister.SetProgrammingMode(deviceInfo.Address, false);
                }
                catch (TimeoutException)
                {
                }
                return null;
            }

            presenter.OnConnectionError += ex => Disconnect(deviceInfo, channel, ex);
            Host.OnSettingsChanged += presenter.OnSettingsChanged;
            _presenters[deviceInfo] = presenter;
            return view;
        }

        public void Disconnect(DeviceInfo deviceInfo, IChannel channel, Exception exception)
        {
            MITANO850RsPresenter presenter;
            if (!_presenters.TryGetValue(deviceInfo, out presenter) || !presenter.Disconnect(exception))
                return;

            Host.OnSettingsChanged -= presenter.OnSettingsChanged;
            _presenters.Remove(deviceInfo);
        }
    }
}
