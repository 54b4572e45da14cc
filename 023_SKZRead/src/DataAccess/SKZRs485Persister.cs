/*
 * Maps a device's Modbus registers to GeneralInfo and CurrentState objects and back, and saves
 * whole DeviceSKZ objects as XML. Reads gather several register blocks into one list, turn it into
 * bytes and decode it in sequence with a BinaryReader, so block order and field order must match
 * exactly. Writes split GeneralInfo into separate channel writes at fixed register numbers. Each
 * write is its own request, so an exception midway leaves the earlier registers written and the
 * later ones unchanged. The archive is fetched with a raw request through WriteReadOtherProtocol
 * and cut into 28-byte records for ArchiveReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.SKZV2.Configuration.Domain;
using Telmevio.Mitano.Configuration;
using System.Xml.Serialization;

namespace Telmevio.SKZV2.Configuration.DataAccess
{
  public class SKZRs485Persister : ISKZRs485Persister
  {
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

    private static void ForEachBit(byte bits, Action<int, bool> action)
    {
      int mask = 1;
      for (int i = 0; i < 8; i++)
      {
        action(i, (bits & mask) > 0);
        mask = mask << 1;
      }
    }

    private static byte GetBits(Func<int, bool> getBit)
    {
      byte ret = 0;
      for (int i = 0; i < 8; i++)
      {
        ret |= (byte) ((getBit(i) ? 1 : 0) << (i));
      }
      return ret;
    }

    public GeneralInfo ReadGeneralInfo(byte address, out CurrentState state)
    {
      // Five blocks totalling 70 registers (4+2+27+2+35) become 140 bytes, consumed two per
      // register by the reads below, so any change to a block's start or length must be matched in
      // the parsing sequence.
      List<ushort> result = _channel.Read(address, 2, 4).ToList();
      result.AddRange(_channel.Read(address, 23, 2)); // data_collecting_interval, shunt
      result.AddRange(_channel.Read(address, 25, 27)); // SimApn .. ElcounterStartKwh
      result.AddRange(_channel.Read(address, 96, 2)); // Elcounter
      result.AddRange(_channel.Read(address, 166, 35)); // Elcounter start imp, TimeCounterPotentialMin, 
                                                        // SimLogin, SimPassword, MaxClientMsgWaitTimeSec, MaxClientConnectWaitTimeMin
      byte[] bytes = result.ToArray().UShortsToBytes();
      GeneralInfo ret = new GeneralInfo();
      using (MemoryStream stream = new MemoryStream(bytes))
      {
        Encoding encoding = Encoding.ASCII;
        using (var reader = new BinaryReader(stream, encoding))
        {
          ret.Id = reader.ReadUInt16Rev();
          reader.ReadUInt16Rev(); // plugin_platform_type
          reader.ReadUInt16Rev(); // plugin_software_version
          ret.ServerPort = reader.ReadUInt16Rev();
          ret.DataCollectingInterval = reader.ReadUInt16Rev();
          ret.Shunt = reader.ReadUInt16Rev();
          // The 50 bytes span registers 25..49, which places DoorControlEnable at 50 and
          // DoorControllerType at 51, the pair WriteGeneralInfo writes there.
          ret.SimApn = reader.ReadAsciiString(50);
          ret.DoorControlEnable = reader.ReadUInt16Rev() > 0;
          ret.DoorControllerType = reader.ReadUInt16Rev(); // пин на карте, к которому подключается замок
          // Both fields start equal; WriteGeneralInfo writes DoorControllerTypeNew and then copies
          // it back to DoorControllerType.
          ret.DoorControllerTypeNew = ret.DoorControllerType; // пин на карте, к которому подключается замок
          ret.ElcounterImpulsesOnKwh = reader.ReadUInt16Rev(); // количество импульсов счетчика на 1 киловатт
          // 32-bit values are stored high word first, e.g. registers 96 and 97 holding 0x0001 and
          // 0x86A0 give 0x000186A0 = 100000.
          ret.ElcounterImpulsesOnKwh <<= 16;
          ret.ElcounterImpulsesOnKwh |= reader.ReadUInt16Rev();
          ret.ElcounterStartKwh = reader.ReadUInt16Rev(); // электросчетчик - значение в кВт при котором был подключен электросчетчик
          ret.ElcounterStartKwh <<= 16;
          ret.ElcounterStartKwh |= reader.ReadUInt16Rev();
          ret.TimeCounterPotentialMin = reader.ReadUInt16Rev(); // таймер изменения состояния потенциала - значение в минутах, после которых состояние считается как изменившееся
          // Login and password take 15 registers each, 169..183 and 184..198, leaving 199 and 200
          // for the two wait times.
          ret.SimLogin = reader.ReadAsciiString(30);
          ret.SimPassword = reader.ReadAsciiString(30);
            ret.MaxClientMsgWaitTimeSec = reader.ReadUInt16Rev();
            ret.MaxClientConnectWaitTimeMin = reader.ReadUInt16Rev();
        }
      }
      // This makes a second round of channel reads, so the out state is fetched after the settings
      // and not from the same buffer.
      state = ReadCurrentState(address);
      return ret;
    }

    public IEnumerable<ArchiveItem> ReadArchive(byte address, uint startRecord, uint recordsCount, uint recordIndex)
    {
      List<ArchiveItem> ret = new List<ArchiveItem>();
      List<byte> req = new List<byte>(new byte[] {0x28, 0x00, 0x08, 0x20});
      req.AddRange(BitConverter.GetBytes(startRecord.NetworkToHostOrder()));
      req.Add((byte)recordsCount);
      // The first four reply bytes are dropped, and the rest is read as consecutive 28-byte
      // records, one per requested record.
      byte[] data = _channel.WriteReadOtherProtocol(address, req.ToArray(), 1000).Skip(4).ToArray();
      for (int i = 0; i < recordsCount; i++)
      {
        // Record i starts at byte i*28, e.g. i = 2 starts at 56. recordIndex and startRecord
        // advance for every slot even when ArchiveReader returns null, so skipped records still
        // use up their numbers.
        ArchiveItem item = ArchiveReader.Read(data.ToArray(), i * 28, 28, recordIndex++, startRecord++);
        if (item != null) ret.Add(item);
      }
      return ret;
    }

    public uint ReadArchiveRecordsCount(byte address)
    {
      // Input registers 16 and 17 become four bytes, which are read as one uint and passed through
      // NetworkToHostOrder; ReadArchiveLastWrited does the same with registers 18 and 19.
      return BitConverter.ToUInt32(_channel.ReadInputRegisters(address, 16, 2).UShortsToBytes(), 0).NetworkToHostOrder();
    }

    public uint ReadArchiveLastWrited(byte address)
    {
      return BitConverter.ToUInt32(_channel.ReadInputRegisters(address, 18, 2).UShortsToBytes(), 0).NetworkToHostOrder();
    }

    private static CurrentState ReadCurrentStateFromReader(BinaryReader reader)
    {
      CurrentState ret = new CurrentState();
      ret.BatteryLvl = reader.ReadUInt16Rev();
      ret.BatteryVoltage = reader.ReadUInt16Rev();
      ushort gsmByte = reader.ReadUInt16Rev();
      // A raw value of 99 yields a null GSM level; any other value is cut to a byte.
      if (gsmByte == 99) ret.GSMLvl = null;
      else ret.GSMLvl = (byte)gsmByte;
      ret.SummPotentialVal = reader.ReadUInt16Rev();
      ret.SKZVoltage = reader.ReadUInt16Rev();
      ret.SKZAmperage = reader.ReadUInt16Rev();
      var val1 = reader.ReadSByte();
      var val2 = reader.ReadSByte();
      ret.Temperature = val1 + val2;
      ushort val3 = reader.ReadUInt16Rev();
      // The fraction's divisor depends on its size: values up to 10 divide by 10, up to 100 by
      // 100, and larger ones by 1000. For example, bytes 20 and 0 with 5 give 20.5, and with 25
      // give 20.25.
      ret.Temperature += val3 / (val3 <= 10 ? 10d : val3 <= 100 ? 100d : 1000d);
      ret.SummPotentialMinusCount = reader.ReadByte();
      ret.SummPotentialPlusCount = reader.ReadByte();
      ret.SKZVoltageMinusCount = reader.ReadByte();
      ret.SKZVoltagePlusCount = reader.ReadByte();
      ret.SKZAmperageMinusCount = reader.ReadByte();
      ret.SKZAmperagePlusCount = reader.ReadByte();
      ret.IsDoorOpened = reader.ReadUInt16Rev();
      ret.ServiceModeEnable = reader.ReadUInt16Rev(); // service_mode_enable
      ret.GSMStatus = reader.ReadUInt16Rev();
      ret.V220IsAvailable = reader.ReadUInt16Rev() > 0;
      ret.IsBatteryCharging = reader.ReadUInt16Rev() > 0;
      ret.SimCCID = reader.ReadAsciiString(20);
      ret.OperatorName = reader.ReadAsciiString(16);
      ret.DeviceIpAddress = reader.ReadAsciiString(16);
      ret.ClientConnected = reader.ReadUInt16Rev() > 0;
      ret.ClientIpAddress = reader.ReadAsciiString(16);
      
      // Input registers 0..52 end here, having supplied exactly the 106 bytes read so far.
      ret.SecsFromLastGsmRequest = reader.ReadUInt16Rev(); //кол-во секунд с прошлого запроса к серверу
      ret.LastGsmError = reader.ReadUInt16Rev(); // последняя ошибка при подключении к серверу
      // The words are hour, minute, second, then the weekday word that WriteCurrentDateTime
      // writes, which is skipped, then day, month and a year offset from 2000.
      ushort shour = reader.ReadUInt16Rev();
      ushort sminute = reader.ReadUInt16Rev();
      ushort ssecond = reader.ReadUInt16Rev();
      reader.ReadUInt16Rev();
      ushort sday = reader.ReadUInt16Rev();
      ushort smonth = reader.ReadUInt16Rev();
      int syear = 2000 + reader.ReadUInt16Rev();
      // Impossible fields, such as month 0 or day 31 in a 30-day month, make the constructor
      // throw; the result becomes DateTime.MinValue instead of failing the whole read.
      try
      {
        ret.CurrentDateTime = new DateTime(syear, smonth, sday, (int)shour, (int)sminute, (int)ssecond);
      }
      catch (Exception)
      {
        ret.CurrentDateTime = DateTime.MinValue;  
      }
      
      // This and the next three fields come from registers 91..95, the rest of the 84..95 block
      // after the seven date words.
      ret.ElectricCounter = reader.ReadUInt16Rev();
      ret.ElectricCounter <<= 16;
      ret.ElectricCounter |= reader.ReadUInt16Rev();
      ret.ElectricCounterInKwh = reader.ReadUInt16Rev();
      ret.ElectricCounterInKwh <<= 16;
      ret.ElectricCounterInKwh |= reader.ReadUInt16Rev();
      ret.ElectricCounterInKwhAfterPoint = reader.ReadUInt16Rev();
      // The two operating-time counters come from registers 98..101, high word first.
      ret.OperatingTimeCounter220V = reader.ReadUInt16Rev();
      ret.OperatingTimeCounter220V <<= 16;
      ret.OperatingTimeCounter220V |= reader.ReadUInt16Rev();
      ret.OperatingTimeCounterPotential = reader.ReadUInt16Rev();
      ret.OperatingTimeCounterPotential <<= 16;
      ret.OperatingTimeCounterPotential |= reader.ReadUInt16Rev();
      return ret;
    }

    public CurrentState ReadCurrentState(byte address)
    {
      var result = _channel.ReadInputRegisters(address, 0, 53)
        .ToList();
      // Registers 96 and 97 fall between these blocks and are left out; ReadGeneralInfo decodes
      // them as ElcounterImpulsesOnKwh.
      result.AddRange(_channel.Read(address, 84, 12)); // Current DateTime
      result.AddRange(_channel.Read(address, 98, 4)); // Electric Counter
        
      byte[] bytes = result.ToArray().UShortsToBytes();
      using (MemoryStream stream = new MemoryStream(bytes))
      {
        Encoding encoding = Encoding.ASCII;
        using (var reader = new BinaryReader(stream, encoding))
        {
          return ReadCurrentStateFromReader(reader);
        }
      }
    }

    public void WriteElcounterStartKwh(DeviceSKZ device)
    {
      // High word first at 166 and 167, e.g. 70000 (0x00011170) is written as 1 and 4464.
      // TimeCounterPotentialMin at 168 is left untouched, unlike in WriteGeneralInfo.
      ushort[] values = new[] {
        (ushort) (device.GeneralInfo.ElcounterStartKwh >> 16),
        (ushort) device.GeneralInfo.ElcounterStartKwh
      };
      _channel.Write(device.DeviceInfo.Address,
        166,
        values
        );
    }

    public void WriteCurrentDateTime(DeviceSKZ device)
    {
      ushort[] values;
      var dt = DateTime.Now.AddSeconds(1);
      using (MemoryStream stream = new MemoryStream())
      {
        Encoding encoding = Encoding.ASCII;
        using (var writer = new BinaryWriter(stream, encoding))
        {
          // Each field passes through HostToNetworkOrder before BinaryWriter stores it, and
          // BytesToUShorts regroups the bytes into seven registers. DayOfWeek is shifted to 1..7
          // with Sunday as 1, and the year is stored as an offset from 2000, which
          // ReadCurrentStateFromReader adds back.
          writer.Write(((ushort) dt.Hour).HostToNetworkOrder());
          writer.Write(((ushort) dt.Minute).HostToNetworkOrder());
          writer.Write(((ushort) dt.Second).HostToNetworkOrder());
          writer.Write(((ushort) (((int) dt.DayOfWeek) + 1)).HostToNetworkOrder());
          writer.Write(((ushort) dt.Day).HostToNetworkOrder());
          writer.Write(((ushort) dt.Month).HostToNetworkOrder());
          writer.Write(((ushort) (dt.Year - 2000)).HostToNetworkOrder());
        }
        values = stream.ToArray().BytesToUShorts();
        _channel.Write(device.DeviceInfo.Address,
          84,
          values // hours, minutes, seconds, wday, mday, month, year
          );
      }
    }

    public void WriteControlRegister(DeviceSKZ device)
    {
      // The ushort cast keeps at most 16 bits of ControlRegister.
      _channel.Write(device.DeviceInfo.Address,
        4,
        new[] { (ushort)device.GeneralInfo.ControlRegister }
        );
    }

    public void WriteServiceModeRegisters(DeviceSKZ device)
    {
      // Unlike the other writes, this one goes through WriteMultipleRegisters and applies
      // HostToNetworkOrder to the value itself.
      _channel.WriteMultipleRegisters(device.DeviceInfo.Address,
        104,
        new[] { device.GeneralInfo.ServiceModeEnable.HostToNetworkOrder() }
        );
    }

    public void WriteGeneralInfo(DeviceSKZ device)
    {
      ushort[] values;

      var info = device.GeneralInfo;

      // The new address is written to register 3 while still addressing the old one. Only after
      // that write returns is DeviceInfo.Address updated, so every later write in this method
      // targets the new address, and a throwing write leaves the stored address unchanged.
      if (device.NewAddress != device.DeviceInfo.Address)
      {
        values = new ushort[] {device.NewAddress};
        _channel.Write(device.DeviceInfo.Address,
          3,
          values);
        device.DeviceInfo.Address = device.NewAddress;
      }

      _channel.Write(device.DeviceInfo.Address,
        2,
        new[]{device.GeneralInfo.Id}
        );

      _channel.Write(device.DeviceInfo.Address,
        5,
        new[] { info.ServerPort }
        );

      values = new[]
      {
        info.DataCollectingInterval,
        info.Shunt
      };
      _channel.Write(device.DeviceInfo.Address,
        23,
        values);


      using (MemoryStream stream = new MemoryStream())
      {
        Encoding encoding = Encoding.ASCII;
        using (var writer = new BinaryWriter(stream, encoding))
        {
          // The APN is written into 50 bytes, the span that ReadGeneralInfo decodes from registers
          // 25..49.
          writer.WriteAsciizString(info.SimApn, 50, Encoding.ASCII);
        }
        values = stream.ToArray().BytesToUShorts();
        _channel.Write(device.DeviceInfo.Address,
          25,
          values);
      }

      using (MemoryStream stream = new MemoryStream())
      {
        Encoding encoding = Encoding.ASCII;
        using (var writer = new BinaryWriter(stream, encoding))
        {
          writer.WriteAsciizString(info.SimLogin, 30, Encoding.ASCII);
          writer.WriteAsciizString(info.SimPassword, 30, Encoding.ASCII);
          writer.Write(info.MaxClientMsgWaitTimeSec.HostToNetworkOrder());
          writer.Write(info.MaxClientConnectWaitTimeMin.HostToNetworkOrder());
        }
        values = stream.ToArray().BytesToUShorts();
        // Writing starts at 169, skipping 166..168, which are written at the end of this method.
        _channel.Write(device.DeviceInfo.Address,
          169,
          values);
      }

      values = new[]
      {
        info.DoorControlEnable ? (ushort) 1 : (ushort) 0,
        info.DoorControllerTypeNew
      };
      _channel.Write(device.DeviceInfo.Address,
        50,
        values);
      // The copy happens only after the write returns, so if that write throws, DoorControllerType
      // keeps its old value and differs from DoorControllerTypeNew.
      info.DoorControllerType = info.DoorControllerTypeNew;


      values = new[]
      {
        (ushort) (info.ElcounterImpulsesOnKwh >> 16),
        (ushort) info.ElcounterImpulsesOnKwh
      };
      _channel.Write(device.DeviceInfo.Address,
        96,
        values
        );

      // Registers 166..168 take the start kWh high word, its low word, then
      // TimeCounterPotentialMin. This overlaps WriteElcounterStartKwh, which writes only the first
      // two.
      values = new[]
      {
        (ushort) (info.ElcounterStartKwh >> 16),
        (ushort) info.ElcounterStartKwh,
        info.TimeCounterPotentialMin 
      };
      _channel.Write(device.DeviceInfo.Address,
        166,
        values
        );

    }

    public void SaveToFile(DeviceSKZ device, string fileName)
    {
      // An existing file is overwritten, and LoadFromFile reverses this with the same
      // XmlSerializer type.
      using (StreamWriter writer = new StreamWriter(fileName))
      {
        XmlSerializer serializer = new XmlSerializer(typeof (DeviceSKZ));
        serializer.Serialize(writer, device);
      }
    }

    public DeviceSKZ LoadFromFile(string fileName)
    {
      using (StreamReader reader = new StreamReader(fileName))
      {
        XmlSerializer serializer = new XmlSerializer(typeof(DeviceSKZ));
        // Malformed or mismatched XML makes Deserialize throw InvalidOperationException.
        return (DeviceSKZ)serializer.Deserialize(reader);
      }
    }
  }
}
