using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano852U.Configuration.Domain;

namespace Telmevio.Mitano852U.Configuration.DataAccess
{
    /// <summary>
    /// Чтение и запись конфигурации ИСТОК 852U (с версии ПО 4) по Modbus
    /// </summary>
    public class Mitano852URs485Persister
    {
        // Регистры телеметрии: карты регистров для них в исходниках нет, адреса выбраны сразу за таблицей интеграции RS-485 (620-747).
        public const ushort TelemetrySensorsMaskRegister = 750;
        public const ushort TelemetrySendPeriodRegister = 751;

        private readonly IModbusChannel _channel;

        public Mitano852URs485Persister(IModbusChannel channel)
        {
            if (channel == null) throw new ArgumentNullException("channel");
            _channel = channel;
        }

        public IModbusChannel Channel { get { return _channel; } }

        #region Utilities

        private static ushort[] ReadSensorValuesFromReader(BinaryReader r)
        {
            var sensorValues = new ushort[SensorConfiguration.Count];
            for (int i = 0; i < SensorConfiguration.Count; i++)
                sensorValues[i] = BitUtils.NetworkToHostOrder(r.ReadUInt16());
            return sensorValues;
        }

        private static void ForEachBit(byte bits, Action<int, bool> action)
        {
            int bit = 1;
            for (int i = 0; i < 8; i++)
            {
                action(i, (bits & bit) > 0);
                bit <<= 1;
            }
        }

        private static byte GetBits(Func<int, bool> getBit)
        {
            byte result = 0;
            for (int i = 0; i < 8; i++)
                result |= (byte)((getBit(i) ? 1 : 0) << i);
            return result;
        }

        private static void ReadBytes(BinaryReader reader, int count, Action<int, byte> func)
        {
            for (int i = 0; i < count; i++) func(i, reader.ReadByte());
        }

        private static void WriteBytes(BinaryWriter writer, int count, Func<int, byte> getByteFunc)
        {
            for (int i = 0; i < count; i++) writer.Write(getByteFunc(i));
        }

        #endregion

        public void SetProgrammingMode(byte address, bool enabled)
        {
            _channel.Write(address, 2, new ushort[] { (ushort)(enabled ? 1 : 0) });
        }

