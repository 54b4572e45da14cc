extern alias tm432;
extern alias serverstandin;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using TcpServerConnection;
using serverstandin::ServerStandIn;
using tm432::Telmevio.Mitano432Tm.Configuration.DataAccess;
using tm432::Telmevio.Mitano432Tm.Configuration.Domain;
using tm432::Telmevio.Mitano432Tm.Configuration.ViewModel;
using Xunit;
using EventTable = Telmevio.Mitano852U4.Configuration.DataAccess.EventTable;

namespace Configurator.Tests.Mitano432Tm
{
    public class Mitano432TmPersisterTests
    {
        private const byte Address = 4;

        private static SimulatedDevice AddDevice(DeviceSimulator sim)
        {
            var dev = sim.Add(Address, DevicesTypes.MITANO432TM, new Version(1, 30));
            // часы прибора в BCD: 15.03.24 09:30:45
            dev.Holding[11] = 0x1503;
            dev.Holding[12] = 0x2409;
            dev.Holding[13] = 0x3045;
            dev.Holding[893] = 5;
            return dev;
        }

        private static ModBusMasterIpChannel Connect(DeviceSimulator sim)
        {
            return new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true);
        }

        private static DeviceMITANO432TM NewDevice()
        {
            return new DeviceMITANO432TM(new Rs485DeviceInfo(Address, DevicesTypes.MITANO432TM, new Version(1, 30), DeviceSubclass.Unknown));
        }

        private static void PutFloat(ushort[] registers, int index, float value)
        {
            var bytes = BitConverter.GetBytes(value).Reverse().ToArray();
            BitUtils.BytesToUShorts(bytes).CopyTo(registers, index);
        }

        [Fact]
        public void ReadsWholeConfigurationFromDevice()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = AddDevice(sim).Holding;
                h[4] = 0x0A00; h[5] = 0x0002; h[10] = 77;
                h[15] = 20; h[16] = 99; h[17] = 126; h[18] = 0x0001;
                h[19] = 0x02 | 0x100; h[21] = 108; h[23] = 300; h[26] = 0x0100 | 0x0800 | 2;
                h[602] = 1; h[607] = 4;
                h[30] = 0x0100; h[32] = ('i' << 8) | 'n'; h[33] = ('e' << 8) | 't';
                h[95] = 0x0101; h[96] = (10 << 8) | 1; h[97] = (2 << 8) | 3; h[98] = 5000;
                h[500] = 0x0100; h[502] = (192 << 8) | 168; h[503] = (1 << 8) | 20; h[508] = 0x0011;
                h[120] = (ushort)((byte)ConnectionType.LanPrimaryServer << 8 | 3);
                h[124] = (ushort)((byte)ConnectionType.Sim2BackupServer << 8 | 2); h[125] = 30;
                h[27] = 3; h[150] = 0x8000 | 200; h[158] = 0x0101;
                h[159] = (ushort)((byte)SensorType.Analog << 8 | (byte)SensorType.GuardZone);
                h[310] = (ushort)(3 << 8 | 9);
                h[898] = 100; PutFloat(h, 899, -20.5f); h[901] = 900; PutFloat(h, 902, 80f); h[904] = ('C' << 8);
                h[930] = 1;
                h[180] = 0x0102; h[184] = (ushort)KeyFunctions.DisarmUnderPressure; h[315] = 0x0005;
                h[340] = (ushort)((byte)PgmAction.CloseForPeriod << 8 | 0x01); h[341] = 15; h[342] = 0x0080; h[343] = 0x0402;
                h[344] = 0x0102; h[353] = ('+' << 8) | '7'; h[354] = ('9' << 8);

