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

        /// <summary>Запись архива СКЗ: 28 байт (id, батарея, GSM, статус, потенциал, напряжение, ток, время замера, время отправки, отправлена)</summary>
        private static byte[] Record(uint id, byte status, ushort potential, DateTime time, bool sent)
        {
            var r = new List<byte>(BitConverter.GetBytes(id)) { 80, 15, status };
            r.AddRange(BitConverter.GetBytes(potential));
            r.AddRange(BitConverter.GetBytes((ushort)2100));
            r.AddRange(BitConverter.GetBytes((ushort)2200));
            r.AddRange(new[] { (byte)time.Second, (byte)time.Minute, (byte)time.Hour, (byte)1, (byte)time.Day, (byte)time.Month, (byte)(time.Year - 2000) });
            r.AddRange(Enumerable.Repeat((byte)0, 7));
            r.Add((byte)(sent ? 1 : 0));
            return r.ToArray();
        }

        /// <summary>Устройство отдаёт записи архива кадром 0x28: 4 байта заголовка, затем записи по 28 байт</summary>
        private static void ServeArchive(SimulatedDevice dev, DateTime[] records)
        {
            dev.Input[17] = (ushort)records.Length;
            dev.Input[19] = (ushort)records.Length;
            dev.OtherProtocol = pdu =>
            {
                var start = (int)(((uint)pdu[4] << 24) | ((uint)pdu[5] << 16) | ((uint)pdu[6] << 8) | pdu[7]);
                var reply = new List<byte> { 0x28, 0, 0, 32 };
                for (var i = 0; i < pdu[8]; i++)
                    reply.AddRange(Record((uint)(start + i), (byte)(i % 2 == 0 ? 1 : 2), (ushort)(2047 + 190 * (start + i)), records[start + i - 1], false));
                reply[1] = (byte)((reply.Count - 1) >> 8);
                reply[2] = (byte)(reply.Count - 1);
                return reply.ToArray();
            };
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
            var t0 = new DateTime(2024, 6, 2, 8, 30, 0);
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SKZH110, Version);
                ServeArchive(dev, new[] { t0, t0.AddHours(1) });
                var persister = new SKZRs485Persister(channel);

                var count = persister.ReadArchiveRecordsCount(Address);
                var items = persister.ReadArchive(Address, 1, count, 0).ToArray();

                Assert.Equal(2u, count);
                Assert.Equal(new uint[] { 1, 2 }, items.Select(i => i.Id));
                Assert.Equal(t0.AddHours(1), items[1].MeasureTime);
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