        public SensorConfiguration[] ReadSensorConfigurations(byte address)
        {
            var list = _channel.Read(address, 150, 8 * 2 + 13).ToList();
            list.AddRange(_channel.Read(address, 610, 4));
            var b = BitUtils.UShortsToBytes(list.ToArray());
            var result = new SensorConfiguration[SensorConfiguration.Count];
            for (int i = 0; i < SensorConfiguration.Count; i++) result[i] = new SensorConfiguration();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                var sensorValues = ReadSensorValuesFromReader(reader);
                for (int i = 0; i < SensorConfiguration.Count; i++) result[i].Value = sensorValues[i];

                ForEachBit(reader.ReadByte(), (i, v) => result[i].IsMonitored = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].Monitor24Hours = v);
                ReadBytes(reader, SensorConfiguration.Count, (i, v) => result[i].Type = (SensorType)(byte)(1 <= v && v <= 7 ? v : 1));
                ForEachBit(reader.ReadByte(), (i, v) => result[i].ControlOutputLamp1 = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].ControlOutputLamp2 = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].ControlOutputSiren = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].FastArming = v);
                ReadBytes(reader, SensorConfiguration.Count, (i, v) => result[i].DelaySiren = v);
                ReadBytes(reader, SensorConfiguration.Count, (i, v) => result[i].DelayArming = v);
                ReadBytes(reader, SensorConfiguration.Count, (i, v) => result[i].DelayDisarming = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].BuzzerDisabled = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].MonitorLoopRecovery = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].IsBlockEnable = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].IsIndicationEnable = v);
                ReadBytes(reader, SensorConfiguration.Count, (i, v) => result[i].DelayRecoveryControl = v);
            }

            b = BitUtils.UShortsToBytes(_channel.Read(address, 310, 4).ToArray());
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
                ReadBytes(reader, SensorConfiguration.Count, (i, v) => result[i].Razdel = (RazdelType)(byte)(1 <= v && v <= 8 ? v : 17));
            return result;
        }

        public ushort[] ReadSensors(byte address)
        {
            var b = _channel.Read(address, 150, 8).ToArray().UShortsToBytes();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII)) return ReadSensorValuesFromReader(reader);
        }

        public void WriteSensorConfigurations(byte address, SensorConfiguration[] sensorConfigurations)
        {
            ushort[] buffer;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    writer.Write(GetBits(i => sensorConfigurations[i].IsMonitored));
                    writer.Write(GetBits(i => sensorConfigurations[i].Monitor24Hours));
                    WriteBytes(writer, SensorConfiguration.Count, i => (byte)sensorConfigurations[i].Type);
                    writer.Write(GetBits(i => sensorConfigurations[i].ControlOutputLamp1));
                    writer.Write(GetBits(i => sensorConfigurations[i].ControlOutputLamp2));
                    writer.Write(GetBits(i => sensorConfigurations[i].ControlOutputSiren));
                    writer.Write(GetBits(i => sensorConfigurations[i].FastArming));
                    WriteBytes(writer, SensorConfiguration.Count, i => sensorConfigurations[i].DelaySiren);
                    WriteBytes(writer, SensorConfiguration.Count, i => sensorConfigurations[i].DelayArming);
                    WriteBytes(writer, SensorConfiguration.Count, i => sensorConfigurations[i].DelayDisarming);
                    writer.Write(GetBits(i => sensorConfigurations[i].BuzzerDisabled));
                    writer.Write(GetBits(i => sensorConfigurations[i].MonitorLoopRecovery));
                    writer.Write(GetBits(i => sensorConfigurations[i].IsBlockEnable));
                    writer.Write(GetBits(i => sensorConfigurations[i].IsIndicationEnable));
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.Write(address, 158, buffer);

            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                    WriteBytes(writer, SensorConfiguration.Count, i => (byte)sensorConfigurations[i].Razdel);
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.Write(address, 310, buffer);

            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                    WriteBytes(writer, SensorConfiguration.Count, i => sensorConfigurations[i].DelayRecoveryControl);
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.Write(address, 610, buffer);
        }

        public IEnumerable<Rs485DeviceConfiguration> ReadRs485DeviceConfigurations(byte address)
        {
            const ushort count = 32 * 2 * 2 / 2;
            var b = _channel.Read(address, 620, count).Concat(_channel.Read(address, 620 + count, count)).ToArray().UShortsToBytes();
            var result = new List<Rs485DeviceConfiguration>();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                for (var j = 0; j < Rs485DeviceConfiguration.MaxCount; j++)
                {
                    var v = reader.ReadByte();
                    var curAddress = (byte)(j + 1);
                    if (curAddress == address)
                    {
                        reader.ReadBytes(4 + 2 + 1);
                        result.Add(new Rs485DeviceConfiguration(curAddress, false, 0, 0, true));
                    }
                    else if (v == 0xff)
                    {
                        reader.ReadBytes(4 + 2 + 1);
                        result.Add(new Rs485DeviceConfiguration(curAddress, false, 0, 0, false));
                    }
                    else
                    {
                        var t = (DevicesTypes)reader.ReadByte();
                        var devNum = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                        if (devNum == 0xffff) devNum = 0;
                        reader.ReadUInt32();
                        var ignoreError = (v & 128) == 0;
                        if (t != DevicesTypes.MITANO850Rs && t != DevicesTypes.MITANODtr && t != DevicesTypes.BolidS2000PP) t = 0;
                        if (t == 0)
                        {
                            ignoreError = false;
                            devNum = 0;
                        }
                        result.Add(new Rs485DeviceConfiguration(curAddress, ignoreError, t, devNum, false));
                    }
                }
            }
            return result;
        }

        public void WriteRs485Config(byte address, Rs485DeviceConfiguration[] config)
        {
            ushort[] buffer;
            int curCount = 0;
            var sortedConfig = config.OrderBy(x => x.AddressRs485).ToArray();
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    for (int i = 0; i < sortedConfig.Length && i < 16; i++)
                    {
                        writer.Write((byte)((!sortedConfig[i].IsUsing ? 1 : 0) << 7 | sortedConfig[i].AddressRs485));
                        writer.Write((byte)(sortedConfig[i].Type != 0 ? (int)sortedConfig[i].Type : 0xff));
                        writer.Write(BitUtils.HostToNetworkOrder(sortedConfig[i].DeviceNumber));
                        writer.Write(new byte[] { 0xff, 0xff, 0xff, 0xff });
                    }
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
                _channel.Write(address, 620, buffer);
                curCount += buffer.Length * 2;
            }

            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    for (int i = curCount / 8; i < sortedConfig.Length && i < Rs485DeviceConfiguration.MaxCount; i++)
                    {
                        writer.Write((byte)((!sortedConfig[i].IsUsing ? 1 : 0) << 7 | sortedConfig[i].AddressRs485));
                        writer.Write((byte)(sortedConfig[i].Type != 0 ? (int)sortedConfig[i].Type : 0xff));
                        writer.Write(BitUtils.HostToNetworkOrder(sortedConfig[i].DeviceNumber));
                        writer.Write(new byte[] { 0xff, 0xff, 0xff, 0xff });
                    }
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
                _channel.Write(address, (ushort)(620 + curCount / 2), buffer);
            }
        }

        public TelemetryConfiguration ReadTelemetry(byte address)
        {
            var r = _channel.Read(address, TelemetrySensorsMaskRegister, 2);
            return new TelemetryConfiguration { SensorsMask = r[0], SendPeriodMinutes = r[1] };
        }

        public void WriteTelemetry(byte address, TelemetryConfiguration config)
        {
            _channel.Write(address, TelemetrySensorsMaskRegister, new[] { config.SensorsMask, config.SendPeriodMinutes });
        }
    }
}
