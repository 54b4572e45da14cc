using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.MitanoDtr.Configuration.Domain;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.MitanoDtr.Configuration.DataAccess
{
    /// <summary>
    /// Чтение и запись настроек ИСТОК DTR по Modbus.
    /// Карта регистров взята у ИСТОК 852U (общие настройки 4-29, состояние 11-18, параметры связи 30-118,
    /// каналы связи 120, архив во входных регистрах по 15 на запись, индекс последней записи 25), для частей, общих с DTR.
    /// Номера зон и разделов контроля питания и корпуса в этой карте регистров не имеют и хранятся только в файле.
    /// </summary>
    public class MitanoDtrRs485Persister : IMitanoDtrRs485Persister
    {
        private readonly IModbusChannel _channel;

        public MitanoDtrRs485Persister(IModbusChannel channel)
        {
            if (null == channel)
                throw new ArgumentNullException("channel");
            _channel = channel;
        }

        public IModbusChannel Channel
        {
            get { return _channel; }
        }

        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState)
        {
            var data = BitUtils.UShortsToBytes(_channel.Read(address, 4, 23).ToArray());
            var result = new GeneralInfo();
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.ASCII))
            {
                result.Id = BitUtils.NetworkToHostOrder(reader.ReadUInt32());
                result.Password = BitUtils.NetworkToHostOrder(reader.ReadUInt32());
                reader.ReadBytes(4);
                result.Number = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                currentState = ReadCurrentStateFromReader(reader);

                var controlOptions = (ControlOptions)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                result.IsSupplyVoltageControled = controlOptions.HasFlag(ControlOptions.SupplyVoltageControled);
                result.IsSupplyPresenceControled = controlOptions.HasFlag(ControlOptions.SupplyPresenceControled);
                result.IsCaseOpeningControled = controlOptions.HasFlag(ControlOptions.CaseOpeningControled);
                result.IsSoundAlertWhenLowBattery = controlOptions.HasFlag(ControlOptions.SoundAlertLowBatteryLvl);
                result.IsSoundAlertAlarm220V = controlOptions.HasFlag(ControlOptions.SoundAlertAlarm220V);
                result.IsSoundAlertTamper = controlOptions.HasFlag(ControlOptions.SoundAlertTamper);
                result.IsSoundAlertWhenNoConnection = controlOptions.HasFlag(ControlOptions.SoundAlertWhenNoConnection);
                result.SupplyControlTimeSeconds = (byte)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                result.DischargeVoltage = (float)BitUtils.NetworkToHostOrder(reader.ReadUInt16()) / 10;
                result.DischargeTimeSeconds = (byte)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                result.GprsPingTimerSeconds = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                reader.ReadBytes(4);

                var jammDetectOptions = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                result.IsJammDetectEnabled = (jammDetectOptions & 0x100) > 0;
                result.IsJammDetectSilent = (jammDetectOptions & 0x200) > 0;
                result.IsJammDetectSirenaOn = (jammDetectOptions & 0x400) > 0;
                result.IsJammDetectLampa1On = (jammDetectOptions & 0x800) > 0;
                result.JammDetectSensivity = (ushort)(jammDetectOptions & 0xff);
            }
            return result;
        }

        private static CurrentState ReadCurrentStateFromReader(BinaryReader reader)
        {
            var currentState = new CurrentState();
            var dt = reader.ReadDateTimeBcd(DateTimeKind.Local);
            if (null == dt) throw new FormatException("Не удалось прочитать дату и время (значение отсутствует).");
            currentState.DateTime = dt.Value;
            reader.ReadBytes(2);
            var gsmSignal = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            currentState.SignalStrength = gsmSignal == 99 ? null : (byte?)gsmSignal;
            gsmSignal = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            currentState.BitErrorRate = gsmSignal == 99 ? null : (byte?)gsmSignal;
            currentState.SupplyVoltage = (float)BitUtils.NetworkToHostOrder(reader.ReadUInt16()) / 10;
            var statusOptions = (StatusOptions)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            currentState.IsSupplyPresent = (statusOptions & StatusOptions.IsSupplyPresent) > 0;
            currentState.IsCaseOpen = (statusOptions & StatusOptions.IsTamperOpen) > 0;
            return currentState;
        }

        public CurrentState ReadCurrentState(byte address)
        {
            var data = BitUtils.UShortsToBytes(_channel.Read(address, 11, 8).ToArray());
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.ASCII))
            {
                return ReadCurrentStateFromReader(reader);
            }
        }

        public ConnectionProperties ReadConnectionProperties(byte address)
        {
            var data = BitUtils.UShortsToBytes(_channel.Read(address, 30, 73).ToArray());
            var result = new ConnectionProperties();
            var encoding = Encoding.ASCII;
            using (var reader = new BinaryReader(new MemoryStream(data), encoding))
            {
                result.UseSim1 = reader.ReadBoolean();
                result.UseSim2 = reader.ReadBoolean();
                reader.ReadBytes(2);
                result.Sim1Apn = reader.ReadAsciiString(30, encoding).Trim();
                result.Sim2Apn = reader.ReadAsciiString(30, encoding).Trim();
                result.Sim1UserName = reader.ReadAsciiString(16, encoding).Trim();
                result.Sim2UserName = reader.ReadAsciiString(16, encoding).Trim();
                result.Sim1Password = reader.ReadAsciiString(16, encoding).Trim();
                result.Sim2Password = reader.ReadAsciiString(16, encoding).Trim();
                reader.ReadBytes(2);
                result.UsePrimaryServer = reader.ReadBoolean();
                result.UseBackupServer = reader.ReadBoolean();
                result.PrimaryServerIp = new IPAddress(reader.ReadBytes(4));
                result.PrimaryServerPort = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                reader.ReadBytes(2);
                result.BackupServerIp = new IPAddress(reader.ReadBytes(4));
                result.BackupServerPort = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            }
            return result;
        }

        public ConnectionConfiguration[] ReadConnectionConfigurations(byte address)
        {
            var data = BitUtils.UShortsToBytes(_channel.Read(address, 120, 2 * ConnectionConfiguration.Count).ToArray());
            var result = new ConnectionConfiguration[ConnectionConfiguration.Count];
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.ASCII))
            {
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = new ConnectionConfiguration();
                    result[i].ConnectionType = (ConnectionType)reader.ReadByte();
                    result[i].TriesCount = reader.ReadByte();
                    //первый канал только первичный
                    ushort minutes = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result[i].MinutesToSwitchToPrimaryChannel = i == 0 ? (ushort)0 : minutes;
                }
            }
            return result;
        }

        public IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount)
        {
            var data = BitUtils.UShortsToBytes(
                _channel.ReadInputRegisters(address, (ushort)(recordIndex * 15), (ushort)(recordsCount * 15)).ToArray());
            var result = new List<ArchiveItem>();
            for (int i = 0; i < recordsCount; i++)
            {
                var record = new byte[30];
                Array.Copy(data, 30 * i, record, 0, 30);
                var archiveItem = ArchiveReader.Read(record, recordIndex + i);
                if (archiveItem != null) result.Add(archiveItem);
            }
            return result;
        }

        public int ReadLastRecordIndex(byte address)
        {
            return (ushort)(_channel.Read(address, 25, 1)[0] - 1);
        }

        public void WriteDateTime(byte address, DateTime dateTime)
        {
            var bcdBytes = BcdConverter.Encode(new[] { (byte)dateTime.Day, (byte)dateTime.Month, (byte)(dateTime.Year - 2000), (byte)dateTime.Hour, (byte)dateTime.Minute, (byte)dateTime.Second });
            _channel.WriteMultipleRegisters(address, 11, BitUtils.BytesToUShorts(bcdBytes));
        }

        public void WriteConnectionProperties(byte address, ConnectionProperties connectionProperties)
        {
            var encoding = Encoding.ASCII;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, encoding))
                {
                    writer.Write(connectionProperties.UseSim1);
                    writer.Write(connectionProperties.UseSim2);
                    writer.Write((ushort)0);
                    writer.WriteAsciizString(connectionProperties.Sim1Apn, 30, encoding);
                    writer.WriteAsciizString(connectionProperties.Sim2Apn, 30, encoding);
                    writer.WriteAsciizString(connectionProperties.Sim1UserName, 16, encoding);
                    writer.WriteAsciizString(connectionProperties.Sim2UserName, 16, encoding);
                    writer.WriteAsciizString(connectionProperties.Sim1Password, 16, encoding);
                    writer.WriteAsciizString(connectionProperties.Sim2Password, 16, encoding);
                    writer.Write((ushort)0);
                    writer.Write(connectionProperties.UsePrimaryServer);
                    writer.Write(connectionProperties.UseBackupServer);
                    writer.Write(connectionProperties.PrimaryServerIp.GetAddressBytes());
                    writer.Write(BitUtils.HostToNetworkOrder(connectionProperties.PrimaryServerPort));
                    writer.Write((ushort)0);
                    writer.Write(connectionProperties.BackupServerIp.GetAddressBytes());
                    writer.Write(BitUtils.HostToNetworkOrder(connectionProperties.BackupServerPort));
                }
                _channel.WriteMultipleRegisters(address, 30, BitUtils.BytesToUShorts(ms.ToArray()));
            }
        }

        public void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations)
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, Encoding.ASCII))
                {
                    for (int i = 0; i < connectionConfigurations.Length; i++)
                    {
                        writer.Write((byte)connectionConfigurations[i].ConnectionType);
                        writer.Write(connectionConfigurations[i].TriesCount);
                        writer.Write(BitUtils.HostToNetworkOrder(i == 0 ? (ushort)0 : connectionConfigurations[i].MinutesToSwitchToPrimaryChannel));
                    }
                }
                _channel.WriteMultipleRegisters(address, 120, BitUtils.BytesToUShorts(ms.ToArray()));
            }
        }

        public void SetProgrammingMode(byte address, bool enabled)
        {
            _channel.WriteMultipleRegisters(address, 2, new[] { (ushort)(enabled ? 1 : 0) });
        }

        public void WriteGeneralInfo(DeviceMitanoDtr device)
        {
            ushort[] data;
            if (device.NewAddress != device.DeviceInfo.Address)
            {
                _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 3, new ushort[] { device.NewAddress });
                device.DeviceInfo.Address = device.NewAddress;
            }
            var info = device.GeneralInfo;
            data = new[] { (ushort)(info.Id >> 16), (ushort)(info.Id & 0xffff), (ushort)(info.Password >> 16), (ushort)(info.Password & 0xffff) };
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 4, data);
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 10, new[] { info.Number });

            ushort value = (ushort)(
                (info.IsSupplyVoltageControled ? ControlOptions.SupplyVoltageControled : 0) |
                (info.IsSupplyPresenceControled ? ControlOptions.SupplyPresenceControled : 0) |
                (info.IsCaseOpeningControled ? ControlOptions.CaseOpeningControled : 0) |
                (info.IsSoundAlertWhenLowBattery ? ControlOptions.SoundAlertLowBatteryLvl : 0) |
                (info.IsSoundAlertAlarm220V ? ControlOptions.SoundAlertAlarm220V : 0) |
                (info.IsSoundAlertTamper ? ControlOptions.SoundAlertTamper : 0) |
                (info.IsSoundAlertWhenNoConnection ? ControlOptions.SoundAlertWhenNoConnection : 0));
            data = new[] { value, (ushort)info.SupplyControlTimeSeconds, (ushort)Math.Round(info.DischargeVoltage * 10), info.DischargeTimeSeconds, info.GprsPingTimerSeconds };
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 19, data);

            value = info.JammDetectSensivity;
            if (info.IsJammDetectEnabled) value |= 0x100;
            if (info.IsJammDetectSilent) value |= 0x200;
            if (info.IsJammDetectSirenaOn) value |= 0x400;
            if (info.IsJammDetectLampa1On) value |= 0x800;
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 26, new[] { value });
        }

        public void SaveToFile(DeviceMitanoDtr device, string fileName)
        {
            using (var sw = new StreamWriter(fileName))
            {
                new System.Xml.Serialization.XmlSerializer(typeof(DeviceMitanoDtr)).Serialize(sw, device);
            }
        }

        public DeviceMitanoDtr LoadFromFile(string fileName)
        {
            using (var sr = new StreamReader(fileName))
            {
                return (DeviceMitanoDtr)new System.Xml.Serialization.XmlSerializer(typeof(DeviceMitanoDtr)).Deserialize(sr);
            }
        }
    }
}
