using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.SKZV110.Configuration.DataAccess;
using Telmevio.SKZV110.Configuration.Domain;
using Xunit;

namespace Configurator.Tests.MitanoStudio
{
    public class SkzV110Tests
    {
        private const byte Address = 4;
        private static readonly Version Version = new Version(1, 1);

        /// <summary>Строка ASCII в регистры: два символа на регистр, старший байт первый</summary>
        private static void PutAscii(ushort[] registers, int start, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            for (var i = 0; i < bytes.Length; i += 2)
                registers[start + i / 2] = (ushort)((bytes[i] << 8) | (i + 1 < bytes.Length ? bytes[i + 1] : 0));
        }

        private static DeviceSKZ NewDevice()
        {
            return new DeviceSKZ(new Rs485DeviceInfo(Address, DevicesTypes.SKZH110, Version));
        }

        [Fact]
        public void WritesConfigurationAndReadsItBack()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                sim.Add(Address, DevicesTypes.SKZH110, Version);
                var persister = new SKZRs485Persister(channel);
                var device = NewDevice();
                var g = device.GeneralInfo;
                g.ServerPort = 5021; g.Shunt = 50; g.SimApn = "apn.example"; g.SimLogin = "u"; g.SimPassword = "p";
                g.MaxClientMsgWaitTimeSec = 30; g.MaxClientConnectWaitTimeMin = 720; g.ElcounterImpulsesOnKwh = 1600;
                g.ElcounterStartKwh = 70001; g.TimeCounterPotentialMin = 15;

                persister.WriteGeneralInfo(device);
                var read = persister.ReadGeneralInfo(Address, out var state);

                Assert.Equal(5021, read.ServerPort);
                Assert.Equal(50, read.Shunt);
                Assert.Equal("apn.example", read.SimApn);
                Assert.Equal("u", read.SimLogin);
                Assert.Equal("p", read.SimPassword);
                Assert.Equal(30, read.MaxClientMsgWaitTimeSec);
                Assert.Equal(720, read.MaxClientConnectWaitTimeMin);
                Assert.Equal(1600, read.ElcounterImpulsesOnKwh);
                Assert.Equal(70001u, read.ElcounterStartKwh);
                Assert.Equal(15, read.TimeCounterPotentialMin);
                Assert.NotNull(state);
            }
        }

        [Fact]
        public void ReadsLiveState()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SKZH110, Version);
                dev.Input[2] = 99; dev.Input[3] = 1023; dev.Input[6] = unchecked((ushort)-12); dev.Input[11] = 1; dev.Input[13] = 3;
                PutAscii(dev.Input, 16, "89701010000000000002");
                PutAscii(dev.Input, 43, "10.0.0.5");
                dev.Input[42] = 1;
                dev.Holding[93] = 0; dev.Holding[94] = 1234;
                dev.Holding[100] = 1; dev.Holding[101] = 0;

                var state = new SKZRs485Persister(channel).ReadCurrentState(Address);

                Assert.Null(state.GsmLvl);
                Assert.Equal(-5.0, AdcConverters.AdcToPotential(state.SummPotentialVal));
                Assert.Equal(-12, state.Temperature);
                Assert.Equal(1, state.IsDoorOpened);
                Assert.Equal(3, state.GsmStatus);
                Assert.Equal("89701010000000000002", state.SimCcid);
                Assert.True(state.ClientConnected);
                Assert.Equal("10.0.0.5", state.ClientIpAddress);
                Assert.Equal(123.4, state.ElectricCounterInKwh);
                Assert.Equal(6553.6, state.OperatingTimeCounterPotential);
            }
        }

        [Fact]
        public void WritesControlServiceCounterAndClockRegisters()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SKZH110, Version);
                var persister = new SKZRs485Persister(channel);
                var device = NewDevice();
                device.GeneralInfo.ControlRegister = 0x0006;
                device.GeneralInfo.ServiceModeEnable = 1;
                device.GeneralInfo.ElcounterStartKwh = 0x00012345;

                persister.WriteControlRegister(device);
                persister.WriteServiceModeRegisters(device);
                persister.WriteElcounterStartKwh(device);
                var before = DateTime.Now;
                persister.WriteCurrentDateTime(device);

                Assert.Equal(0x0006, dev.Holding[4]);
                Assert.NotEqual(0, dev.Holding[104]);
                Assert.Equal(0x0001, dev.Holding[166]);
                Assert.Equal(0x2345, dev.Holding[167]);
                var written = new DateTime(2000 + dev.Holding[90], dev.Holding[89], dev.Holding[88], dev.Holding[84], dev.Holding[85], dev.Holding[86]);
                Assert.InRange((written - before).TotalSeconds, -1, 3);
                Assert.Equal((int)written.DayOfWeek + 1, dev.Holding[87]);
            }
        }

        [Fact]
        public void ReadsArchiveRecords()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var records = sim.Add(Address, DevicesTypes.SKZH110, Version).Archive.Records;
                var persister = new SKZRs485Persister(channel);

                var count = persister.ReadArchiveRecordsCount(Address);
                var items = persister.ReadArchive(Address, persister.ReadArchiveLastWrited(Address) - count + 1, count, 0).ToArray();

                Assert.Equal((uint)records.Count, count);
                Assert.Equal(Enumerable.Range(1, records.Count).Select(i => (uint)i), items.Select(i => i.Id));
                Assert.Equal(records.Select(r => r.Time), items.Select(i => i.MeasureTime));
                Assert.Equal(records.Select(r => r.Code), items.Select(i => (ushort)i.DeviceStatus));
                Assert.Equal(records.Select(r => r.Value), items.Select(i => i.Potential));
                Assert.False(items[0].HasErrors);
            }
        }

        [Fact]
        public void SavesConfigurationToFileAndLoadsIt()
        {
            var file = Path.GetTempFileName();
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            try
            {
                var device = NewDevice();
                device.GeneralInfo.Id = 12; device.GeneralInfo.ServerPort = 502; device.GeneralInfo.SimApn = "a";
                device.GeneralInfo.SimLogin = "l"; device.GeneralInfo.SimPassword = "p"; device.GeneralInfo.ElcounterStartKwh = 99;
                device.GeneralInfo.MaxClientMsgWaitTimeSec = 600;
                var persister = new SKZRs485Persister(channel);

                persister.SaveToFile(device, file);
                var loaded = persister.LoadFromFile(file);

                Assert.Equal(12, loaded.GeneralInfo.Id);
                Assert.Equal(502, loaded.GeneralInfo.ServerPort);
                Assert.Equal("a", loaded.GeneralInfo.SimApn);
                Assert.Equal(99u, loaded.GeneralInfo.ElcounterStartKwh);
                Assert.Equal(600, loaded.GeneralInfo.MaxClientMsgWaitTimeSec);
                Assert.Equal(DevicesTypes.SKZH110, loaded.DeviceInfo.Type);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
