using System;
using System.Linq;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.BolidS2000pp.Configuration.DataAccess;
using Telmevio.BolidS2000pp.Configuration.Domain;
using Telmevio.BolidS2000pp.Configuration.ViewModel;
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
                dev.Holding[40001] = 0x6D00;
                var newest = dev.Archive.Records.Last();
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
                Assert.Equal(dev.Archive.Records.Count, numbers[0] - numbers[1] + 1);
                Assert.Equal(numbers[0], item.Number);
                Assert.Equal(newest.Code, item.Code);
                Assert.Equal(newest.Time, item.Attributes.Single(a => a.Key == ArchiveItem.ArchiveAttributes.Date).Value);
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

                var held = (uint)dev.Archive.Records.Count;
                persister.WriteCurrentDateTime(device);
                var before = persister.ReadArchiveRecordsCount(Address);
                persister.ClearArchive(Address);

                Assert.True(Math.Abs((persister.ReadCurrentState(Address).CurrentDateTime - DateTime.Now).TotalSeconds) < 5);
                Assert.Equal(held, before);
                Assert.Equal(0u, persister.ReadArchiveRecordsCount(Address));
                Assert.Equal(new ushort[] { 0, 0 }, persister.ReadArchiveNewAndOldEventNum(Address));
            }
        }

        /// <summary>
        /// Событие в памяти прибора: номер, длина (код и атрибуты), код, атрибуты - по 7 регистров с 47000
        /// </summary>
        private static void SetEvent(SimulatedDevice dev, ushort number, byte code, params byte[] attributes)
        {
            var bytes = new byte[14];
            bytes[0] = (byte)(number >> 8); bytes[1] = (byte)number; bytes[2] = (byte)(attributes.Length + 1); bytes[3] = code;
            attributes.CopyTo(bytes, 4);
            for (int i = 0; i < 7; i++)
                dev.Holding[47000 + number % 1024 * 7 + i] = (ushort)((bytes[2 * i] << 8) | bytes[2 * i + 1]);
        }

        [Fact]
        public void PollsSectionAndZoneStatesAndClockAfterArmingAndDisarming()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.BolidS2000PP, new Version(1, 0));
                dev.Holding[46144] = 4; dev.Holding[46145] = 8; dev.Holding[46146] = 4; dev.Holding[46147] = 16;
                dev.Holding[44098] = 0x6D00;
                // 14:31:02 09.11.25
                dev.Holding[46176] = 0x0E1F; dev.Holding[46177] = 0x0209; dev.Holding[46178] = 0x0B19;
                var persister = new BolidS2000ppRs485Persister(channel);

                var general = persister.ReadGeneralInfo(Address, out var clock);
                var sections = persister.ReadSectionsConfigurations(Address, 0, general.SectionsMaxCount);
                persister.WriteSectionState(Address, 2, 0x18);
                persister.WriteSectionState(Address, 3, 0x6D);
                persister.WriteZoneState(Address, 5, 0x6D);
                // опрос перечитывает каждый непрерывный диапазон номеров
                var polledSections = persister.ReadSectionsConfigurations(Address, 2, 2);
                var polledZones = persister.ReadZonesConfigurations(Address, 4, 3);

                Assert.Equal(4, sections.Length);
                Assert.Equal(new byte[] { 0x6D, 0 }, sections[2].Status);
                Assert.Equal(new[] { 2, 3 }, polledSections.Select(s => s.Number));
                Assert.Equal(new byte[] { 0, 0x18 }, polledSections[0].Status);
                Assert.Equal(new byte[] { 0, 0x6D }, polledSections[1].Status);
                Assert.Equal(5, polledZones[1].Number);
                Assert.Equal(new byte[] { 0, 0x6D }, polledZones[1].Status);
                Assert.Equal(new byte[] { 0, 0 }, polledZones[2].Status);
                Assert.Equal(new DateTime(2025, 11, 9, 14, 31, 2), clock.CurrentDateTime);
            }
        }

        [Fact]
        public void PollsNewEventsWithTheirText()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.BolidS2000PP, new Version(1, 0));
                SetEvent(dev, 1023, 0x6D, 3, 2, 0, 5);
                SetEvent(dev, 1024, 0x18, 11, 6, 9, 30, 15, 12, 3, 24);
                dev.Holding[46160] = 1024; dev.Holding[46161] = 1023;
                var persister = new BolidS2000ppRs485Persister(channel);

                // как опрос архива: от старого до нового, затем только новые
                var numbers = persister.ReadArchiveNewAndOldEventNum(Address);
                var first = Enumerable.Range(numbers[1], numbers[0] - numbers[1] + 1)
                    .Select(n => new ArchiveItemViewModel(persister.ReadArchiveEvent(Address, (ushort)n))).ToArray();
                SetEvent(dev, 1025, 0x03);
                dev.Holding[46160] = 1025;
                numbers = persister.ReadArchiveNewAndOldEventNum(Address);
                var next = Enumerable.Range(numbers[1], numbers[0] - numbers[1] + 1).Where(n => n > 1024)
                    .Select(n => new ArchiveItemViewModel(persister.ReadArchiveEvent(Address, (ushort)n))).ToArray();

                Assert.Equal(new[] { "Снята с охраны", "Взята на охрану" }, first.Select(e => e.Text));
                Assert.Equal("ZoneNumber 5", first[0].AttributesText);
                Assert.Equal(new DateTime(2024, 3, 12, 9, 30, 15), first[1].Time);
                Assert.Equal(1025, next.Single().Number);
                Assert.Equal("Тревога проникновения", next.Single().Text);
            }
        }

        [Fact]
        public void SkipsAnUnknownEventAttributeWholly()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.BolidS2000PP, new Version(1, 0));
                // атрибут 4 неизвестен, 4 байта значения; затем номер зоны
                SetEvent(dev, 6, 0x03, 4, 4, 1, 2, 3, 4, 3, 2, 0, 7);
                var persister = new BolidS2000ppRs485Persister(channel);

                var item = persister.ReadArchiveEvent(Address, 6);

                Assert.Equal((ushort)7, item.Attributes.Single().Value);
            }
        }
    }
}
