using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.MitanoKalancha.Configuration.DataAccess;
using Telmevio.MitanoKalancha.Configuration.View;

namespace Telmevio.MitanoKalancha.Configuration
{
    /// <summary>
    /// Расширение конфигуратора для прибора Исток-Каланча (RS-485, прямое подключение TCP и сервер конфигурирования)
    /// </summary>
    [Export(typeof(IConfigExtension))]
    public class MitanoKalancha : IConfigExtension
    {
        private IMitanoKalanchaPresenter _presenter;

        public void Init(IHost host)
        {
            Host = host;
        }

        public IHost Host { get; private set; }

        public IEnumerable<DevicesTypes> SupportedDevices
        {
            get { return new[] { DevicesTypes.MitanoKalancha }; }
        }

        public IDictionary<DevicesTypes, ChannelType[]> SupportedChannels
        {
            get
            {
                return new Dictionary<DevicesTypes, ChannelType[]>
                {
                    { DevicesTypes.MitanoKalancha, new[] { ChannelType.COM, ChannelType.TcpDirect, ChannelType.WiFi, ChannelType.TCP } }
                };
            }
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

            IMitanoKalanchaPresenter presenter;
            Action<bool> setProgrammingMode;
            var remoteChannel = channel as IRemoteChannel;
            if (remoteChannel != null)
            {
                var persister = new MitanoKalanchaTcpRemotePersister(remoteChannel);
                presenter = new MitanoKalanchaTcpRemotePresenter(deviceInfo, persister, Host, this);
                setProgrammingMode = enabled => persister.SetProgrammingMode(deviceInfo.Address, enabled);
            }
            else
            {
                var persister = new MitanoKalanchaRs485Persister((IModbusChannel)channel);
                presenter = new MitanoKalanchaPresenter(deviceInfo, persister, Host, this);
                setProgrammingMode = enabled => persister.SetProgrammingMode(deviceInfo.Address, enabled);
            }

            var view = new MitanoKalanchaView(owner);
            presenter.Bind(view);

            setProgrammingMode(true);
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
                    setProgrammingMode(false);
                }
                catch (Exception)
                {
                }
                return null;
            }

            presenter.OnConnectionError += ex => Disconnect(deviceInfo, channel, ex);
            Host.OnSettingsChanged += presenter.OnSettingsChanged;
            _presenter = presenter;
            return view;
        }

        public void Disconnect(DeviceInfo deviceInfo, IChannel channel, Exception exception)
        {
            var presenter = _presenter;
            if (presenter == null || !presenter.Disconnect(exception))
                return;

            Host.OnSettingsChanged -= presenter.OnSettingsChanged;
            _presenter = null;
        }
    }
}
