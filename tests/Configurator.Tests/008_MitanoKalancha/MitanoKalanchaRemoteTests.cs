extern alias serverstandin;

using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml;
using DeviceStandIn;
using Mitano.Enums.Devices;
using serverstandin::ServerStandIn;
using TcpServerConnection;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.MitanoKalancha.Configuration.DataAccess;
using Telmevio.MitanoKalancha.Configuration.Domain;
using Xunit;

namespace Configurator.Tests.MitanoKalancha
{
    /// <summary>
    /// Каланча за сервером удалённой настройки: всё, что читает и пишет MitanoKalanchaTcpRemotePersister,
    /// сверяется с тем, что для тех же данных делает MitanoKalanchaRs485Persister.
    /// </summary>
    public class MitanoKalanchaRemoteTests : IDisposable
    {
        private const byte Address = 3;
        private const uint TransmitterId = 7;

        private readonly DeviceSimulator _sim = new DeviceSimulator();
        private readonly SimulatedDevice _dev;
        private readonly RemoteServerSimulator _server;
        private readonly RemoteConfigurationChannel _channel = new RemoteConfigurationChannel(new TcpClient(), false, TimeSpan.FromSeconds(4));
        private readonly MitanoKalanchaTcpRemotePersister _remote;

        public MitanoKalanchaRemoteTests()
        {
            _dev = _sim.Add(Address, DevicesTypes.MitanoKalancha, new Version(1, 30));
            _server = new RemoteServerSimulator("operator", "пароль", "127.0.0.1", _sim.Port,
                new StandInTransmitter(TransmitterId, DevicesTypes.MitanoNet, new Version(1, 2), "Пульт",
                    new StandInDevice(Address, DevicesTypes.MitanoKalancha, new Version(1, 30), 1601, "Каланча")));
            Assert.True(_channel.Auth("127.0.0.1", (ushort)_server.Port, "operator", "пароль", new Version(1, 0, 0, 0)).Result);
            _channel.TransmitterId = TransmitterId;
            _channel.UnitAddress = Address;
            _remote = new MitanoKalanchaTcpRemotePersister(_channel);
        }

        public void Dispose()
        {
            _channel.Dispose();
            _server.Dispose();
            _sim.Dispose();
        }

        private static ModBusMasterIpChannel Direct(DeviceSimulator sim)
        {
            return new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true);
        }

        /// <summary>Часы прибора в BCD: 15.03.24 09:30:45</summary>
        private static readonly ushort[] Clock = { 0x1503, 0x2409, 0x3045 };

        /// <summary>Вся карта настроек заполнена печатными байтами, часы - в BCD.</summary>
        private static void FillConfiguration(ushort[] holding)
        {
            var random = new Random(8);
            for (var i = 4; i < 1000; i++)
                holding[i] = (ushort)(random.Next(0x20, 0x7F) << 8 | random.Next(0x20, 0x7F));
            Clock.CopyTo(holding, 11);
        }

        /// <summary>Регистры двух приборов совпадают; время записи конфигурации (748 + (адрес - 1) * 4) - с точностью до минуты.</summary>
        private static void AssertSameRegisters(ushort[] expected, ushort[] actual)
        {
            for (var r = 748; r < 876; r += 4)
                Assert.InRange((long)(uint)(actual[r] << 16 | actual[r + 1]) - (uint)(expected[r] << 16 | expected[r + 1]), -60, 60);
            Assert.Equal(expected.Take(748), actual.Take(748));
            Assert.Equal(expected.Skip(876).Take(200), actual.Skip(876).Take(200));
        }

        private sealed class Config
        {
            public GeneralInfo General;
            public ConnectionProperties Connection;
            public ConnectionConfiguration[] Channels;
            public SensorConfiguration[] Sensors;
            public readonly Key[] Keys = Enumerable.Range(0, Key.Count).Select(i => new Key()).ToArray();
            public PgmOut Pgm1, Pgm2;
            public Rs485DeviceConfiguration[] Rs485;

