using System;
using System.IO;
using System.Linq;
using System.Text;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.MksovTMRs.Configuration.DataAccess;
using Telmevio.MksovTMRs.Configuration.Domain;
using Xunit;

namespace Configurator.Tests.Source
{
    public class MksovTMRsTests
    {
        private const byte Address = 11;
        private static readonly Version Old = new Version(1, 4, 0, 0);
        private static readonly Version New = new Version(1, 5, 0, 0);

        private static void PutAscii(ushort[] registers, int start, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            for (var i = 0; i < bytes.Length; i += 2)
                registers[start + i / 2] = (ushort)((bytes[i] << 8) | (i + 1 < bytes.Length ? bytes[i + 1] : 0));
        }

        private static Device NewDevice(Version version)
        {
            return new Device(new Rs485DeviceInfo(Address, DevicesTypes.MksovTMRs, version, DeviceSubclass.MksovTMRs1321));
        }

        [Theory]
        [InlineData(1, 4)]
        [InlineData(1, 5)]
        public void WritesConfigurationAndReadsItBack(int major, int minor)
        {
            var version = new Version(major, minor, 0, 0);
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                sim.Add(Address, DevicesTypes.MksovTMRs, version, (ushort)DeviceSubclass.MksovTMRs1321);
                var persister = new Persister(channel, version);
                var device = NewDevice(version);
                var g = device.GeneralInfo;
                g.Rs485Address = 11; g.GsmMode = GsmModes.Server;
                g.Sim1Settings.Use = true; g.Sim1Settings.Apn = "apn.one"; g.Sim1Settings.Login = "u1"; g.Sim1Settings.Password = "p1";
                g.Sim2Settings.Use = false; g.Sim2Settings.Apn = "apn.two"; g.Sim2Settings.Login = "u2"; g.Sim2Settings.Password = "p2";
                g.MaxClientMsgWaitTimeSec = 60; g.MaxClientConnectWaitTimeMin = 30; g.SimRetryCount = 3; g.ServerPort = 5020;
                g.Rs485BaudRate = 9600; g.Rs485DataBits = 8; g.Rs485Parity = 2; g.Rs485StopBits = 1; g.Rs485RetryCount = 4; g.Rs485WaitRespMs = 500;
                g.Rs485SendTimeoutError = true;
                g.Analog1.Use = true; g.Analog1.Mode = AnalogChannelMode.Mode020Ma; g.Analog1.UseInterpolation = true; g.Analog1.InterpolationMin = 10; g.Analog1.InterpolationMax = 200;
                g.Analog3.Use = true; g.Analog3.InterpolationMin = 7; g.Analog3.InterpolationMax = 700;
                g.Discrete1.Use = true;

                persister.WriteGeneralInfo(device);
                var read = persister.ReadGeneralInfo(Address, out var state);

                Assert.Equal(11, read.Rs485Address);
                Assert.Equal(GsmModes.Server, read.GsmMode);
                Assert.True(read.Sim1Settings.Use);
                Assert.Equal("apn.one", read.Sim1Settings.Apn);
                Assert.Equal("p1", read.Sim1Settings.Password);
                Assert.False(read.Sim2Settings.Use);
                Assert.Equal("apn.two", read.Sim2Settings.Apn);
                Assert.Equal("u2", read.Sim2Settings.Login);
                Assert.Equal("p2", read.Sim2Settings.Password);
                Assert.Equal(new ushort[] { 60, 30, 3, 5020, 9600, 8, 2, 1, 4, 500 },
                    new[] { read.MaxClientMsgWaitTimeSec, read.MaxClientConnectWaitTimeMin, read.SimRetryCount, read.ServerPort, read.Rs485BaudRate,
                        read.Rs485DataBits, read.Rs485Parity, read.Rs485StopBits, read.Rs485RetryCount, read.Rs485WaitRespMs });
                Assert.True(read.Rs485SendTimeoutError);
                Assert.True(read.Analog1.Use);
                Assert.Equal(AnalogChannelMode.Mode020Ma, read.Analog1.Mode);
                Assert.True(read.Analog1.UseInterpolation);
                Assert.Equal(200, read.Analog1.InterpolationMax);
                Assert.False(read.Analog2.Use);
                Assert.Equal(7, read.Analog3.InterpolationMin);
                Assert.Equal(700, read.Analog3.InterpolationMax);
                Assert.True(read.Discrete1.Use);
                Assert.NotNull(state);
            }
        }

