using System;
using System.Net;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.SKZ.Configuration.DataAccess;
using Telmevio.SKZ.Configuration.Domain;
using Telmevio.SKZ.Configuration.ViewModel;
using Xunit;

namespace Configurator.Tests.SKZ
{
    public class SkzTests
    {
        private const byte Address = 3;
        private static readonly Version Version = new Version(1, 0);

        [Fact]
        public void WritesGeneralSettingsAndReadsThemBack()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SKZ, Version);
                var persister = new SKZRs485Persister(channel);
                var device = new DeviceSKZ(new Rs485DeviceInfo(Address, DevicesTypes.SKZ, Version));
                var g = device.GeneralInfo;
                g.Id = 42; g.PrimaryServerIP = IPAddress.Parse("203.0.113.10"); g.PrimaryServerPort = 9000;
                g.SecondaryServerIP = IPAddress.Parse("203.0.113.20"); g.SecondaryServerPort = 9001; g.GprsPingIntervalHours = 6;
                g.SimApn = "internet"; g.SimLogin = "gdata"; g.SimPassword = "secret"; g.PhonesQuantity = 2;
                g.GPSLatHi = 55; g.GPSLatLow = 7512; g.GPSLongHi = 37; g.GPSLongLow = 6178; g.AlarmsMask.Value = 0x0015;
                g.TimeCounterPotentialMin = -3; g.Shunt = 75; g.ElcounterStartKwh = 100000; g.Reserve21 = 0xBEEF;

                persister.WriteGeneralInfo(device);
                var read = persister.ReadGeneralInfo(Address);

                Assert.Equal(42, dev.Holding[2]);
                Assert.Equal(0xBEEF, dev.Holding[92]);
                Assert.Equal(42, read.Id);
                Assert.Equal(IPAddress.Parse("203.0.113.10"), read.PrimaryServerIP);
                Assert.Equal(9000, read.PrimaryServerPort);
                Assert.Equal(IPAddress.Parse("203.0.113.20"), read.SecondaryServerIP);
                Assert.Equal(9001, read.SecondaryServerPort);
                Assert.Equal(6, read.GprsPingIntervalHours);
                Assert.Equal("internet", read.SimApn);
                Assert.Equal("gdata", read.SimLogin);
                Assert.Equal("secret", read.SimPassword);
                Assert.Equal(2, read.PhonesQuantity);
                Assert.Equal(55, read.GPSLatHi);
                Assert.Equal(7512, read.GPSLatLow);
                Assert.Equal(37, read.GPSLongHi);
                Assert.Equal(6178, read.GPSLongLow);
                Assert.Equal(0x0015, read.AlarmsMask.Value);
                Assert.Equal(-3, read.TimeCounterPotentialMin);
                Assert.Equal(100000u, read.ElcounterStartKwh);
                Assert.Equal(0xBEEF, read.Reserve21);
            }
        }

        [Fact]
        public void InvalidIpOrApnIsRefused()
        {
            var info = new GeneralInfo(5) { SimApn = "internet" };
            var model = new GeneralInfoViewModel(info, null);

            model.PrimaryServerIP = null;
            model.SimApn = "  ";

            Assert.Equal(IPAddress.Loopback, info.PrimaryServerIP);
            Assert.NotNull(model[GeneralInfoViewModel.PrimaryServerIPPropertyName]);
            Assert.NotNull(model[GeneralInfoViewModel.SimAPNPropertyName]);
            Assert.True(model.HasErrors);

            model.PrimaryServerIP = IPAddress.Parse("198.51.100.7");
            model.SimApn = "apn";

            Assert.False(model.HasErrors);
            Assert.Equal(IPAddress.Parse("198.51.100.7"), info.PrimaryServerIP);
            Assert.True(model.IsDirty);
        }

        [Fact]
        public void CoordinateWithFewerThanFourDecimalsKeepsItsValue()
        {
            var info = new GeneralInfo();
            var model = new GeneralInfoViewModel(info, null);

            model.GPSLat = "55.75";
            model.GPSLong = "37,05";

            Assert.Equal(55, info.GPSLatHi);
            Assert.Equal(7500, info.GPSLatLow);
            Assert.Equal("55.7500", model.GPSLat);
            Assert.Equal(37, info.GPSLongHi);
            Assert.Equal(500, info.GPSLongLow);
            Assert.Equal("37.0500", model.GPSLong);
        }

        [Fact]
        public void AlarmBitsChangeTheMaskAndMarkItDirty()
        {
            var info = new GeneralInfo();
            var model = new GeneralInfoViewModel(info, null);

            model.AlarmsMask.DoorOpen = true;
            model.AlarmsMask.Fire = true;

            Assert.Equal(0x0014, info.AlarmsMask.Value);
            Assert.True(model.IsDirty);
        }
    }
}
