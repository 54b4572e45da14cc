extern alias m850;
extern alias serverstandin;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml.Linq;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using TcpServerConnection;
using serverstandin::ServerStandIn;
using m850::Telmevio.Mitano850Rs.Configuration.DataAccess;
using m850::Telmevio.Mitano850Rs.Configuration.Domain;
using Xunit;
using EventTable = Telmevio.Mitano852U4.Configuration.DataAccess.EventTable;

namespace Configurator.Tests.Mitano850Rs
{
    public class Mitano850RsPersisterTests
    {
        private const byte Address = 5;

        private static SimulatedDevice AddDevice(DeviceSimulator sim)
        {
            var dev = sim.Add(Address, DevicesTypes.MITANO850Rs, new Version(2, 3));
            // часы прибора в BCD: 15.03.24 09:30:45
            dev.Holding[11] = 0x1503;
            dev.Holding[12] = 0x2409;
            dev.Holding[13] = 0x3045;
            return dev;
        }

        private static ModBusMasterIpChannel Connect(DeviceSimulator sim)
        {
            return new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true);
        }

        private static DeviceMITANO850Rs NewDevice(byte address = Address)
        {
            return new DeviceMITANO850Rs(new Rs485DeviceInfo(address, DevicesTypes.MITANO850Rs, new Version(2, 3), DeviceSubclass.Unknown));
        }

