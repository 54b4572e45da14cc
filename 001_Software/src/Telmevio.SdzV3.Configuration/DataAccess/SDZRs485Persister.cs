using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.SdzV3.Configuration.Domain;

namespace Telmevio.SdzV3.Configuration.DataAccess
{
    /// <summary>
    /// Чтение и запись СДЗ по Modbus. Карта регистров прибора - только здесь (RegisterMap):
    /// поля GeneralInfo лежат в регистрах хранения по порядку объявления, поля CurrentState - во входных регистрах,
    /// числа старшим байтом вперёд, строки ASCII с нулями в конце.
    /// </summary>
    public class SDZRs485Persister : ISDZRs485Persister
    {
        /// <summary>
        /// Карта регистров СДЗ
        /// </summary>
        public static class RegisterMap
        {
            // Регистры хранения. 0 - версия ПО, 1 - тип устройства (их читает поиск)
            public const ushort Id = 2;
            public const ushort Address = 3;
            public const ushort ControlRegister = 4;
            public const ushort ServiceModeEnable = 5;
            /// <summary>Начало настроек: IP и порт основного сервера, IP и порт резервного, APN (32 байта), логин и пароль (по 16),
            /// GPS (4 регистра), SendRetryCount .. AlarmsEnableMask (12 регистров), высокий потенциал (код АЦП), минут в сутки</summary>
            public const ushort Settings = 10;
            public const ushort SettingsCount = 56;
            public const int ApnLength = 32;
            public const int LoginLength = 16;
            public const int PasswordLength = 16;
            /// <summary>Часы (запись), как у СКЗ: часы, минуты, секунды, день недели (1 - воскресенье), число, месяц, год - 2000 (у КИП часы там же)</summary>
            public const ushort Clock = 84;

            // Входные регистры: BatteryLvl, BatteryVoltage, GSMLvl (0xFFFF - нет данных), GsmStatus, LastGsmError, NetworkTypesFlags,
            // CCID (20 байт), оператор (16 байт), ZpVal, счётчики (старший байт - минус, младший - плюс), VoltageRail, счётчики,
            // Drainage, счётчики, CurrentTime (2), NextPingTimeout (2), State, IsDoorOpened, Temperature (x10, со знаком),
            // ControlMask, ServiceModeEnable
            public const ushort State = 0;
            public const ushort StateCount = 39;
            public const int CcidLength = 20;
            public const int OperatorLength = 16;
        }

        private readonly IModbusChannel _channel;

        public SDZRs485Persister(IModbusChannel channel)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        }

        public IModbusChannel Channel
        {
            get { return _channel; }
        }

        public GeneralInfo ReadGeneralInfo(byte slaveId, out CurrentState currentState)
        {
            var head = _channel.Read(slaveId, RegisterMap.Id, 4);
            var bytes = _channel.Read(slaveId, RegisterMap.Settings, RegisterMap.SettingsCount).UShortsToBytes();
            var info = new GeneralInfo
            {
                Id = head[0],
                ControlRegister = head[2],
                ServiceModeEnable = head[3]
            };
            using (var reader = new BinaryReader(new MemoryStream(bytes), Encoding.ASCII))
            {
                info.PrimaryServerIP = new IPAddress(reader.ReadBytes(4));
                info.PrimaryServerPort = reader.ReadUInt16Rev();
                info.SecondaryServerIP = new IPAddress(reader.ReadBytes(4));
                info.SecondaryServerPort = reader.ReadUInt16Rev();
                info.SimApn = reader.ReadAsciiString(RegisterMap.ApnLength);
                info.SimLogin = reader.ReadAsciiString(RegisterMap.LoginLength);
                info.SimPassword = reader.ReadAsciiString(RegisterMap.PasswordLength);
                info.GPSLatHi = reader.ReadUInt16Rev();
                info.GPSLatLow = reader.ReadUInt16Rev();
                info.GPSLongHi = reader.ReadUInt16Rev();
                info.GPSLongLow = reader.ReadUInt16Rev();
                info.SendRetryCount = reader.ReadUInt16Rev();
                info.SendRetryInterval = reader.ReadUInt16Rev();
                info.LowPingBatteryLvl = reader.ReadUInt16Rev();
                info.PingInterval = reader.ReadUInt16Rev();
                info.HighDataCollectingBatteryLvl = reader.ReadUInt16Rev();
                info.FrameCollectingInterval = reader.ReadUInt16Rev();
                info.DataCollectingInterval = reader.ReadUInt16Rev();
                info.DataCollectingPeriod = reader.ReadUInt16Rev();
                info.Shunt = reader.ReadUInt16Rev();
                info.DoorControlEnable = reader.ReadUInt16Rev() > 0;
                info.DoorControllerType = reader.ReadUInt16Rev();
                info.AlarmsEnableMask = reader.ReadUInt16Rev();
                info.HighPotentialValue = AdcConverters.AdcToVoltage(reader.ReadUInt16Rev(), AdcConverters.ScaleTypes.UPotential);
                info.HighPotentialTimePerDay = reader.ReadUInt16Rev();
            }
            currentState = ReadCurrentState(slaveId);
            return info;
        }

