// Stand-in for the remote configuration server: listens on 127.0.0.1 for RemoteConfigurationChannel and speaks its protocol,
// written from the client's code: every message is a 4-byte little-endian length and the message's JSON (021's serializer);
// GetOpenKey is answered with an RSA public key, the HiddenKey that follows comes RSA-encrypted in chunks and carries
// the AES key and IV, and from then on every message both ways is AES CFB ciphered (Mitano.Cipher's CipherEngine).
// The login is checked against the one the stand-in was started with; the transmitter and device list is the one it was
// given; the Modbus RTU frames of RequestToDevice go to the device stand-in; reload and guard commands are answered.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Mitano.Cipher;
using Mitano.Enums;
using Mitano.Enums.Devices;
using RemoteConfiguration.RemoteMessages;
using static RemoteConfiguration.RemoteMessages.RemoteMessages;

namespace ServerStandIn
{
    public sealed class RemoteServerSimulator : IDisposable
    {
        private const uint UserId = 1;

        private readonly TcpListener _listener;
        private readonly string _login;
        private readonly string _password;
        private readonly DeviceRelay _relay;
        private readonly List<Session> _sessions = new List<Session>();
        private volatile bool _stopped;
        private byte _taskNumber;

        public RemoteServerSimulator(string login, string password, string deviceHost, int devicePort, params StandInTransmitter[] transmitters)
            : this(0, login, password, deviceHost, devicePort, transmitters)
        {
        }

        public RemoteServerSimulator(int port, string login, string password, string deviceHost, int devicePort, params StandInTransmitter[] transmitters)
        {
            _login = login;
            _password = password;
            _relay = new DeviceRelay(deviceHost, devicePort);
            Transmitters = new List<StandInTransmitter>(transmitters);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public List<StandInTransmitter> Transmitters { get; }

        /// <summary>
        /// Команды, дошедшие до сервера: "ReloadDeviceConfig 7:1", "ArmSection 7:1 2" (передатчик:адрес атрибут)
        /// </summary>
        public BlockingCollection<string> Commands { get; } = new BlockingCollection<string>();

        public Action<string> Log { get; set; }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
            lock (_sessions)
                foreach (var session in _sessions)
                    session.Client.Close();
            _relay.Dispose();
        }

