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
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var records = sim.Add(Address, DevicesTypes.SKZH120, Version).Archive.Records;
                var persister = new SKZRs485Persister(channel);

                var count = persister.ReadArchiveRecordsCount(Address);
                var items = persister.ReadArchive(Address, persister.ReadArchiveLastWrited(Address) - count + 1, count, 0).ToArray();

                Assert.Equal((uint)records.Count, count);
                Assert.Equal(Enumerable.Range(1, records.Count).Select(i => (uint)i), items.Select(i => i.Id));
                Assert.Equal(records.Select(r => r.Time), items.Select(i => i.MeasureTime));
                Assert.Equal(records.Select(r => (SKZStatus)r.Code), items.Select(i => i.DeviceStatus));
                Assert.Equal(records.Select(r => r.Value), items.Select(i => i.Potential));
                Assert.False(items[0].HasErrors);
            }
        }

        [Fact]
        public void ArchiveSlotsNotYetWrittenAreSkipped()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var records = sim.Add(Address, DevicesTypes.SKZH120, Version).Archive.Records;
                var persister = new SKZRs485Persister(channel);

                // два слота после последней записи прибор отдает стертыми (все байты 0xFF)
                var items = persister.ReadArchive(Address, 1, (uint)records.Count + 2, 0).ToArray();

                Assert.Equal(Enumerable.Range(1, records.Count).Select(i => (uint)i), items.Select(i => i.Id));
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
