// Stand-in for NModbus4's Modbus.IO.ModbusIpTransport: MBAP frames, written from the callers of ModbusIpMaster
// (ModBusMasterChannel, the direct TCP channel).
using System.IO;

namespace Modbus.IO
{
    internal class ModbusIpTransport : ModbusTransport
    {
        private const int MbapHeaderLength = 6;
        private ushort _transactionId;

        internal ModbusIpTransport(IStreamResource streamResource)
            : base(streamResource)
        {
        }

        /// <summary>[transaction hi][lo][protocol 0][0][length hi][lo = unit + pdu][unit][pdu]</summary>
        internal override void WriteRequest(byte unit, byte[] pdu)
        {
            _transactionId++;
            var frame = new byte[MbapHeaderLength + 1 + pdu.Length];
            frame[0] = (byte)(_transactionId >> 8);
            frame[1] = (byte)_transactionId;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = unit;
            pdu.CopyTo(frame, 7);
            StreamResource.Write(frame, 0, frame.Length);
        }

        internal override byte[] ReadReply(byte unit)
        {
            var header = ReadBytes(MbapHeaderLength);
            var length = (header[4] << 8) | header[5];
            if (length < 2)
                throw new IOException(string.Format("Reply has a bad MBAP length {0}.", length));
            var body = ReadBytes(length);

            var transactionId = (ushort)((header[0] << 8) | header[1]);
            if (transactionId != _transactionId)
                throw new IOException(string.Format("Reply was not of expected transaction ID. Expected {0}, received {1}.", _transactionId, transactionId));
            if (header[2] != 0 || header[3] != 0)
                throw new IOException("Reply is not of the Modbus protocol.");
            if (body[0] != unit)
                throw new IOException(string.Format("Reply slave address does not match request. Expected {0}, received {1}.", unit, body[0]));

            var pdu = new byte[length - 1];
            System.Array.Copy(body, 1, pdu, 0, pdu.Length);
            return pdu;
        }
    }
}
