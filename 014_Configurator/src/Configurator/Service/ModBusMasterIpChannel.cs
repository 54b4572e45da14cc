using System;
using System.Net.Sockets;
using Modbus.Device;
using Modbus.IO;

namespace Telmevio.Mitano.Configuration.Service
{
    /// <summary>
    /// Прямое подключение к устройству по Modbus TCP (адрес и порт из настроек)
    /// </summary>
    public class ModBusMasterIpChannel : ModBusMasterChannel, IModbusTcpConnectionChannel
    {
        private readonly string _host;
        private readonly int _port;
        private readonly int _msgTimeout;
        private TcpClient _client;

        public ModBusMasterIpChannel(string host, int port, int msgTimeout, bool isAvailable)
            : base(msgTimeout, isAvailable, ChannelType.TcpDirect)
        {
            _host = host;
            _port = port;
            _msgTimeout = msgTimeout;
            Connect();
        }

        public bool IsConnected => _client?.Connected ?? false;

        public void Connect()
        {
            if (IsConnected)
                return;
            Disconnect();
            var client = new TcpClient();
            client.Connect(_host, _port);
            _client = client;
            _stream = new TcpClientAdapter(client);
            _master = ModbusIpMaster.CreateIp(_stream);
            _master.Transport.WriteTimeout = _msgTimeout;
            _master.Transport.ReadTimeout = _msgTimeout;
            _master.Transport.Retries = 1;
            _master.Transport.WaitToRetryMilliseconds = 50;
        }

        public void ReConnect()
        {
            Disconnect();
            Connect();
        }

        public void Disconnect()
        {
            _master?.Dispose();
            _master = null;
            _stream = null;
            _client = null;
        }
    }
}
