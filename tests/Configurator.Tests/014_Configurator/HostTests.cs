using System;
using System.Collections.Generic;
using System.IO.Ports;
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

namespace Configurator.Tests.Host
{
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
    }
}
