using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.MksovTMMeasure2.Configuration.DataAccess;
using Telmevio.MksovTMMeasure2.Configuration.Domain;
using Xunit;

namespace Configurator.Tests.MksovTMMeasure2
{
    public class MksovTMMeasure2PersisterTests
    {
        private const byte Address = 9;
        // версия - как её читает поиск: major.minor.0.0
        private static readonly Version Version = new Version(2, 4, 0, 0);

        [Fact]
        public void WritesConfigurationAndReadsItBackThroughExtendedRead()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.MksovTMRs, Version);
                dev.Holding[155] = 30; dev.Holding[156] = 12; dev.Holding[157] = 3; dev.Holding[158] = 24;
                var info = new Rs485DeviceInfo(Address, DevicesTypes.MksovTMRs, Version);
                var persister = new Persister(channel, Version);
                var device = new Device(info);
                var g = device.GeneralInfo;
                g.Rs485Address = Address; g.Rs485BaudRate = 9600; g.Rs485Parity = 2; g.Rs485StopBits = 1;
                g.AnalogIn2.UseInterpolation = true; g.AnalogIn2.InterpolationMin = 400; g.AnalogIn2.InterpolationMax = 2000;
                g.Discrete2.ChannelType = DiscreteInChannelType.Counter; g.Discrete2.ImpulsesOnKwh = 3200;

                persister.WriteGeneralInfo(device);
                var read = persister.ReadGeneralInfo(Address, out var state);

