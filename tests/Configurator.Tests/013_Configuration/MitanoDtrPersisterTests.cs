extern alias dtr;
using System;
using System.IO;
using System.Linq;
using System.Net;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using dtr::Telmevio.MitanoDtr.Configuration.DataAccess;
using dtr::Telmevio.MitanoDtr.Configuration.Domain;
using Xunit;

namespace Configurator.Tests.MitanoDtr
{
    public class MitanoDtrPersisterTests
    {
        private const byte Address = 3;

        private static SimulatedDevice AddDevice(DeviceSimulator sim)
        {
            var dev = sim.Add(Address, DevicesTypes.MITANODtr, new Version(1, 0));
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
        public void ReadsConfigurationFromDevice()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = AddDevice(sim).Holding;
                h[4] = 0; h[5] = 900; h[10] = 12; h[15] = 25; h[16] = 3; h[17] = 118; h[18] = 0x02;
                h[19] = 0x02 | 0x10 | 0x80; h[21] = 110; h[23] = 300; h[26] = 0x200 | 7;
                h[30] = 0x0001; h[47] = ('g' << 8) | 'p'; h[95] = 0x0001; h[96] = (10 << 8) | 1; h[97] = (2 << 8) | 3; h[98] = 6000;
                h[120] = (byte)ConnectionType.Sim2BackupServer << 8 | 2; h[122] = (byte)ConnectionType.Sim1PrimaryServer << 8 | 5; h[123] = 15;
                using (var channel = Connect(sim))
                {
                    var persister = new MitanoDtrRs485Persister(channel);
                    var general = persister.ReadGeneralInfo(Address, out var state);
                    var props = persister.ReadConnectionProperties(Address);
                    var channels = persister.ReadConnectionConfigurations(Address);

                    Assert.Equal(900u, general.Id);
                    Assert.Equal(12, general.Number);
                    Assert.True(general.IsSupplyPresenceControled && general.IsSoundAlertWhenLowBattery && general.IsSoundAlertWhenNoConnection);
                    Assert.False(general.IsSupplyVoltageControled || general.IsSoundAlertTamper);
                    Assert.Equal(11f, general.DischargeVoltage, 3);
                    Assert.Equal(300, general.GprsPingTimerSeconds);
                    Assert.True(general.IsJammDetectSilent && !general.IsJammDetectEnabled);
                    Assert.Equal(7, general.JammDetectSensivity);
                    Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 45), state.DateTime);
                    Assert.Equal(11.8f, state.SupplyVoltage, 3);
                    Assert.True(state.IsCaseOpen && !state.IsSupplyPresent);

                    Assert.True(props.UseSim2 && !props.UseSim1);
                    Assert.Equal("gp", props.Sim2Apn);
                    Assert.True(props.UseBackupServer && !props.UsePrimaryServer);
                    Assert.Equal(IPAddress.Parse("10.1.2.3"), props.PrimaryServerIp);
                    Assert.Equal(6000, props.PrimaryServerPort);

                    Assert.Equal(4, channels.Length);
                    Assert.Equal(ConnectionType.Sim2BackupServer, channels[0].ConnectionType);
                    Assert.Equal(0, channels[0].MinutesToSwitchToPrimaryChannel);
                    Assert.Equal(ConnectionType.Sim1PrimaryServer, channels[1].ConnectionType);
                    Assert.Equal(15, channels[1].MinutesToSwitchToPrimaryChannel);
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
                    var persister = new MitanoDtrRs485Persister(channel);
                    var device = new DeviceMitanoDtr(new Rs485DeviceInfo(Address, DevicesTypes.MITANODtr, new Version(1, 0)));
                    device.GeneralInfo.Password = 0x12345678;
                    device.GeneralInfo.IsSoundAlertAlarm220V = true;
                    device.GeneralInfo.IsJammDetectLampa1On = true;
                    device.GeneralInfo.JammDetectSensivity = 9;
                    persister.WriteGeneralInfo(device);

                    var props = device.ConnectionProperties;
                    props.UseSim1 = true; props.Sim1Apn = "internet"; props.Sim1Password = "pw";
                    props.UsePrimaryServer = true; props.PrimaryServerIp = IPAddress.Parse("192.168.0.7"); props.PrimaryServerPort = 5050;
                    props.BackupServerIp = IPAddress.Parse("192.168.0.8"); props.BackupServerPort = 5051;
                    persister.WriteConnectionProperties(Address, props);

                    device.ConnectionConfigurations[0].ConnectionType = ConnectionType.Sim1PrimaryServer;
                    device.ConnectionConfigurations[0].TriesCount = 3;
                    device.ConnectionConfigurations[0].MinutesToSwitchToPrimaryChannel = 99;
                    device.ConnectionConfigurations[3].ConnectionType = ConnectionType.Sim2PrimaryServer;
                    device.ConnectionConfigurations[3].MinutesToSwitchToPrimaryChannel = 60;
                    persister.WriteConnectionConfigurations(Address, device.ConnectionConfigurations);

