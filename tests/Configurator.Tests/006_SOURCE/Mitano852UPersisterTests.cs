using System;
using System.Linq;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano852U.Configuration.DataAccess;
using Telmevio.Mitano852U.Configuration.Domain;
using Telmevio.Mitano852U.Configuration.ViewModel;
using Xunit;

namespace Configurator.Tests.Mitano852U
{
    public class Mitano852UPersisterTests
    {
        private const byte Address = 5;

        private static ModBusMasterIpChannel Connect(DeviceSimulator sim)
        {
            return new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true);
        }

        [Fact]
        public void ReadsLoopsWithArmedState()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = sim.Add(Address, DevicesTypes.MITANO852U, new Version(4, 2)).Holding;
                h[150] = 0x8000 | 600;                                    // ШС1 взят, АЦП 600
                h[151] = 300;                                             // ШС2 снят
                h[158] = 0x03 << 8 | 0x02;                                // контроль ШС1-2, ШС2 круглосуточный
                h[159] = (byte)SensorType.Perimeter << 8 | (byte)SensorType.FirePcn;
                h[160] = 0x00 << 8 | 0x0C;                                // ШС3 тип 0x0C вне диапазона
                h[310] = 0x0300;                                          // раздел ШС1 = 3, ШС2 = 0 (вне диапазона)
                h[610] = 45 << 8;                                         // задержка контроля восстановления ШС1

