using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.SkzLoraBridge.Configuration.DataAccess;
using Telmevio.SkzLoraBridge.Configuration.Domain;
using Telmevio.SkzLoraBridge.Configuration.Domain.Rs485;
using Xunit;

namespace Configurator.Tests.SkzLoraBridge
{
    public class SkzLoraBridgeTests
    {
        private const byte Address = 5;
        private static readonly Version Version = new Version(1, 2, 0, 0);

        private static Rs485DeviceInfo Info()
        {
            return new Rs485DeviceInfo(Address, DevicesTypes.SkzLoraBridge, Version);
        }

        private static DeviceSkzLoraBridge NewDevice()
        {
            return new DeviceSkzLoraBridge(Info());
        }

        [Fact]
        public void WritesConfigurationWithRs485TablesAndReadsItBack()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SkzLoraBridge, Version);
                var persister = new SkzLoraBridgeRs485Persister(channel, Info());
                var device = NewDevice();
                var g = device.GeneralInfo;
                g.GeneralIpAddress = IPAddress.Parse("10.1.2.3"); g.GeneralTcpPort = 5020;
                g.ReserveIpAddress = IPAddress.Parse("10.1.2.4"); g.ReserveTcpPort = 5021;
                g.GsmApn = "internet.example"; g.GsmLogin = "user"; g.GsmPassword = "pass";
                g.GpsLatHi = 55; g.GpsLatLow = 751234; g.GpsLongHi = -37; g.GpsLongLow = 617300;
                g.BroadcastScanTimeSeconds = 30; g.SendBroadcastIntervalSeconds = 600;
                g.TransmitPower = 14; g.SpreadingFactor = 9; g.CodingRate = 1; g.Bandwidth = 7; g.Id = 100200;
                g.Rs485Config2 = new Rs485MasterConfig(new List<Rs485RequestDevice>
                {
                    new Rs485RequestDevice(17, 4000, 60, 5, new List<RegistersRange> { new RegistersRange(100, 10, 4) }),
                    new Rs485RequestDevice(18, 4001, 30, 2, new List<RegistersRange> { new RegistersRange(200, 3, 3) })
                });
                g.Rs485Config3 = new Rs485SlaveConfig(33,
                    new List<Rs485LoraDevice> { new Rs485LoraDevice(2, 900001), new Rs485LoraDevice(3, 900002) },
                    new List<Rs485LoraMessageParam>
                    {
                        new Rs485LoraMessageParam(12, Rs485LoraMessageParam.LoraMessageParamSize.TwoBytes,
                            Rs485LoraMessageParam.LoraMessageParamBytesOrder.Direct, 1, 4)
                    });

                persister.WriteGeneralInfo(device);
                var read = persister.ReadGeneralInfo(Address, out var state);

                Assert.Equal(IPAddress.Parse("10.1.2.3"), read.GeneralIpAddress);
                Assert.Equal(5020, read.GeneralTcpPort);
                Assert.Equal(IPAddress.Parse("10.1.2.4"), read.ReserveIpAddress);
                Assert.Equal(5021, read.ReserveTcpPort);
                Assert.Equal("internet.example", read.GsmApn);
                Assert.Equal("user", read.GsmLogin);
                Assert.Equal("pass", read.GsmPassword);
                Assert.Equal(55, read.GpsLatHi);
                Assert.Equal(751234u, read.GpsLatLow);
                Assert.Equal(-37, read.GpsLongHi);
                Assert.Equal(617300u, read.GpsLongLow);
                Assert.Equal(new ushort[] { 30, 600, 14, 9, 1, 7 },
                    new[] { read.BroadcastScanTimeSeconds, read.SendBroadcastIntervalSeconds, read.TransmitPower, read.SpreadingFactor, read.CodingRate, read.Bandwidth });
                Assert.Equal(100200u, read.Id);
                Assert.Equal(23205, dev.Holding[300]);

                // таблица опроса: строка выбирается индексом в регистре 149, у каждой строки свои регистры 150-170
                var master = Assert.IsType<Rs485MasterConfig>(read.Rs485Config2);
                Assert.Equal(2, master.RequestDevices.Count);
                var requested = master.RequestDevices[0];
                Assert.Equal(17, requested.RsAddress);
                Assert.Equal(4000u, requested.DeviceId);
                Assert.Equal(60, requested.RequestIntervalSeconds);
                Assert.Equal(5, requested.RequestAnswerTimeoutSeconds);
                Assert.Equal(100, requested.RequestRegisters[0].StartRegister);
                Assert.Equal(10, requested.RequestRegisters[0].Count);
                Assert.Equal(4, requested.RequestRegisters[0].Command);
                Assert.Equal(new object[] { (ushort)18, 4001u, (ushort)200 },
                    new object[] { master.RequestDevices[1].RsAddress, master.RequestDevices[1].DeviceId, master.RequestDevices[1].RequestRegisters[0].StartRegister });