        [Fact]
        public void ReadsWholeConfigurationFromDevice()
        {
            using (var sim = new DeviceSimulator())
            {
                var h = AddDevice(sim).Holding;
                h[17] = 124; h[18] = 0x0001;
                h[19] = 0x01 | 0x04 | 0x10 | 0x80; h[20] = 30; h[21] = 105; h[22] = 60;
                h[602] = 2; h[603] = 9; h[606] = 3; h[607] = 10;
                h[150] = 0x8000 | 300; h[151] = 700;
                h[158] = 0x0303; h[159] = (ushort)((byte)SensorType.GuardPerimeter << 8 | (byte)SensorType.Fire);
                h[165] = 15 << 8; h[177] = 0x0001; h[178] = 0x0002;
                h[27] = 4; h[28] = 30; h[29] = 60; h[570] = 11; h[610] = 7 << 8;
                h[310] = (ushort)(2 << 8 | 17);
                h[180] = 0x0102; h[183] = 0x0708; h[184] = (ushort)KeyFunctions.OffOnly; h[315] = 0x0081;
                h[390] = (ushort)((byte)PgmAction.CloseForEvent << 8 | 0x03); h[391] = 300; h[392] = 0x0041; h[393] = 0x0201;

                using (var channel = Connect(sim))
                {
                    var persister = new Mitano850RsRs485Persister(channel);
                    var general = persister.ReadGeneralInfo(Address, out var state);
                    var sensors = persister.ReadSensorConfigurations(Address);
                    var keys = Enumerable.Range(0, Key.Count).Select(i => new Key()).ToArray();
                    persister.ReadKeys(Address, keys);
                    var pgm2 = persister.ReadPgm(Address, false);

                    Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 45), state.DateTime);
                    Assert.Equal(12.4f, state.SupplyVoltage, 3);
                    Assert.True(state.IsSupplyPresent);
                    Assert.False(state.IsCaseOpen);
                    Assert.True(general.IsSupplyVoltageControled && general.IsCaseOpeningControled);
                    Assert.True(general.IsSoundAlertWhenLowBattery && general.IsSoundAlertWhenNoConnection);
                    Assert.False(general.IsSupplyPresenceControled || general.IsSoundAlertTamper);
                    Assert.Equal(10.5f, general.DischargeVoltage, 3);
                    Assert.Equal(60, general.DischargeTimeSeconds);
                    Assert.Equal(2, general.IsSupplyPresenceSectionNum);
                    Assert.Equal(9, general.IsSupplyPresenceZoneNum);
                    Assert.Equal(10, general.IsCaseOpeningZoneNum);

                    var first = sensors.SensorConfigurations[0];
                    Assert.Equal(SectionState.OnGuard, first.State);
                    Assert.Equal(300, first.Value);
                    Assert.Equal(SectionState.NoGuard, sensors.SensorConfigurations[1].State);
                    Assert.True(first.IsMonitored && first.Monitor24Hours && sensors.SensorConfigurations[1].Monitor24Hours);
                    Assert.Equal(SensorType.GuardPerimeter, first.Type);
                    Assert.Equal(SensorType.Fire, sensors.SensorConfigurations[1].Type);
                    Assert.Equal(15, first.DelaySiren);
                    Assert.True(first.MonitorLoopRecovery && sensors.SensorConfigurations[1].IsIndicationEnable);
                    Assert.Equal(4, sensors.SensorConfigurationAlarmCount);
                    Assert.Equal(60, sensors.SensorConfigurationUnblockTime);
                    Assert.Equal(11, first.ZoneNumContactId);
                    Assert.Equal(7, first.DelayRecoveryControl);
                    Assert.Equal(RazdelType.RazdelName2, first.Razdel);
                    Assert.Equal(RazdelType.RazdelCommon, sensors.SensorConfigurations[1].Razdel);

                    Assert.Equal(new byte[] { 8, 7, 0, 0, 0, 0, 2, 1 }, keys[0].Id);
                    Assert.Equal(KeyFunctions.OffOnly, keys[0].Functions);
                    Assert.True(keys[0].Razdel1 && keys[0].Razdel8);
                    Assert.False(keys[0].Razdel2);

                    Assert.True(pgm2.Enabled && pgm2.Value);
                    Assert.Equal(PgmAction.CloseForEvent, pgm2.Action);
                    Assert.Equal(300, pgm2.PeriodSeconds);
                    Assert.True(pgm2.TamperOpened && pgm2.Armed);
                    Assert.True(pgm2.ZoneAlert[0] && pgm2.ZoneBroken[1]);
                    Assert.False(pgm2.ZoneAlert[1]);
                }
            }
        }

        [Fact]
        public void WritesEveryPageAndReadsItBack()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new Mitano850RsRs485Persister(channel);
                    var device = NewDevice();
                    device.GeneralInfo.IsSupplyPresenceControled = true;
                    device.GeneralInfo.IsSoundAlertTamper = true;
                    device.GeneralInfo.DischargeVoltage = 11.3f;
                    device.GeneralInfo.SupplyControlTimeSeconds = 20;
                    device.GeneralInfo.IsCaseOpeningSectionNum = 4;
                    var sensor = device.SensorsInfo.SensorConfigurations[2];
                    sensor.IsMonitored = true;
                    sensor.Type = SensorType.GuardVolume;
                    sensor.Razdel = RazdelType.RazdelName3;
                    sensor.DelayArming = 25;
                    sensor.ZoneNumContactId = 33;
                    sensor.DelayRecoveryControl = 9;
                    device.SensorsInfo.SensorConfigurationBlockTime = 120;
                    device.Keys[4].Id = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                    device.Keys[4].Functions = KeyFunctions.OnOff;
                    device.Keys[4].Razdel3 = true;
                    device.PgmOut1.Enabled = true;
                    device.PgmOut1.Action = PgmAction.OpenForPeriod;
                    device.PgmOut1.PeriodSeconds = 45;
                    device.PgmOut1.ZoneBroken[2] = true;
                    device.PgmOut1.Disarmed = true;

                    persister.WriteGeneralInfo(device);
                    persister.WriteSensorConfigurations(Address, device.SensorsInfo);
                    persister.WriteKeys(Address, device.Keys);
                    persister.WritePgmOut(Address, true, device.PgmOut1);
                    persister.WriteConfigDateTime(Address);

                    var general = persister.ReadGeneralInfo(Address, out _);
                    Assert.True(general.IsSupplyPresenceControled && general.IsSoundAlertTamper);
                    Assert.Equal(11.3f, general.DischargeVoltage, 3);
                    Assert.Equal(20, general.SupplyControlTimeSeconds);
                    Assert.Equal(4, general.IsCaseOpeningSectionNum);

                    var read = persister.ReadSensorConfigurations(Address);
                    var readSensor = read.SensorConfigurations[2];
                    Assert.True(readSensor.IsMonitored);
                    Assert.Equal(SensorType.GuardVolume, readSensor.Type);
                    Assert.Equal(RazdelType.RazdelName3, readSensor.Razdel);
                    Assert.Equal(25, readSensor.DelayArming);
                    Assert.Equal(33, readSensor.ZoneNumContactId);
                    Assert.Equal(9, readSensor.DelayRecoveryControl);
                    Assert.Equal(120, read.SensorConfigurationBlockTime);

                    Assert.Equal(device.Keys[4].Id, persister.ReadKey(Address, 4).Id);
                    var keys = Enumerable.Range(0, Key.Count).Select(i => new Key()).ToArray();
                    persister.ReadKeys(Address, keys);
                    Assert.Equal(KeyFunctions.OnOff, keys[4].Functions);
                    Assert.True(keys[4].Razdel3);

                    var pgm = persister.ReadPgm(Address, true);
                    Assert.True(pgm.Enabled && pgm.Disarmed && pgm.ZoneBroken[2]);
                    Assert.Equal(PgmAction.OpenForPeriod, pgm.Action);
                    Assert.Equal(45, pgm.PeriodSeconds);
                    Assert.NotEqual(0, dev.Holding[748] | dev.Holding[749]);
                }
            }
        }

        [Fact]
        public void NewAddressIsWrittenFirstAndTheRestGoesToIt()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new Mitano850RsRs485Persister(channel);
                    var device = NewDevice();
                    device.NewAddress = 9;
                    device.GeneralInfo.DischargeTimeSeconds = 77;

                    persister.WriteGeneralInfo(device);

                    Assert.Equal(9, dev.Holding[3]);
                    Assert.Equal(9, device.DeviceInfo.Address);
                    Assert.Equal(77, dev.Holding[22]);
                }
            }
        }

        [Fact]
        public void SynchronizesTimeAndReadsLiveState()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                dev.Holding[17] = 118;
                dev.Holding[18] = 0x0002;
                dev.Holding[152] = 512;
                using (var channel = Connect(sim))
                {
                    var persister = new Mitano850RsRs485Persister(channel);
                    persister.WriteDateTime(Address, new DateTime(2025, 12, 31, 23, 58, 7));
                    var state = persister.ReadCurrentState(Address);

                    Assert.Equal(new DateTime(2025, 12, 31, 23, 58, 7), state.DateTime);
                    Assert.Equal(0x3112, dev.Holding[11]);
                    Assert.Equal(11.8f, state.SupplyVoltage, 3);
                    Assert.True(state.IsCaseOpen);
                    Assert.False(state.IsSupplyPresent);
                    Assert.Equal(512, persister.ReadSensors(Address)[2]);
                }
            }
        }

        [Fact]
        public void ArmedLoopWithZeroValueIsShownArmed()
        {
            var sensor = new SensorConfiguration { Value = 0x8000 };

            Assert.Equal(SectionState.OnGuard, sensor.State);
            Assert.Equal(0, sensor.Value);
        }

        [Fact]
        public void ScansKeyAndStopsOnKeyAlreadyStored()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new Mitano850RsRs485Persister(channel);
                    persister.StartScanKey(Address, 6);
                    Assert.Equal(7, dev.Holding[305]);
                    Assert.False(persister.IsKeyScanned(Address));

                    dev.Holding[305] = 0;
                    dev.Holding[180 + 6 * 5] = 0x0A0B;
                    Assert.True(persister.IsKeyScanned(Address));
                    Assert.Equal(0x0A, persister.ReadKey(Address, 6).Id[7]);

                    persister.StartScanKey(Address, 1);
                    dev.Holding[305] = 128 + 3;
                    var error = Assert.Throws<InvalidOperationException>(() => persister.IsKeyScanned(Address));
                    Assert.Contains("3", error.Message);
                    Assert.Equal(0, dev.Holding[305]);
                }
            }
        }

        [Fact]
        public void TestsSecondPgmOutputAndHoldsProgrammingMode()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new Mitano850RsRs485Persister(channel);
                    persister.SetProgrammingMode(Address, true);
                    persister.WritePgmValue(Address, false, true, true, PgmAction.CloseForRestore);

                    Assert.Equal(1, dev.Holding[2]);
                    Assert.Equal((ushort)((byte)PgmAction.CloseForRestore << 8 | 0x03), dev.Holding[390]);
                    Assert.Equal(0, dev.Holding[340]);
                    Assert.True(persister.ReadPgm(Address, false).Value);
                }
            }
        }

        private static void PutRecord(SimulatedDevice dev, int index, ushort code, byte attribute, byte zone)
        {
            var bytes = new byte[30];
            new byte[] { 14, 2, 24, 8, 0, 5 }.CopyTo(bytes, 2);
            new byte[] { 14, 2, 24, 8, 0, 9 }.CopyTo(bytes, 8);
            bytes[14] = Address;
            bytes[18] = attribute;
            bytes[19] = (byte)(code >> 8);
            bytes[20] = (byte)code;
            bytes[22] = zone;
            bytes[24] = 17;
            bytes[27] = 124;
            BitUtils.BytesToUShorts(bytes).CopyTo(dev.Input, index * 15);
        }

        [Fact]
        public void ReadsArchiveWithEventGroups()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                for (int i = 0; i < 15 * 8; i++) dev.Input[i] = 0xFFFF;
                PutRecord(dev, 0, 400, 0x01, 2);
                PutRecord(dev, 1, 0xFFF0, 0x01, 0);
                dev.Holding[25] = 2;
                using (var channel = Connect(sim))
                {
                    var persister = new Mitano850RsRs485Persister(channel);
                    var items = persister.ReadArchive(Address, 0, 8).ToArray();

                    Assert.Equal(2, items.Length);
                    Assert.Equal(new DateTime(2024, 2, 14, 8, 0, 5), items[0].Registered);
                    Assert.Equal(new[] { EventTable.Group.Disarm }, items[0].Groups);
                    Assert.Equal(12.4f, items[0].SupplyVoltage, 3);
                    Assert.True(items[1].HasErrors);
                    Assert.Equal(1, persister.ReadLastRecordIndex(Address));

                    // ArchiveItemViewModel хранит кисти WPF в полях, под Mono этот тип не загрузить: имя события берётся из той же таблицы
                    Assert.True(EventTable.FindItem(items[0].Code, items[0].Attribute, out var item));
                    Assert.Equal("Снятие с охраны", item.Name);
                }
            }
        }

        [Fact]
        public void SavesConfigurationToFile()
        {
            using (var sim = new DeviceSimulator())
            {
                AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var persister = new Mitano850RsRs485Persister(channel);
                    var device = NewDevice();
                    device.GeneralInfo.DischargeVoltage = 10.8f;
                    device.SensorsInfo.SensorConfigurations[1].Type = SensorType.FirePcn;
                    device.Keys[3].Functions = KeyFunctions.ForcedDisarm;
                    device.PgmOut2.PeriodSeconds = 500;
                    device.GeneralInfo.IsSoundAlertWhenLowBattery = true;
                    device.GeneralInfo.IsSoundAlertAlarm220V = true;
                    device.GeneralInfo.IsSoundAlertTamper = true;
                    device.GeneralInfo.IsSoundAlertWhenNoConnection = true;
                    var file = Path.GetTempFileName();
                    try
                    {
                        persister.SaveToFile(device, file);
                        // загрузка (ReadXml) показывает MessageBox при неполном файле, её под Mono не вызвать
                        var xml = XDocument.Load(file);

                        Assert.Equal("DeviceMITANO850Rs", xml.Root.Name.LocalName);
                        Assert.Equal("10.8", xml.Descendants("DischargeVoltage").Single().Value);
                        Assert.Equal("FirePcn", xml.Descendants("SensorConfiguration").ElementAt(1).Element("Type").Value);
                        Assert.Equal("ForcedDisarm", xml.Descendants("Functions").ElementAt(3).Value);
                        Assert.Equal("500", xml.Root.Element("PgmOut2").Element("PeriodSeconds").Value);
                        var generalInfo = ConfigFile.ReadPart<GeneralInfo>(file, "GeneralInfo");
                        Assert.True(generalInfo.IsSoundAlertWhenLowBattery);
                        Assert.True(generalInfo.IsSoundAlertAlarm220V);
                        Assert.True(generalInfo.IsSoundAlertTamper);
                        Assert.True(generalInfo.IsSoundAlertWhenNoConnection);
                    }
                    finally
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        [Fact]
        public void ReadsSensorOfAConfigurationSavedBeforeTheRecoveryControlDelay()
        {
            using (var sim = new DeviceSimulator())
            {
                AddDevice(sim);
                using (var channel = Connect(sim))
                {
                    var device = NewDevice();
                    device.SensorsInfo.SensorConfigurations[0].DelayArming = 7;
                    device.SensorsInfo.SensorConfigurations[0].ZoneNumContactId = 5;
                    var file = Path.GetTempFileName();
                    try
                    {
                        new Mitano850RsRs485Persister(channel).SaveToFile(device, file);
                        // older files have no DelayRecoveryControl element
                        var xml = XDocument.Load(file);
                        xml.Descendants("DelayRecoveryControl").Remove();

                        // read the way SensorsGeneralInfo.ReadXml reads each sensor (that method shows a MessageBox, not callable under Mono)
                        var sensor = new SensorConfiguration { DelayRecoveryControl = 9 };
                        using (var reader = xml.Descendants("SensorConfiguration").First().CreateReader())
                        {
                            reader.MoveToContent();
                            reader.ReadStartElement("SensorConfiguration");
                            sensor.ReadXml(reader);
                            reader.ReadEndElement();
                        }

                        Assert.Equal(7, sensor.DelayArming);
                        Assert.Equal(5, sensor.ZoneNumContactId);
                        Assert.Equal(0, sensor.DelayRecoveryControl);
                    }
                    finally
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        [Fact]
        public void ReadsAndWritesThroughRemoteServer()
        {
            using (var sim = new DeviceSimulator())
            {
                var dev = AddDevice(sim);
                dev.Holding[17] = 125;
                dev.Holding[19] = 0x02;
                dev.Holding[602] = 6;
                var device = new StandInDevice(Address, DevicesTypes.MITANO850Rs, new Version(2, 3), 850, "Объект");
                using (var server = new RemoteServerSimulator("operator", "пароль", "127.0.0.1", sim.Port, new StandInTransmitter(11, DevicesTypes.MitanoNet, new Version(1, 2), "Пульт", device)))
                using (var channel = new RemoteConfigurationChannel(new TcpClient(), false, TimeSpan.FromSeconds(4)))
                {
                    Assert.True(channel.Auth("127.0.0.1", (ushort)server.Port, "operator", "пароль", new Version(1, 0, 0, 0)).Result);
                    channel.TransmitterId = 11;
                    channel.UnitAddress = Address;
                    var persister = new Mitano850RsTcpRemotePersister(channel);

                    var general = persister.ReadGeneralInfo(Address, out var state);
                    Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 45), state.DateTime);
                    Assert.Equal(12.5f, state.SupplyVoltage, 3);
                    Assert.True(general.IsSupplyPresenceControled);
                    Assert.Equal(6, general.IsSupplyPresenceSectionNum);

                    var config = NewDevice();
                    config.GeneralInfo.IsCaseOpeningControled = true;
                    config.GeneralInfo.DischargeTimeSeconds = 33;
                    persister.WriteGeneralInfo(config);
                    persister.WriteDateTime(Address, new DateTime(2025, 7, 1, 12, 0, 0));

                    Assert.Equal(0x04, dev.Holding[19]);
                    Assert.Equal(33, dev.Holding[22]);
                    Assert.Equal(0x0107, dev.Holding[11]);
                }
            }
        }
    }
}
