extern alias pe432;
using System;
using System.IO;
using System.Linq;
using System.Net;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using pe432::Telmevio.Mitano432Pe126.Configuration.DataAccess;
using pe432::Telmevio.Mitano432Pe126.Configuration.Domain;
using Xunit;
using ConnectionType = Telmevio.Mitano852U4.Configuration.Domain.ConnectionType;
using PgmAction = Telmevio.Mitano852U4.Configuration.Domain.PgmAction;
using SensorType = Telmevio.Mitano852U4.Configuration.Domain.SensorType;

namespace Configurator.Tests.Mitano432Pe126
{
    public class Mitano432Pe126PersisterTests
    {
        private const byte Address = 7;

        private static SimulatedDevice AddDevice(DeviceSimulator sim)
        {
            var dev = sim.Add(Address, DevicesTypes.MITANO432, new Version(1, 24));
            // часы прибора в BCD: 15.03.24 09:30:45
            dev.Holding[11] = 0x1503;
            dev.Holding[12] = 0x2409;
            dev.Holding[13] = 0x3045;
            return dev;
        }

        private static DeviceMITANO432PEBefore126 NewDevice()
        {
            return new DeviceMITANO432PEBefore126(new Rs485DeviceInfo(Address, DevicesTypes.MITANO432, new Version(1, 24)));
        }

        private static ModBusMasterIpChannel Connect(DeviceSimulator sim)
        {
            return new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true);
        }

