using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.Domain;
using Xunit;

namespace Configurator.Tests.Mitano852UBefore4
{
    public class Mitano852UBefore4PersisterTests
    {
        private const byte Address = 5;

        private static SimulatedDevice AddDevice(DeviceSimulator sim)
        {
            var dev = sim.Add(Address, DevicesTypes.MITANO852U, new Version(3, 8));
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
                var dev = AddDevice(sim);
                var h = dev.Holding;
                h[4] = 0x0001; h[5] = 0x0002; h[6] = 0; h[7] = 1234; h[10] = 77;
                h[15] = 20; h[16] = 99; h[17] = 125; h[18] = 0x01;
                h[19] = 0x01 | 0x04 | 0x80; h[21] = 105; h[23] = 600;
                h[26] = 0x100 | 0x400 | 3; h[27] = 4; h[28] = 30; h[29] = 60;
                h[30] = 0x0100; h[32] = ('i' << 8) | 'n'; h[33] = ('e' << 8) | 't';
                h[95] = 0x0100; h[96] = (192 << 8) | 168; h[97] = (1 << 8) | 10; h[98] = 5000;
                h[120] = (byte)ConnectionType.Sim2PrimaryServer << 8 | 3;
                h[150] = 512; h[158] = 0x0003; h[159] = (byte)SensorType.GuardPerimeter << 8 | 0;
                h[310] = 0x0200;
                h[180] = 0x0100; h[183] = 0x8000; h[184] = (ushort)KeyFunctions.Arm; h[315] = 0x0081;
                h[340] = (ushort)PgmAction.OpenForPeriod << 8 | 0x03; h[341] = 300; h[345] = ('1' << 8) | '2';

                using (var channel = Connect(sim))
                {
                    var persister = new MITANO852UBefore4Rs485Persister(channel);
                    var general = persister.ReadGeneralInfo(Address, out var state);
                    var connection = persister.ReadConnectionProperties(Address);
                    var channels = persister.ReadConnectionConfigurations(Address);
                    var sensors = persister.ReadSensorConfigurations(Address);
                    var keys = Enumerable.Range(0, Key.Count).Select(i => new Key()).ToArray();
                    persister.ReadKeys(Address, keys);
                    var pgm = persister.ReadPgm(Address, true);

                    Assert.Equal(0x00010002u, general.Id);
                    Assert.Equal(1234u, general.Password);
                    Assert.Equal(77, general.Number);
                    Assert.True(general.IsSupplyVoltageControled && general.IsCaseOpeningControled && general.IsSoundAlertWhenNoConnection);
                    Assert.False(general.IsSupplyPresenceControled);
                    Assert.Equal(10.5f, general.DischargeVoltage, 3);
                    Assert.Equal(600, general.GprsPingTimerSeconds);
                    Assert.True(general.IsJammDetectEnabled && general.IsJammDetectSirenaOn && !general.IsJammDetectSilent);
                    Assert.Equal(3, general.JammDetectSensivity);
                    Assert.Equal(new ushort[] { 4, 30, 60 }, new[] { general.SensorConfigurationAlarmCount, general.SensorConfigurationBlockTime, general.SensorConfigurationUnblockTime });

                    Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 45), state.DateTime);
                    Assert.Equal((byte?)20, state.SignalStrength);
                    Assert.Null(state.BitErrorRate);
                    Assert.Equal(12.5f, state.SupplyVoltage, 3);
                    Assert.True(state.IsSupplyPresent);

                    Assert.True(connection.UseSim1);
                    Assert.False(connection.UseSim2);
                    Assert.Equal("inet", connection.Sim1Apn);
                    Assert.Equal(IPAddress.Parse("192.168.1.10"), connection.PrimaryServerIp);
                    Assert.Equal(5000, connection.PrimaryServerPort);

                    Assert.Equal(ConnectionType.Sim2PrimaryServer, channels[0].ConnectionType);
                    Assert.Equal(3, channels[0].TriesCount);

                    Assert.Equal(512, sensors[0].Value);
                    Assert.True(sensors[0].Monitor24Hours && sensors[1].Monitor24Hours && !sensors[2].Monitor24Hours);
                    Assert.Equal(SensorType.GuardPerimeter, sensors[0].Type);
                    Assert.Equal(SensorType.Alarm, sensors[1].Type);
                    Assert.Equal(RazdelType.RazdelName2, sensors[0].Razdel);
                    Assert.Equal(RazdelType.RazdelCommon, sensors[1].Razdel);

