using System;
using System.Linq;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.BolidS2000pp.Configuration.DataAccess;
using Telmevio.BolidS2000pp.Configuration.Domain;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Xunit;

namespace Configurator.Tests.BolidS2000pp
{
    public class BolidS2000ppPersisterTests
    {
        private const byte Address = 3;

        [Fact]
        public void ReadsZonesArmsAZoneAndReadsAnEvent()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.BolidS2000PP, new Version(1, 0));
                dev.Holding[46144] = 4; dev.Holding[46145] = 8; dev.Holding[46146] = 2; dev.Holding[46147] = 16;
                dev.Holding[40001] = 0x6D00;
                dev.Holding[46160] = 5; dev.Holding[46161] = 1;
                // событие 5: номер, длина 1 + 8, код 0x18, дата 09:30:15 12.03.24
                dev.Holding[47035] = 5; dev.Holding[47036] = 0x0918; dev.Holding[47037] = 0x0B06;
                dev.Holding[47038] = 0x091E; dev.Holding[47039] = 0x0F0C; dev.Holding[47040] = 0x0318;
                var persister = new BolidS2000ppRs485Persister(channel);

                var general = persister.ReadGeneralInfo(Address, out var state);
                persister.WriteZoneState(Address, 2, 0x18);
                var zones = persister.ReadZonesConfigurations(Address, 0, general.ZonesMaxCount);
                var numbers = persister.ReadArchiveNewAndOldEventNum(Address);
                var item = persister.ReadArchiveEvent(Address, numbers[0]);

                Assert.Equal(8, general.ZonesMaxCount);
                Assert.Equal(2, general.SectionsMaxCount);
                Assert.Equal(new byte[] { 0x6D, 0 }, zones[1].Status);
                Assert.Equal(new byte[] { 0, 0x18 }, zones[2].Status);
                Assert.Equal(8, zones.Length);
                Assert.Equal(5, item.Number);
                Assert.Equal(0x18, item.Code);
                Assert.Equal(new DateTime(2024, 3, 12, 9, 30, 15), item.Attributes.Single(a => a.Key == ArchiveItem.ArchiveAttributes.Date).Value);
            }
        }

        [Fact]
        public void SynchronizesClockAndClearsArchive()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.BolidS2000PP, new Version(1, 0));
                var persister = new BolidS2000ppRs485Persister(channel);
                var device = new DeviceBolidS2000pp(new Rs485DeviceInfo(Address, DevicesTypes.BolidS2000PP, new Version(1, 0)));

                persister.WriteCurrentDateTime(device);
                persister.ClearArchive(Address);

                Assert.True(Math.Abs((persister.ReadCurrentState(Address).CurrentDateTime - DateTime.Now).TotalSeconds) < 5);
                Assert.Equal(1, dev.Holding[46172]);
            }
        }
    }
}
