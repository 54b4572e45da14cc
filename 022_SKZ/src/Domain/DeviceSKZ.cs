using System;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.SKZ.Configuration.Domain
{
  /// <summary>
  /// СКЗ с GPRS-клиентом: сведения об устройстве и общие настройки
  /// </summary>
  public sealed class DeviceSKZ
  {
    public DeviceSKZ(Rs485DeviceInfo deviceInfo)
    {
      if (deviceInfo == null)
        throw new ArgumentNullException("deviceInfo");
      DeviceInfo = deviceInfo;
      GeneralInfo = new GeneralInfo();
    }

    public Rs485DeviceInfo DeviceInfo { get; private set; }

    public GeneralInfo GeneralInfo { get; set; }
  }
}
