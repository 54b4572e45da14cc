using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using Mitano.Enums.Devices;
using Telmevio.BolidS2000pp.Configuration.DataAccess;
using Telmevio.BolidS2000pp.Configuration.View;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;

namespace Telmevio.BolidS2000pp.Configuration
{
    /// <summary>
    /// Расширение конфигуратора для Болид С2000-ПП
    /// </summary>
    [Export(typeof(IConfigExtension))]
    public class BolidS2000pp : IConfigExtension
    {
        private BolidS2000PpPresenter _presenter;

        public void Init(IHost host)
        {
            Host = host;
            PluginSettings.Instance.Bind(host.Settings);
        }

        public IHost Host { get; private set; }

        public IEnumerable<DevicesTypes> SupportedDevices
        {
            get { return new[] { DevicesTypes.BolidS2000PP }; }
        }

        public IDictionary<DevicesTypes, ChannelType[]> SupportedChannels
        {
            get { return new Dictionary<DevicesTypes, ChannelType[]> { { DevicesTypes.BolidS2000PP, new[] { ChannelType.COM, ChannelType.TcpDirect, ChannelType.WiFi } } }; }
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
            var persister = new BolidS2000ppRs485Persister((IModbusChannel)channel);
            var presenter = new BolidS2000PpPresenter(deviceInfo, persister, Host, this);
            var view = new BolidS2000ppView(owner);
            presenter.Bind(view);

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
                return null;
            }

            presenter.OnConnectionError += ex => Disconnect(deviceInfo, channel, ex);
            _presenter = presenter;
            return view;
        }

        public void Disconnect(DeviceInfo deviceInfo, IChannel channel, Exception exception)
        {
            var presenter = _presenter;
            if (presenter == null || !presenter.Disconnect(exception))
                return;
            _presenter = null;
        }
    }
}