                    Assert.Equal(new byte[] { 0, 0x80, 0, 0, 0, 0, 0, 0x01 }, keys[0].Id);
                    Assert.Equal(KeyFunctions.Arm, keys[0].Functions);
                    Assert.True(keys[0].Razdel1 && keys[0].Razdel8 && !keys[0].Razdel2);

                    Assert.True(pgm.Enabled && pgm.Value);
                    Assert.Equal(PgmAction.OpenForPeriod, pgm.Action);
                    Assert.Equal(300, pgm.PeriodSeconds);
                    Assert.Equal("12", pgm.Phone1);
                }
            }
        }
    

        [Fact]
        public void WritesEveryPageAndReadsItBack()
        {
            using (var sim = new DeviceSimulator())
            {
                AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO852UBefore4Rs485Persister(channel);
                    var device = new DeviceMITANO852UBefore4(new Rs485DeviceInfo(Address, DevicesTypes.MITANO852U, new Version(3, 8)));
                    device.GeneralInfo.Id = 0x12345678;
                    device.GeneralInfo.Number = 4321;
                    device.GeneralInfo.DischargeVoltage = 11.2f;
                    device.GeneralInfo.IsSupplyPresenceControled = true;
                    device.GeneralInfo.IsJammDetectLampa2On = true;
                    var connection = persister.ReadConnectionProperties(Address);
                    connection.UseSim2 = true;
                    connection.Sim2Apn = "internet.mts.ru";
                    connection.BackupServerIp = IPAddress.Parse("10.0.0.7");
                    connection.BackupCsdNumber = "+79001234567";
                    connection.EthernetMask = IPAddress.Parse("255.255.255.0");
                    var channels = persister.ReadConnectionConfigurations(Address);
                    channels[11].ConnectionType = ConnectionType.LanBackupServer;
                    channels[11].MinutesToSwitchToPrimaryChannel = 90;
                    var sensors = persister.ReadSensorConfigurations(Address);
                    sensors[7].Type = SensorType.FirePcn;
                    sensors[7].DelayArming = 45;
                    sensors[7].IsBlockEnable = true;
                    sensors[3].Razdel = RazdelType.RazdelName8;
                    device.Keys[24].Id = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                    device.Keys[24].Functions = KeyFunctions.DisarmUnderPressure;
                    device.Keys[24].Razdel3 = true;
                    device.PgmOut2.Action = PgmAction.DisarmClosedArmOpened;
                    device.PgmOut2.ZoneAlert[6] = true;
                    device.PgmOut2.Phone4 = "112";

                    persister.WriteGeneralInfo(device);
                    persister.WriteConnectionProperties(Address, connection);
                    persister.WriteConnectionConfigurations(Address, channels);
                    persister.WriteSensorConfigurations(Address, sensors);
                    persister.WriteKeys(Address, device.Keys);
                    persister.WritePgmOut(Address, true, device.PgmOut1);
                    persister.WritePgmOut(Address, false, device.PgmOut2);

                    var general = persister.ReadGeneralInfo(Address, out _);
                    Assert.Equal(0x12345678u, general.Id);
                    Assert.Equal(4321, general.Number);
                    Assert.Equal(11.2f, general.DischargeVoltage, 3);
                    Assert.True(general.IsSupplyPresenceControled && general.IsJammDetectLampa2On);
                    var readConnection = persister.ReadConnectionProperties(Address);
                    Assert.True(readConnection.UseSim2);
                    Assert.Equal("internet.mts.ru", readConnection.Sim2Apn);
                    Assert.Equal(IPAddress.Parse("10.0.0.7"), readConnection.BackupServerIp);
                    Assert.Equal("+79001234567", readConnection.BackupCsdNumber);
                    Assert.Equal(IPAddress.Parse("255.255.255.0"), readConnection.EthernetMask);
                    var readChannels = persister.ReadConnectionConfigurations(Address);
                    Assert.Equal(ConnectionType.LanBackupServer, readChannels[11].ConnectionType);
                    Assert.Equal(90, readChannels[11].MinutesToSwitchToPrimaryChannel);
                    var readSensors = persister.ReadSensorConfigurations(Address);
                    Assert.Equal(SensorType.FirePcn, readSensors[7].Type);
                    Assert.Equal(45, readSensors[7].DelayArming);
                    Assert.True(readSensors[7].IsBlockEnable);
                    Assert.Equal(RazdelType.RazdelName8, readSensors[3].Razdel);
                    var keys = Enumerable.Range(0, Key.Count).Select(i => new Key()).ToArray();
                    persister.ReadKeys(Address, keys);
                    Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, keys[24].Id);
                    Assert.Equal(KeyFunctions.DisarmUnderPressure, keys[24].Functions);
                    Assert.True(keys[24].Razdel3 && !keys[24].Razdel1);
                    var pgm = persister.ReadPgm(Address, false);
                    Assert.Equal(PgmAction.DisarmClosedArmOpened, pgm.Action);
                    Assert.True(pgm.ZoneAlert[6] && !pgm.ZoneAlert[5]);
                    Assert.Equal("112", pgm.Phone4);
                }
            }
        }

        [Fact]
        public void AddressChangeMovesTheDeviceAndTheRestOfTheWriteGoesToTheNewAddress()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO852UBefore4Rs485Persister(channel);
                    var device = new DeviceMITANO852UBefore4(new Rs485DeviceInfo(Address, DevicesTypes.MITANO852U, new Version(3, 8)));
                    device.NewAddress = 9;
                    device.GeneralInfo.Number = 55;

                    persister.WriteGeneralInfo(device);

                    Assert.Equal(9, dev.Holding[3]);
                    Assert.Equal(9, device.DeviceInfo.Address);
                    Assert.Equal(55, persister.ReadGeneralInfo(9, out _).Number);
                    // по старому адресу больше никто не отвечает: исключение шлюза 0x0B
                    Assert.Contains("exception code 11", Assert.ThrowsAny<Exception>(() => persister.ReadGeneralInfo(Address, out _)).Message);
                }
            }
        }

        [Fact]
        public void ReadsLiveStateAndLoopValuesAndRefusesAdcOutOfRange()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                dev.Holding[15] = 99; dev.Holding[16] = 3; dev.Holding[17] = 138; dev.Holding[18] = 0x02;
                dev.Holding[150] = 100; dev.Holding[157] = 1023;
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO852UBefore4Rs485Persister(channel);
                    var state = persister.ReadCurrentState(Address);
                    var loops = persister.ReadSensors(Address);
                    dev.Holding[153] = 1024;

                    Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 45), state.DateTime);
                    Assert.Null(state.SignalStrength);
                    Assert.Equal((byte?)3, state.BitErrorRate);
                    Assert.Equal(13.8f, state.SupplyVoltage, 3);
                    Assert.False(state.IsSupplyPresent);
                    Assert.True(state.IsCaseOpen);
                    Assert.Equal(new ushort[] { 100, 0, 0, 0, 0, 0, 0, 1023 }, loops);
                    Assert.Throws<FormatException>(() => persister.ReadSensors(Address));
                }
            }
        }

        [Fact]
        public void TimeSyncWritesBcdClock()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    new MITANO852UBefore4Rs485Persister(channel).WriteDateTime(Address, new DateTime(2031, 12, 24, 23, 59, 58));

                    Assert.Equal(new ushort[] { 0x2412, 0x3123, 0x5958 }, dev.Holding.Skip(11).Take(3).ToArray());
                }
            }
        }

        [Fact]
        public void ReadsArchiveWithEventNamesAndLastRecordIndex()
        {
            using (var sim = new DeviceSimulator())
            {
                var records = AddDevice(sim).Archive.Records;
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO852UBefore4Rs485Persister(channel);
                    var items = persister.ReadArchive(Address, 0, 8).ToArray();

                    Assert.Equal(records.Count - 1, persister.ReadLastRecordIndex(Address));
                    Assert.Equal(records.Select(r => r.Time), items.Select(i => i.Registered));
                    Assert.Equal(records.Select(r => r.Code), items.Select(i => i.Code));
                    Assert.Equal(records.Select(r => r.Value / 10f), items.Select(i => i.SupplyVoltage));
                    Assert.All(items, i => Assert.False(i.HasErrors));
                    Assert.True(EventTable.FindItem(items[0].Code, items[0].Attribute, out var first));
                    Assert.Equal(first.Groups, items[0].Groups);
                }
            }
        }

        [Fact]
        public void SavesConfigurationFile()
        {
            var device = new DeviceMITANO852UBefore4(new Rs485DeviceInfo(Address, DevicesTypes.MITANO852U, new Version(3, 8)));
            device.GeneralInfo.Number = 812;
            device.ConnectionProperties.PrimaryServerIp = IPAddress.Parse("1.2.3.4");
            device.ConnectionProperties.BackupServerIp = IPAddress.Any;
            device.ConnectionProperties.EthernetIp = IPAddress.Any;
            device.ConnectionProperties.EthernetMask = IPAddress.Any;
            device.ConnectionProperties.EthernetGetway = IPAddress.Any;
            device.ConnectionProperties.MacAddr = new byte[6];
            device.Keys[1].Functions = KeyFunctions.Arm;
            device.PgmOut1.PeriodSeconds = 300;
            device.GeneralInfo.IsSoundAlertTamper = true;
            device.GeneralInfo.IsSoundAlertWhenNoConnection = true;
            var file = Path.GetTempFileName();
            try
            {
                using (var sim = new DeviceSimulator())
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO852UBefore4Rs485Persister(channel);
                    persister.SaveToFile(device, file);

                    var root = XDocument.Load(file).Root;
                    Assert.Equal("DeviceMITANO852UBefore4", root.Name.LocalName);
                    Assert.Equal("MITANO852U", root.Element("DeviceInfo").Element("Type").Value);
                    Assert.Contains("812", root.Element("GeneralInfo").ToString());
                    Assert.Contains("1.2.3.4", root.Element("ConnectionProperties").ToString());
                    Assert.Equal(Key.Count, root.Element("Keys").Elements("Key").Count());
                    Assert.Contains("Arm", root.Element("Keys").Elements("Key").ElementAt(1).ToString());
                    Assert.NotNull(root.Element("PgmOut2"));

                    Assert.Equal(300, ConfigFile.ReadPart<PgmOut>(file, "PgmOut1").PeriodSeconds);
                    // GeneralInfo.ReadXml shows a MessageBox, not callable under Mono: its elements are checked as written
                    Assert.Equal("True", root.Element("GeneralInfo").Element("IsSoundAlertTamper")?.Value);
                    Assert.Equal("True", root.Element("GeneralInfo").Element("IsSoundAlertWhenNoConnection")?.Value);

                    // файл другого прибора загрузка отвергает; запись в тот же файл после неё проходит
                    File.WriteAllText(file, "<DeviceMitanoKalancha />");
                    Assert.Throws<InvalidOperationException>(() => persister.LoadFromFile(file));
                    persister.SaveToFile(device, file);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ScansKeyFromReaderAndRefusesKeyAlreadyStored()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO852UBefore4Rs485Persister(channel);
                    persister.StartScanKey(Address, 3);
                    Assert.Equal(4, dev.Holding[305]);
                    Assert.False(persister.IsKeyScanned(Address));

                    dev.Holding[195] = 0x0A0B;
                    dev.Holding[199] = (ushort)KeyFunctions.Disarm;
                    dev.Holding[305] = 0;
                    Assert.True(persister.IsKeyScanned(Address));
                    var key = persister.ReadKey(Address, 3);
                    Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0x0B, 0x0A }, key.Id);
                    Assert.Equal(KeyFunctions.Disarm, key.Functions);

                    persister.StartScanKey(Address, 4);
                    dev.Holding[305] = 0x83;
                    var error = Assert.Throws<InvalidOperationException>(() => persister.IsKeyScanned(Address));
                    Assert.Contains("3", error.Message);
                    Assert.Equal(0, dev.Holding[305]);
                }
            }
        }

        [Fact]
        public void EditedOrDeletedKeyIsWrittenToItsCell()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                for (int i = 180; i < 305; i++)
                    dev.Holding[i] = 0x1111;
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO852UBefore4Rs485Persister(channel);
                    persister.WriteKey(Address, 2, new Key { Id = new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, Functions = KeyFunctions.ArmAndDisarm });
                    persister.WriteKey(Address, 3, new Key());

                    Assert.Equal(new ushort[] { 0x0102, 0x0304, 0x0506, 0x0708, 6 }, dev.Holding.Skip(190).Take(5).ToArray());
                    Assert.All(dev.Holding.Skip(195).Take(5), r => Assert.Equal(0, r));
                    Assert.Equal(0x1111, dev.Holding[189]);
                    Assert.Equal(0x1111, dev.Holding[200]);
                }
            }
        }

        [Fact]
        public void PgmTestSwitchesOutputWord()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO852UBefore4Rs485Persister(channel);
                    persister.WritePgmValue(Address, false, true, true, PgmAction.CloseForPeriod);
                    persister.WritePgmValue(Address, true, false, true, PgmAction.DisarmOpenedArmClosed);

                    Assert.Equal(0x0103, dev.Holding[390]);
                    Assert.Equal(0x0301, dev.Holding[340]);
                    Assert.False(persister.ReadPgm(Address, true).Value);
                    Assert.True(persister.ReadPgm(Address, false).Value);
                }
            }
        }
}
}
