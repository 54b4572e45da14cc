using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano852U.Configuration.DataAccess;
using Telmevio.Mitano852U.Configuration.View;

namespace Telmevio.Mitano852U.Configuration
{
    /// <summary>
    /// Расширение конфигуратора для прибора ИСТОК 852U с версии ПО 4
    /// </summary>
    [Export(typeof(IConfigExtension))]
    public class MITANO852U : IConfigExtension
    {
        private Mitano852UPresenter _presenter;

        public void Init(IHost host)
        {
            Host = host;
        }

        public IHost Host { get; private set; }

        public IEnumerable<DevicesTypes> SupportedDevices
        {
            get { return new[] { DevicesTypes.MITANO852U }; }
        }

        public IDictionary<DevicesTypes, ChannelType[]> SupportedChannels
        {
            get { return new Dictionary<DevicesTypes, ChannelType[]> { { DevicesTypes.MITANO852U, new[] { ChannelType.COM, ChannelType.TcpDirect, ChannelType.WiFi } } }; }
        }

        public Version SupportedVersionBegin
        {
            get { return new Version(4, 0); }
        }

        public Version SupportedVersionEnd
        {
            get { return new Version(255, 255, 0, 0); }
        }

        public UIElement Connect(Window owner, DeviceInfo deviceInfo, IChannel channel)
        {
            var persister = new Mitano852URs485Persister((IModbusChannel)channel);
            var presenter = new Mitano852UPresenter(deviceInfo, persister, Host);
            var view = new Mitano852UView(owner);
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
                catch (Exception)
                {
                }
                return null;
            }

            presenter.ShowDevice();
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
