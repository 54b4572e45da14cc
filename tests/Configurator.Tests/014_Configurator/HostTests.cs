extern alias dtr;
extern alias m850;
extern alias pe432;
extern alias tm432;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.DataAccess;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.Service.ComPortWorker;
using Telmevio.Mitano.Configuration.ViewModel;
using Xunit;
using Dtr = dtr::Telmevio.MitanoDtr.Configuration;
using Kalancha = Telmevio.MitanoKalancha.Configuration;
using M850 = m850::Telmevio.Mitano850Rs.Configuration;
using M852U = Telmevio.Mitano852U.Configuration;
using M852U4 = Telmevio.Mitano852U4.Configuration;
using Pe432 = pe432::Telmevio.Mitano432Pe126.Configuration;
using Tm432 = tm432::Telmevio.Mitano432Tm.Configuration;

namespace Configurator.Tests.Host
{
    public class PluginTableTests
    {
        /// <summary>
        /// Каждая строка таблицы плагинов README: стенд с аргументом строки и чтения, которые выполняет Connect плагина
        /// (шаги чтения его презентера), через его persister по прямому подключению
        /// </summary>
        [Theory]
        [InlineData("001", "1:SDZ:3.1")]
        [InlineData("003", "1:KipLora:1.0")]
        [InlineData("004", "1:MITANO852U:3.2")]
        [InlineData("006", "1:MITANO852U:5.20")]
        [InlineData("007", "1:MksovTMRs:2.4")]
        [InlineData("008", "1:MitanoKalancha:1.2")]
        [InlineData("009", "5:MITANO850Rs:2.3")]
        [InlineData("010", "1:BolidS2000PP:1.0")]
        [InlineData("011", "1:MITANO852Pe:1.0")]
        [InlineData("012", "4:MITANO432TM:1.30")]
        [InlineData("013", "1:MITANODtr:1.0")]
        [InlineData("017", "1:MITANO432:1.20")]
        [InlineData("018", "1:SKZH110:1.1")]
        [InlineData("019", "1:SkzLoraBridge:1.2")]
        [InlineData("020", "1:MksovTMRs:1.5:1")]
        [InlineData("022", "1:SKZ:1.0")]
        [InlineData("023", "1:SKZH120:2.0")]
        public void EveryReadmeRowOpensItsPlugin(string part, string argument)
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
            {
                var dev = sim.Add(argument);
                var a = dev.Address;
                // версия - как её читает поиск
                var info = new Rs485DeviceInfo(a, dev.Type, new Version(dev.Holding[0] >> 8, dev.Holding[0] & 0xFF, 0, 0), (DeviceSubclass)dev.Input[0]);
                switch (part)
                {
                    case "001": new Telmevio.SdzV3.Configuration.DataAccess.SDZRs485Persister(channel).ReadGeneralInfo(a, out _); break;
                    case "003": new Telmevio.Kip.Configuration.DataAccess.KipRs485Persister(channel, info).ReadGeneralInfo(a, out _); break;
                    case "004":
                        var p4 = new M852U4.DataAccess.MITANO852UBefore4Rs485Persister(channel);
                        p4.SetProgrammingMode(a, true);
                        p4.ReadGeneralInfo(a, out _); p4.ReadConnectionProperties(a); p4.ReadConnectionConfigurations(a); p4.ReadSensorConfigurations(a);
                        p4.ReadKeys(a, new M852U4.Domain.DeviceMITANO852UBefore4(info).Keys); p4.ReadPgm(a, true); p4.ReadPgm(a, false);
                        break;
                    case "006":
                        var p6 = new M852U.DataAccess.Mitano852URs485Persister(channel);
                        p6.SetProgrammingMode(a, true);
                        p6.ReadSensorConfigurations(a); p6.ReadRs485DeviceConfigurations(a).ToList(); p6.ReadTelemetry(a);
                        break;
                    case "007": new Telmevio.MksovTMMeasure2.Configuration.DataAccess.Persister(channel, info.SoftwareVersion).ReadGeneralInfo(a, out _); break;
                    case "008":
                        var p8 = new Kalancha.DataAccess.MitanoKalanchaRs485Persister(channel);
                        p8.SetProgrammingMode(a, true);
                        var g8 = p8.ReadGeneralInfo(a, out _); p8.ReadConnectionProperties(a); p8.ReadConnectionConfigurations(a); p8.ReadSensorConfigurations(a);
                        p8.ReadKeys(a, new Kalancha.Domain.DeviceMitanoKalancha(info).Keys); p8.ReadPgm(a, true); p8.ReadPgm(a, false);
                        p8.ReadRs485DeviceConfigurations(a, info.Type, g8.Number).ToList();
                        break;
                    case "009":
                        var p9 = new M850.DataAccess.Mitano850RsRs485Persister(channel);
                        p9.SetProgrammingMode(a, true);
                        p9.ReadGeneralInfo(a, out _); p9.ReadSensorConfigurations(a);
                        p9.ReadKeys(a, new M850.Domain.DeviceMITANO850Rs(info).Keys); p9.ReadPgm(a, true); p9.ReadPgm(a, false);
                        break;
                    case "010":
                        var p10 = new Telmevio.BolidS2000pp.Configuration.DataAccess.BolidS2000ppRs485Persister(channel);
                        var g10 = p10.ReadGeneralInfo(a, out _);
                        p10.ReadZonesConfigurations(a, 0, g10.ZonesMaxCount); p10.ReadSectionsConfigurations(a, 0, g10.SectionsMaxCount);
                        break;
                    case "011": new Telmevio.Mitano852Pe.Configuration.View.Mitano852PePresenter(info, new M852U4.DataAccess.MITANO852UBefore4Rs485Persister(channel)).Read(); break;
                    case "012":
                        var p12 = new Tm432.DataAccess.MITANO432TMRs485Persister(channel);
                        p12.SetProgrammingMode(a, true);
                        var g12 = p12.ReadGeneralInfo(a, out _); p12.ReadConnectionProperties(a); p12.ReadConnectionConfigurations(a); p12.ReadSensorConfigurations(a);
                        p12.ReadKeys(a, new Tm432.Domain.DeviceMITANO432TM(info).Keys); p12.ReadPgm(a);
                        p12.ReadRs485DeviceConfigurations(a, info.Type, g12.Number).ToList();
                        break;
                    case "013":
                        var p13 = new Dtr.DataAccess.MitanoDtrRs485Persister(channel);
                        p13.SetProgrammingMode(a, true);
                        p13.ReadGeneralInfo(a, out _); p13.ReadConnectionProperties(a); p13.ReadConnectionConfigurations(a);
                        break;
                    case "017":
                        var p17 = new Pe432.DataAccess.MITANO432PEBefore126Rs485Persister(channel);
                        var d17 = new Pe432.Domain.DeviceMITANO432PEBefore126(info);
                        p17.SetProgrammingMode(a, true);
                        p17.ReadGeneralInfo(a, out _); p17.ReadConnectionProperties(a); p17.ReadConnectionConfigurations(a); p17.ReadSensorConfigurations(d17);
                        p17.ReadKeys(a, d17.Keys); p17.ReadPgm(a);
                        break;
                    case "018": new Telmevio.SKZV110.Configuration.DataAccess.SKZRs485Persister(channel).ReadGeneralInfo(a, out _); break;
                    case "019": new Telmevio.SkzLoraBridge.Configuration.DataAccess.SkzLoraBridgeRs485Persister(channel, info).ReadGeneralInfo(a, out _); break;
                    case "020": new Telmevio.MksovTMRs.Configuration.DataAccess.Persister(channel, info.SoftwareVersion).ReadGeneralInfo(a, out _); break;
                    case "022": new Telmevio.SKZ.Configuration.DataAccess.SKZRs485Persister(channel).ReadGeneralInfo(a); break;
                    case "023": new Telmevio.SKZV2.Configuration.DataAccess.SKZRs485Persister(channel).ReadGeneralInfo(a, out _); break;
                    default: throw new ArgumentException(part);
                }
            }
        }
    }

    public class ConfigServiceTests
    {
        [Fact]
        public void SearchOverDirectTcpFindsEveryDeviceWithTypeAndVersion()
        {
            SynchronizationContext.SetSynchronizationContext(null); // ConfigService's events go to the thread pool, not the test's context
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 300, true))
            {
                sim.Add(3, DevicesTypes.MITANO852U, new Version(3, 2));
                sim.Add(32, DevicesTypes.KipLora, new Version(1, 5));
                var service = new ConfigService(null);
                var found = new List<Rs485DeviceInfo>();
                var progress = 0;
                SearchResult? result = null;
                var done = new ManualResetEventSlim();
                service.OnDeviceFound += (s, e) => { lock (found) found.Add((Rs485DeviceInfo)e.DeviceInfo); };
                service.OnSearchProgress += (s, e) => Interlocked.Increment(ref progress);
                service.OnSearchComplete += (s, e) => { result = e.SearchResult; done.Set(); };

                service.FindDevices(new IChannel[] { channel });

                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(SearchResult.Done, result);
                Assert.True(progress > 0);
                Assert.Equal(2, found.Count);
                Assert.Contains(found, d => d.Address == 3 && d.Type == DevicesTypes.MITANO852U && d.SoftwareVersion == new Version(3, 2, 0, 0));
                Assert.Contains(found, d => d.Address == 32 && d.Type == DevicesTypes.KipLora && d.SoftwareVersion == new Version(1, 5, 0, 0));
            }
        }

        [Fact]
        public void CancelledSearchEndsWithCanceled()
        {
            SynchronizationContext.SetSynchronizationContext(null); // ConfigService's events go to the thread pool, not the test's context
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 300, true))
            {
                sim.Add(254, DevicesTypes.MitanoNet, new Version(1, 0)).Silent = true;
                var service = new ConfigService(null);
                SearchResult? result = null;
                var done = new ManualResetEventSlim();
                service.OnSearchComplete += (s, e) => { result = e.SearchResult; done.Set(); };

                service.FindDevices(new IChannel[] { channel });
                service.CancelSearch();

                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(SearchResult.Canceled, result);
            }
        }

        [Fact]
        public void SearchStartedRightAfterACancelGetsOnlyItsOwnDevicesAndEndsDone()
        {
            SynchronizationContext.SetSynchronizationContext(null); // ConfigService's events go to the thread pool, not the test's context
            using (var oldSim = new DeviceSimulator())
            using (var newSim = new DeviceSimulator())
            using (var oldChannel = new ModBusMasterIpChannel("127.0.0.1", oldSim.Port, 300, true))
            using (var newChannel = new ModBusMasterIpChannel("127.0.0.1", newSim.Port, 300, true))
            {
                oldSim.Add(3, DevicesTypes.MITANO852U, new Version(3, 2));
                newSim.Add(254, DevicesTypes.MitanoNet, new Version(1, 0)).Silent = true; // the new search outlasts the old one
                newSim.Add(5, DevicesTypes.MITANO852U, new Version(3, 2));
                var service = new ConfigService(null);
                var found = new List<DeviceFoundArgs>();
                var results = new List<SearchResult>();
                var done = new CountdownEvent(2);
                service.OnDeviceFound += (s, e) => { lock (found) found.Add(e); };
                service.OnSearchComplete += (s, e) => { lock (results) results.Add(e.SearchResult); done.Signal(); };

                service.FindDevices(new IChannel[] { oldChannel });
                service.CancelSearch();
                service.FindDevices(new IChannel[] { newChannel });

                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(new[] { SearchResult.Canceled, SearchResult.Done }, results.ToArray());
                Assert.Equal(new byte[] { 5 }, found.Select(f => f.DeviceInfo.Address));
            }
        }

        [Fact]
        public void WaitForRestartFindsTheDeviceWhenItAnswersAgain()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 200, true))
            {
                var device = sim.Add(5, DevicesTypes.MITANO852U, new Version(3, 2));
                device.Silent = true;
                var service = new ConfigService(null);
                DeviceFoundArgs found = null;
                var done = new ManualResetEventSlim();
                new Timer(_ => device.Silent = false, null, 1000, Timeout.Infinite);

                service.FindDevice(new IChannel[] { channel }, new Rs485DeviceInfo(5, DevicesTypes.MITANO852U, new Version(3, 1)),
                    e => { found = e; done.Set(); });

                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                Assert.NotNull(found);
                Assert.Equal(new Version(3, 2, 0, 0), found.DeviceInfo.SoftwareVersion);
            }
        }
    }

    public class OptionsPersisterTests
    {
        [Fact]
        public void OptionsAreSavedAndLoadedBack()
        {
            var options = new Options
            {
                SerialEnable = true, SerialPortName = "COM7", SerialPortBaudRate = 19200, SerialPortDataBits = 7, SerialPortParity = Parity.Even,
                SerialPortStopBits = StopBits.Two, ReadTimeoutMilliseconds = 700, ConnectToServer = true, ServerAddress = "127.0.0.1",
                ServerPort = 7000, ServerLogin = "admin", ServerPassword = "secret", WifiEnable = true, WifiIpAddress = "127.0.0.2",
                WifiPort = 503, WifiReadTimeoutMilliseconds = 900, UseDirectConnection = true, DirectConnectHost = "localhost",
                DirectConnectPort = 1502, DirectConnectMsgTimeout = 1500
            };

            OptionsPersister.Save(options);

            var loaded = OptionsPersister.Load();
            Assert.True(options.Equals(loaded));
            Assert.Equal(new object[] { true, "localhost", 1502, 1500, 900 },
                new object[] { loaded.UseDirectConnection, loaded.DirectConnectHost, loaded.DirectConnectPort, loaded.DirectConnectMsgTimeout, loaded.WifiReadTimeoutMilliseconds });
        }

        [Fact]
        public void UnknownParityIsRefused()
        {
            var options = new Options { SerialPortParity = (Parity)42, ServerAddress = "", ServerLogin = "", ServerPassword = "" };

            var error = Assert.Throws<ArgumentException>(() => OptionsPersister.Save(options));
            Assert.StartsWith("Неизвестное значение.", error.Message);
        }

        [Fact]
        public void OptionsDialogIsNotDirtyAfterSave()
        {
            Options saved = null;
            var viewModel = new OptionsViewModel(new Options { ReadTimeoutMilliseconds = 500, WifiReadTimeoutMilliseconds = 500, DirectConnectMsgTimeout = 500 },
                o => { saved = o; return Task.CompletedTask; });
            viewModel.ServerPort = 7001;
            Assert.True(viewModel.IsDirty);

            Assert.True(viewModel.Save());

            Assert.Equal(7001, saved.ServerPort);
            Assert.False(viewModel.IsDirty);
        }

        [Fact]
        public void OptionsDialogIsDirtyAfterWifiTimeoutOrDirectConnectionChange()
        {
            var viewModel = new OptionsViewModel(new Options { WifiReadTimeoutMilliseconds = 500, DirectConnectPort = 502 }, null);

            viewModel.WifiReadTimeoutMilliseconds = 700;
            Assert.True(viewModel.IsDirty);
            viewModel.WifiReadTimeoutMilliseconds = 500;
            viewModel.DirectConnectPort = 503;
            Assert.True(viewModel.IsDirty);
        }
    }

    public class Rs485ChannelTests
    {
        [Fact]
        public void MissingComPortGivesAnUnavailableChannel()
        {
            // как App, когда порта нет в системе: порт не открывается, канал добавляется недоступным
            var port = new ComPort("COM0", 9600, Parity.None, 8, StopBits.One);
            using (var channel = new ModBusMasterChannel(new Rs485Port(port), 500, false, ChannelType.Master))
                Assert.False(channel.IsAvailable);
        }

        [Fact]
        public void QueuedExtendedReadSurvivesToString()
        {
            using (var sim = new DeviceSimulator())
            using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 500, true))
            {
                var device = sim.Add(7, DevicesTypes.MITANO852U, new Version(3, 2));
                device.Holding[100] = 0x1234;
                device.Holding[200] = 0x5678;
                var query = channel.ReadExtend(7, 100, 1).ReadExtend(200, 1);

                Assert.NotEmpty(query.ToString());

                Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, query.ToArray());
            }
        }
    }
}