            public static Config Read(MitanoKalanchaRs485Persister p)
            {
                var c = new Config
                {
                    General = p.ReadGeneralInfo(Address, out _), Connection = p.ReadConnectionProperties(Address),
                    Channels = p.ReadConnectionConfigurations(Address), Sensors = p.ReadSensorConfigurations(Address),
                    Pgm1 = p.ReadPgm(Address, true), Pgm2 = p.ReadPgm(Address, false),
                    Rs485 = p.ReadRs485DeviceConfigurations(Address, DevicesTypes.MitanoKalancha, 0).ToArray()
                };
                p.ReadKeys(Address, c.Keys);
                return c;
            }

            public static Config Read(MitanoKalanchaTcpRemotePersister p)
            {
                var c = new Config
                {
                    General = p.ReadGeneralInfo(Address, out _), Connection = p.ReadConnectionProperties(Address),
                    Channels = p.ReadConnectionConfigurations(Address), Sensors = p.ReadSensorConfigurations(Address),
                    Pgm1 = p.ReadPgm(Address, true), Pgm2 = p.ReadPgm(Address, false),
                    Rs485 = p.ReadRs485DeviceConfigurations(Address, DevicesTypes.MitanoKalancha, 0).ToArray()
                };
                p.ReadKeys(Address, c.Keys);
                return c;
            }

            // порядок записи - как у презентеров: время записи конфигурации, затем страница
            public void WriteAll(MitanoKalanchaRs485Persister p)
            {
                p.WriteConfigDateTime(Address); p.WriteGeneralInfo(Device());
                p.WriteConfigDateTime(Address); p.WriteConnectionProperties(Address, Connection);
                p.WriteConfigDateTime(Address); p.WriteConnectionConfigurations(Address, Channels);
                p.WriteConfigDateTime(Address); p.WriteSensorConfigurations(Address, Sensors);
                p.WriteConfigDateTime(Address); p.WriteKeys(Address, Keys);
                p.WriteConfigDateTime(Address); p.WritePgmOut(Address, true, Pgm1);
                p.WriteConfigDateTime(Address); p.WritePgmOut(Address, false, Pgm2);
                p.WriteConfigDateTime(Address); p.WriteRs485Config(Address, Rs485);
            }

            public void WriteAll(MitanoKalanchaTcpRemotePersister p)
            {
                p.WriteConfigDateTime(Address); p.WriteGeneralInfo(Device());
                p.WriteConfigDateTime(Address); p.WriteConnectionProperties(Address, Connection);
                p.WriteConfigDateTime(Address); p.WriteConnectionConfigurations(Address, Channels);
                p.WriteConfigDateTime(Address); p.WriteSensorConfigurations(Address, Sensors);
                p.WriteConfigDateTime(Address); p.WriteKeys(Address, Keys);
                p.WriteConfigDateTime(Address); p.WritePgmOut(Address, true, Pgm1);
                p.WriteConfigDateTime(Address); p.WritePgmOut(Address, false, Pgm2);
                p.WriteConfigDateTime(Address); p.WriteRs485Config(Address, Rs485);
            }

            public DeviceMitanoKalancha Device(byte newAddress = Address)
            {
                var device = new DeviceMitanoKalancha(new Rs485DeviceInfo(Address, DevicesTypes.MitanoKalancha, new Version(1, 30), DeviceSubclass.Unknown));
                foreach (var property in typeof(GeneralInfo).GetProperties().Where(x => x.CanWrite))
                    property.SetValue(device.GeneralInfo, property.GetValue(General));
                device.NewAddress = newAddress;
                return device;
            }

