using System;
using System.Collections.Generic;
using System.Linq;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Kip.Configuration.DataAccess;
using Telmevio.Kip.Configuration.Domain;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Xunit;

namespace Configurator.Tests.Kip
{
    public class KipTests
    {
        private const byte Address = 7;
        private static readonly Version Version = new Version(1, 26, 0, 0);

        private static SimulatedDevice AddKip(DeviceSimulator sim)
        {
            var dev = sim.Add(Address, DevicesTypes.KipLora, Version);
            dev.Input[29] = 0x3031;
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
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var records = AddKip(sim).Archive.Records;
                var persister = new KipRs485Persister(channel, new Rs485DeviceInfo(Address, DevicesTypes.KipLora, Version));

                var last = persister.ReadArchiveLastWrited(Address);
                var items = persister.ReadArchive(Address, 1, last, 0).ToArray();

                Assert.Equal((uint)records.Count, persister.ReadArchiveRecordsCount(Address));
                Assert.Equal(Enumerable.Range(1, records.Count).Select(i => (uint)i), items.Select(i => i.RecordNum));
                Assert.Equal(records.Select(r => r.Time), items.Select(i => i.MeasureTime));
                Assert.Equal(records.Select(r => r.Value), items.Select(i => i.Potential));
                Assert.Equal(records.Select(r => (KipStatus)r.Code), items.Select(i => i.DeviceStatus));
            }
        }

        [Fact]
        public void ErasedArchiveRecordsPastTheLastAreSkipped()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var records = AddKip(sim).Archive.Records;
                var persister = new KipRs485Persister(channel, new Rs485DeviceInfo(Address, DevicesTypes.KipLora, Version));

                var items = persister.ReadArchive(Address, 1, (uint)records.Count + 2, 0).ToArray();