                using (var channel = Connect(sim))
                {
                    var persister = new MITANO432TMRs485Persister(channel);
                    var general = persister.ReadGeneralInfo(Address, out var state);
                    var connection = persister.ReadConnectionProperties(Address);
                    var channels = persister.ReadConnectionConfigurations(Address);
                    var sensors = persister.ReadSensorConfigurations(Address);
                    var keys = Enumerable.Range(0, Key.Count).Select(i => new Key()).ToArray();
                    persister.ReadKeys(Address, keys);
                    var pgm = persister.ReadPgm(Address);

                    Assert.Equal(0x0A000002u, general.Id);
                    Assert.Equal(77, general.Number);
                    Assert.True(general.IsSupplyPresenceControled && general.NotArmedIfAlarm220V);
                    Assert.False(general.IsSupplyVoltageControled);
                    Assert.Equal(10.8f, general.DischargeVoltage, 3);
                    Assert.Equal(300, general.GprsPingTimerSeconds);
                    Assert.True(general.IsJammDetectEnabled && general.IsJammDetectLampa1On);
                    Assert.False(general.IsJammDetectSilent);
                    Assert.Equal(2, general.JammDetectSensivity);
                    Assert.Equal(1, general.IsSupplyPresenceSectionNum);
                    Assert.Equal(4, general.IsCaseOpeningZoneNum);

                    Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 45), state.DateTime);
                    Assert.Equal((byte?)20, state.SignalStrength);
                    Assert.Null(state.BitErrorRate);
                    Assert.Equal(12.6f, state.SupplyVoltage, 3);

                    Assert.True(connection.UseSim1 && !connection.UseSim2);
                    Assert.Equal("inet", connection.Sim1Apn);
                    Assert.True(connection.UsePrimaryServer && connection.UseBackupServer);
                    Assert.Equal(IPAddress.Parse("10.1.2.3"), connection.PrimaryServerIp);
                    Assert.Equal(5000, connection.PrimaryServerPort);
                    Assert.True(connection.UseEthernet && !connection.UseEthernetDhcp);
                    Assert.Equal(IPAddress.Parse("192.168.1.20"), connection.EthernetIp);
                    Assert.Equal(0x11, connection.MacAddr[1]);

                    Assert.Equal(ConnectionType.LanPrimaryServer, channels[0].ConnectionType);
                    Assert.Equal(3, channels[0].TriesCount);
                    Assert.Equal(ConnectionType.Sim2BackupServer, channels[2].ConnectionType);
                    Assert.Equal(30, channels[2].MinutesToSwitchToPrimaryChannel);

                    Assert.Equal(3, sensors.SensorConfigurationAlarmCount);
                    var first = sensors.SensorConfigurations[0];
                    Assert.Equal(SectionState.OnGuard, first.State);
                    Assert.Equal(200, first.Value);
                    Assert.True(first.IsMonitored && first.Monitor24Hours);
                    Assert.Equal(SensorType.Analog, first.Type);
                    Assert.Equal(SensorType.GuardZone, sensors.SensorConfigurations[1].Type);
                    Assert.Equal(RazdelType.RazdelName3, first.Razdel);
                    Assert.Equal(RazdelType.RazdelCommon, sensors.SensorConfigurations[1].Razdel);
                    Assert.Equal(100, first.AdcDown);
                    Assert.Equal(-20.5f, first.AdcDownValue);
                    Assert.Equal(900, first.AdcHigh);
                    Assert.Equal(80f, first.AdcHighValue);
                    Assert.Equal("C", first.AdcDataType);
                    Assert.True(sensors.WriteAnalogValuesToArchive);
                    Assert.Equal(5, sensors.TelemetryPeriodMinutes);

                    Assert.Equal(1, keys[0].Id[7]);
                    Assert.Equal(KeyFunctions.DisarmUnderPressure, keys[0].Functions);
                    Assert.True(keys[0].Razdel1 && keys[0].Razdel3);
                    Assert.False(keys[0].Razdel2 || keys[0].Razdel4);

                    Assert.True(pgm.Enabled && !pgm.Value && pgm.Disarmed);
                    Assert.Equal(PgmAction.CloseForPeriod, pgm.Action);
                    Assert.Equal(15, pgm.PeriodSeconds);
                    Assert.True(pgm.ZoneAlert[1] && pgm.ZoneBroken[2]);
                    Assert.True(pgm.Phone2Enabled && pgm.Phone1Answer1Sec);
                    Assert.False(pgm.Phone1Enabled);
                    Assert.Equal("+79", pgm.Phone2);
                }
            }
        }

        [Fact]
        public void WritesEveryPageAndReadsItBack()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO432TMRs485Persister(channel);
                    var device = NewDevice();
                    device.GeneralInfo.Id = 0x01020304;
                    device.GeneralInfo.Number = 1234;
                    device.GeneralInfo.NotArmedIfAlarm220V = true;
                    device.GeneralInfo.IsSoundAlertTamper = true;
                    device.GeneralInfo.DischargeVoltage = 11.1f;
                    device.GeneralInfo.IsJammDetectSirenaOn = true;
                    device.Sensors.SensorConfigurationUnblockTime = 90;
                    var connection = device.ConnectionProperties;
                    connection.UseSim2 = true;
                    connection.Sim2Apn = "m2m";
                    connection.Sim2Password = "secret";
                    connection.UseBackupServer = true;
                    connection.BackupServerIp = IPAddress.Parse("172.16.0.9");
                    connection.BackupServerPort = 7001;
                    connection.UseEthernetDhcp = true;
                    connection.EthernetMask = IPAddress.Parse("255.255.255.0");
                    device.ConnectionConfigurations[5].ConnectionType = ConnectionType.Sim1PrimaryServer;
                    device.ConnectionConfigurations[5].MinutesToSwitchToPrimaryChannel = 60;
                    var sensor = device.Sensors.SensorConfigurations[3];
                    sensor.IsMonitored = true;
                    sensor.Type = SensorType.Analog;
                    sensor.Razdel = RazdelType.RazdelName4;
                    sensor.AdcHigh = 1000;
                    sensor.AdcHighValue = 6.5f;
                    sensor.AdcDataType = "bar";
                    sensor.DelayRecoveryControl = 12;
                    device.Sensors.TelemetryPeriodMinutes = 15;
                    device.Keys[24].Id = new byte[] { 9, 8, 7, 6, 5, 4, 3, 2 };
                    device.Keys[24].Functions = KeyFunctions.Arm;
                    device.Keys[24].Razdel4 = true;
                    device.PgmOut.Enabled = true;
                    device.PgmOut.Action = PgmAction.DisarmClosedArmOpened;
                    device.PgmOut.ZoneAlert[3] = true;
                    device.PgmOut.Phone3Enabled = true;
                    device.PgmOut.Phone3 = "+74950000000";

                    persister.WriteGeneralInfo(device);
                    persister.WriteConnectionProperties(Address, device.ConnectionProperties);
                    persister.WriteConnectionConfigurations(Address, device.ConnectionConfigurations);
                    persister.WriteSensorConfigurations(Address, device.Sensors);
                    persister.WriteKeys(Address, device.Keys);
                    persister.WritePgmOut(Address, device.PgmOut);
                    persister.WriteConfigDateTime(Address);

                    var general = persister.ReadGeneralInfo(Address, out _);
                    Assert.Equal(0x01020304u, general.Id);
                    Assert.Equal(1234, general.Number);
                    Assert.True(general.NotArmedIfAlarm220V && general.IsSoundAlertTamper && general.IsJammDetectSirenaOn);
                    Assert.Equal(11.1f, general.DischargeVoltage, 3);

                    var readConnection = persister.ReadConnectionProperties(Address);
                    Assert.True(readConnection.UseSim2 && readConnection.UseBackupServer && readConnection.UseEthernetDhcp);
                    Assert.Equal("m2m", readConnection.Sim2Apn);
                    Assert.Equal("secret", readConnection.Sim2Password);
                    Assert.Equal(IPAddress.Parse("172.16.0.9"), readConnection.BackupServerIp);
                    Assert.Equal(7001, readConnection.BackupServerPort);
                    Assert.Equal(IPAddress.Parse("255.255.255.0"), readConnection.EthernetMask);

                    var channels = persister.ReadConnectionConfigurations(Address);
                    Assert.Equal(ConnectionType.Sim1PrimaryServer, channels[5].ConnectionType);
                    Assert.Equal(60, channels[5].MinutesToSwitchToPrimaryChannel);

                    var sensors = persister.ReadSensorConfigurations(Address);
                    var readSensor = sensors.SensorConfigurations[3];
                    Assert.True(readSensor.IsMonitored);
                    Assert.Equal(SensorType.Analog, readSensor.Type);
                    Assert.Equal(RazdelType.RazdelName4, readSensor.Razdel);
                    Assert.Equal(1000, readSensor.AdcHigh);
                    Assert.Equal(6.5f, readSensor.AdcHighValue);
                    Assert.Equal("bar", readSensor.AdcDataType);
                    Assert.Equal(12, readSensor.DelayRecoveryControl);
                    Assert.Equal(15, sensors.TelemetryPeriodMinutes);
                    Assert.Equal(90, sensors.SensorConfigurationUnblockTime);

                    var keys = Enumerable.Range(0, Key.Count).Select(i => new Key()).ToArray();
                    persister.ReadKeys(Address, keys);
                    Assert.Equal(device.Keys[24].Id, keys[24].Id);
                    Assert.Equal(KeyFunctions.Arm, keys[24].Functions);
                    Assert.True(keys[24].Razdel4);

                    var pgm = persister.ReadPgm(Address);
                    Assert.True(pgm.Enabled && pgm.ZoneAlert[3] && pgm.Phone3Enabled);
                    Assert.Equal(PgmAction.DisarmClosedArmOpened, pgm.Action);
                    Assert.Equal("+74950000000", pgm.Phone3);
                    Assert.NotEqual(0, dev.Holding[748 + (Address - 1) * 4] | dev.Holding[749 + (Address - 1) * 4]);
                }
            }
        }

        [Fact]
        public void ZeroTelemetryPeriodIsReadAsOneMinuteAndFixedOnDevice()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                dev.Holding[893] = 0;
                using (var channel = Connect(sim))
                {
                    var sensors = new MITANO432TMRs485Persister(channel).ReadSensorConfigurations(Address);

                    Assert.Equal(1, sensors.TelemetryPeriodMinutes);
                    Assert.Equal(1, dev.Holding[893]);
                }
            }
        }

        [Fact]
        public void WritesRs485TableAndReadsItBackWithoutOwnSlot()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO432TMRs485Persister(channel);
                    var table = Enumerable.Range(1, Rs485DeviceConfiguration.MaxCount)
                        .Select(a => new Rs485DeviceConfiguration((byte)a, false, DevicesTypes.Unknown, 0, a == Address)).ToArray();
                    table[Address - 1] = new Rs485DeviceConfiguration(Address, true, DevicesTypes.MITANO432TM, 500, true);
                    table[1] = new Rs485DeviceConfiguration(2, true, DevicesTypes.BolidS2000PP, 21);
                    table[19] = new Rs485DeviceConfiguration(20, true, DevicesTypes.MITANODtr, 22);
                    table[20] = new Rs485DeviceConfiguration(21, true, DevicesTypes.SKZ, 23);

                    persister.WriteRs485Config(Address, table);
                    var read = persister.ReadRs485DeviceConfigurations(Address, DevicesTypes.MITANO432TM, 500).ToArray();

                    Assert.Equal(Rs485DeviceConfiguration.MaxCount - 1, read.Length);
                    Assert.DoesNotContain(read, c => c.AddressRs485 == Address);
                    var second = read.Single(c => c.AddressRs485 == 2);
                    Assert.True(second.IsUsing);
                    Assert.Equal(DevicesTypes.BolidS2000PP, second.Type);
                    Assert.Equal(21, second.DeviceNumber);
                    Assert.Equal(DevicesTypes.MITANODtr, read.Single(c => c.AddressRs485 == 20).Type);
                    var unsupported = read.Single(c => c.AddressRs485 == 21);
                    Assert.Equal(DevicesTypes.Unknown, unsupported.Type);
                    Assert.False(unsupported.IsUsing);
                    Assert.Equal(0, unsupported.DeviceNumber);
                    Assert.False(read.Single(c => c.AddressRs485 == 3).IsUsing);
                    Assert.Equal(0x0000 | ((2 << 8) | (byte)DevicesTypes.BolidS2000PP), dev.Holding[624]);
                }
            }
        }

        [Fact]
        public void WritesTemporaryPasswordAndSynchronizesTime()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                dev.Holding[15] = 31;
                dev.Holding[16] = 2;
                dev.Holding[18] = 0x0002;
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO432TMRs485Persister(channel);
                    persister.WriteTempPassword(Address, 0x00012345);
                    persister.WriteDateTime(Address, new DateTime(2026, 1, 2, 3, 4, 5));
                    var state = persister.ReadCurrentState(Address);

                    Assert.Equal(0x0001, dev.Holding[6]);
                    Assert.Equal(0x2345, dev.Holding[7]);
                    Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), state.DateTime);
                    Assert.Equal((byte?)31, state.SignalStrength);
                    Assert.Equal((byte?)2, state.BitErrorRate);
                    Assert.True(state.IsCaseOpen && !state.IsSupplyPresent);
                }
            }
        }

        [Fact]
        public void ScansKeyIntoTemplateAndTestsPgm()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO432TMRs485Persister(channel);
                    persister.StartScanKey(Address, 0);
                    Assert.Equal(1, dev.Holding[305]);
                    Assert.False(persister.IsKeyScanned(Address));
                    dev.Holding[305] = 0;
                    dev.Holding[306] = 0x1122;
                    dev.Holding[309] = 0x7788;
                    Assert.True(persister.IsKeyScanned(Address));
                    Assert.Equal(new byte[] { 0x88, 0x77, 0, 0, 0, 0, 0x22, 0x11 }, persister.ReadKeyTemplate(Address).Id);

                    persister.WritePgmValue(Address, true, true, PgmAction.CloseForEvent);
                    Assert.Equal((ushort)((byte)PgmAction.CloseForEvent << 8 | 0x03), dev.Holding[340]);
                }
            }
        }

        private static void PutRecord(SimulatedDevice dev, int index, ushort code, byte attribute)
        {
            var bytes = new byte[30];
            new byte[] { 1, 6, 24, 12, 0, 0 }.CopyTo(bytes, 2);
            new byte[] { 1, 6, 24, 12, 0, 3 }.CopyTo(bytes, 8);
            bytes[14] = Address;
            bytes[18] = attribute;
            bytes[19] = (byte)(code >> 8);
            bytes[20] = (byte)code;
            bytes[22] = 1;
            bytes[24] = 25;
            bytes[27] = 131;
            BitUtils.BytesToUShorts(bytes).CopyTo(dev.Input, index * 15);
        }

        [Fact]
        public void ReadsArchiveAndExportsItToPdf()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                for (int i = 0; i < 15 * 8; i++) dev.Input[i] = 0xFFFF;
                PutRecord(dev, 0, 400, 0x01);
                PutRecord(dev, 1, 400, 0x03);
                dev.Holding[25] = 2;
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO432TMRs485Persister(channel);
                    var items = persister.ReadArchive(Address, 0, 8).ToArray();

                    Assert.Equal(2, items.Length);
                    Assert.Equal(new DateTime(2024, 6, 1, 12, 0, 0), items[0].Registered);
                    Assert.Equal(1, persister.ReadLastRecordIndex(Address));
                    var rows = items.Select((item, i) => new ArchiveItemViewModel(item, i + 1)).ToArray();
                    Assert.Equal("Снятие с охраны", rows[0].EventName);
                    Assert.Equal("13.1", rows[0].SupplyVoltageText);

                    var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
                    try
                    {
                        PdfExporter.Export(file, new PdfReportData(Address, DateTime.Now, rows, null, null, new[] { EventTable.Group.Disarm, EventTable.Group.Arm }));
                        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(file).Take(5).ToArray()));
                    }
                    finally
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        [Fact]
        public void SavesConfigurationToFile()
        {
            using (var sim = new DeviceSimulator())
            {
                AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO432TMRs485Persister(channel);
                    var device = NewDevice();
                    device.GeneralInfo.Number = 4321;
                    device.ConnectionProperties.Sim1Apn = "apn";
                    device.ConnectionConfigurations[1].ConnectionType = ConnectionType.LanBackupServer;
                    device.Sensors.SensorConfigurations[2].AdcDownValue = 0.25f;
                    device.Sensors.TelemetryPeriodMinutes = 30;
                    device.Keys[1].Functions = KeyFunctions.RapidResponseTeamComing;
                    device.PgmOut.Phone4 = "+100";
                    device.RsDevicesConfigurations.Add(new Rs485DeviceConfiguration(6, true, DevicesTypes.MITANODtr, 9));
                    var file = Path.GetTempFileName();
                    try
                    {
                        persister.SaveToFile(device, file);
                        // загрузка доходит до ConnectionConfiguration.ReadXml, где есть MessageBox: под Mono её не вызвать
                        var xml = XDocument.Load(file);

                        Assert.Equal("DeviceMITANO432TM", xml.Root.Name.LocalName);
                        Assert.Equal("4321", xml.Root.Element("GeneralInfo").Element("Number").Value);
                        Assert.Equal("apn", xml.Root.Element("ConnectionProperties").Element("Sim1Apn").Value);
                        Assert.Equal("LanBackupServer", xml.Descendants("ConnectionType").ElementAt(1).Value);
                        Assert.Equal("0.25", xml.Descendants("SensorConfiguration").ElementAt(2).Element("AdcDownValue").Value);
                        Assert.Equal("30", xml.Descendants("TelemetryPeriodMinutes").Single().Value);
                        Assert.Equal("RapidResponseTeamComing", xml.Descendants("Functions").ElementAt(1).Value);
                        Assert.Equal("+100", xml.Root.Element("PgmOut").Element("Phone4").Value);
                        Assert.Equal("MITANODtr", xml.Root.Element("RsDevicesConfigurations").Element("RsDeviceConfiguration").Element("Type").Value);

                        // файл другого прибора загрузка отвергает; запись в тот же файл после неё проходит
                        File.WriteAllText(file, "<DeviceMitanoKalancha />");
                        Assert.Throws<InvalidOperationException>(() => persister.LoadFromFile(file));
                        persister.SaveToFile(device, file);
                    }
                    finally
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        /// <summary>Хранитель удалённой настройки: через стенд сервера к прибору стенда</summary>
        private static void ThroughRemoteServer(DeviceSimulator sim, Action<MITANO432TMTcpRemotePersister> act)
        {
            var device = new StandInDevice(Address, DevicesTypes.MITANO432TM, new Version(1, 30), 432, "Объект");
            using (var server = new RemoteServerSimulator("operator", "пароль", "127.0.0.1", sim.Port, new StandInTransmitter(12, DevicesTypes.MitanoNet, new Version(1, 2), "Пульт", device)))
            using (var channel = new RemoteConfigurationChannel(new TcpClient(), false, TimeSpan.FromSeconds(4)))
            {
                Assert.True(channel.Auth("127.0.0.1", (ushort)server.Port, "operator", "пароль", new Version(1, 0, 0, 0)).Result);
                channel.TransmitterId = 12;
                channel.UnitAddress = Address;
                act(new MITANO432TMTcpRemotePersister(channel));
            }
        }

        [Fact]
        public void ReadsAndWritesThroughRemoteServerKeepingNotArmedWithout220V()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                dev.Holding[10] = 91;
                dev.Holding[19] = 0x100;
                ThroughRemoteServer(sim, persister =>
                {
                    var config = NewDevice();
                    var general = persister.ReadGeneralInfo(Address, out var state);
                    Assert.Equal(91, general.Number);
                    Assert.True(general.NotArmedIfAlarm220V);
                    config.GeneralInfo.NotArmedIfAlarm220V = general.NotArmedIfAlarm220V;
                    Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 45), state.DateTime);

                    config.GeneralInfo.IsSupplyVoltageControled = true;
                    persister.WriteGeneralInfo(config);
                    persister.WritePgmValue(Address, true);
                    persister.SaveConfig(Address);

                    Assert.Equal(0x101, dev.Holding[19]);
                    Assert.Equal(0x02, dev.Holding[340 + 18 + 9 + 4 + 1 + 5]);
                    Assert.Equal(2, dev.Holding[2]);
                });
            }
        }

        [Fact]
        public void AddressChangeThroughRemoteServerMovesTheRestOfTheWriteToTheNewAddress()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                var config = NewDevice();
                config.NewAddress = 9;
                config.GeneralInfo.Number = 55;

                ThroughRemoteServer(sim, persister => persister.WriteGeneralInfo(config));

                Assert.Equal(9, dev.Address);
                Assert.Equal(55, dev.Holding[10]);
                Assert.Equal(9, config.DeviceInfo.Address);
                Assert.NotEqual(0, dev.Holding[748 + (9 - 1) * 4]);   // время записи конфигурации - в ячейке нового адреса
            }
        }

        private static Rs485DeviceConfiguration[] Rs485Table(params byte[] addresses)
        {
            return addresses.Select(a => new Rs485DeviceConfiguration(a, a != 3, a == Address ? DevicesTypes.MITANO432TM : DevicesTypes.MITANODtr, a, a == Address)).ToArray();
        }

        [Fact]
        public void Rs485AddressOfALoadedDeviceIsRefusedForAnother()
        {
            var integration = new Rs485IntegrationViewModel();
            integration.SetConfig(Rs485Table(Address, 2, 3));

            integration.RsDevicesConfigurations.Single(c => c.AddressRs485 == 3).AddressRs485 = 2;

            Assert.True(integration.HasErrors);
        }

        [Fact]
        public void Rs485AddressFreedAfterTheTableIsReadAgainCanBeTaken()
        {
            var integration = new Rs485IntegrationViewModel();
            integration.SetConfig(Rs485Table(Address, 2, 3));
            integration.SetConfig(Rs485Table(Address, 2, 3));

            integration.RsDevicesConfigurations.Single(c => c.AddressRs485 == 3).AddressRs485 = 0;
            integration.RsDevicesConfigurations.Single(c => c.AddressRs485 == 2).AddressRs485 = 3;

            Assert.False(integration.HasErrors);
        }
    }
}
