// Stand-in for NModbus4's Modbus.IO.TcpClientAdapter: the IStreamResource over a connected TcpClient that
// ModbusIpMaster.CreateIp(TcpClient) works through.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Modbus.IO
{
    public class TcpClientAdapter : IStreamResource
    {
        private TcpClient _tcpClient;

        public TcpClientAdapter(TcpClient tcpClient)
        {
            if (tcpClient == null)
                throw new ArgumentNullException(nameof(tcpClient));
            _tcpClient = tcpClient;
        }

        public int InfiniteTimeout
        {
            get { return Timeout.Infinite; }
        }

        public int ReadTimeout
        {
            get { return _tcpClient.ReceiveTimeout; }
            set { _tcpClient.ReceiveTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return _tcpClient.SendTimeout; }
            set { _tcpClient.SendTimeout = value; }
        }

        /// <summary>Drops what is left of a late reply, so it is not taken for the next one</summary>
        public void DiscardInBuffer()
        {
            var buffer = new byte[256];
            while (_tcpClient.Available > 0)
                _tcpClient.GetStream().Read(buffer, 0, Math.Min(buffer.Length, _tcpClient.Available));
        }

        /// <summary>A reply that does not come within ReadTimeout is a TimeoutException, as on a serial port</summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return _tcpClient.GetStream().Read(buffer, offset, count);
            }
            catch (IOException e) when (e.InnerException is SocketException s
                && (s.SocketErrorCode == SocketError.TimedOut || s.SocketErrorCode == SocketError.WouldBlock))
            {
                throw new TimeoutException(e.Message, e);
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _tcpClient.GetStream().Write(buffer, offset, count);
        }

        public void Dispose()
        {
            _tcpClient?.Close();
            _tcpClient = null;
        }
    }
}