                using (var channel = Connect(sim))
                {
                    var persister = new Mitano852URs485Persister(channel);
                    var sensors = persister.ReadSensorConfigurations(Address);

                    Assert.Equal(SensorState.Sleep, sensors[0].State);
                    Assert.Equal(600, sensors[0].Value);
                    Assert.Equal(SensorState.NoGuard, sensors[1].State);
                    Assert.True(sensors[0].IsMonitored && sensors[1].IsMonitored && !sensors[2].IsMonitored);
                    Assert.True(!sensors[0].Monitor24Hours && sensors[1].Monitor24Hours);
                    Assert.Equal(new[] { SensorType.Perimeter, SensorType.FirePcn, SensorType.GuardTs },
                        sensors.Take(3).Select(s => s.Type).ToArray());
                    Assert.Equal(RazdelType.RazdelName3, sensors[0].Razdel);
                    Assert.Equal(RazdelType.RazdelCommon, sensors[1].Razdel);
                    Assert.Equal(45, sensors[0].DelayRecoveryControl);
                    Assert.Equal((ushort)(0x8000 | 600), persister.ReadSensors(Address)[0]);
                }
            }
        }

        [Fact]
        public void WritesLoopsAndReadsThemBack()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = sim.Add(Address, DevicesTypes.MITANO852U, new Version(4, 2)).Holding;
                using (var channel = Connect(sim))
                {
                    var persister = new Mitano852URs485Persister(channel);
                    var sensors = persister.ReadSensorConfigurations(Address);
                    sensors[7].IsMonitored = true;
                    sensors[7].Type = SensorType.Entry;
                    sensors[7].Razdel = RazdelType.RazdelName8;
                    sensors[7].DelayArming = 30;
                    sensors[7].DelayRecoveryControl = 12;
                    sensors[0].FastArming = true;
                    persister.WriteSensorConfigurations(Address, sensors);

                    Assert.Equal(0x80, h[158] >> 8);
                    var back = persister.ReadSensorConfigurations(Address);
                    Assert.True(back[7].IsMonitored && back[0].FastArming && !back[1].FastArming);
                    Assert.Equal(SensorType.Entry, back[7].Type);
                    Assert.Equal(RazdelType.RazdelName8, back[7].Razdel);
                    Assert.Equal(30, back[7].DelayArming);
                    Assert.Equal(12, back[7].DelayRecoveryControl);
                }
            }
        }

        [Fact]
        public void ReadsAndWritesRs485IntegrationTable()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = sim.Add(Address, DevicesTypes.MITANO852U, new Version(4, 2)).Holding;
                for (int j = 0; j < 32; j++) h[620 + 4 * j] = 0xffff;
                h[620 + 4 * 1] = (ushort)(2 << 8 | (byte)DevicesTypes.MITANO850Rs);   // адрес 2: 850Rs, используется
                h[621 + 4 * 1] = 1234;
                h[620 + 4 * 2] = (ushort)((0x80 | 3) << 8 | 0x77);                    // адрес 3: неизвестный тип

                using (var channel = Connect(sim))
                {
                    var persister = new Mitano852URs485Persister(channel);
                    var table = persister.ReadRs485DeviceConfigurations(Address).ToList();

                    Assert.Equal(32, table.Count);
                    Assert.True(table[Address - 1].IsThisDevice);
                    Assert.True(table[1].IsUsing);
                    Assert.Equal(DevicesTypes.MITANO850Rs, table[1].Type);
                    Assert.Equal(1234, table[1].DeviceNumber);
                    Assert.False(table[2].IsUsing);
                    Assert.Equal((DevicesTypes)0, table[2].Type);

                    table[9].IsUsing = true;
                    table[9].Type = DevicesTypes.BolidS2000PP;
                    table[9].DeviceNumber = 77;
                    persister.WriteRs485Config(Address, table.AsEnumerable().Reverse().ToArray());

                    for (int j = 0; j < 32; j++)
                        Assert.Equal(j + 1, h[620 + 4 * j] >> 8 & 0x7F);         // каждая строка - в ячейке своего адреса
                    var back = persister.ReadRs485DeviceConfigurations(Address).ToList();
                    Assert.Equal(DevicesTypes.BolidS2000PP, back[9].Type);
                    Assert.Equal(77, back[9].DeviceNumber);
                    Assert.True(back[9].IsUsing);
                    Assert.Equal(1234, back[1].DeviceNumber);
                    Assert.True(back[Address - 1].IsThisDevice);
                }
            }
        }

        [Fact]
        public void RefusesDuplicateRs485Address()
        {
            var integration = new Rs485IntegrationViewModel();
            var first = new Rs485DeviceConfigurationViewModel(new Rs485DeviceConfiguration(0, true, DevicesTypes.MITANO850Rs, 1), integration);
            var second = new Rs485DeviceConfigurationViewModel(new Rs485DeviceConfiguration(0, true, DevicesTypes.MITANODtr, 2), integration);

            first.AddressRs485 = 101;
            Assert.Null(first.Error);
            second.AddressRs485 = 101;
            Assert.NotNull(second.Error);
            Assert.True(second.HasErrors);
        }

        [Fact]
        public void WritesTelemetryFromVersion520()
        {
            using (var sim = new DeviceSimulator())
            {
                var version = new Version(5, 20, 0, 0);   // как её строит поиск прибора
                var h = sim.Add(Address, DevicesTypes.MITANO852U, version).Holding;
                h[Mitano852URs485Persister.TelemetrySendPeriodRegister] = 60;

                using (var channel = Connect(sim))
                {
                    var persister = new Mitano852URs485Persister(channel);
                    var device = new DeviceMITANO852U(new Rs485DeviceInfo(Address, DevicesTypes.MITANO852U, version));
                    device.TelemetryConfiguration = persister.ReadTelemetry(Address);
                    var telemetry = new TelemetryViewModel(device.TelemetryConfiguration, device);

                    Assert.True(telemetry.Enabled);
                    Assert.Equal(60, telemetry.SendPeriod);
                    telemetry.TemperatureSensors[0].Enabled = true;
                    telemetry.SendPeriod = 1440;
                    Assert.True(telemetry.IsDirty);
                    persister.WriteTelemetry(Address, device.TelemetryConfiguration);

                    Assert.Equal(1, h[Mitano852URs485Persister.TelemetrySensorsMaskRegister]);
                    Assert.Equal(1440, h[Mitano852URs485Persister.TelemetrySendPeriodRegister]);
                    var old = new DeviceMITANO852U(new Rs485DeviceInfo(Address, DevicesTypes.MITANO852U, new Version(5, 19, 0, 0)));
                    Assert.False(new TelemetryViewModel(old.TelemetryConfiguration, old).Enabled);
                }
            }
        }
    }
}
