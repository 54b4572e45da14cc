using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.MitanoKalancha.Configuration.DataAccess;
using Telmevio.MitanoKalancha.Configuration.Domain;
using Telmevio.MitanoKalancha.Configuration.ViewModel;
using Xunit;
using EventTable = Telmevio.Mitano852U4.Configuration.DataAccess.EventTable;

namespace Configurator.Tests.MitanoKalancha
{
    public class MitanoKalanchaPersisterTests
    {
        private const byte Address = 3;

        private static SimulatedDevice AddDevice(DeviceSimulator sim)
        {
            var dev = sim.Add(Address, DevicesTypes.MitanoKalancha, new Version(1, 30));
            // часы прибора в BCD: 15.03.24 09:30:45
            dev.Holding[11] = 0x1503;
            dev.Holding[12] = 0x2409;
            dev.Holding[13] = 0x3045;
            return dev;
        }

        private static ModBusMasterIpChannel Connect(DeviceSimulator sim)
        {
            return new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true);
        }

        [Fact]
        public void ReadsWholeConfigurationFromDevice()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = AddDevice(sim).Holding;
                h[4] = 0x0A00; h[5] = 0x0001; h[10] = 42;
                h[15] = 20; h[16] = 99; h[17] = 124; h[898] = 118;
                h[19] = 0x01 | 0x04 | 0x200; h[21] = 105; h[23] = 600;
                h[26] = 0x100 | 0x400 | 3; h[27] = 4; h[28] = 30; h[29] = 60;
                h[30] = 0x0001; h[32] = ('i' << 8) | 'n'; h[33] = ('e' << 8) | 't';
                h[95] = 0x0100; h[96] = (10 << 8) | 1; h[97] = (2 << 8) | 3; h[98] = 5000;
                h[500] = 0x0101;
                h[120] = (ushort)((byte)ConnectionType.LanPrimaryServer << 8 | 3);
                h[150] = 0x8000 | 700; h[158] = 0x0101; h[159] = (ushort)((byte)SensorType.GuardPerimeter << 8 | 0);
                h[310] = 0x0200;
                h[180] = 0x0102; h[183] = 0x0304; h[184] = (ushort)KeyFunctions.Disarm; h[315] = 0x0081;
                h[390] = (ushort)((byte)PgmAction.CloseForEvent << 8 | 0x01); h[391] = 300; h[395] = ('+' << 8) | '7';