                var slave = Assert.IsType<Rs485SlaveConfig>(read.Rs485Config3);
                Assert.Equal(33, slave.RsAddress);
                Assert.Equal(new uint[] { 900001, 900002 }, slave.LoraDevices.Select(d => d.DeviceId));
                Assert.Equal(new ushort[] { 2, 3 }, slave.LoraDevices.Select(d => d.RsAddress));
                var param = Assert.Single(slave.MessagesParams);
                Assert.Equal(12, param.RegisterAddress);
                Assert.Equal(Rs485LoraMessageParam.LoraMessageParamSize.TwoBytes, param.Size);
                Assert.Equal(Rs485LoraMessageParam.LoraMessageParamBytesOrder.Direct, param.Order);
                Assert.Equal(1, param.OffsetBytesCnt);
                Assert.Equal(4, param.LoraMessageType);
                Assert.NotNull(state);
            }
        }

        [Fact]
        public void DisabledInterfacesAreWrittenAsZeroAndReadBackDisabled()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SkzLoraBridge, Version);
                dev.Holding[147] = 0x100;
                dev.Holding[148] = 0x200;
                var persister = new SkzLoraBridgeRs485Persister(channel, Info());
                var device = NewDevice();
                device.GeneralInfo.GeneralIpAddress = IPAddress.Loopback;
                device.GeneralInfo.ReserveIpAddress = IPAddress.Loopback;

                persister.WriteGeneralInfo(device);
                var read = persister.ReadGeneralInfo(Address, out _);

                Assert.Equal(0, dev.Holding[147]);
                Assert.Equal(0, dev.Holding[148]);
                Assert.Equal(Rs485Modes.Disabled, read.Rs485Config2.Mode);
                Assert.Equal(Rs485Modes.Disabled, read.Rs485Config3.Mode);
            }
        }

        [Fact]
        public void ReadsLiveStateWithLoraNodes()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SkzLoraBridge, Version);
                dev.Holding[42] = 0x0100; dev.Holding[43] = 77;
                dev.Holding[106] = 3; dev.Holding[107] = 2; dev.Holding[108] = 5; dev.Holding[109] = 4;
                // два узла LoRa: узел выбирается индексом в регистре 61, у каждого свои регистры 62-68
                dev.Holding[60] = 2;
                channel.WriteSingleRegister(Address, 61, 0);
                channel.WriteMultipleRegisters(Address, 62, new ushort[] { 0x0001, 0x0002, 12, unchecked((ushort)-90), 7 });
                channel.WriteSingleRegister(Address, 61, 1);
                channel.WriteMultipleRegisters(Address, 62, new ushort[] { 0x0003, 0x0004, 10, unchecked((ushort)-70), 2 });

                var state = new SkzLoraBridgeRs485Persister(channel, Info()).ReadCurrentState(Address);

                Assert.True(state.IsPowerEnable);
                Assert.False(state.IsBatteryCharging);
                Assert.Equal(77, state.BatteryLvl);
                Assert.Equal(new uint[] { 0x00010002, 0x00030004 }, state.VisibleNodes.Select(n => n.Id));
                Assert.Equal(new[] { -90, -70 }, state.VisibleNodes.Select(n => n.Rssi));
                Assert.Equal(new ushort[] { 3, 2, 5, 4 },
                    new[] { state.CurrentLoraStatus, state.PrevLoraStatus, state.FindedInBroadcastDevices, state.WorkingLoraChannelNum });
            }
        }

        [Fact]
        public void ClockSyncSetsTheTimeTheStateReadsBack()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SkzLoraBridge, Version);
                var persister = new SkzLoraBridgeRs485Persister(channel, Info());

                persister.WriteCurrentDateTime(NewDevice());
                var state = persister.ReadCurrentState(Address);

                Assert.InRange((state.CurrentDateTime - DateTime.Now).TotalSeconds, -5, 5);
                Assert.Equal(23205, dev.Holding[300]);
            }
        }

        [Fact]
        public void ClockIsReadInSecondsSince1999InLeapAndFollowingYears()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SkzLoraBridge, Version);
                var persister = new SkzLoraBridgeRs485Persister(channel, Info());

                foreach (var time in new[] { new DateTime(2024, 3, 1, 12, 0, 0), new DateTime(2025, 6, 15, 8, 30, 0) })
                {
                    var seconds = (uint)(time - new DateTime(1999, 1, 1)).TotalSeconds;
                    dev.Holding[45] = (ushort)(seconds >> 16);
                    dev.Holding[46] = (ushort)seconds;

                    Assert.Equal(time, persister.ReadCurrentState(Address).CurrentDateTime);
                }
            }
        }

        [Fact]
        public void DeletedRequestDeviceDoesNotComeBackFromTheDevice()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                sim.Add(Address, DevicesTypes.SkzLoraBridge, Version);
                var persister = new SkzLoraBridgeRs485Persister(channel, Info());
                var device = NewDevice();
                device.GeneralInfo.GeneralIpAddress = IPAddress.Loopback;
                device.GeneralInfo.ReserveIpAddress = IPAddress.Loopback;
                var devices = new List<Rs485RequestDevice> { new Rs485RequestDevice(17, 4000, 60, 5), new Rs485RequestDevice(18, 4001, 30, 2) };
                device.GeneralInfo.Rs485Config2 = new Rs485MasterConfig(devices);
                persister.WriteGeneralInfo(device);

                devices.RemoveAt(1);
                persister.WriteGeneralInfo(device);
                var master = Assert.IsType<Rs485MasterConfig>(persister.ReadGeneralInfo(Address, out _).Rs485Config2);

                Assert.Equal(17, Assert.Single(master.RequestDevices).RsAddress);
            }
        }

        [Fact]
        public void SerialNumberUpdateWritesStampAndReadsNumber()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SkzLoraBridge, Version);
                for (var i = 0; i < 7; i++) dev.Input[29 + i] = (ushort)(i + 1);
                var general = new GeneralInfo();

                new SkzLoraBridgeRs485Persister(channel, Info()).UpdateSerialNumber(Address, general);

                Assert.Equal(new ushort[] { 2, 7, 0, 1, 6, 0, 8 }, dev.Holding.Skip(1000).Take(7));
                Assert.Equal(DateTime.Now.Year - 2000, dev.Holding[1009]);
                Assert.Equal(new ushort[] { 1, 2, 3, 4, 5, 6, 7 }, general.SerialNumber);
            }
        }

        [Fact]
        public void ServiceModeFlagIsWrittenToItsRegister()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.SkzLoraBridge, Version);
                var device = NewDevice();
                device.GeneralInfo.ServiceModeEnable = 1;

                new SkzLoraBridgeRs485Persister(channel, Info()).WriteServiceModeRegisters(device);

                // регистр 50, значение в порядке байт, в котором его шлют и соседние расширения (КИП, СКЗ)
                Assert.Equal(0x0100, dev.Holding[50]);
            }
        }

        [Fact]
        public void ReadsArchiveRecords()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var records = sim.Add(Address, DevicesTypes.SkzLoraBridge, Version).Archive.Records;
                var persister = new SkzLoraBridgeRs485Persister(channel, Info());

                var count = persister.ReadArchiveRecordsCount(Address);
                var items = persister.ReadArchive(Address, persister.ReadArchiveLastWrited(Address) - count + 1, count, 0).ToArray();

                Assert.Equal((uint)records.Count, count);
                Assert.Equal(Enumerable.Range(1, records.Count).Select(i => (uint)i), items.Select(i => i.RecordNum));
                Assert.Equal(records.Select(r => r.Time), items.Select(i => i.MeasureTime));
                Assert.Equal(records.Select(r => (SkzLoraBridgeStatus)r.Code), items.Select(i => i.DeviceStatus));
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
                var records = sim.Add(Address, DevicesTypes.SkzLoraBridge, Version).Archive.Records;
                var persister = new SkzLoraBridgeRs485Persister(channel, Info());

                // два слота после последней записи прибор отдает стертыми (все байты 0xFF)
                var items = persister.ReadArchive(Address, 1, (uint)records.Count + 2, 0).ToArray();

                Assert.Equal(Enumerable.Range(1, records.Count).Select(i => (uint)i), items.Select(i => i.RecordNum));
            }
        }

        [Fact]
        public void SavesConfigurationToFileAndLoadsIt()
        {
            var file = Path.GetTempFileName();
            try
            {
                var device = NewDevice();
                device.GeneralInfo.Id = 4321; device.GeneralInfo.DoorControlEnable = true; device.GeneralInfo.DoorControllerType = 1;
                device.GeneralInfo.AlarmsEnableMask = 0x21;
                DeviceSkzLoraBridge loaded;
                using (var sim = new DeviceSimulator())
                using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
                {
                    var persister = new SkzLoraBridgeRs485Persister(channel, Info());
                    persister.SaveToFile(device, file);
                    loaded = persister.LoadFromFile(file);
                }

                Assert.Equal(4321u, loaded.GeneralInfo.Id);
                Assert.True(loaded.GeneralInfo.DoorControlEnable);
                Assert.Equal(1, loaded.GeneralInfo.DoorControllerTypeNew);
                Assert.Equal(0x21, loaded.GeneralInfo.AlarmsEnableMask);
                Assert.Equal(Rs485Modes.Disabled, loaded.GeneralInfo.Rs485Config2.Mode);
                Assert.Equal(Address, loaded.DeviceInfo.Address);
                Assert.Equal(DevicesTypes.SkzLoraBridge, loaded.DeviceInfo.Type);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
