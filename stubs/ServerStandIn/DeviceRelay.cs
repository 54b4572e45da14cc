// Stand-in for the remote configuration server: passes the Modbus RTU frames that arrive in RequestToDevice
// to the device stand-in over Modbus TCP and turns the reply back into an RTU frame.
using System;
using System.IO;
using System.Net.Sockets;
using Modbus;
using Modbus.Device;

namespace ServerStandIn
{
    internal sealed class DeviceRelay : IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly object _locker = new object();
        private ModbusIpMaster _master;

        public DeviceRelay(string host, int port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>
        /// RTU frame [unit][pdu][crc lo][crc hi] -> the reply frame; an empty array when the device does not answer
        /// </summary>
        public byte[] Transfer(byte[] frame, TimeSpan waitTime)
        {
            if (frame.Length < 4 || Crc16(frame, frame.Length - 2) != (frame[frame.Length - 2] | (frame[frame.Length - 1] << 8)))
                return new byte[0];

            var unit = frame[0];
            var pdu = new byte[frame.Length - 3];
            Array.Copy(frame, 1, pdu, 0, pdu.Length);

            byte[] reply;
            lock (_locker)
            {
                try
                {
                    if (_master == null)
                    {
                        _master = ModbusIpMaster.CreateIp(new TcpClient(_host, _port));
                        _master.Transport.Retries = 0;
                    }
                    _master.Transport.ReadTimeout = (int)waitTime.TotalMilliseconds;
                    reply = Answer(_master, unit, pdu, (int)waitTime.TotalMilliseconds);
                }
                catch (SlaveException e)
                {
                    reply = new[] { e.FunctionCode, e.SlaveExceptionCode };
                }
                catch (Exception e) when (e is IOException || e is TimeoutException || e is SocketException)
                {
                    _master?.Dispose();
                    _master = null;
                    return new byte[0];
                }
            }

            var result = new byte[reply.Length + 3];
            result[0] = unit;
            reply.CopyTo(result, 1);
            var crc = Crc16(result, result.Length - 2);
            result[result.Length - 2] = (byte)crc;
            result[result.Length - 1] = (byte)(crc >> 8);
            return result;
        }

        private static byte[] Answer(ModbusIpMaster master, byte unit, byte[] pdu, int timeout)
        {
            var function = pdu[0];
            if (function < 1 || function > 16)
                return master.ReadWriteInOtherProtocol(unit, pdu, timeout);

            var start = Word(pdu, 1);
            var count = Word(pdu, 3);
            switch (function)
            {
                case 1:
                    return Bits(function, master.ReadCoils(unit, start, count));
                case 2:
                    return Bits(function, master.ReadInputs(unit, start, count));
                case 3:
                    return Registers(function, master.ReadHoldingRegisters(unit, start, count));
                case 4:
                    return Registers(function, master.ReadInputRegisters(unit, start, count));
                case 5:
                    master.WriteSingleCoil(unit, start, count == 0xFF00);
                    return Head(pdu);
                case 6:
                    master.WriteSingleRegister(unit, start, count);
                    return Head(pdu);
                case 15:
                    var coils = new bool[count];
                    for (var i = 0; i < count; i++)
                        coils[i] = (pdu[6 + i / 8] & (1 << (i % 8))) != 0;
                    master.WriteMultipleCoils(unit, start, coils);
                    return Head(pdu);
                case 16:
                    var registers = new ushort[count];
                    for (var i = 0; i < count; i++)
                        registers[i] = Word(pdu, 6 + 2 * i);
                    master.WriteMultipleRegisters(unit, start, registers);
                    return Head(pdu);
                default:
                    // функция, которой нет у устройств: ответ "недопустимая функция"
                    return new[] { (byte)(function | 0x80), (byte)1 };
            }
        }

        private static ushort Word(byte[] data, int offset)
        {
            return (ushort)((data[offset] << 8) | data[offset + 1]);
        }

        /// <summary>The reply of a write: the request's function, address and value (or count)</summary>
        private static byte[] Head(byte[] pdu)
        {
            var head = new byte[5];
            Array.Copy(pdu, head, 5);
            return head;
        }

        private static byte[] Registers(byte function, ushort[] values)
        {
            var reply = new byte[2 + values.Length * 2];
            reply[0] = function;
            reply[1] = (byte)(values.Length * 2);
            for (var i = 0; i < values.Length; i++)
            {
                reply[2 + i * 2] = (byte)(values[i] >> 8);
                reply[3 + i * 2] = (byte)values[i];
            }
            return reply;
        }

        private static byte[] Bits(byte function, bool[] values)
        {
            var reply = new byte[2 + (values.Length + 7) / 8];
            reply[0] = function;
            reply[1] = (byte)(reply.Length - 2);
            for (var i = 0; i < values.Length; i++)
                if (values[i])
                    reply[2 + i / 8] |= (byte)(1 << (i % 8));
            return reply;
        }

        /// <summary>Modbus CRC16 (polynomial 0xA001, start 0xFFFF), sent low byte first</summary>
        private static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public void Dispose()
        {
            lock (_locker)
            {
                _master?.Dispose();
                _master = null;
            }
        }
    }
}
