using System;
using System.IO;
using System.Net;
using System.Text;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.SdzV3.Configuration.DataAccess;
using Telmevio.SdzV3.Configuration.Domain;
using Telmevio.SdzV3.Configuration.ViewModel;
using Xunit;
using Map = Telmevio.SdzV3.Configuration.DataAccess.SDZRs485Persister.RegisterMap;

namespace Configurator.Tests.Software
{
    public class SdzTests
    {
        private const byte Address = 7;
        private static readonly Version Version = new Version(3, 1, 0, 0);

        private static void PutAscii(ushort[] registers, int start, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            for (var i = 0; i < bytes.Length; i += 2)
                registers[start + i / 2] = (ushort)((bytes[i] << 8) | (i + 1 < bytes.Length ? bytes[i + 1] : 0));
        }

        private static DeviceSDZ NewDevice()
        {
            return new DeviceSDZ(new Rs485DeviceInfo(Address, DevicesTypes.SDZ, Version));
        }

        [Fact]
        public void WritesConfigurationAndReadsItBack()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                sim.Add(Address, DevicesTypes.SDZ, Version);
                var persister = new SDZRs485Persister(channel);
                var device = NewDevice();
                var g = device.GeneralInfo;
                g.Id = 1234; g.PrimaryServerIP = IPAddress.Parse("10.1.2.3"); g.PrimaryServerPort = 5020;
                g.SecondaryServerIP = IPAddress.Parse("192.168.0.9"); g.SecondaryServerPort = 5021;
                g.SimApn = "internet.example"; g.SimLogin = "user"; g.SimPassword = "secret";
                g.GPSLatHi = 55; g.GPSLatLow = 7512; g.GPSLongHi = 37; g.GPSLongLow = 6173;
                g.SendRetryCount = 3; g.SendRetryInterval = 300; g.LowPingBatteryLvl = 20; g.PingInterval = 4;
                g.HighDataCollectingBatteryLvl = 50; g.FrameCollectingInterval = 600; g.DataCollectingInterval = 60;
                g.DataCollectingPeriod = 3600; g.Shunt = 75; g.DoorControlEnable = true; g.DoorControllerType = 1;
                g.AlarmsEnableMask = 0x35; g.HighPotentialValue = -0.5; g.HighPotentialTimePerDay = 180;

                persister.WriteGeneralInfo(device);
                var read = persister.ReadGeneralInfo(Address, out var state);

