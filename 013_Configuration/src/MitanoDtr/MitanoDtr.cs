using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.MitanoDtr.Configuration.DataAccess;
using Telmevio.MitanoDtr.Configuration.View;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.MitanoDtr.Configuration
{
    /// <summary>
    /// Расширение конфигуратора для ИСТОК DTR
    /// </summary>
    [Export(typeof(IConfigExtension))]
    public class MitanoDtr : IConfigExtension
    {
        private MitanoDtrPresenter _presenter;

        public void Init(IHost host)
        {
            Host = host;
        }

        public IHost Host { get; private set; }

        public IEnumerable<DevicesTypes> SupportedDevices
        {
            get { return new[] { DevicesTypes.MITANODtr }; }
        }

        public IDictionary<DevicesTypes, ChannelType[]> SupportedChannels
        {
            get { return new Dictionary<DevicesTypes, ChannelType[]> { { DevicesTypes.MITANODtr, new[] { ChannelType.COM, ChannelType.TcpDirect, ChannelType.WiFi } } }; }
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
            var persister = new MitanoDtrRs485Persister((IModbusChannel)channel);
            PluginSettings.Instance.Bind(Host.Settings);
            var presenter = new MitanoDtrPresenter((Rs485DeviceInfo)deviceInfo, persister, Host, this);
            var view = new ConfigDtrView(owner);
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
