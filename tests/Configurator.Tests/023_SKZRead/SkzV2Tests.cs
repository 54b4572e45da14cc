using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.SKZV2.Configuration.DataAccess;
using Telmevio.SKZV2.Configuration.Domain;
using Telmevio.SKZV2.Configuration.View;
using Telmevio.SKZV2.Configuration.ViewModel;
using Xunit;

namespace Configurator.Tests.SKZRead
{
    public class SkzV2Tests
    {
        private const byte Address = 9;
        private static readonly Version Version = new Version(2, 0);

        /// <summary>Строка ASCII в регистры: два символа на регистр, старший байт первый</summary>
        internal static void PutAscii(ushort[] registers, int start, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            for (var i = 0; i < bytes.Length; i += 2)
                registers[start + i / 2] = (ushort)((bytes[i] << 8) | (i + 1 < bytes.Length ? bytes[i + 1] : 0));
        }

        /// <summary>Запись архива СКЗ: 28 байт (id, батарея, GSM, статус, потенциал, напряжение, ток, время замера, время отправки, отправлена)</summary>
        internal static byte[] Record(uint id, byte status, ushort potential, DateTime time, bool sent)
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
        internal static void ServeArchive(SimulatedDevice dev, DateTime[] records)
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
            return (DeviceSKZ)Activator.CreateInstance(typeof(DeviceSKZ), new object[] { new Rs485DeviceInfo(Address, DevicesTypes.SKZH120, Version) });
        }

        [Fact]
        public void WritesConfigurationAndReadsItBack()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                sim.Add(Address, DevicesTypes.SKZH120, Version);
                var persister = new SKZRs485Persister(channel);
                var device = NewDevice();
                var g = device.GeneralInfo;
                g.Id = 321; g.ServerPort = 5020; g.DataCollectingInterval = 30; g.Shunt = 75; g.SimApn = "internet.example";
                g.SimLogin = "user"; g.SimPassword = "pass"; g.DoorControlEnable = true; g.DoorControllerTypeNew = 1;
                g.ElcounterImpulsesOnKwh = 70000; g.ElcounterStartKwh = 123456; g.TimeCounterPotentialMin = 2100;
                g.MaxClientMsgWaitTimeSec = 60; g.MaxClientConnectWaitTimeMin = 1440;

                persister.WriteGeneralInfo(device);
                var read = persister.ReadGeneralInfo(Address, out var state);

