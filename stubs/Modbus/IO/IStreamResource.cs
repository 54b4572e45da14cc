// Stand-in for NModbus4's Modbus.IO.IStreamResource, written from its callers (Rs485Port, RemoteConfigurationChannel, ModBusMasterChannel).
using System;

namespace Modbus.IO
{
    /// <summary>
    /// The byte stream a Modbus transport reads and writes frames through (serial port, TCP stream, remote server)
    /// </summary>
    public interface IStreamResource : IDisposable
    {
        int InfiniteTimeout { get; }

        int ReadTimeout { get; set; }

        int WriteTimeout { get; set; }

        void DiscardInBuffer();

        int Read(byte[] buffer, int offset, int count);

        void Write(byte[] buffer, int offset, int count);
    }
}