                Assert.Equal(9600, read.Rs485BaudRate);
                Assert.Equal(2, read.Rs485Parity);
                Assert.True(read.AnalogIn2.UseInterpolation);
                Assert.Equal(400, read.AnalogIn2.InterpolationMin);
                Assert.Equal(2000, read.AnalogIn2.InterpolationMax);
                Assert.Equal(DiscreteInChannelType.Counter, read.Discrete2.ChannelType);
                Assert.Equal(3200, read.Discrete2.ImpulsesOnKwh);
                Assert.Equal(new DateTime(2024, 3, 12, 0, 0, 30), state.CurrentDateTime);
            }
        }

        [Fact]
        public void SendsCommandsToModule()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var frames = new List<byte[]>();
                var dev = sim.Add(Address, DevicesTypes.MksovTMRs, Version);
                // команда калибровки модуля: кадр 0x29 запоминается и подтверждается
                dev.OtherProtocol = pdu =>
                {
                    frames.Add(pdu);
                    return new byte[] { 0x29, 0, 3, pdu[3] };
                };
                var persister = new Persister(channel, Version);
                var device = new Device(new Rs485DeviceInfo(Address, DevicesTypes.MksovTMRs, Version));

                persister.CalibrateChannel(device, 2, 4.5f);
                persister.ChangeDiscreteOut(device, 2, true);
                persister.SetOutputVoltage(device, 4, 0.29f);
                persister.ResetCounterValue(device, 2, 12.5f);
                persister.WriteCurrentDateTime(device);

                Assert.Equal(new byte[] { 0x29, 2, 0x10, 0x27, 0x10, 0, 4, 8, 0, 4, 0, 1, 0x40, 0x90, 0, 0, 0, 0 }, frames.Single());
                Assert.True(dev.Coils[2]);
                Assert.Equal(29, dev.Holding[0x9c40]);
                Assert.True(Math.Abs((persister.ReadCurrentState(Address).CurrentDateTime - DateTime.Now).TotalSeconds) < 5);
                Assert.Equal(12.5f, BitConverter.ToSingle(new[] { (byte)(dev.Holding[206] >> 8), (byte)dev.Holding[206], (byte)(dev.Holding[207] >> 8), (byte)dev.Holding[207] }, 0));
            }
        }

        [Fact]
        public void SavesConfigurationToFileAndLoadsIt()
        {
            var file = Path.GetTempFileName();
            try
            {
                using (var sim = new DeviceSimulator())
                using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
                {
                var persister = new Persister(channel, Version);
                var device = new Device(new Rs485DeviceInfo(Address, DevicesTypes.MksovTMRs, Version));
                device.GeneralInfo.Rs485BaudRate = 19200;
                device.GeneralInfo.AnalogIn3.InterpolationMin = 400;
                device.GeneralInfo.Discrete1.ChannelType = DiscreteInChannelType.Counter;
                device.GeneralInfo.Discrete2.ImpulsesOnKwh = 1600;

                persister.SaveToFile(device, file);
                var loaded = persister.LoadFromFile(file);

                Assert.Equal(19200, loaded.GeneralInfo.Rs485BaudRate);
                Assert.Equal(400, loaded.GeneralInfo.AnalogIn3.InterpolationMin);
                Assert.Equal(DiscreteInChannelType.Counter, loaded.GeneralInfo.Discrete1.ChannelType);
                Assert.Equal(1600, loaded.GeneralInfo.Discrete2.ImpulsesOnKwh);
                Assert.Equal(Address, loaded.DeviceInfo.Address);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ReadsLiveState()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.MksovTMRs, Version);
                dev.Input[1] = 1234; dev.Input[2] = 2047; dev.Input[3] = 1; dev.Input[4] = unchecked((ushort)-250);
                dev.Input[13] = 725; dev.Input[14] = 718;
                dev.Input[15] = 1; dev.Input[16] = 1236;
                var kwh = BitConverter.GetBytes(42.5f);
                dev.Input[19] = (ushort)((kwh[0] << 8) | kwh[1]); dev.Input[20] = (ushort)((kwh[2] << 8) | kwh[3]);
                dev.Inputs[2] = true; dev.Coils[1] = true;
                dev.Holding[153] = 14; dev.Holding[154] = 31; dev.Holding[155] = 2; dev.Holding[156] = 9; dev.Holding[157] = 11; dev.Holding[158] = 25;
                var persister = new Persister(channel, Version);

                var state = persister.ReadCurrentState(Address);

                Assert.Equal(12.34f, state.AnalogIn1.Voltage);
                Assert.Equal(2047, state.AnalogIn1.DacValue);
                Assert.True(state.AnalogIn1.IsCalibrationOn);
                Assert.Equal(-2.5f, state.AnalogIn1.InterpolatedValue);
                Assert.Equal(7.25f, state.AnalogOut1.Voltage);
                Assert.Equal(7.18f, state.AnalogOut1.MeasuredVoltage);
                Assert.Equal(InputPowerType.External, state.InputPowerType);
                Assert.Equal(12.4f, state.InputPowerVoltage);
                Assert.Equal(0f, state.DiscreteIn1CounterKwh);
                Assert.Equal(42.5f, state.DiscreteIn2CounterKwh);
                Assert.False(state.DiscreteIn1State);
                Assert.True(state.DiscreteIn2State);
                Assert.True(state.DiscreteOut1State);
                Assert.False(state.DiscreteOut2State);
                Assert.Equal(new DateTime(2025, 11, 9, 14, 31, 2), state.CurrentDateTime);
            }
        }

        [Fact]
        public void ReadsArchiveCountersBesideLiveState()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.MksovTMRs, Version);
                // текущее состояние: внешнее питание 12.36 В, счетчики кВт*ч
                dev.Input[15] = 1; dev.Input[16] = 1236; dev.Input[17] = dev.Input[19] = 0x4228;
                var records = dev.Archive.Records;
                var persister = new Persister(channel, Version);

                var count = persister.ReadArchiveRecordsCount(Address);
                Assert.Equal((uint)records.Count, count);
                var items = persister.ReadArchive(Address, persister.ReadArchiveLastWrited(Address) - count + 1, count, 0).ToArray();

                Assert.Equal(Enumerable.Range(1, records.Count).Select(i => (uint)i), items.Select(i => i.RecordNum));
                Assert.Equal(records.Select(r => r.Time), items.Select(i => i.MeasureTime));
                Assert.Equal(records.Select(r => (SKZStatus)r.Code), items.Select(i => i.DeviceStatus));
                Assert.Equal(records.Select(r => r.Value), items.Select(i => i.Potential));
                Assert.True(items[0].IsSended);
                Assert.False(items[0].HasErrors);
            }
        }

        [Fact]
        public void SkipsErasedArchiveRecords()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var records = sim.Add(Address, DevicesTypes.MksovTMRs, Version).Archive.Records;
                var persister = new Persister(channel, Version);

                // за последней записью - стертые ячейки (все байты 0xFF)
                var items = persister.ReadArchive(Address, 1, (uint)records.Count + 2, 0).ToArray();

                Assert.Equal(Enumerable.Range(1, records.Count).Select(i => (uint)i), items.Select(i => i.RecordNum));
            }
        }
    }
}
