// Stand-in for the devices the configurator talks to: a Modbus TCP slave on 127.0.0.1 that plays one or more devices,
// each with its own register memory (holding and input registers, coils, discrete inputs) that keeps what is written.
// A unit address where no device plays answers with the gateway exception 0x0B, as a Modbus TCP to RS-485 gateway does;
// a device set Silent (restarting) does not answer at all.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mitano.Enums.Devices;

namespace DeviceStandIn
{
    public sealed class DeviceSimulator : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly ConcurrentDictionary<byte, SimulatedDevice> _devices = new ConcurrentDictionary<byte, SimulatedDevice>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private volatile bool _stopped;

        public DeviceSimulator(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port { get; }

        /// <summary>
        /// Добавить устройство: регистр 0 - версия (старший байт - major), регистр 1 - тип, входной регистр 0 - подкласс
        /// </summary>
        public SimulatedDevice Add(byte unitAddress, DevicesTypes type, Version version, ushort subclass = 0)
        {
            var device = new SimulatedDevice(unitAddress, type);
            device.Holding[0] = (ushort)((version.Major << 8) | (version.Minor & 0xFF));
            device.Holding[1] = (byte)type;
            device.Input[0] = subclass;
            _devices[unitAddress] = device;
            return device;
        }

        /// <summary>Добавить устройство по аргументу командной строки: адрес:тип:версия[:подкласс]</summary>
        public SimulatedDevice Add(string argument)
        {
            var parts = argument.Split(':');
            var type = (DevicesTypes)Enum.Parse(typeof(DevicesTypes), parts[1]);
            return Add(byte.Parse(parts[0]), type, Version.Parse(parts[2]), parts.Length > 3 ? ushort.Parse(parts[3]) : (ushort)0);
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
            lock (_clients)
                foreach (var client in _clients)
                    client.Close();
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
                lock (_clients)
                    _clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var header = new byte[7];
                    while (!_stopped)
                    {
                        ReadExactly(stream, header, 7);
                        var length = (header[4] << 8) | header[5];
                        var pdu = new byte[length - 1];
                        ReadExactly(stream, pdu, pdu.Length);
                        var reply = Answer(header[6], pdu);
                        if (reply == null)
                            continue;
                        var frame = new byte[7 + reply.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)((reply.Length + 1) >> 8);
                        frame[5] = (byte)(reply.Length + 1);
                        frame[6] = header[6];
                        Array.Copy(reply, 0, frame, 7, reply.Length);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static void ReadExactly(Stream stream, byte[] buffer, int count)
        {
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("closed");
                read += n;
            }
        }

        private byte[] Answer(byte unit, byte[] pdu)
        {
            if (!_devices.TryGetValue(unit, out var device))
                return new[] { (byte)(pdu[0] | 0x80), (byte)0x0B };
            if (device.Silent)
                return null;
            var reply = device.Answer(pdu);
            // записан новый адрес: дальше устройство отвечает по нему
            if (device.Address != unit && _devices.TryRemove(unit, out _))
                _devices[device.Address] = device;
            return reply;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("DeviceStandIn <port> <address>:<DevicesTypes name>:<version>[:<subclass>] ...");
                Console.WriteLine("e.g. DeviceStandIn 5020 1:MITANO852U:3.2 2:KipLora:1.5");
                return;
            }
            using (var simulator = new DeviceSimulator(int.Parse(args[0])))
            {
                for (var i = 1; i < args.Length; i++)
                {
                    var device = simulator.Add(args[i]);
                    Console.WriteLine($"Device {device.Type} v{args[i].Split(':')[2]} at address {device.Address}");
                }
                Console.WriteLine($"Listening on 127.0.0.1:{simulator.Port}. Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
