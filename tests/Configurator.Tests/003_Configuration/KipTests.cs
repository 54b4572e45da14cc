using System;
using System.Collections.Generic;
using System.Linq;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Kip.Configuration.DataAccess;
using Telmevio.Kip.Configuration.Domain;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Xunit;

namespace Configurator.Tests.Kip
{
    public class KipTests
    {
        private const byte Address = 7;
        private static readonly Version Version = new Version(1, 26);

        private static byte[] Record(uint id, byte status, ushort potential, DateTime time)
        {
            var r = new List<byte>(BitConverter.GetBytes(id)) { 90, 20, status };
            r.AddRange(BitConverter.GetBytes(potential));
            r.AddRange(BitConverter.GetBytes((ushort)100));
            r.AddRange(BitConverter.GetBytes((ushort)5));
            r.AddRange(new[] { (byte)time.Second, (byte)time.Minute, (byte)time.Hour, (byte)1, (byte)time.Day, (byte)time.Month, (byte)(time.Year - 2000) });
            r.AddRange(Enumerable.Repeat((byte)0, 7));
            r.Add(0);
            return r.ToArray();
        }

        /// <summary>Устройство отдаёт записи архива кадром 0x28: 4 байта заголовка, затем записи по 28 байт</summary>
        private static SimulatedDevice AddKip(DeviceSimulator sim, params DateTime[] records)
        {
            var dev = sim.Add(Address, DevicesTypes.KipLora, Version);
            dev.Input[17] = (ushort)records.Length;
            dev.Input[19] = (ushort)records.Length;
            dev.Input[29] = 0x3031;
            dev.OtherProtocol = pdu =>
            {
                var start = (int)(((uint)pdu[4] << 24) | ((uint)pdu[5] << 16) | ((uint)pdu[6] << 8) | pdu[7]);
                var reply = new List<byte> { 0x28, 0, 8, 32 };
                for (int i = 0; i < pdu[8]; i++)
                    reply.AddRange(Record((uint)(start + i), (byte)(i % 2 == 0 ? 3 : 4), (ushort)(2047 + start + i), records[start + i - 1]));
                reply[1] = (byte)((reply.Count - 1) >> 8);
                reply[2] = (byte)(reply.Count - 1);
                return reply.ToArray();
            };
            return dev;
        }

        [Fact]
        public void WritesGeneralInfoAndReadsItBack()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                AddKip(sim);
                var info = new Rs485DeviceInfo(Address, DevicesTypes.KipLora, Version);
                var persister = new KipRs485Persister(channel, info);
                var device = new DeviceKip(info);
                var g = device.GeneralInfo;
                g.Id = 123456; g.GpsLatHi = 55; g.GpsLatLow = 751234; g.DataCollectingInterval = 60; g.AlarmsEnableMask = 0x45;
                g.HighPotentialAlarmValue = 3000; g.TubeName = "Труба-1"; g.TubeKilometer = 12.5f; g.SendRetryCount = 3;
                g.DocumentSerialNumber = "AB12"; g.DocumentBuildDate = new DateTime(2024, 5, 17);

                persister.WriteGeneralInfo(device);
                var read = persister.ReadGeneralInfo(Address, out var state);

                Assert.Equal(123456u, read.Id);
                Assert.Equal(55, read.GpsLatHi);
                Assert.Equal(751234u, read.GpsLatLow);
                Assert.Equal(60, read.DataCollectingInterval);
                Assert.Equal(0x45, read.AlarmsEnableMask);
                Assert.Equal(3000, read.HighPotentialAlarmValue);
                Assert.Equal("Труба-1", read.TubeName);
                Assert.Equal(12.5f, read.TubeKilometer);
                Assert.Equal(3, read.SendRetryCount);
                Assert.Equal("AB12", read.DocumentSerialNumber);
                Assert.Equal(new DateTime(2024, 5, 17), read.DocumentBuildDate);
                Assert.NotNull(state);
            }
        }

        [Fact]
        public void ReadsArchiveRecordsThroughExtendedFrame()
        {
            var t0 = new DateTime(2024, 3, 1, 10, 0, 0);
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                AddKip(sim, t0, t0.AddHours(1), t0.AddHours(2));
                var persister = new KipRs485Persister(channel, new Rs485DeviceInfo(Address, DevicesTypes.KipLora, Version));

                Assert.Equal(3u, persister.ReadArchiveLastWrited(Address));
                var items = persister.ReadArchive(Address, 1, 3, 0).ToArray();

                Assert.Equal(new uint[] { 1, 2, 3 }, items.Select(i => i.RecordNum));
                Assert.Equal(t0.AddHours(2), items[2].MeasureTime);
                Assert.Equal(2047 + 2, items[1].Potential);
                Assert.Equal(KipStatus.IsDoorOpen | KipStatus.V220IsAvailable, items[0].DeviceStatus);
            }
        }
    }
}
