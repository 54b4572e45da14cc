using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano852Pe.Configuration.View;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano852Pe.Configuration
{
    /// <summary>
    /// Расширение конфигуратора для ИСТОК 852PE: параметры связи и текущее состояние
    /// </summary>
    [Export(typeof(IConfigExtension))]
    public class Mitano852Pe : IConfigExtension
    {
        private Mitano852PePresenter _presenter;

        public void Init(IHost host)
        {
            Host = host;
        }

        public IHost Host { get; private set; }

        public IEnumerable<DevicesTypes> SupportedDevices
        {
            get { return new[] { DevicesTypes.MITANO852Pe }; }
        }

        public IDictionary<DevicesTypes, ChannelType[]> SupportedChannels
        {
            get { return new Dictionary<DevicesTypes, ChannelType[]> { { DevicesTypes.MITANO852Pe, new[] { ChannelType.COM, ChannelType.TcpDirect, ChannelType.WiFi } } }; }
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
            var persister = new MITANO852UBefore4Rs485Persister((IModbusChannel)channel);
            var presenter = new Mitano852PePresenter((Rs485DeviceInfo)deviceInfo, persister);
            if (!ProgressDialogWindow.Execute(owner, "Чтение конфигурации", workerInfo => presenter.Read()))
            {
                // чтение включило режим программирования: выключить его
                try
                {
                    persister.SetProgrammingMode(deviceInfo.Address, false);
                }
                catch (TimeoutException)
                {
                }
                return null;
            }

            var view = new Config852PeView(owner);
            presenter.Bind(view);
            presenter.OnConnectionError += ex => Disconnect(deviceInfo, channel, ex);
            _presenter = presenter;
            return view;
        }

        public void Disconnect(DeviceInfo deviceInfo, IChannel channel, Exception exception)
        {
            var presenter = _presenter;
            _presenter = null;
            if (presenter != null)
                presenter.Disconnect(exception);
        }
    }
}