                Assert.Equal(Enumerable.Range(1, records.Count).Select(i => (uint)i), items.Select(i => i.RecordNum));
            }
        }

        private static void Put(ushort[] regs, int at, params byte[] bytes)
        {
            BitUtils.BytesToUShorts(bytes).CopyTo(regs, at);
        }

        /// <summary>Общие настройки и состояние с одним узлом LoRa, модулями МИПП/МИСК/МСТЭ и точкой линии поляризации</summary>
        private static SimulatedDevice AddKipWithState(DeviceSimulator sim)
        {
            var dev = sim.Add(Address, DevicesTypes.KipLora, Version);
            dev.Holding[2] = 1; dev.Holding[3] = 0xE240;
            dev.Holding[91] = 2500;
            dev.Input[0] = unchecked((ushort)-70);
            dev.Input[3] = 1;
            var node = new List<byte>(BitConverter.GetBytes(0xA1B2C3D4u)) { 0, 0, 0, 0, (byte)LoraNode.NodeTypes.Repeater, 2 };
            node.AddRange(BitConverter.GetBytes((short)-85));
            node.AddRange(new byte[] { 40, 1 });
            node.AddRange(BitConverter.GetBytes(1.5f));
            Put(dev.Input, 4, node.ToArray());
            dev.Input[52] = unchecked((ushort)-5);
            dev.Input[58] = 10; dev.Input[59] = 20; dev.Input[60] = 30; dev.Input[61] = 17; dev.Input[62] = 5; dev.Input[63] = 2024;
            dev.Input[64] = (ushort)ModuleType.Mipp; dev.Input[66] = (ushort)ModuleType.Misk; dev.Input[68] = (ushort)ModuleType.Mste;
            dev.Input[101] = 1;
            Put(dev.Input, 102, BitConverter.GetBytes((short)1500).Concat(BitConverter.GetBytes((short)850)).Concat(BitConverter.GetBytes((short)1200)).ToArray());
            dev.Input[207] = unchecked((ushort)-1100); dev.Input[209] = unchecked((ushort)-950);
            dev.Input[307] = 321;
            dev.Input[407] = 45; dev.Input[408] = 1;
            return dev;
        }

        [Fact]
        public void ReadsConfigurationWithLoraNodesAndRequestsSerialWhenBlank()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = AddKipWithState(sim);
                var persister = new KipRs485Persister(channel, new Rs485DeviceInfo(Address, DevicesTypes.KipLora, Version));

                var info = persister.ReadGeneralInfo(Address, out var state);

                Assert.Equal(123456u, info.Id);
                Assert.Equal(2500, info.HighPotentialAlarmValue);
                Assert.Equal(new ushort[] { 2, 7, 0, 1 }, dev.Holding.Skip(1000).Take(4));
                Assert.Equal((short)-70, state.LoraParentRssi);
                var node = Assert.Single(state.VisibleNodes);
                Assert.Equal(0xA1B2C3D4u, node.Id);
                Assert.Equal(LoraNode.NodeTypes.Repeater, node.Type);
                Assert.Equal(-85, node.Rssi);
                Assert.Equal(1.5f, node.Weight);
            }
        }

        [Fact]
        public void ReadsLiveStateModulesAndPolarisationLine()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                AddKipWithState(sim);
                var persister = new KipRs485Persister(channel, new Rs485DeviceInfo(Address, DevicesTypes.KipLora, Version));

                var state = persister.ReadCurrentState(Address);

                Assert.Equal(-5, state.Temperature);
                Assert.Equal(new DateTime(2024, 5, 17, 10, 20, 30), state.CurrentDateTime);
                Assert.Equal(new ModuleType?[] { ModuleType.Mipp, ModuleType.Misk, ModuleType.Mste }, new[] { state.Module1Type, state.Module2Type, state.Module3Type });
                Assert.Equal(-1100, state.MippSummPotential1);
                Assert.Equal(-950, state.MippPolPotential1);
                Assert.Equal(321, state.MiskChannel1);
                Assert.Equal(45, state.MsteAmperage);
                Assert.Equal(1, state.MsteRelayState);
                var point = Assert.Single(state.PolLineMeasurements);
                Assert.Equal(1.5, point.Current);
                Assert.Equal(-0.85, point.PolPotential);
                Assert.Equal(-1.2, point.SumPotential);
            }
        }

        [Fact]
        public void ReadsEveryLoraNodeAndPolarisationPointAtItsOwnOffset()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = AddKipWithState(sim);
                dev.Input[3] = 2;
                var node = new List<byte>(BitConverter.GetBytes(0x01020304u)) { 0, 0, 0, 0, (byte)LoraNode.NodeTypes.Repeater, 1 };
                node.AddRange(BitConverter.GetBytes((short)-60));
                node.AddRange(new byte[] { 50, 0 });
                node.AddRange(BitConverter.GetBytes(2.5f));
                Put(dev.Input, 13, node.ToArray());
                dev.Input[101] = 2;
                Put(dev.Input, 105, BitConverter.GetBytes((short)2000).Concat(BitConverter.GetBytes((short)700)).Concat(BitConverter.GetBytes((short)900)).ToArray());
                var persister = new KipRs485Persister(channel, new Rs485DeviceInfo(Address, DevicesTypes.KipLora, Version));

                var state = persister.ReadCurrentState(Address);

                Assert.Equal(new[] { 0xA1B2C3D4u, 0x01020304u }, state.VisibleNodes.Select(n => n.Id));
                Assert.Equal(new[] { -85, -60 }, state.VisibleNodes.Select(n => (int)n.Rssi));
                Assert.Equal(new[] { 1.5f, 2.5f }, state.VisibleNodes.Select(n => n.Weight));
                Assert.Equal(new[] { 1.5, 2.0 }, state.PolLineMeasurements.Select(p => p.Current));
                Assert.Equal(new[] { -1.2, -0.9 }, state.PolLineMeasurements.Select(p => p.SumPotential));
                Assert.Equal(321, state.MiskChannel1);
                Assert.Equal(45, state.MsteAmperage);
            }
        }

        [Fact]
        public void SendsMeasurementsCommandAndServiceMode()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = AddKip(sim);
                var info = new Rs485DeviceInfo(Address, DevicesTypes.KipLora, Version);
                var persister = new KipRs485Persister(channel, info);
                var device = new DeviceKip(info);

                persister.WriteCommandToSendMeasurements(Address);
                device.GeneralInfo.ServiceModeEnable = 1;
                persister.WriteServiceModeRegisters(device);

                Assert.Equal(3, dev.Holding[6]);
                Assert.Equal(1, persister.ReadGeneralInfo(Address, out _).ServiceModeEnable);
            }
        }

        [Fact]
        public void SavesConfigurationFileAndLoadsIt()
        {
            var file = System.IO.Path.GetTempFileName();
            try
            {
                using (var sim = new DeviceSimulator())
                using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
                {
                    AddKip(sim);
                    var info = new Rs485DeviceInfo(Address, DevicesTypes.KipLora, Version);
                    var persister = new KipRs485Persister(channel, info);
                    var device = new DeviceKip(info);
                    device.GeneralInfo.Id = 987; device.GeneralInfo.GpsLongLow = 376543; device.GeneralInfo.DoorControllerType = 2;
                    device.GeneralInfo.AlarmsEnableMask = 0x41; device.GeneralInfo.LowPotentialAlarmValue = 800;

                    persister.SaveToFile(device, file);
                    var loaded = persister.LoadFromFile(file);

                    Assert.Equal(Address, loaded.DeviceInfo.Address);
                    Assert.Equal(Version, loaded.DeviceInfo.SoftwareVersion);
                    Assert.Equal(987u, loaded.GeneralInfo.Id);
                    Assert.Equal(376543u, loaded.GeneralInfo.GpsLongLow);
                    Assert.Equal(2, loaded.GeneralInfo.DoorControllerTypeNew);
                    Assert.Equal(0x41, loaded.GeneralInfo.AlarmsEnableMask);
                    Assert.Equal(800, loaded.GeneralInfo.LowPotentialAlarmValue);
                }
            }
            finally
            {
                System.IO.File.Delete(file);
            }
        }
    }
}
