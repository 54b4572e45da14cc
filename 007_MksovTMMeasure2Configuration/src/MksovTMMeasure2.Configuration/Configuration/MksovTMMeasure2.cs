using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.MksovTMMeasure2.Configuration.DataAccess;
using Telmevio.MksovTMMeasure2.Configuration.View;

namespace Telmevio.MksovTMMeasure2.Configuration
{
    /// <summary>
    /// Расширение конфигуратора для модуля МКСОВ ТМ Measure2.
    /// Модуль отвечает типом МКСОВ ТМ, как и МКСОВ ТМ RS1321 (подкласс MksovTMRs1321), у которого прошивки 1.x;
    /// у Measure2 прошивки 2.x (пороги 2.3 и 2.4 в Persister), поэтому расширение берёт только версии 2.x.
    /// </summary>
    [Export(typeof(IConfigExtension))]
    public class MksovTMMeasure2 : IConfigExtension
    {
        private Presenter _presenter;

        public void Init(IHost host)
        {
            Host = host;
            PluginSettings.Instance.Bind(host.Settings);
        }

        public IHost Host { get; private set; }

        public IEnumerable<DevicesTypes> SupportedDevices
        {
            get { return new[] { DevicesTypes.MksovTMRs }; }
        }

        public IDictionary<DevicesTypes, ChannelType[]> SupportedChannels
        {
            get { return new Dictionary<DevicesTypes, ChannelType[]> { { DevicesTypes.MksovTMRs, new[] { ChannelType.COM, ChannelType.TcpDirect, ChannelType.WiFi } } }; }
        }

        public Version SupportedVersionBegin
        {
            get { return new Version(2, 0); }
        }

        public Version SupportedVersionEnd
        {
            get { return new Version(2, 255, 0, 0); }
        }

        public UIElement Connect(Window owner, DeviceInfo deviceInfo, IChannel channel)
        {
            var persister = new Persister((IModbusChannel)channel, deviceInfo.SoftwareVersion);
            var presenter = new Presenter((Rs485DeviceInfo)deviceInfo, persister, Host, this);
            var view = new ConfigView(owner);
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