        [Fact]
        public void ReadsLiveState()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.MksovTMRs, New, (ushort)DeviceSubclass.MksovTMRs1321);
                dev.Input[1] = 3; dev.Input[2] = 0; dev.Input[3] = 71; dev.Input[4] = 2;
                PutAscii(dev.Input, 32, "8970102000000000000002");
                PutAscii(dev.Input, 43, "Operator2");
                PutAscii(dev.Input, 51, "10.20.30.40");
                dev.Input[59] = 2;
                PutAscii(dev.Input, 60, "192.168.1.10");
                PutAscii(dev.Input, 68, "192.168.1.11");
                dev.Input[85] = 90; dev.Input[86] = 1200;
                dev.Input[200] = 4; dev.Input[201] = 40;
                dev.Holding[153] = 13; dev.Holding[154] = 45; dev.Holding[155] = 10; dev.Holding[156] = 17; dev.Holding[157] = 5; dev.Holding[158] = 24;
                dev.Inputs[0] = true; dev.Inputs[100] = true;

                var state = new Persister(channel, New).ReadCurrentState(Address);

                Assert.Equal(3, state.GsmStatus);
                Assert.Equal(71, state.GsmLvlPercentage);
                Assert.Equal("8970102000000000000002", state.CurrentSimInfo.CCID);
                Assert.Equal("Operator2", state.CurrentSimInfo.OperatorName);
                Assert.Equal("10.20.30.40", state.CurrentSimInfo.LastIpAddress);
                Assert.Equal(new[] { "192.168.1.10", "192.168.1.11" }, state.ClientsIpAddresses);
                Assert.Equal(90u, state.SecsFromLastGsmRequest);
                Assert.Equal(1200, state.PowerVoltage);
                Assert.Equal(4, state.AnalogChannel1Value);
                Assert.Equal(40, state.AnalogChannel1ValueInter);
                Assert.Equal(new DateTime(2024, 5, 17, 13, 45, 10), state.CurrentDateTime);
                Assert.True(state.IsDeviceOpened);
                Assert.True(state.DiscreteChannel1Value);
            }
        }

        [Theory]
        [InlineData(1, 4)]
        [InlineData(1, 5)]
        public void ClockSyncSetsTheTimeTheStateReadsBack(int major, int minor)
        {
            var version = new Version(major, minor, 0, 0);
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                sim.Add(Address, DevicesTypes.MksovTMRs, version, (ushort)DeviceSubclass.MksovTMRs1321);
                var persister = new Persister(channel, version);

                persister.WriteCurrentDateTime(NewDevice(version));
                var state = persister.ReadCurrentState(Address);

                Assert.InRange((state.CurrentDateTime - DateTime.Now).TotalSeconds, -5, 5);
            }
        }

        [Fact]
        public void ReadsArchiveRecordsBesideLiveState()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(Address, DevicesTypes.MksovTMRs, New, (ushort)DeviceSubclass.MksovTMRs1321);
                PutAscii(dev.Input, 16, "Operator1");
                var records = dev.Archive.Records;
                var persister = new Persister(channel, New);

                var count = persister.ReadArchiveRecordsCount(Address);
                Assert.Equal((uint)records.Count, count);
                var items = persister.ReadArchive(Address, persister.ReadArchiveLastWrited(Address) - count + 1, count, 0).ToArray();

                Assert.Equal(Enumerable.Range(1, records.Count).Select(i => (uint)i), items.Select(i => i.RecordNum));
                Assert.Equal(records.Select(r => r.Time), items.Select(i => i.MeasureTime));
                Assert.Equal(records.Select(r => (Status)r.Code), items.Select(i => i.DeviceStatus));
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
                var records = sim.Add(Address, DevicesTypes.MksovTMRs, New, (ushort)DeviceSubclass.MksovTMRs1321).Archive.Records;
                var persister = new Persister(channel, New);

                // за последней записью - стертые ячейки (все байты 0xFF)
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
                var device = NewDevice(New);
                var g = device.GeneralInfo;
                g.Sim1Settings.Apn = "apn"; g.Sim1Settings.Login = "l"; g.Sim1Settings.Password = "p";
                g.Sim2Settings.Apn = "apn2"; g.Sim2Settings.Login = "l2"; g.Sim2Settings.Password = "p2";
                g.ServerPort = 5021; g.Rs485BaudRate = 19200; g.Analog2.Use = true; g.Analog2.InterpolationMax = 900; g.Discrete1.Use = true;
                Device loaded;
                using (var sim = new DeviceSimulator())
                using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
                {
                    var persister = new Persister(channel, New);
                    persister.SaveToFile(device, file);
                    loaded = persister.LoadFromFile(file);
                }

                Assert.Equal(5021, loaded.GeneralInfo.ServerPort);
                Assert.Equal(19200, loaded.GeneralInfo.Rs485BaudRate);
                Assert.Equal("apn2", loaded.GeneralInfo.Sim2Settings.Apn);
                Assert.True(loaded.GeneralInfo.Analog2.Use);
                Assert.Equal(900, loaded.GeneralInfo.Analog2.InterpolationMax);
                Assert.True(loaded.GeneralInfo.Discrete1.Use);
                Assert.Equal(Address, loaded.DeviceInfo.Address);
                Assert.Equal(DevicesTypes.MksovTMRs, loaded.DeviceInfo.Type);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