        public CurrentState ReadCurrentState(byte slaveId)
        {
            var bytes = _channel.ReadInputRegisters(slaveId, RegisterMap.State, RegisterMap.StateCount).UShortsToBytes();
            var state = new CurrentState();
            using (var reader = new BinaryReader(new MemoryStream(bytes), Encoding.ASCII))
            {
                state.BatteryLvl = reader.ReadUInt16Rev();
                state.BatteryVoltage = reader.ReadUInt16Rev();
                var gsmLvl = reader.ReadUInt16Rev();
                state.GSMLvl = gsmLvl == ushort.MaxValue ? (ushort?)null : gsmLvl;
                state.GsmStatus = reader.ReadUInt16Rev();
                state.LastGsmError = reader.ReadUInt16Rev();
                state.NetworkTypesFlags = (NetworkTypes)reader.ReadUInt16Rev();
                state.SimCcid = reader.ReadAsciiString(RegisterMap.CcidLength);
                state.SimOperatorName = reader.ReadAsciiString(RegisterMap.OperatorLength);
                state.ZpVal = reader.ReadUInt16Rev();
                state.ZpvalMinusCount = reader.ReadByte();
                state.ZpvalPlusCount = reader.ReadByte();
                state.VoltageRail = reader.ReadUInt16Rev();
                state.VoltageRailMinusCount = reader.ReadByte();
                state.VoltageRailPlusCount = reader.ReadByte();
                state.Drainage = reader.ReadUInt16Rev();
                state.DrainageMinusCount = reader.ReadByte();
                state.DrainagePlusCount = reader.ReadByte();
                state.CurrentTime = reader.ReadUInt32Rev();
                state.NextPingTimeout = reader.ReadUInt32Rev();
                state.State = reader.ReadUInt16Rev();
                state.IsDoorOpened = reader.ReadUInt16Rev();
                state.Temperature = reader.ReadInt16Rev() / 10.0;
                state.ControlMask = reader.ReadUInt16Rev();
                state.ServiceModeEnable = reader.ReadUInt16Rev();
            }
            return state;
        }

        public void WriteGeneralInfo(DeviceSDZ device)
        {
            var info = device.GeneralInfo;
            if (device.NewAddress != device.DeviceInfo.Address)
            {
                _channel.Write(device.DeviceInfo.Address, RegisterMap.Address, new ushort[] { device.NewAddress });
                device.DeviceInfo.Address = device.NewAddress;
            }
            _channel.Write(device.DeviceInfo.Address, RegisterMap.Id, new[] { info.Id });

            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.ASCII))
                {
                    writer.Write(GetAddressBytes(info.PrimaryServerIP));
                    writer.WriteUInt16(info.PrimaryServerPort);
                    writer.Write(GetAddressBytes(info.SecondaryServerIP));
                    writer.WriteUInt16(info.SecondaryServerPort);
                    writer.WriteAsciizString(info.SimApn, RegisterMap.ApnLength, Encoding.ASCII);
                    writer.WriteAsciizString(info.SimLogin, RegisterMap.LoginLength, Encoding.ASCII);
                    writer.WriteAsciizString(info.SimPassword, RegisterMap.PasswordLength, Encoding.ASCII);
                    foreach (var value in new[]
                    {
                        info.GPSLatHi, info.GPSLatLow, info.GPSLongHi, info.GPSLongLow,
                        info.SendRetryCount, info.SendRetryInterval, info.LowPingBatteryLvl, info.PingInterval,
                        info.HighDataCollectingBatteryLvl, info.FrameCollectingInterval, info.DataCollectingInterval,
                        info.DataCollectingPeriod, info.Shunt, (ushort)(info.DoorControlEnable ? 1 : 0), info.DoorControllerType,
                        info.AlarmsEnableMask, AdcConverters.VoltageToAdc(info.HighPotentialValue, AdcConverters.ScaleTypes.UPotential),
                        info.HighPotentialTimePerDay
                    })
                        writer.WriteUInt16(value);
                }
                _channel.Write(device.DeviceInfo.Address, RegisterMap.Settings, stream.ToArray().BytesToUShorts());
            }
        }

        public void WriteControlRegister(DeviceSDZ device)
        {
            _channel.Write(device.DeviceInfo.Address, RegisterMap.ControlRegister, new[] { device.GeneralInfo.ControlRegister });
        }

        public void WriteServiceModeRegisters(DeviceSDZ device)
        {
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, RegisterMap.ServiceModeEnable, new[] { device.GeneralInfo.ServiceModeEnable });
        }

        /// <summary>
        /// Ставит часы прибора по часам компьютера; секунда вперёд - на время записи, как у СКЗ
        /// </summary>
        public void WriteCurrentDateTime(DeviceSDZ device)
        {
            var now = DateTime.Now.AddSeconds(1);
            _channel.Write(device.DeviceInfo.Address, RegisterMap.Clock, new[]
            {
                (ushort)now.Hour, (ushort)now.Minute, (ushort)now.Second, (ushort)((int)now.DayOfWeek + 1),
                (ushort)now.Day, (ushort)now.Month, (ushort)(now.Year - 2000)
            });
        }

        public void SaveToFile(DeviceSDZ device, string fileName)
        {
            using (var writer = new StreamWriter(fileName))
            {
                new XmlSerializer(typeof(DeviceSDZ)).Serialize(writer, device);
            }
        }

        public DeviceSDZ LoadFromFile(string fileName)
        {
            using (var reader = new StreamReader(fileName))
            {
                return (DeviceSDZ)new XmlSerializer(typeof(DeviceSDZ)).Deserialize(reader);
            }
        }

        private static byte[] GetAddressBytes(IPAddress address)
        {
            return (address ?? IPAddress.Any).GetAddressBytes();
        }
    }
}
