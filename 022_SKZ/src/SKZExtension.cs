using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.SKZ.Configuration.DataAccess;
using Telmevio.SKZ.Configuration.View;

namespace Telmevio.SKZ.Configuration
{
  /// <summary>
  /// Расширение конфигуратора для СКЗ с GPRS-клиентом (общие настройки): RS-485 и прямое подключение Modbus TCP
  /// </summary>
  [Export(typeof(IConfigExtension))]
  public class SKZExtension : IConfigExtension
  {
    private readonly Dictionary<DeviceInfo, SKZPresenter> _presenters = new Dictionary<DeviceInfo, SKZPresenter>();

    public void Init(IHost host)
    {
      if (host == null)
        throw new ArgumentNullException("host");
      Host = host;
    }

    public IHost Host { get; private set; }

    public IEnumerable<DevicesTypes> SupportedDevices
    {
      get { return new[] { DevicesTypes.SKZ }; }
    }

    public IDictionary<DevicesTypes, ChannelType[]> SupportedChannels
    {
      get
      {
        return new Dictionary<DevicesTypes, ChannelType[]>
        {
          { DevicesTypes.SKZ, new[] { ChannelType.COM, ChannelType.TcpDirect, ChannelType.WiFi } }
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
      var persister = new SKZRs485Persister((IModbusChannel)channel);
      var presenter = new SKZPresenter((Rs485DeviceInfo)deviceInfo, persister, Host);
      var view = new SKZView();
      presenter.Bind(view);

      if (!ProgressDialogWindow.Execute(owner, "Чтение настроек", presenter.ReadGeneralInfo))
        return null;

      _presenters[deviceInfo] = presenter;
      return view;
    }

    public void Disconnect(DeviceInfo deviceInfo, IChannel channel, Exception exception)
    {
      SKZPresenter presenter;
      if (!_presenters.TryGetValue(deviceInfo, out presenter))
        return;
      if (presenter.Disconnect(exception))
        _presenters.Remove(deviceInfo);
    }
  }
}