            public string Xml()
            {
                var text = new StringWriter();
                using (var w = XmlWriter.Create(text, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                {
                    Action<string, Action<XmlWriter>> part = (name, write) => { w.WriteStartElement(name); write(w); w.WriteEndElement(); };
                    part("General", General.WriteXml);
                    part("Connection", Connection.WriteXml);
                    foreach (var x in Channels) part("Channel", x.WriteXml);
                    foreach (var x in Sensors) part("Sensor", x.WriteXml);
                    foreach (var x in Keys) part("Key", x.WriteXml);
                    part("Pgm1", Pgm1.WriteXml);
                    part("Pgm2", Pgm2.WriteXml);
                    foreach (var x in Rs485) part("Rs485", x.WriteXml);
                }
                return text.ToString();
            }
        }

        [Fact]
        public void ReadsWholeConfigurationAsTheRs485PathDoes()
        {
            FillConfiguration(_dev.Holding);
            using (var channel = Direct(_sim))
            {
                var expected = Config.Read(new MitanoKalanchaRs485Persister(channel)).Xml();

                Assert.Equal(expected, Config.Read(_remote).Xml());
            }
        }

        [Fact]
        public void WritesAllPagesToTheRs485RegisterMapAndSavesToFlash()
        {
            FillConfiguration(_dev.Holding);
            using (var reference = new DeviceSimulator())
            using (var channel = Direct(reference))
            {
                var refDev = reference.Add(Address, DevicesTypes.MitanoKalancha, new Version(1, 30));
                var config = Config.Read(_remote);
                Array.Clear(_dev.Holding, 4, 996);
                Array.Clear(refDev.Holding, 4, 996);
                Clock.CopyTo(_dev.Holding, 11);
                Clock.CopyTo(refDev.Holding, 11);
                var rs485 = new MitanoKalanchaRs485Persister(channel);

                config.WriteAll(rs485);
                config.WriteAll(_remote);
                _remote.SaveConfig(Address);

                Assert.Equal(2, _dev.Holding[2]);
                _dev.Holding[2] = 0;
                AssertSameRegisters(refDev.Holding, _dev.Holding);
                foreach (var sensor in config.Sensors)
                    sensor.Value = 0;   // текущие значения шлейфов (150-157) не пишутся
                Assert.Equal(config.Xml(), Config.Read(_remote).Xml());
            }
        }

        [Fact]
        public void AddressChangeMovesTheRestOfTheWriteToTheNewAddress()
        {
            const byte newAddress = 9;
            // прибор после записи регистра 3 отвечает по новому адресу
            using (var reference = new DeviceSimulator())
            using (var channel = Direct(reference))
            {
                var refDev = reference.Add(Address, DevicesTypes.MitanoKalancha, new Version(1, 30));
                Clock.CopyTo(_dev.Holding, 11);
                Clock.CopyTo(refDev.Holding, 11);
                var config = new Config { General = new GeneralInfo { Id = 0x01020304, Number = 77 } };
                var rs485Device = config.Device(newAddress);
                var remoteDevice = config.Device(newAddress);

                new MitanoKalanchaRs485Persister(channel).WriteGeneralInfo(rs485Device);
                _remote.WriteGeneralInfo(remoteDevice);

                Assert.Equal(newAddress, refDev.Holding[3]);
                Assert.Equal(newAddress, rs485Device.DeviceInfo.Address);
                Assert.Equal(newAddress, remoteDevice.DeviceInfo.Address);
                Assert.Equal(newAddress, _dev.Address);
                AssertSameRegisters(refDev.Holding, _dev.Holding);
            }
        }

        [Fact]
        public void KeyScanTimeAndPasswordReachTheDeviceWhileTheServerIsBusy()
        {
            _server.Transmitters[0].Busy = true;
            _dev.Holding[25] = 5;

            _remote.WriteDateTime(Address, new DateTime(2025, 12, 31, 23, 59, 58));
            _remote.WriteTempPassword(Address, 0x80000000 | 123456);
            _remote.WritePgmValue(Address, false, true);
            _remote.StartScanKey(Address, 4);
            Assert.Equal(5, _dev.Holding[305]);
            Assert.False(_remote.IsKeyScanned(Address));
            _dev.Holding[306] = 0x0102; _dev.Holding[307] = 0x0304; _dev.Holding[308] = 0x0506; _dev.Holding[309] = 0x0708; _dev.Holding[305] = 0;

            Assert.True(_remote.IsKeyScanned(Address));
            Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, _remote.ReadKeyTemplate(Address).Id);
            Assert.Equal(4, _remote.ReadLastRecordIndex(Address));
            Assert.Equal(new ushort[] { 0x3112, 0x2523, 0x5958 }, _dev.Holding.Skip(11).Take(3));
            Assert.Equal(new ushort[] { 0x8001, 0xE240 }, _dev.Holding.Skip(6).Take(2));
            Assert.Equal(2, _dev.Holding[427]);
        }
    }
}