        private sealed class Session
        {
            public TcpClient Client;
            public RSACryptoServiceProvider Rsa;
            public ICipherEngine Cipher;
            public bool Authorized;
        }

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                var session = new Session { Client = client };
                lock (_sessions)
                    _sessions.Add(session);
                new Thread(() => Serve(session)) { IsBackground = true }.Start();
            }
        }

        private void Serve(Session session)
        {
            try
            {
                using (session.Client)
                {
                    while (!_stopped)
                    {
                        var data = ReadFrame(session.Client.GetStream());
                        IRemoteMessage answer;
                        if (session.Rsa != null && session.Cipher == null)
                        {
                            answer = TakeHiddenKey(session, data);
                        }
                        else
                        {
                            if (session.Cipher != null)
                                data = session.Cipher.Decrypt(data);
                            var message = RemoteMessageSerializer.Deserialize(RemoteMessageSerializer.Encoding.GetString(data));
                            Log?.Invoke("<- " + message.RemoteMessageTypes);
                            answer = Answer(session, message);
                        }
                        if (answer == null)
                            return;
                        Send(session, answer);
                        if (answer is DoCommandOnDeviceAnswer)
                            SendDevicesList();
                    }
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is ObjectDisposedException || e is SocketException))
                    Log?.Invoke("session closed: " + e.Message);
            }
            finally
            {
                lock (_sessions)
                    _sessions.Remove(session);
            }
        }

        /// <summary>
        /// HiddenKey: the client's JSON in chunks, each RSA-encrypted (PKCS#1 v1.5) into one key-sized block
        /// </summary>
        private IRemoteMessage TakeHiddenKey(Session session, byte[] data)
        {
            var blockLength = session.Rsa.KeySize / 8;
            var plain = new MemoryStream();
            for (var i = 0; i < data.Length; i += blockLength)
            {
                var block = new byte[Math.Min(blockLength, data.Length - i)];
                Array.Copy(data, i, block, 0, block.Length);
                var part = session.Rsa.Decrypt(block, false);
                plain.Write(part, 0, part.Length);
            }
            var hiddenKey = RemoteMessageSerializer.DeserializeBytes<HiddenKey>(plain.ToArray());
            var cipher = CipherEngine.Create(CipherAlgorithmTypes.Aes);
            cipher.SetKey(hiddenKey.Key);
            cipher.SetIv(hiddenKey.Iv);
            session.Cipher = cipher;
            Log?.Invoke("<- HiddenKey");
            return new HiddenKeyAnswer();
        }

        private IRemoteMessage Answer(Session session, IRemoteMessage message)
        {
            switch (message)
            {
                case GetOpenKey _:
                    session.Rsa = new RSACryptoServiceProvider(1024);
                    var key = session.Rsa.ExportParameters(false);
                    return new GetOpenKeyAnswer(key.Exponent, key.Modulus);
                case KeepAlive _:
                    return new KeepAlive();
                case Auth auth:
                    session.Authorized = auth.Login == _login && Encoding.UTF8.GetString(Convert.FromBase64String(auth.Password)) == _password;
                    return new AuthResult(session.Authorized, session.Authorized ? UserId : 0);
            }

            // без входа сервер больше ничего не принимает
            if (!session.Authorized)
                return null;

            switch (message)
            {
                case GetDevicesList _:
                    return DevicesList();
                case RequestToDevice request:
                    var transmitter = Transmitters.FirstOrDefault(x => x.Id == request.TransmitterId);
                    if (transmitter == null)
                        return new ResponseFromDevice(new byte[0], false, "Передатчик не найден");
                    if (transmitter.Busy && !request.ForceTranslateToDevice)
                        return new ResponseFromDevice(new byte[0], false, "Передатчик занят: сервер обменивается с ним конфигурацией");
                    return new ResponseFromDevice(_relay.Transfer(request.Data, request.RequestWaitTime), true);
                case ReloadConfigurationFromDevice reload:
                    Commands.Add($"ReloadDeviceConfig {reload.TransmitterId}:{reload.RsAddress}");
                    return FindDevice(reload.TransmitterId, reload.RsAddress) == null
                        ? new ReloadConfigurationFromDeviceAnswer(false, "Устройство не найдено")
                        : new ReloadConfigurationFromDeviceAnswer(true);
                case DoCommandOnDevice command:
                    Commands.Add($"{command.Command} {command.TransmitterId}:{command.RsAddress} {command.Attribute}");
                    var device = FindDevice(command.TransmitterId, command.RsAddress);
                    if (device == null)
                        return new DoCommandOnDeviceAnswer(false, "Устройство не найдено");
                    DoCommand(device, command.Command, command.Attribute);
                    return new DoCommandOnDeviceAnswer(device.Number, command.Command, GuardV2CommandsParams.CommandState.Success,
                        (byte)command.Attribute, _taskNumber++, 0);
                default:
                    return null;
            }
        }

        /// <summary>Постановка и снятие: всех разделов или раздела с номером attribute</summary>
        private void DoCommand(StandInDevice device, GuardV2CommandsParams.GuardCommands command, ushort attribute)
        {
            lock (Transmitters)
            {
                switch (command)
                {
                    case GuardV2CommandsParams.GuardCommands.ArmFull:
                    case GuardV2CommandsParams.GuardCommands.DisarmFull:
                        for (var i = 0; i < device.Armed.Length; i++)
                            device.Armed[i] = command == GuardV2CommandsParams.GuardCommands.ArmFull;
                        break;
                    case GuardV2CommandsParams.GuardCommands.ArmSection:
                    case GuardV2CommandsParams.GuardCommands.DisarmSection:
                        if (attribute >= 1 && attribute <= device.Armed.Length)
                            device.Armed[attribute - 1] = command == GuardV2CommandsParams.GuardCommands.ArmSection;
                        break;
                }
            }
        }

        private StandInDevice FindDevice(uint transmitterId, byte address)
        {
            return Transmitters.Where(x => x.Id == transmitterId).SelectMany(x => x.Devices).FirstOrDefault(x => x.Address == address);
        }

        private TransmittersList DevicesList()
        {
            lock (Transmitters)
            {
                return new TransmittersList(Transmitters.Select(t => new RemoteTransmitter(t.Id, t.Description, t.Type, WireVersion(t.Version),
                    t.Busy ? RemoteDevice.DeviceStatus.DownloadConfig : RemoteDevice.DeviceStatus.Online, 0, "", "", "",
                    t.Devices.Select(d => new RemoteDevice(t.Id, d.Address, d.Number, d.Description, d.Type, WireVersion(d.Version),
                        d.Armed.Select((armed, i) => new SectionInfoRemote(
                            armed ? SectionInfoRemote.SectionArmingStateRemote.Armed : SectionInfoRemote.SectionArmingStateRemote.Disarmed,
                            SectionInfoRemote.SectionAlarmStateRemote.Normal, i + 1, "Раздел " + (i + 1))).ToArray())).ToArray())).ToArray());
            }
        }

        /// <summary>
        /// A Version travels as an object of its four parts, and the serializer builds it back with the four-part constructor,
        /// which refuses the -1 of a part not given: so versions go out with all four parts (as the client sends its own)
        /// </summary>
        private static Version WireVersion(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        /// <summary>The server tells every client logged in of a change in the list</summary>
        private void SendDevicesList()
        {
            Session[] sessions;
            lock (_sessions)
                sessions = _sessions.Where(x => x.Authorized).ToArray();
            foreach (var session in sessions)
            {
                try
                {
                    Send(session, DevicesList());
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                }
            }
        }

        private void Send(Session session, IRemoteMessage message)
        {
            Log?.Invoke("-> " + message.RemoteMessageTypes);
            var data = RemoteMessageSerializer.SerializeToBytes(message);
            lock (session)
            {
                if (session.Cipher != null)
                    data = session.Cipher.Encrypt(data);
                var frame = new byte[data.Length + 4];
                BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
                data.CopyTo(frame, 4);
                session.Client.GetStream().Write(frame, 0, frame.Length);
            }
        }

        private static byte[] ReadFrame(Stream stream)
        {
            var length = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
            return ReadExactly(stream, length);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("closed");
                read += n;
            }
            return buffer;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("ServerStandIn <port> <login> <password> <device stand-in host>:<port> T<transmitter id>:<DevicesTypes name>:<version> <address>:<DevicesTypes name>:<version>[:<number>[:<sections>]] ...");
                Console.WriteLine("a device belongs to the transmitter before it, e.g.");
                Console.WriteLine("ServerStandIn 5021 admin secret 127.0.0.1:5020 T7:MitanoNet:1.0 1:GuardV4:4.1:1001:2 2:MITANO852U:3.2");
                return;
            }
            var transmitters = new List<StandInTransmitter>();
            for (var i = 4; i < args.Length; i++)
            {
                var parts = args[i].TrimStart('T').Split(':');
                var type = (DevicesTypes)Enum.Parse(typeof(DevicesTypes), parts[1]);
                if (args[i].StartsWith("T"))
                    transmitters.Add(new StandInTransmitter(uint.Parse(parts[0]), type, Version.Parse(parts[2]), "Передатчик " + parts[0]));
                else
                    transmitters.Last().Devices.Add(new StandInDevice(byte.Parse(parts[0]), type, Version.Parse(parts[2]),
                        parts.Length > 3 ? uint.Parse(parts[3]) : 0, type.ToString(), parts.Length > 4 ? int.Parse(parts[4]) : 0));
            }
            var device = args[3].Split(':');
            using (var server = new RemoteServerSimulator(int.Parse(args[0]), args[1], args[2], device[0], int.Parse(device[1]), transmitters.ToArray()))
            {
                server.Log = Console.WriteLine;
                foreach (var transmitter in server.Transmitters)
                    Console.WriteLine($"Transmitter {transmitter.Id} ({transmitter.Type}): {string.Join(", ", transmitter.Devices.Select(x => $"{x.Type} at {x.Address}"))}");
                Console.WriteLine($"Listening on 127.0.0.1:{server.Port}, relaying to the devices at {args[3]}. Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