                Assert.Equal(321, read.Id);
                Assert.Equal(5020, read.ServerPort);
                Assert.Equal(30, read.DataCollectingInterval);
                Assert.Equal(75, read.Shunt);
                Assert.Equal("internet.example", read.SimApn);
                Assert.Equal("user", read.SimLogin);
                Assert.Equal("pass", read.SimPassword);
                Assert.True(read.DoorControlEnable);
                Assert.Equal(1, read.DoorControllerType);
                Assert.Equal(70000u, read.ElcounterImpulsesOnKwh);
                Assert.Equal(123456u, read.ElcounterStartKwh);
                Assert.Equal(2100, read.TimeCounterPotentialMin);
                Assert.Equal(60, read.MaxClientMsgWaitTimeSec);
                Assert.Equal(1440, read.MaxClientConnectWaitTimeMin);
                Assert.NotNull(state);
            }
        }

        [Fact]
        public void NewAddressSetInTheViewIsWrittenToRegister3AndUsedAfterwards()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SKZH120, Version);
                var device = NewDevice();
                device.GeneralInfo.SimApn = "apn";
                // the address path of the view model needs no presenter: one made without its constructor (which needs the WPF host)
                var model = new DeviceSKZViewModel(device, (SKZPresenter)FormatterServices.GetUninitializedObject(typeof(SKZPresenter)));
                model.NewAddress = "12";
                Assert.True(model.IsDirty);

                new SKZRs485Persister(channel).WriteGeneralInfo((DeviceSKZ)model);

                Assert.Equal(12, dev.Holding[3]);
                Assert.Equal(12, device.DeviceInfo.Address);
                Assert.Equal(0x6170, dev.Holding[25]);
            }
        }

        [Fact]
        public void ReadsLiveState()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SKZH120, Version);
                dev.Input[0] = 87; dev.Input[1] = 1250; dev.Input[2] = 20; dev.Input[3] = 2047;
                dev.Input[6] = 0x1402; dev.Input[7] = 5; dev.Input[11] = 1; dev.Input[12] = 1; dev.Input[14] = 1; dev.Input[15] = 1;
                PutAscii(dev.Input, 16, "89701010000000000001");
                PutAscii(dev.Input, 26, "Operator");
                dev.Holding[84] = 13; dev.Holding[85] = 45; dev.Holding[86] = 10; dev.Holding[88] = 17; dev.Holding[89] = 5; dev.Holding[90] = 24;
                dev.Holding[93] = 1; dev.Holding[94] = 5; dev.Holding[95] = 7;
                dev.Holding[98] = 0; dev.Holding[99] = 3600;

                var state = new SKZRs485Persister(channel).ReadCurrentState(Address);

                Assert.Equal(87, state.BatteryLvl);
                Assert.Equal(1250, state.BatteryVoltage);
                Assert.Equal((ushort?)20, state.GSMLvl);
                Assert.Equal(22.5, state.Temperature);
                Assert.Equal(1, state.IsDoorOpened);
                Assert.Equal(1, state.ServiceModeEnable);
                Assert.True(state.V220IsAvailable);
                Assert.True(state.IsBatteryCharging);
                Assert.Equal("89701010000000000001", state.SimCCID);
                Assert.Equal("Operator", state.OperatorName);
                Assert.Equal(new DateTime(2024, 5, 17, 13, 45, 10), state.CurrentDateTime);
                Assert.Equal(65541u, state.ElectricCounterInKwh);
                Assert.Equal(7, state.ElectricCounterInKwhAfterPoint);
                Assert.Equal(3600u, state.OperatingTimeCounter220V);
            }
        }

        [Fact]
        public void ReadsArchiveRecords()
        {
            var t0 = new DateTime(2024, 3, 1, 10, 0, 0);
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SKZH120, Version);
                ServeArchive(dev, new[] { t0, t0.AddMinutes(1), t0.AddMinutes(2) });
                var persister = new SKZRs485Persister(channel);

                Assert.Equal(3u, persister.ReadArchiveRecordsCount(Address));
                Assert.Equal(3u, persister.ReadArchiveLastWrited(Address));
                var items = persister.ReadArchive(Address, 1, 3, 0).ToArray();

                Assert.Equal(new uint[] { 1, 2, 3 }, items.Select(i => i.RecordNum));
                Assert.Equal(new uint[] { 1, 2, 3 }, items.Select(i => i.Id));
                Assert.Equal(t0.AddMinutes(2), items[2].MeasureTime);
                Assert.Equal(SKZStatus.IsDoorOpen, items[0].DeviceStatus);
                Assert.Equal(SKZStatus.V220IsAvailable, items[1].DeviceStatus);
                Assert.False(items[0].HasErrors);
                Assert.Equal(1.0, AdcConverters.AdcToVoltage(items[0].Potential, AdcConverters.ScaleTypes.UPotential));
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
                device.GeneralInfo.Id = 77; device.GeneralInfo.SimApn = "apn"; device.GeneralInfo.SimLogin = "l"; device.GeneralInfo.SimPassword = "p";
                device.GeneralInfo.DoorControllerType = 1; device.GeneralInfo.ElcounterImpulsesOnKwh = 1600; device.GeneralInfo.MaxClientConnectWaitTimeMin = 60;
                var persister = new SKZRs485Persister(channel);

                persister.SaveToFile(device, file);
                var loaded = persister.LoadFromFile(file);

                Assert.Equal(77, loaded.GeneralInfo.Id);
                Assert.Equal("apn", loaded.GeneralInfo.SimApn);
                Assert.Equal(1, loaded.GeneralInfo.DoorControllerTypeNew);
                Assert.Equal(1600u, loaded.GeneralInfo.ElcounterImpulsesOnKwh);
                Assert.Equal(60, loaded.GeneralInfo.MaxClientConnectWaitTimeMin);
                Assert.Equal(Address, loaded.DeviceInfo.Address);
                Assert.Equal(DevicesTypes.SKZH120, loaded.DeviceInfo.Type);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