                    var general = persister.ReadGeneralInfo(Address, out _);
                    Assert.Equal(0x12345678u, general.Password);
                    Assert.True(general.IsSoundAlertAlarm220V && general.IsJammDetectLampa1On);
                    Assert.Equal(9, general.JammDetectSensivity);

                    var readProps = persister.ReadConnectionProperties(Address);
                    Assert.Equal("internet", readProps.Sim1Apn);
                    Assert.Equal("pw", readProps.Sim1Password);
                    Assert.Equal(IPAddress.Parse("192.168.0.7"), readProps.PrimaryServerIp);
                    Assert.Equal(5050, readProps.PrimaryServerPort);
                    Assert.Equal(IPAddress.Parse("192.168.0.8"), readProps.BackupServerIp);
                    Assert.Equal(5051, readProps.BackupServerPort);

                    var channels = persister.ReadConnectionConfigurations(Address);
                    Assert.Equal(ConnectionType.Sim1PrimaryServer, channels[0].ConnectionType);
                    Assert.Equal(3, channels[0].TriesCount);
                    Assert.Equal(0, dev.Holding[121]);
                    Assert.Equal(ConnectionType.Sim2PrimaryServer, channels[3].ConnectionType);
                    Assert.Equal(60, channels[3].MinutesToSwitchToPrimaryChannel);
                }
            }
        }

        [Fact]
        public void SynchronizesTimeAndKeepsProgrammingMode()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new MitanoDtrRs485Persister(channel);
                    persister.SetProgrammingMode(Address, true);
                    Assert.Equal(1, dev.Holding[2]);

                    persister.WriteDateTime(Address, new DateTime(2026, 1, 2, 3, 4, 5));
                    Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), persister.ReadCurrentState(Address).DateTime);

                    persister.SetProgrammingMode(Address, false);
                    Assert.Equal(0, dev.Holding[2]);
                }
            }
        }

        [Fact]
        public void ReadsArchiveRecords()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                var record = new byte[] { 0, 1, 15, 3, 24, 9, 30, 45, 16, 3, 24, 9, 31, 0, 1, 0, 12, 1, 1, 0x01, 0x91, 1, 2, 1, 20, 0, 0, 125, 0, 0 };
                Array.Copy(Telmevio.Mitano.Configuration.BitUtils.BytesToUShorts(record), 0, dev.Input, 0, 15);
                dev.Holding[25] = 1;
                using (var channel = Connect(sim))
                {
                    var persister = new MitanoDtrRs485Persister(channel);
                    var items = persister.ReadArchive(Address, 0, 1).ToArray();

                    Assert.Single(items);
                    Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 45), items[0].Registered);
                    Assert.Equal(new DateTime(2024, 3, 16, 9, 31, 0), items[0].Transferred);
                    Assert.Equal(0x0191, items[0].Code);
                    Assert.Equal(0, persister.ReadLastRecordIndex(Address));
                }
            }
        }

        [Fact]
        public void SavesConfigurationFile()
        {
            // loading runs through GeneralInfo.ReadXml, whose error branch shows a WPF message box: checked by reading only
            var file = Path.GetTempFileName();
            try
            {
                var device = new DeviceMitanoDtr(new Rs485DeviceInfo(Address, DevicesTypes.MITANODtr, new Version(1, 0)));
                device.GeneralInfo.Number = 77;
                device.ConnectionProperties.Sim2Apn = "apn";
                device.ConnectionProperties.PrimaryServerIp = device.ConnectionProperties.BackupServerIp = IPAddress.Parse("1.2.3.4");
                device.ConnectionConfigurations[2].ConnectionType = ConnectionType.Sim2BackupServer;
                using (var sim = new DeviceSimulator())
                {
                    AddDevice(sim);
                    using (var channel = Connect(sim))
                    {
                        new MitanoDtrRs485Persister(channel).SaveToFile(device, file);

                        var xml = System.Xml.Linq.XDocument.Load(file).Root;
                        Assert.Equal("DeviceMitanoDtr", xml.Name.LocalName);
                        Assert.Equal("77", xml.Element("GeneralInfo").Element("Number").Value);
                        Assert.Equal(4, xml.Element("ConnectionConfigurations").Elements().Count());
                        Assert.Contains("Sim2BackupServer", xml.Element("ConnectionConfigurations").Value);
                    }
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SavesAFreshDeviceWhoseServerAddressesWereNeverSet()
        {
            var file = Path.GetTempFileName();
            try
            {
                var device = new DeviceMitanoDtr(new Rs485DeviceInfo(Address, DevicesTypes.MITANODtr, new Version(1, 0)));
                using (var sim = new DeviceSimulator())
                {
                    AddDevice(sim);
                    using (var channel = Connect(sim))
                    {
                        new MitanoDtrRs485Persister(channel).SaveToFile(device, file);

                        var props = System.Xml.Linq.XDocument.Load(file).Root.Element("ConnectionProperties");
                        Assert.Equal(IPAddress.None, IPAddress.Parse(props.Element("PrimaryServerIp").Value));
                        Assert.Equal(IPAddress.None, IPAddress.Parse(props.Element("BackupServerIp").Value));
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