                using (var channel = Connect(sim))
                {
                    var persister = new MitanoKalanchaRs485Persister(channel);
                    var general = persister.ReadGeneralInfo(Address, out var state);
                    var connection = persister.ReadConnectionProperties(Address);
                    var channels = persister.ReadConnectionConfigurations(Address);
                    var sensors = persister.ReadSensorConfigurations(Address);
                    var keys = Enumerable.Range(0, Key.Count).Select(i => new Key()).ToArray();
                    persister.ReadKeys(Address, keys);
                    var pgm1 = persister.ReadPgm(Address, true);
                    var pgm2 = persister.ReadPgm(Address, false);

                    Assert.Equal(0x0A000001u, general.Id);
                    Assert.Equal(42, general.Number);
                    Assert.True(general.IsSupplyVoltageControlled1 && general.IsCaseOpeningControlled && general.IsSupplyVoltageControlled2);
                    Assert.False(general.IsSupplyPresenceControlled);
                    Assert.Equal(10.5f, general.DischargeVoltage1, 3);
                    Assert.Equal(600, general.GprsPingTimerSeconds);
                    Assert.True(general.IsJammDetectEnabled && general.IsJammDetectSirenaOn);
                    Assert.Equal(3, general.JammDetectSensivity);

                    Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 45), state.DateTime);
                    Assert.Equal((byte?)20, state.SignalStrength);
                    Assert.Null(state.BitErrorRate);
                    Assert.Equal(12.4f, state.SupplyVoltage1, 3);
                    Assert.Equal(11.8f, state.SupplyVoltage2, 3);

                    Assert.True(connection.UseSim2 && !connection.UseSim1);
                    Assert.Equal("inet", connection.Sim1Apn);
                    Assert.Equal("10.1.2.3", connection.PrimaryServerIp.ToString());
                    Assert.Equal(5000, connection.PrimaryServerPort);
                    Assert.True(connection.UseEthernet && connection.UseEthernetDhcp);
                    Assert.Equal(ConnectionType.LanPrimaryServer, channels[0].ConnectionType);
                    Assert.Equal(3, channels[0].TriesCount);

                    Assert.True(sensors[0].IsMonitored && sensors[0].Monitor24Hours);
                    Assert.Equal(SensorType.GuardPerimeter, sensors[0].Type);
                    Assert.Equal(SectionState.OnGuard, sensors[0].State);
                    Assert.Equal(700, sensors[0].Value);
                    Assert.Equal(RazdelType.RazdelName2, sensors[0].Razdel);

                    Assert.Equal(new byte[] { 4, 3, 0, 0, 0, 0, 2, 1 }, keys[0].Id);
                    Assert.Equal(KeyFunctions.Disarm, keys[0].Functions);
                    Assert.True(keys[0].Razdel1 && keys[0].Razdel8 && !keys[0].Razdel2);

                    Assert.True(pgm2.Enabled);
                    Assert.Equal(PgmAction.CloseForEvent, pgm2.Action);
                    Assert.Equal(300, pgm2.PeriodSeconds);
                    Assert.StartsWith("+7", pgm2.Phone1);
                    Assert.False(pgm1.Enabled);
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
                    var persister = new MitanoKalanchaRs485Persister(channel);
                    var device = new DeviceMitanoKalancha(new Rs485DeviceInfo(Address, DevicesTypes.MitanoKalancha, new Version(1, 30), DeviceSubclass.Unknown));
                    device.GeneralInfo.Id = 0x01020304;
                    device.GeneralInfo.Number = 77;
                    device.GeneralInfo.IsCaseOpeningControlled = true;
                    device.GeneralInfo.DischargeVoltage2 = 11.2f;
                    var connection = persister.ReadConnectionProperties(Address);
                    connection.UseSim1 = true;
                    connection.Sim1Apn = "internet";
                    connection.PrimaryServerIp = IPAddress.Parse("192.168.1.10");
                    connection.PrimaryServerPort = 7000;
                    var channels = persister.ReadConnectionConfigurations(Address);
                    channels[1].ConnectionType = ConnectionType.Sim1BackupServer;
                    channels[1].MinutesToSwitchToPrimaryChannel = 30;
                    var sensors = persister.ReadSensorConfigurations(Address);
                    sensors[7].Type = SensorType.Fire;
                    sensors[7].Razdel = RazdelType.RazdelName3;
                    sensors[7].DelayRecoveryControl = 9;
                    device.Keys[24].Id = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                    device.Keys[24].Functions = KeyFunctions.ArmAndDisarm;
                    device.Keys[24].Razdel3 = true;
                    var pgm = new PgmOut { Enabled = true, Action = PgmAction.OpenForPeriod, PeriodSeconds = 400, Armed = true, Phone2 = "+79001234567" };
                    pgm.ZoneAlert[2] = true;

                    persister.WriteConfigDateTime(Address);
                    persister.WriteGeneralInfo(device);
                    persister.WriteConnectionProperties(Address, connection);
                    persister.WriteConnectionConfigurations(Address, channels);
                    persister.WriteSensorConfigurations(Address, sensors);
                    persister.WriteKeys(Address, device.Keys);
                    persister.WritePgmOut(Address, false, pgm);

                    var general = persister.ReadGeneralInfo(Address, out _);
                    Assert.Equal(0x01020304u, general.Id);
                    Assert.Equal(77, general.Number);
                    Assert.True(general.IsCaseOpeningControlled);
                    Assert.Equal(11.2f, general.DischargeVoltage2, 3);
                    connection = persister.ReadConnectionProperties(Address);
                    Assert.True(connection.UseSim1);
                    Assert.Equal("internet", connection.Sim1Apn);
                    Assert.Equal("192.168.1.10", connection.PrimaryServerIp.ToString());
                    Assert.Equal(7000, connection.PrimaryServerPort);
                    channels = persister.ReadConnectionConfigurations(Address);
                    Assert.Equal(ConnectionType.Sim1BackupServer, channels[1].ConnectionType);
                    Assert.Equal(30, channels[1].MinutesToSwitchToPrimaryChannel);
                    sensors = persister.ReadSensorConfigurations(Address);
                    Assert.Equal(SensorType.Fire, sensors[7].Type);
                    Assert.Equal(RazdelType.RazdelName3, sensors[7].Razdel);
                    Assert.Equal(9, sensors[7].DelayRecoveryControl);
                    var keys = Enumerable.Range(0, Key.Count).Select(i => new Key()).ToArray();
                    persister.ReadKeys(Address, keys);
                    Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, keys[24].Id);
                    Assert.Equal(KeyFunctions.ArmAndDisarm, keys[24].Functions);
                    Assert.True(keys[24].Razdel3);
                    var pgm2 = persister.ReadPgm(Address, false);
                    Assert.True(pgm2.Enabled && pgm2.Armed && pgm2.ZoneAlert[2]);
                    Assert.Equal(PgmAction.OpenForPeriod, pgm2.Action);
                    Assert.Equal(400, pgm2.PeriodSeconds);
                    Assert.Equal("+79001234567", pgm2.Phone2);

                    // PGM2 лежит с регистра 390, время записи конфигурации - в 748 + (адрес - 1) * 4
                    Assert.Equal((ushort)((byte)PgmAction.OpenForPeriod << 8 | 1), dev.Holding[390]);
                    var configTime = (uint)(dev.Holding[748 + (Address - 1) * 4] << 16 | dev.Holding[749 + (Address - 1) * 4]);
                    Assert.InRange(DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds - configTime, -5, 5);
                }
            }
        }

        [Fact]
        public void SynchronizesTimeAndReadsLiveState()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = AddDevice(sim).Holding;
                h[15] = 99; h[16] = 3; h[17] = 131; h[18] = 0; h[898] = 0;
                using (var channel = Connect(sim))
                {
                    var persister = new MitanoKalanchaRs485Persister(channel);
                    persister.WriteDateTime(Address, new DateTime(2025, 12, 31, 23, 59, 58));
                    var state = persister.ReadCurrentState(Address);

                    Assert.Equal(0x3112, h[11]);
                    Assert.Equal(new DateTime(2025, 12, 31, 23, 59, 58), state.DateTime);
                    Assert.Null(state.SignalStrength);
                    Assert.Equal((byte?)3, state.BitErrorRate);
                    Assert.Equal(13.1f, state.SupplyVoltage1, 3);
                }
            }
        }

        [Fact]
        public void WritesTemporaryPassword()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = AddDevice(sim).Holding;
                using (var channel = Connect(sim))
                {
                    new MitanoKalanchaRs485Persister(channel).WriteTempPassword(Address, 0x80000000 | 123456);
                    Assert.Equal(new ushort[] { 0x8001, 0xE240 }, new[] { h[6], h[7] });
                }
            }
        }

        [Fact]
        public void ArmedLoopWithZeroValueIsShownArmed()
        {
            var sensor = new SensorConfiguration { Value = 0x8000 };

            Assert.Equal(SectionState.OnGuard, sensor.State);
            Assert.Equal(0, sensor.Value);
        }

        [Fact]
        public void ScansKeyFromReader()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = AddDevice(sim).Holding;
                using (var channel = Connect(sim))
                {
                    var persister = new MitanoKalanchaRs485Persister(channel);
                    persister.StartScanKey(Address, 4);
                    Assert.Equal(5, h[305]);
                    Assert.False(persister.IsKeyScanned(Address));

                    // считыватель приложил ключ: шаблон в 306-309, команда сброшена
                    h[306] = 0x0102; h[307] = 0x0304; h[308] = 0x0506; h[309] = 0x0708; h[305] = 0;
                    Assert.True(persister.IsKeyScanned(Address));
                    Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, persister.ReadKeyTemplate(Address).Id);
                }
            }
        }

        [Fact]
        public void KeyAlreadyStoredStopsScanning()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = AddDevice(sim).Holding;
                using (var channel = Connect(sim))
                {
                    var persister = new MitanoKalanchaRs485Persister(channel);
                    persister.StartScanKey(Address, 0);
                    h[305] = 0x83;

                    var error = Assert.Throws<InvalidOperationException>(() => persister.IsKeyScanned(Address));
                    Assert.Contains("ячейку 3", error.Message);
                    Assert.Equal(0, h[305]);
                }
            }
        }

        [Fact]
        public void TestsSecondPgmOutput()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = AddDevice(sim).Holding;
                using (var channel = Connect(sim))
                {
                    new MitanoKalanchaRs485Persister(channel).WritePgmValue(Address, false, true, true, PgmAction.CloseForPeriod);
                    Assert.Equal(2, h[427]);
                    Assert.Equal(0, h[377]);
                }
            }
        }

        [Fact]
        public void WritesRs485TableAndReadsItBack()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = AddDevice(sim).Holding;
                for (int i = 620; i < 748; i++) h[i] = 0xFFFF;
                using (var channel = Connect(sim))
                {
                    var persister = new MitanoKalanchaRs485Persister(channel);
                    var table = persister.ReadRs485DeviceConfigurations(Address, DevicesTypes.MitanoKalancha, 0).ToList();
                    Assert.Equal(31, table.Count);
                    Assert.DoesNotContain(table, c => c.AddressRs485 == Address || c.IsUsing);

                    var slave = table.Single(c => c.AddressRs485 == 7);
                    slave.IsUsing = true;
                    slave.Type = DevicesTypes.BolidS2000PP;
                    slave.DeviceNumber = 1234;
                    // прибор сам себя добавляет в таблицу, как это делает страница RS-485
                    table.Insert(0, new Rs485DeviceConfiguration(Address, true, DevicesTypes.MitanoKalancha, 0, true));
                    persister.WriteRs485Config(Address, table.ToArray());

                    var read = persister.ReadRs485DeviceConfigurations(Address, DevicesTypes.MitanoKalancha, 0).ToList();
                    Assert.Equal(31, read.Count);
                    var seven = read.Single(c => c.AddressRs485 == 7);
                    Assert.True(seven.IsUsing);
                    Assert.Equal(DevicesTypes.BolidS2000PP, seven.Type);
                    Assert.Equal(1234, seven.DeviceNumber);
                    Assert.Single(read, c => c.IsUsing);
                }
            }
        }

        private static ushort[] ArchiveRecord(ushort code, byte attribute, byte zone, int day)
        {
            var b = new byte[30];
            b[2] = (byte)day; b[3] = 3; b[4] = 24; b[5] = 10; b[6] = 20; b[7] = 30;
            b[14] = Address; b[16] = 55; b[18] = attribute; b[19] = (byte)(code >> 8); b[20] = (byte)code;
            b[21] = 1; b[22] = zone; b[23] = 2; b[24] = 31; b[25] = 0; b[26] = 0x05; b[27] = 125;
            return BitUtils.BytesToUShorts(b);
        }

        [Fact]
        public void ReadsArchiveAndExportsItToPdf()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                dev.Holding[25] = 2;
                for (int i = 30; i < 15 * 8; i++) dev.Input[i] = 0xFFFF;
                ArchiveRecord(100, 0x01, 4, 10).CopyTo(dev.Input, 0);
                ArchiveRecord(100, 0x03, 4, 11).CopyTo(dev.Input, 15);
                using (var channel = Connect(sim))
                {
                    var persister = new MitanoKalanchaRs485Persister(channel);
                    Assert.Equal(1, persister.ReadLastRecordIndex(Address));
                    var items = persister.ReadArchive(Address, 0, 8).ToList();

                    Assert.Equal(2, items.Count);
                    Assert.Equal(new DateTime(2024, 3, 10, 10, 20, 30), items[0].Registered);
                    Assert.False(items[0].HasErrors);
                    Assert.Equal(EventTable.Group.Alert, items[1].Groups.Single());
                    var rows = items.Select((item, i) => new ArchiveItemViewModel(item, i + 1)).ToArray();
                    Assert.Equal("Медицинская тревога", rows[0].EventName);
                    Assert.Equal("закрыт", rows[0].TamperStatus);
                    Assert.Equal("норма", rows[0].Supply220VStatus);
                    Assert.Equal("100", rows[0].GsmSignalStrengthText);

                    var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
                    try
                    {
                        PdfExporter.Export(file, new PdfReportData(Address, DateTime.Now, rows, null, null, new[] { EventTable.Group.Alert }));
                        var head = File.ReadAllBytes(file).Take(5).ToArray();
                        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(head));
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
                    var persister = new MitanoKalanchaRs485Persister(channel);
                    var device = new DeviceMitanoKalancha(new Rs485DeviceInfo(Address, DevicesTypes.MitanoKalancha, new Version(1, 30), DeviceSubclass.Unknown));
                    var ip = IPAddress.Parse("10.0.0.1");
                    var connection = device.ConnectionProperties;
                    connection.PrimaryServerIp = connection.BackupServerIp = connection.EthernetIp = connection.EthernetMask = connection.EthernetGetway = ip;
                    connection.MacAddr = new byte[6];
                    device.GeneralInfo.Number = 321;
                    device.Keys[2].Functions = KeyFunctions.Arm;
                    device.PgmOut2.PeriodSeconds = 500;
                    var file = Path.GetTempFileName();
                    try
                    {
                        persister.SaveToFile(device, file);
                        // загрузка (ReadXml) показывает MessageBox при неполном файле, её под Mono не вызвать: проверяется чтением кода
                        var xml = XDocument.Load(file);

                        Assert.Equal("DeviceMitanoKalancha", xml.Root.Name.LocalName);
                        Assert.Equal("321", xml.Descendants("Number").First().Value);
                        Assert.Equal("Arm", xml.Descendants("Functions").ElementAt(2).Value);
                        Assert.Equal(500, ConfigFile.ReadPart<PgmOut>(file, "PgmOut2").PeriodSeconds);

                        // файл другого прибора загрузка отвергает; запись в тот же файл после неё проходит
                        File.WriteAllText(file, "<DeviceMITANO432TM />");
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
    }
}
