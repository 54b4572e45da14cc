using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano432Pe126.Configuration.DataAccess;
using Telmevio.Mitano432Pe126.Configuration.View;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano432Pe126.Configuration
{
    /// <summary>
    /// Расширение конфигуратора для ИСТОК 432PE с прошивкой до версии 1.26
    /// </summary>
    [Export(typeof(IConfigExtension))]
    public class MITANO432PEBefore126 : IConfigExtension
    {
        private MITANO432PEBefore126Presenter _presenter;

        public void Init(IHost host)
        {
            Host = host;
        }

        public IHost Host { get; private set; }

        public IEnumerable<DevicesTypes> SupportedDevices
        {
            get { return new[] { DevicesTypes.MITANO432 }; }
        }

        public IDictionary<DevicesTypes, ChannelType[]> SupportedChannels
        {
            get { return new Dictionary<DevicesTypes, ChannelType[]> { { DevicesTypes.MITANO432, new[] { ChannelType.COM, ChannelType.TcpDirect, ChannelType.WiFi } } }; }
        }

        public Version SupportedVersionBegin
        {
            get { return new Version(0, 0); }
        }

        public Version SupportedVersionEnd
        {
            get { return new Version(1, 25, 0, 0); }
        }

        public UIElement Connect(Window owner, DeviceInfo deviceInfo, IChannel channel)
        {
            var persister = new MITANO432PEBefore126Rs485Persister((IModbusChannel)channel);
            PluginSettings.Instance.Bind(Host.Settings);
            var presenter = new MITANO432PEBefore126Presenter((Rs485DeviceInfo)deviceInfo, persister, Host, this);
            var view = new Config432PERs485View(owner);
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
