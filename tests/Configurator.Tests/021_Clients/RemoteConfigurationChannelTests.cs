extern alias serverstandin;

using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using DeviceStandIn;
using Mitano.Enums;
using Mitano.Enums.Devices;
using RemoteConfiguration.RemoteMessages;
using serverstandin::ServerStandIn;
using TcpServerConnection;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Exceptions;
using Xunit;
using static RemoteConfiguration.RemoteMessages.RemoteMessages;

namespace Configurator.Tests.Clients
{
    public class RemoteMessageSerializerTests
    {
        [Fact]
        public void MessageTravelsWithItsTypeNameUnderTheAssemblyAlias()
        {
            var json = new RequestToDevice(7, 1, new byte[] { 1, 3, 0, 0, 0, 2, 0xC4, 0x0B }, TimeSpan.FromSeconds(4), true).Serialize();

            Assert.Contains("\"$type\":\"RemoteConfiguration.RemoteMessages.RemoteMessages+RequestToDevice, RemoteConfiguration\"", json);
            var back = Assert.IsType<RequestToDevice>(RemoteMessageSerializer.Deserialize(json));
            Assert.Equal(7u, back.TransmitterId);
            Assert.Equal(1, back.DeviceRsAddress);
            Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 2, 0xC4, 0x0B }, back.Data);
            Assert.Equal(TimeSpan.FromSeconds(4), back.RequestWaitTime);
            Assert.True(back.ForceTranslateToDevice);
        }

        [Fact]
        public void FailedCommandReplyStaysAFailureWithItsMessage()
        {
            var json = new DoCommandOnDeviceAnswer(false, "Устройство не найдено").Serialize();

            var back = Assert.IsType<DoCommandOnDeviceAnswer>(RemoteMessageSerializer.Deserialize(json));
            Assert.False(back.Success);
            Assert.Equal("Устройство не найдено", back.FailMessage);
        }
    }

    public class RemoteConfigurationChannelTests : IDisposable
    {
        private const string Login = "operator";
        private const string Password = "пароль-1";

        private readonly DeviceSimulator _devices = new DeviceSimulator();
        private readonly SimulatedDevice _guard;
        private readonly RemoteServerSimulator _server;
        private readonly RemoteConfigurationChannel _channel = new RemoteConfigurationChannel(new TcpClient(), false, TimeSpan.FromSeconds(4));

        public RemoteConfigurationChannelTests()
        {
            _guard = _devices.Add(1, DevicesTypes.GuardV4, new Version(4, 1));
            _server = new RemoteServerSimulator(Login, Password, "127.0.0.1", _devices.Port,
                new StandInTransmitter(7, DevicesTypes.MitanoNet, new Version(1, 2), "Склад",
                    new StandInDevice(1, DevicesTypes.GuardV4, new Version(4, 1), 1001, "Охрана склада", 2),
                    new StandInDevice(2, DevicesTypes.MITANO852U, new Version(3, 2), 1002, "Ворота")),
                new StandInTransmitter(8, DevicesTypes.MitanoNet, new Version(1, 3), "Офис"));
        }

        public void Dispose()
        {
            _channel.Dispose();
            _server.Dispose();
            _devices.Dispose();
        }

        private void LogIn()
        {
            Assert.True(_channel.Auth("127.0.0.1", (ushort)_server.Port, Login, Password, new Version(1, 0, 0, 0)).Result);
            _channel.TransmitterId = 7;
            _channel.UnitAddress = 1;
        }

        [Fact]
        public void AuthSucceedsWithTheServersLogin()
        {
            var statusChanged = 0;
            _channel.ConnectionStatusChanged += (s, e) => statusChanged++;

            Assert.True(_channel.Auth("127.0.0.1", (ushort)_server.Port, Login, Password, new Version(1, 0, 0, 0)).Result);

            Assert.True(_channel.IsAvailable);
            Assert.Equal(1, statusChanged);
        }

        [Fact]
        public void AuthFailsWithAWrongPassword()
        {
            Assert.False(_channel.Auth("127.0.0.1", (ushort)_server.Port, Login, "пароль-2", new Version(1, 0, 0, 0)).Result);

            Assert.False(_channel.IsAvailable);
        }

        [Fact]
        public void DevicesListGivesTheServersTransmittersAndDevices()
        {
            LogIn();

            var transmitters = _channel.LoadDevicesList().Result;

            Assert.Equal(new uint[] { 7, 8 }, transmitters.Select(x => x.Id));
            var store = transmitters[0];
            Assert.Equal("Склад", store.Description);
            Assert.Equal(DevicesTypes.MitanoNet, store.Type);
            Assert.Equal(new Version(1, 2, 0, 0), store.SoftwareVersion);
            Assert.Equal(DeviceStatus.Online, store.DeviceStatus);
            Assert.Equal(new byte[] { 1, 2 }, store.Devices.Select(x => x.Address));
            var guard = store.Devices[0];
            Assert.Equal(DevicesTypes.GuardV4, guard.Type);
            Assert.Equal(new Version(4, 1, 0, 0), guard.SoftwareVersion);
            Assert.Equal(1001u, guard.Number);
            Assert.Equal("Охрана склада", guard.Description);
            Assert.Equal(new[] { 1, 2 }, guard.Sections.Select(x => x.SectionNum));
            Assert.Empty(transmitters[1].Devices);
        }

        [Fact]
        public void RegistersAreReadFromTheDeviceBehindTheServer()
        {
            for (var i = 0; i < 100; i++)
                _guard.Holding[0x100 + i] = (ushort)(0x1000 + i);
            LogIn();

            // больше MaxReadWriteValues регистров: канал читает частями
            var values = _channel.Read(1, 0x100, 100);

            Assert.Equal(Enumerable.Range(0x1000, 100).Select(x => (ushort)x), values);
        }

        [Fact]
        public void RegistersAreWrittenToTheDeviceBehindTheServer()
        {
            var data = Enumerable.Range(1, 50).Select(x => (ushort)(x * 3)).ToArray();
            LogIn();

            _channel.Write(1, 0x200, data);

            Assert.Equal(data, _guard.Holding.Skip(0x200).Take(50));
        }

        [Fact]
        public void BusyTransmitterRefusesPlainRequestsButTakesForcedOnes()
        {
            _guard.Holding[0x10] = 0x1234;
            _server.Transmitters[0].Busy = true;
            LogIn();

            Assert.Throws<DeviceBusyException>(() => _channel.Read(1, 0x10, 1));
            Assert.Equal(new ushort[] { 0x1234 }, _channel.ReadForced(1, 0x10, 1));
        }

        [Fact]
        public void ReloadConfigRequestReachesTheServer()
        {
            LogIn();

            _channel.SendRequestToReloadConfig(7, 1);

            Assert.True(_server.Commands.TryTake(out var command, 5000));
            Assert.Equal("ReloadDeviceConfig 7:1", command);
        }

        [Fact]
        public void GuardCommandReachesTheServerAndTheNewSectionStateComesBack()
        {
            TransmitterInfo[] changed = null;
            var listChanged = new ManualResetEventSlim();
            LogIn();
            _channel.DevicesListChanged += (channel, transmitters) => { changed = transmitters; listChanged.Set(); };

            _channel.SendCommandOnDevice(7, 1, GuardV2CommandsParams.GuardCommands.ArmSection, 2);

            Assert.True(_server.Commands.TryTake(out var command, 5000));
            Assert.Equal("ArmSection 7:1 2", command);
            Assert.True(listChanged.Wait(5000));
            var sections = changed[0].Devices[0].Sections;
            Assert.Equal(SectionInfo.SectionArmingState.Napriklad1, sections[0].ArmingState);
            Assert.Equal(SectionInfo.SectionArmingState.Postanovka, sections[1].ArmingState);
        }
    }
}