        [Fact]
        public void ReadsGeneralInfoAndStateFromDevice()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = AddDevice(sim).Holding;
                h[4] = 0x0001; h[5] = 0x0002; h[7] = 1234; h[10] = 77;
                h[15] = 20; h[16] = 99; h[17] = 125; h[18] = 0x03;
                h[19] = 0x01 | 0x08; h[21] = 105; h[23] = 600;
                h[26] = 0x100 | 0x800 | 5;
                using (var channel = Connect(sim))
                {
                    var general = new MITANO432PEBefore126Rs485Persister(channel).ReadGeneralInfo(Address, out var state);

                    Assert.Equal(0x00010002u, general.Id);
                    Assert.Equal(1234u, general.Password);
                    Assert.Equal(77, general.Number);
                    Assert.True(general.IsSupplyVoltageControled && general.IsSoundAlertWhenArmDisarm && !general.IsCaseOpeningControled);
                    Assert.Equal(10.5f, general.DischargeVoltage, 3);
                    Assert.Equal(600, general.GprsPingTimerSeconds);
                    Assert.True(general.IsJammDetectEnabled && general.IsJammDetectLampa1On && !general.IsJammDetectSirenaOn);
                    Assert.Equal(5, general.JammDetectSensivity);
                    Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 45), state.DateTime);
                    Assert.Equal((byte?)20, state.SignalStrength);
                    Assert.Null(state.BitErrorRate);
                    Assert.True(state.IsSupplyPresent && state.IsCaseOpen);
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
                    var persister = new MITANO432PEBefore126Rs485Persister(channel);
                    var device = NewDevice();
                    device.GeneralInfo.Id = 4242;
                    device.GeneralInfo.DischargeVoltage = 11.2f;
                    device.GeneralInfo.IsCaseOpeningControled = true;
                    persister.WriteGeneralInfo(device);

                    var props = device.ConnectionProperties;
                    props.UseSim2 = true; props.Sim2Apn = "apn2"; props.UseBackupServer = true;
                    props.PrimaryServerIp = IPAddress.Parse("10.0.0.1"); props.BackupServerIp = IPAddress.Parse("10.0.0.2");
                    props.BackupServerPort = 7001; props.PrimaryCsdNumber = "+79001234567";
                    props.EthernetIp = props.EthernetMask = props.EthernetGetway = IPAddress.Any;
                    props.MacAddr = new byte[] { 1, 2, 3, 4, 5, 6 };
                    persister.WriteConnectionProperties(Address, props);

                    device.ConnectionConfigurations[0].ConnectionType = ConnectionType.Sim2BackupServer;
                    device.ConnectionConfigurations[0].TriesCount = 4;
                    device.ConnectionConfigurations[5].ConnectionType = ConnectionType.Sim1PrimaryCsdV32;
                    device.ConnectionConfigurations[5].MinutesToSwitchToPrimaryChannel = 30;
                    persister.WriteConnectionConfigurations(Address, device.ConnectionConfigurations);

                    var sensor = device.Sensors.SensorConfigurations[2];
                    sensor.Type = SensorType.GuardVolume; sensor.Razdel = RazdelType.RazdelName3; sensor.IsMonitored = true;
                    device.Sensors.SensorConfigurationBlockTime = 45;
                    persister.WriteSensorConfigurations(device, device.Sensors);

                    device.Keys[3].Id = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                    device.Keys[3].Functions = KeyFunctions.SetRemove;
                    device.Keys[3].Razdel2 = true;
                    persister.WriteKeys(Address, device.Keys);

                    device.PgmOut1.Enabled = true; device.PgmOut1.Action = PgmAction.DisarmOpenedArmClosed;
                    device.PgmOut1.PeriodSeconds = 90; device.PgmOut1.ZoneAlert[1] = true; device.PgmOut1.Phone2 = "+7111";
                    persister.WritePgmOut(Address, device.PgmOut1);

                    var general = persister.ReadGeneralInfo(Address, out _);
                    Assert.Equal(4242u, general.Id);
                    Assert.Equal(11.2f, general.DischargeVoltage, 3);
                    Assert.True(general.IsCaseOpeningControled);

                    var readProps = persister.ReadConnectionProperties(Address);
                    Assert.True(readProps.UseSim2 && readProps.UseBackupServer);
                    Assert.Equal("apn2", readProps.Sim2Apn);
                    Assert.Equal(IPAddress.Parse("10.0.0.2"), readProps.BackupServerIp);
                    Assert.Equal(7001, readProps.BackupServerPort);
                    Assert.Equal("+79001234567", readProps.PrimaryCsdNumber);
                    Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, readProps.MacAddr);

                    var channels = persister.ReadConnectionConfigurations(Address);
                    Assert.Equal(ConnectionType.Sim2BackupServer, channels[0].ConnectionType);
                    Assert.Equal(4, channels[0].TriesCount);
                    Assert.Equal(ConnectionType.Sim1PrimaryCsdV32, channels[5].ConnectionType);
                    Assert.Equal(30, channels[5].MinutesToSwitchToPrimaryChannel);

                    var sensors = persister.ReadSensorConfigurations(device);
                    Assert.Equal(SensorType.GuardVolume, sensors.SensorConfigurations[2].Type);
                    Assert.Equal(RazdelType.RazdelName3, sensors.SensorConfigurations[2].Razdel);
                    Assert.Equal(45, sensors.SensorConfigurationBlockTime);

                    var keys = Enumerable.Range(0, Key.Count).Select(i => new Key()).ToArray();
                    persister.ReadKeys(Address, keys);
                    Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, keys[3].Id);
                    Assert.Equal(KeyFunctions.SetRemove, keys[3].Functions);
                    Assert.True(keys[3].Razdel2 && !keys[3].Razdel1);

                    var pgm = persister.ReadPgm(Address);
                    Assert.True(pgm.Enabled);
                    Assert.Equal(PgmAction.DisarmOpenedArmClosed, pgm.Action);
                    Assert.Equal(90, pgm.PeriodSeconds);
                    Assert.True(pgm.ZoneAlert[1] && !pgm.ZoneAlert[0]);
                    Assert.Equal("+7111", pgm.Phone2);
                }
            }
        }

        [Fact]
        public void ChangedAddressIsWrittenAndUsedForTheRestOfThePage()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var device = NewDevice();
                    device.NewAddress = 9;
                    device.GeneralInfo.Number = 55;
                    new MITANO432PEBefore126Rs485Persister(channel).WriteGeneralInfo(device);

                    Assert.Equal(9, dev.Holding[3]);
                    Assert.Equal(9, device.DeviceInfo.Address);
                    Assert.Equal(55, dev.Holding[10]);
                }
            }
        }

        [Fact]
        public void SynchronizesTimeAndReadsLiveState()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                dev.Holding[150] = 700;
                dev.Holding[153] = 12;
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO432PEBefore126Rs485Persister(channel);
                    persister.WriteDateTime(Address, new DateTime(2025, 12, 31, 23, 59, 58));

                    Assert.Equal(new DateTime(2025, 12, 31, 23, 59, 58), persister.ReadCurrentState(Address).DateTime);
                    Assert.Equal(new ushort[] { 700, 0, 0, 12 }, persister.ReadSensors(Address));
                }
            }
        }

        [Fact]
        public void ScansKeyAndRefusesOneAlreadyStored()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO432PEBefore126Rs485Persister(channel);
                    persister.StartScanKey(Address, 4);
                    Assert.Equal(5, dev.Holding[305]);
                    Assert.False(persister.IsKeyScanned(Address));

                    dev.Holding[305] = 0;
                    Assert.True(persister.IsKeyScanned(Address));

                    dev.Holding[305] = 128 + 3;
                    var error = Assert.Throws<InvalidOperationException>(() => persister.IsKeyScanned(Address));
                    Assert.Contains("3", error.Message);
                    Assert.Equal(0, dev.Holding[305]);
                }
            }
        }

        [Fact]
        public void PgmTestSwitchesTheOutputKeepingItsSettings()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                dev.Holding[340] = (ushort)PgmAction.CloseForPeriod << 8 | 0x01;
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO432PEBefore126Rs485Persister(channel);
                    var pgm = persister.ReadPgm(Address);
                    persister.WritePgmValue(Address, !pgm.Value, pgm.Enabled, pgm.Action);

                    var after = persister.ReadPgm(Address);
                    Assert.True(after.Value && after.Enabled);
                    Assert.Equal(PgmAction.CloseForPeriod, after.Action);
                }
            }
        }

        [Fact]
        public void ReadsArchiveRecordsAndSkipsEmptyOnes()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                // запись 1: 15.03.24 09:30:45, прибор 1, объект 12, протокол 1, атрибут 1, код 401, раздел 1, пользователь 2
                var record = new byte[] { 0, 1, 15, 3, 24, 9, 30, 45, 255, 255, 255, 255, 255, 255, 1, 0, 12, 1, 1, 0x01, 0x91, 1, 2, 0, 20, 0, 0, 125, 0, 0 };
                var words = Telmevio.Mitano.Configuration.BitUtils.BytesToUShorts(record);
                Array.Copy(words, 0, dev.Input, 15, 15);
                for (int i = 0; i < 15; i++) dev.Input[i] = 0xFFFF;
                dev.Holding[25] = 2;
                using (var channel = Connect(sim))
                {
                    var persister = new MITANO432PEBefore126Rs485Persister(channel);
                    var items = persister.ReadArchive(Address, 0, 2).ToArray();

                    Assert.Single(items);
                    Assert.Equal(1, items[0].Index);
                    Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 45), items[0].Registered);
                    Assert.Equal(0x0191, items[0].Code);
                    Assert.Equal(2, items[0].ZoneOrUser);
                    Assert.Equal(1, persister.ReadLastRecordIndex(Address));
                }
            }
        }

        [Fact]
        public void SavesConfigurationFileWithTheNamesTheLoaderReads()
        {
            // loading runs through Device.ReadXml, whose error branch shows a WPF message box: checked by reading only
            var file = Path.GetTempFileName();
            try
            {
                using (var sim = new DeviceSimulator())
                {
                    AddDevice(sim);
                    using (var channel = Connect(sim))
                    {
                        var device = NewDevice();
                        device.GeneralInfo.Number = 321;
                        device.ConnectionProperties.PrimaryServerIp = device.ConnectionProperties.BackupServerIp = IPAddress.Loopback;
                        device.ConnectionProperties.EthernetIp = device.ConnectionProperties.EthernetMask = device.ConnectionProperties.EthernetGetway = IPAddress.Any;
                        device.ConnectionProperties.MacAddr = new byte[] { 9, 9, 9, 9, 9, 9 };
                        device.Keys[0].Functions = KeyFunctions.ForcedRemove;
                        device.PgmOut1.PeriodSeconds = 300;
                        new MITANO432PEBefore126Rs485Persister(channel).SaveToFile(device, file);

                        var xml = System.Xml.Linq.XDocument.Load(file).Root;
                        Assert.Equal("DeviceMITANO432PEBefore126", xml.Name.LocalName);
                        Assert.Equal("321", xml.Element("GeneralInfo").Element("Number").Value);
                        Assert.Equal("ForcedRemove", xml.Element("Keys").Elements("Key").First().Element("Functions").Value);
                        Assert.Equal(300, ConfigFile.ReadPart<PgmOut>(file, "PgmOut1").PeriodSeconds);
                    }
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
