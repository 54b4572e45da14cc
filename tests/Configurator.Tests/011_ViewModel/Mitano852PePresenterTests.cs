using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano852Pe.Configuration.View;
using Telmevio.Mitano852Pe.Configuration.ViewModel;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Xunit;

namespace Configurator.Tests.Mitano852Pe
{
    public class Mitano852PePresenterTests
    {
        private const byte Address = 7;

        private class View : IConfig852PeView
        {
            public readonly List<string> Errors = new List<string>();
            public CurrentStateViewModel CurrentState;
            public readonly ManualResetEventSlim StateShown = new ManualResetEventSlim();

            public void Bind(Mitano852PePresenter presenter, ConnectionPropertiesViewModel connectionProperties) { }
            public void SetCurrentState(CurrentStateViewModel currentState) { CurrentState = currentState; StateShown.Set(); }
            public void ShowError(string message) { Errors.Add(message); }
            public void Close() { }
        }

        private static SimulatedDevice AddDevice(DeviceSimulator sim)
        {
            var dev = sim.Add(Address, DevicesTypes.MITANO852Pe, new Version(2, 1));
            dev.Holding[30] = 0x0100;
            dev.Holding[32] = ('g' << 8) | 'p'; dev.Holding[33] = ('r' << 8) | 's';
            return dev;
        }

        private static Mitano852PePresenter Read(ModBusMasterIpChannel channel)
        {
            var presenter = new Mitano852PePresenter(new Rs485DeviceInfo(Address, DevicesTypes.MITANO852Pe, new Version(2, 1)), new MITANO852UBefore4Rs485Persister(channel));
            presenter.Read();
            return presenter;
        }

        [Fact]
        public void ReadsAndWritesConnectionProperties()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
                {
                    var presenter = Read(channel);
                    var vm = presenter.ConnectionProperties;
                    Assert.Equal(1, dev.Holding[2]);
                    Assert.True(vm.UseSim1);
                    Assert.Equal("gprs", vm.Sim1Apn);

                    vm.UseSim2 = true;
                    vm.Sim2Apn = "internet";
                    vm.UsePrimaryServer = true;
                    vm.PrimaryServerIp = IPAddress.Parse("91.200.1.2");
                    vm.PrimaryServerPort = "7001";
                    vm.UseBackupCsd = true;
                    vm.BackupCsdNumber = "+79001112233";
                    vm.UseEthernet = true;
                    vm.EthernetGetway = IPAddress.Parse("192.168.0.1");
                    Assert.True(presenter.SaveConnectionProperties());

                    var written = new MITANO852UBefore4Rs485Persister(channel).ReadConnectionProperties(Address);
                    Assert.True(written.UseSim2);
                    Assert.Equal("internet", written.Sim2Apn);
                    Assert.Equal(IPAddress.Parse("91.200.1.2"), written.PrimaryServerIp);
                    Assert.Equal(7001, written.PrimaryServerPort);
                    Assert.Equal("+79001112233", written.BackupCsdNumber);
                    Assert.True(written.UseEthernet);
                    Assert.Equal(IPAddress.Parse("192.168.0.1"), written.EthernetGetway);
                    Assert.False(vm.IsDirty);
                }
            }
        }

        [Fact]
        public void InvalidAddressOrNumberIsRefusedAndNothingIsWritten()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
                {
                    var presenter = Read(channel);
                    var view = new View();
                    presenter.Bind(view);
                    var vm = presenter.ConnectionProperties;
                    vm.Sim1Apn = "changed";
                    vm.PrimaryServerIp = null;

                    Assert.False(presenter.SaveConnectionProperties());
                    Assert.Contains("IP-адрес", view.Errors[0]);
                    Assert.Equal(('g' << 8) | 'p', dev.Holding[32]);

                    vm.PrimaryServerIp = IPAddress.Loopback;
                    vm.UsePrimaryCsd = true;
                    vm.PrimaryCsdNumber = "89001112233";
                    Assert.False(presenter.SaveConnectionProperties());
                    Assert.Contains("+", view.Errors[1]);
                    presenter.Disconnect(null);
                }
            }
        }

        [Fact]
        public void PollsLiveState()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                dev.Holding[19] = 0x02;                           // контроль сети 220 В
                dev.Holding[21] = 110;                            // напряжение разряда 11.0 В
                using (var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true))
                {
                    var presenter = Read(channel);
                    var view = new View();
                    presenter.Bind(view);
                    Assert.Equal("Отсутствует", view.CurrentState.IsSupplyPresentDescription);

                    view.StateShown.Reset();
                    dev.Holding[15] = 20; dev.Holding[16] = 0; dev.Holding[17] = 131; dev.Holding[18] = 0x01;
                    Assert.True(view.StateShown.Wait(TimeSpan.FromSeconds(5)));
                    presenter.Disconnect(null);

                    Assert.Equal("-73 дБм", view.CurrentState.SignalStrengthText);
                    Assert.Equal(13.1f, view.CurrentState.SupplyVoltage, 3);
                    Assert.Equal("Присутствует", view.CurrentState.IsSupplyPresentDescription);
                    Assert.Equal(0, dev.Holding[2]);
                }
            }
        }
    }
}
