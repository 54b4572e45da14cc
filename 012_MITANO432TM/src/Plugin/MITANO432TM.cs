using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano432Tm.Configuration.DataAccess;
using Telmevio.Mitano432Tm.Configuration.View;

namespace Telmevio.Mitano432Tm.Configuration
{
    /// <summary>
    /// Расширение конфигуратора для ИСТОК 432TM (RS-485, прямое подключение Modbus TCP и удалённый сервер)
    /// </summary>
    [Export(typeof(IConfigExtension))]
    public class MITANO432TM : IConfigExtension
    {
        private readonly Dictionary<DeviceInfo, MITANO432TMPresenter> _presenters = new Dictionary<DeviceInfo, MITANO432TMPresenter>();

        public void Init(IHost host)
        {
            Host = host;
        }

        public IHost Host { get; private set; }

        public IEnumerable<DevicesTypes> SupportedDevices
        {
            get { return new[] { DevicesTypes.MITANO432TM }; }
        }

        public IDictionary<DevicesTypes, ChannelType[]> SupportedChannels
        {
            get { return new Dictionary<DevicesTypes, ChannelType[]> { { DevicesTypes.MITANO432TM, new[] { ChannelType.COM, ChannelType.TcpDirect, ChannelType.WiFi, ChannelType.TCP } } }; }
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
            IISTOK432TMRs485Persister persister;
            MITANO432TMPresenter presenter;
            var remoteChannel = channel as IRemoteChannel;
            if (remoteChannel != null)
            {
                var remotePersister = new MITANO432TMTcpRemotePersister(remoteChannel);
                persister = new TcpRemotePersisterAdapter(remotePersister);
                presenter = new MITANO432TMPresenter(deviceInfo, persister, remotePersister, Host, this);
            }
            else
            {
                persister = new MITANO432TMRs485Persister((IModbusChannel)channel);
                presenter = new MITANO432TMPresenter(deviceInfo, persister, null, Host, this);
            }

            var view = new Config432TMRs485View(owner);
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
            MITANO432TMPresenter presenter;
            if (!_presenters.TryGetValue(deviceInfo, out presenter) || !presenter.Disconnect(exception))
                return;

            Host.OnSettingsChanged -= presenter.OnSettingsChanged;
            _presenters.Remove(deviceInfo);
        }
    }
}