                Assert.Equal(1234, read.Id);
                Assert.Equal(IPAddress.Parse("10.1.2.3"), read.PrimaryServerIP);
                Assert.Equal(5020, read.PrimaryServerPort);
                Assert.Equal(IPAddress.Parse("192.168.0.9"), read.SecondaryServerIP);
                Assert.Equal(5021, read.SecondaryServerPort);
                Assert.Equal("internet.example", read.SimApn);
                Assert.Equal("user", read.SimLogin);
                Assert.Equal("secret", read.SimPassword);
                Assert.Equal(new ushort[] { 55, 7512, 37, 6173 }, new[] { read.GPSLatHi, read.GPSLatLow, read.GPSLongHi, read.GPSLongLow });
                Assert.Equal(new ushort[] { 3, 300, 20, 4, 50, 600, 60, 3600, 75 },
                    new[] { read.SendRetryCount, read.SendRetryInterval, read.LowPingBatteryLvl, read.PingInterval, read.HighDataCollectingBatteryLvl,
                        read.FrameCollectingInterval, read.DataCollectingInterval, read.DataCollectingPeriod, read.Shunt });
                Assert.True(read.DoorControlEnable);
                Assert.Equal(1, read.DoorControllerType);
                Assert.Equal(0x35, read.AlarmsEnableMask);
                Assert.Equal(-0.5, read.HighPotentialValue);
                Assert.Equal(180, read.HighPotentialTimePerDay);
                Assert.NotNull(state);
            }
        }

        [Fact]
        public void ReadsLiveState()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SDZ, Version);
                dev.Input[0] = 87; dev.Input[1] = 1250; dev.Input[2] = 0xFFFF; dev.Input[3] = 2; dev.Input[4] = 11; dev.Input[5] = 0x5;
                PutAscii(dev.Input, 6, "89701010000000000001");
                PutAscii(dev.Input, 16, "Operator");
                dev.Input[24] = 2237; dev.Input[25] = 0x0102; dev.Input[26] = 2047; dev.Input[28] = 2047 + 190;
                dev.Input[30] = 0x6650; dev.Input[31] = 0x0000; dev.Input[34] = 14; dev.Input[35] = 0x3;
                dev.Input[36] = unchecked((ushort)-125); dev.Input[37] = 0x2; dev.Input[38] = 1;

                var state = new SDZRs485Persister(channel).ReadCurrentState(Address);

                Assert.Equal(87, state.BatteryLvl);
                Assert.Equal(1250, state.BatteryVoltage);
                Assert.Null(state.GSMLvl);
                Assert.Equal(2, state.GsmStatus);
                Assert.Equal(11, state.LastGsmError);
                Assert.Equal(NetworkTypes.Gprs | NetworkTypes.Ethernet, state.NetworkTypesFlags);
                Assert.Equal("89701010000000000001", state.SimCcid);
                Assert.Equal("Operator", state.SimOperatorName);
                Assert.Equal(2237, state.ZpVal);
                Assert.Equal(1, state.ZpvalMinusCount);
                Assert.Equal(2, state.ZpvalPlusCount);
                Assert.Equal(0x66500000u, state.CurrentTime);
                Assert.Equal(14, state.State);
                Assert.Equal(3, state.IsDoorOpened);
                Assert.Equal(-12.5, state.Temperature);
                Assert.Equal(2, state.ControlMask);
                Assert.Equal(1, state.ServiceModeEnable);
                Assert.Equal(1.0, AdcConverters.AdcToVoltage(state.ZpVal, AdcConverters.ScaleTypes.UPotential));
            }
        }

        [Fact]
        public void RelayRestartServiceModeAndClockGoToTheirRegisters()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SDZ, Version);
                var persister = new SDZRs485Persister(channel);
                var device = NewDevice();

                device.GeneralInfo.ControlRegister |= 0x0002;
                persister.WriteControlRegister(device);
                Assert.Equal(0x0002, dev.Holding[Map.ControlRegister]);

                device.GeneralInfo.ControlRegister |= 0x0004;
                persister.WriteControlRegister(device);
                Assert.Equal(0x0006, dev.Holding[Map.ControlRegister]);

                device.GeneralInfo.ServiceModeEnable = 1;
                persister.WriteServiceModeRegisters(device);
                Assert.Equal(1, dev.Holding[Map.ServiceModeEnable]);

                var read = persister.ReadGeneralInfo(Address, out _);
                Assert.Equal(0x0006, read.ControlRegister);
                Assert.Equal(1, read.ServiceModeEnable);

                var before = DateTime.Now;
                persister.WriteCurrentDateTime(device);
                var h = dev.Holding;
                var written = new DateTime(2000 + h[Map.Clock + 6], h[Map.Clock + 5], h[Map.Clock + 4], h[Map.Clock], h[Map.Clock + 1], h[Map.Clock + 2]);
                Assert.InRange((written - before).TotalSeconds, -1, 3);
                Assert.Equal((int)written.DayOfWeek + 1, h[Map.Clock + 3]);
            }
        }

        [Fact]
        public void NewAddressIsWrittenToRegister3AndUsedAfterwards()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SDZ, Version);
                var device = NewDevice();
                device.GeneralInfo.Id = 55;
                device.NewAddress = 12;

                new SDZRs485Persister(channel).WriteGeneralInfo(device);

                Assert.Equal(12, dev.Holding[Map.Address]);
                Assert.Equal(12, device.DeviceInfo.Address);
                Assert.Equal(55, dev.Holding[Map.Id]);
            }
        }

        [Fact]
        public void SavesConfigurationToFileAndLoadsIt()
        {
            var file = Path.GetTempFileName();
            try
            {
                var device = NewDevice();
                var g = device.GeneralInfo;
                g.Id = 77; g.PrimaryServerIP = IPAddress.Parse("10.0.0.1"); g.SecondaryServerIP = IPAddress.Parse("10.0.0.2");
                g.SimApn = "apn"; g.SimLogin = "l"; g.SimPassword = "p"; g.Shunt = 150; g.DoorControllerType = 1; g.AlarmsEnableMask = 0x11;
                DeviceSDZ loaded;
                using (var sim = new DeviceSimulator())
                using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
                {
                    var persister = new SDZRs485Persister(channel);
                    persister.SaveToFile(device, file);
                    loaded = persister.LoadFromFile(file);
                }

                Assert.Equal(77, loaded.GeneralInfo.Id);
                Assert.Equal(IPAddress.Parse("10.0.0.2"), loaded.GeneralInfo.SecondaryServerIP);
                Assert.Equal("apn", loaded.GeneralInfo.SimApn);
                Assert.Equal(150, loaded.GeneralInfo.Shunt);
                Assert.Equal(1, loaded.GeneralInfo.DoorControllerType);
                Assert.Equal(0x11, loaded.GeneralInfo.AlarmsEnableMask);
                Assert.Equal(Address, loaded.DeviceInfo.Address);
                Assert.Equal(DevicesTypes.SDZ, loaded.DeviceInfo.Type);
                Assert.Equal(Version, loaded.DeviceInfo.SoftwareVersion);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CoordinateWithAShortFractionKeepsItsValue()
        {
            var general = new GeneralInfo();
            var model = new GeneralInfoViewModel(general, null) { GPSLat = "55.5", GPSLong = "37.25" };

            Assert.Equal(55, general.GPSLatHi);
            Assert.Equal(5000, general.GPSLatLow);
            Assert.Equal(2500, general.GPSLongLow);
            Assert.Equal("55.5000", model.GPSLat);
        }
    }
}
