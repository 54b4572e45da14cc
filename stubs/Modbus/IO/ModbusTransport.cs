// Stand-in for NModbus4's Modbus.IO.ModbusTransport (ReadTimeout, WriteTimeout, Retries, WaitToRetryMilliseconds),
// written from its callers (ModBusMasterChannel); the request/reply exchange below is what the masters send through it.
using System;
using System.IO;
using System.Threading;

namespace Modbus.IO
{
    /// <summary>
    /// Sends a request PDU to a unit in the frame of its protocol and reads the reply, retrying on timeouts and bad frames
    /// </summary>
    public abstract class ModbusTransport : IDisposable
    {
        private readonly object _syncLock = new object();
        private IStreamResource _streamResource;

        internal ModbusTransport(IStreamResource streamResource)
        {
            if (streamResource == null)
                throw new ArgumentNullException(nameof(streamResource));
            _streamResource = streamResource;
        }

        /// <summary>How many times a request is sent again after a timeout or a bad reply</summary>
        public int Retries { get; set; } = 3;

        public int WaitToRetryMilliseconds { get; set; } = 250;

        public int ReadTimeout
        {
            get { return StreamResource.ReadTimeout; }
            set { StreamResource.ReadTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return StreamResource.WriteTimeout; }
            set { StreamResource.WriteTimeout = value; }
        }

        internal IStreamResource StreamResource
        {
            get
            {
                if (_streamResource == null)
                    throw new ObjectDisposedException(GetType().Name);
                return _streamResource;
            }
        }

        /// <summary>
        /// Sends the request PDU (function byte first) to the unit and returns the reply PDU (function byte first).
        /// A slave's exception reply throws SlaveException at once; a timeout, a broken frame or a reply that
        /// <paramref name="validate"/> rejects (IOException) is retried Retries times, WaitToRetryMilliseconds apart.
        /// </summary>
        internal byte[] UnicastMessage(byte unit, byte[] pdu, Action<byte[]> validate, int? readTimeout = null)
        {
            lock (_syncLock)
            {
                var oldTimeout = ReadTimeout;
                if (readTimeout.HasValue)
                    ReadTimeout = readTimeout.Value;
                try
                {
                    for (var attempt = 1; ; attempt++)
                    {
                        try
                        {
                            StreamResource.DiscardInBuffer();
                            WriteRequest(unit, pdu);
                            var reply = ReadReply(unit);
                            if (reply[0] == (pdu[0] | 0x80))
                                throw new SlaveException(unit, reply[0], reply.Length > 1 ? reply[1] : (byte)0);
                            if (reply[0] != pdu[0])
                                throw new IOException(string.Format("Received reply with unexpected Function Code. Expected {0}, received {1}.", pdu[0], reply[0]));
                            validate?.Invoke(reply);
                            return reply;
                        }
                        catch (Exception e) when (e is TimeoutException || e is IOException)
                        {
                            if (attempt > Retries)
                                throw;
                            Thread.Sleep(WaitToRetryMilliseconds);
                        }
                    }
                }
                finally
                {
                    if (readTimeout.HasValue)
                        ReadTimeout = oldTimeout;
                }
            }
        }

        internal abstract void WriteRequest(byte unit, byte[] pdu);

        /// <summary>Reads one reply frame, checks its framing and unit, and returns its PDU</summary>
        internal abstract byte[] ReadReply(byte unit);

        /// <summary>Reads exactly count bytes: the stream may hand them over in parts</summary>
        internal byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = StreamResource.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new IOException("The stream was closed before the whole reply was read.");
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            _streamResource?.Dispose();
            _streamResource = null;
        }
    }
}
