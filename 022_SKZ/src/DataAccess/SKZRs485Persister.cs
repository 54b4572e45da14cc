using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.SKZ.Configuration.Domain;

namespace Telmevio.SKZ.Configuration.DataAccess
{
  public interface ISKZRs485Persister
  {
    IModbusChannel Channel { get; }
    GeneralInfo ReadGeneralInfo(byte address);
    void WriteGeneralInfo(DeviceSKZ device);
  }

  /// <summary>
  /// Чтение и запись общих настроек СКЗ по Modbus.
  /// </summary>
  /// <remarks>
  /// Карта регистров этого СКЗ не сохранилась: регистры здесь разложены в порядке полей GeneralInfo
  /// (поля Reserve11-21 - зарезервированные регистры в конце блока). Регистр 2 - Id, как у других СКЗ
  /// (0 - версия, 1 - тип устройства, 3 - адрес, 4 - регистр управления); с регистра 5 подряд:
  /// PrimaryServerIP (2), PrimaryServerPort, SecondaryServerIP (2), SecondaryServerPort, GprsPingIntervalHours, AlarmsMask,
  /// ElcounterImpulsesOnKwh (2), ElcounterStartKwh (2), SimApn (50 байт), SimLogin (30 байт), SimPassword (30 байт),
  /// PhonesQuantity, GPSLatHi, GPSLatLow, GPSLongHi, GPSLongLow, TimeCounterPotentialMin, DataCollectingInterval, Shunt,
  /// DoorControlEnable, DoorControllerTypeNew, Reserve11-Reserve21. Всего 88 регистров (5-92).
  /// </remarks>
  public class SKZRs485Persister : ISKZRs485Persister
  {
    public const ushort IdRegister = 2;
    public const ushort GeneralInfoRegister = 5;
    public const ushort GeneralInfoRegistersCount = 88;

    private readonly IModbusChannel _channel;

    public SKZRs485Persister(IModbusChannel channel)
    {
      if (channel == null) throw new ArgumentNullException("channel");
      _channel = channel;
    }

    public IModbusChannel Channel
    {
      get { return _channel; }
    }

    public GeneralInfo ReadGeneralInfo(byte address)
    {
      var ret = new GeneralInfo(_channel.Read(address, IdRegister, 1)[0]);
      var bytes = _channel.Read(address, GeneralInfoRegister, GeneralInfoRegistersCount).UShortsToBytes();
      using (var reader = new BinaryReader(new MemoryStream(bytes), Encoding.ASCII))
      {
        ret.PrimaryServerIP = new IPAddress(reader.ReadBytes(4));
        ret.PrimaryServerPort = reader.ReadUInt16Rev();
        ret.SecondaryServerIP = new IPAddress(reader.ReadBytes(4));
        ret.SecondaryServerPort = reader.ReadUInt16Rev();
        ret.GprsPingIntervalHours = reader.ReadUInt16Rev();
        ret.AlarmsMask.Value = reader.ReadUInt16Rev();
        ret.ElcounterImpulsesOnKwh = reader.ReadUInt32Rev();
        ret.ElcounterStartKwh = reader.ReadUInt32Rev();
        ret.SimApn = reader.ReadAsciiString(50);
        ret.SimLogin = reader.ReadAsciiString(30);
        ret.SimPassword = reader.ReadAsciiString(30);
        ret.PhonesQuantity = reader.ReadUInt16Rev();
        ret.GPSLatHi = reader.ReadUInt16Rev();
        ret.GPSLatLow = reader.ReadUInt16Rev();
        ret.GPSLongHi = reader.ReadUInt16Rev();
        ret.GPSLongLow = reader.ReadUInt16Rev();
        ret.TimeCounterPotentialMin = reader.ReadInt16Rev();
        ret.DataCollectingInterval = reader.ReadUInt16Rev();
        ret.Shunt = reader.ReadUInt16Rev();
        ret.DoorControlEnable = reader.ReadUInt16Rev() > 0;
        ret.DoorControllerTypeNew = reader.ReadUInt16Rev();
        ret.Reserve11 = reader.ReadUInt16Rev();
        ret.Reserve12 = reader.ReadUInt16Rev();
        ret.Reserve13 = reader.ReadUInt16Rev();
        ret.Reserve14 = reader.ReadUInt16Rev();
        ret.Reserve15 = reader.ReadUInt16Rev();
        ret.Reserve16 = reader.ReadUInt16Rev();
        ret.Reserve17 = reader.ReadUInt16Rev();
        ret.Reserve18 = reader.ReadUInt16Rev();
        ret.Reserve19 = reader.ReadUInt16Rev();
        ret.Reserve20 = reader.ReadUInt16Rev();
        ret.Reserve21 = reader.ReadUInt16Rev();
      }
      return ret;
    }

    public void WriteGeneralInfo(DeviceSKZ device)
    {
      var info = device.GeneralInfo;
      ushort[] values;
      using (var stream = new MemoryStream())
      {
        using (var writer = new BinaryWriter(stream, Encoding.ASCII))
        {
          writer.Write(info.PrimaryServerIP.GetAddressBytes());
          writer.Write(info.PrimaryServerPort.HostToNetworkOrder());
          writer.Write(info.SecondaryServerIP.GetAddressBytes());
          writer.Write(info.SecondaryServerPort.HostToNetworkOrder());
          writer.Write(info.GprsPingIntervalHours.HostToNetworkOrder());
          writer.Write(info.AlarmsMask.Value.HostToNetworkOrder());
          writer.Write(info.ElcounterImpulsesOnKwh.HostToNetworkOrder());
          writer.Write(info.ElcounterStartKwh.HostToNetworkOrder());
          writer.WriteAsciizString(info.SimApn, 50, Encoding.ASCII);
          writer.WriteAsciizString(info.SimLogin, 30, Encoding.ASCII);
          writer.WriteAsciizString(info.SimPassword, 30, Encoding.ASCII);
          foreach (var value in new[]
          {
            info.PhonesQuantity, info.GPSLatHi, info.GPSLatLow, info.GPSLongHi, info.GPSLongLow,
            (ushort)info.TimeCounterPotentialMin, info.DataCollectingInterval, info.Shunt,
            (ushort)(info.DoorControlEnable ? 1 : 0), info.DoorControllerTypeNew,
            info.Reserve11, info.Reserve12, info.Reserve13, info.Reserve14, info.Reserve15, info.Reserve16,
            info.Reserve17, info.Reserve18, info.Reserve19, info.Reserve20, info.Reserve21
          })
          {
            writer.Write(value.HostToNetworkOrder());
          }
        }
        values = stream.ToArray().BytesToUShorts();
      }

      _channel.Write(device.DeviceInfo.Address, IdRegister, info.Id);
      _channel.Write(device.DeviceInfo.Address, GeneralInfoRegister, values);
    }
  }
}
