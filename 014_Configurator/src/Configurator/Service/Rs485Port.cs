using System;
using Modbus.IO;
using Telmevio.Mitano.Configuration.Service.SerialPort;

namespace Telmevio.Mitano.Configuration.Service
{
    public class Rs485Port : IStreamResource
    {
        private Port _port;

        public Rs485Port(Port port)
        {
            if (port == null) throw new ArgumentNullException("port");
            _port = port;
            _port.DtrEnable = true;
        }

        public void Dispose()
        {
            if (_port == null)
                return;
            _port.DtrEnable = false;
            ((IDisposable)_port).Dispose();
            _port = null;
        }

        public void DiscardInBuffer()
        {
            _port.DiscardInBuffer();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++)
                buffer[offset + i] = (byte)_port.ReadByte();
            return count;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                _port.RtsEnable = true;
                _port.Write(buffer, offset, count);
            }
            finally
            {

                _port.RtsEnable = false;
            }
        }

        public virtual byte[] Read(int timeout)
        {
            return _port.Read(timeout);
        }

        public int InfiniteTimeout
        {
            get { return -1; }
        }

        public int ReadTimeout
        {
            get { return _port.ReadTimeout; }
            set { _port.ReadTimeout = value; }
        }
        public int WriteTimeout
        {
            get { return _port.WriteTimeout; }
            set { _port.WriteTimeout = value; }
        }
    }
}
