using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Modbus;
using Modbus.Device;
using Modbus.IO;
using Xunit;

namespace Configurator.Tests.ModbusTests
{
    /// <summary>
    /// A slave on the far end of an in-memory line. Read hands out exactly the bytes asked for, or throws TimeoutException
    /// when the reply holds fewer, as RemoteConfigurationChannel does.
    /// </summary>
    internal class SlaveLine : IStreamResource
    {
        private readonly Func<byte[], byte[]> _slave;
        private byte[] _reply = new byte[0];

        public SlaveLine(Func<byte[], byte[]> slave)
        {
            _slave = slave;
        }

        public List<byte[]> Requests { get; } = new List<byte[]>();
        public List<int> ReadTimeouts { get; } = new List<int>();
        public int InfiniteTimeout => -1;
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        public void DiscardInBuffer()
        {
            _reply = new byte[0];
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            var request = buffer.Skip(offset).Take(count).ToArray();
            Requests.Add(request);
            _reply = _slave(request) ?? new byte[0];
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            ReadTimeouts.Add(ReadTimeout);
            if (_reply.Length < count)
            {
                DiscardInBuffer();
                throw new TimeoutException();
            }
            Array.Copy(_reply, 0, buffer, offset, count);
            _reply = _reply.Skip(count).ToArray();
            return count;
        }

        public void Dispose()
        {
        }

        public static ushort Crc(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (var b = 0; b < 8; b++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        /// <summary>[unit][pdu][crc lo][crc hi]</summary>
        public static byte[] Rtu(byte unit, params byte[] pdu)
        {
            var frame = new[] { unit }.Concat(pdu).Concat(new byte[2]).ToArray();
            var crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        public static bool CrcOk(byte[] frame)
        {
            return Crc(frame, frame.Length - 2) == (frame[frame.Length - 2] | frame[frame.Length - 1] << 8);
        }
    }

    public class ModbusMasterTests
    {
        /// <summary>A holding register memory answering functions 3, 6 and 16 in RTU frames</summary>
        private static Func<byte[], byte[]> RegisterSlave(ushort[] memory)
        {
            return frame =>
            {
                Assert.True(SlaveLine.CrcOk(frame));
                var function = frame[1];
                var address = frame[2] << 8 | frame[3];
                var value = frame[4] << 8 | frame[5];
                if (function == 3)
                    return SlaveLine.Rtu(frame[0], new byte[] { 3, (byte)(value * 2) }
                        .Concat(memory.Skip(address).Take(value).SelectMany(r => new[] { (byte)(r >> 8), (byte)r })).ToArray());
                if (function == 6)
                    memory[address] = (ushort)value;
                if (function == 16)
                    for (var i = 0; i < value; i++)
                        memory[address + i] = (ushort)(frame[7 + i * 2] << 8 | frame[8 + i * 2]);
                return SlaveLine.Rtu(frame[0], frame.Skip(1).Take(5).ToArray());
            };
        }

        [Fact]
        public void RtuWritesAndReadsRegistersBack()
        {
            var memory = new ushort[32];
            var line = new SlaveLine(RegisterSlave(memory));
            var master = ModbusSerialMaster.CreateRtu(line);

            master.WriteMultipleRegisters(7, 10, new ushort[] { 0x1234, 2, 0xFFFF });
            master.WriteSingleRegister(7, 13, 0xABCD);

            Assert.Equal(new ushort[] { 0x1234, 2, 0xFFFF, 0xABCD }, master.ReadHoldingRegisters(7, 10, 4));
            Assert.Equal(new ushort[] { 0x1234, 2, 0xFFFF, 0xABCD }, memory.Skip(10).Take(4));
            master.ReadHoldingRegisters(1, 0, 1);
            Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 1, 0x84, 0x0A }, line.Requests.Last());
        }

        [Fact]
        public void BadCrcIsRetriedThenSilenceEndsInTimeout()
        {
            var memory = new ushort[] { 5 };
            var good = RegisterSlave(memory);
            var replies = 0;
            var line = new SlaveLine(frame =>
            {
                var reply = good(frame);
                if (replies++ == 0)
                    reply[reply.Length - 1] ^= 0xFF;
                return reply;
            });
            var master = ModbusSerialMaster.CreateRtu(line);
            master.Transport.Retries = 2;
            master.Transport.WaitToRetryMilliseconds = 0;

            Assert.Equal(new ushort[] { 5 }, master.ReadHoldingRegisters(1, 0, 1));
            Assert.Equal(2, line.Requests.Count);

            var corrupt = new SlaveLine(frame => { var r = good(frame); r[r.Length - 1] ^= 0xFF; return r; });
            master = ModbusSerialMaster.CreateRtu(corrupt);
            master.Transport.Retries = 2;
            master.Transport.WaitToRetryMilliseconds = 0;
            Assert.Throws<IOException>(() => master.ReadHoldingRegisters(1, 0, 1));
            Assert.Equal(3, corrupt.Requests.Count);

            var silent = new SlaveLine(frame => null);
            master = ModbusSerialMaster.CreateRtu(silent);
            master.Transport.Retries = 2;
            master.Transport.WaitToRetryMilliseconds = 0;
            Assert.Throws<TimeoutException>(() => master.WriteSingleRegister(1, 0, 1));
            Assert.Equal(3, silent.Requests.Count);
        }

        [Fact]
        public void SlaveExceptionIsRaisedWithoutRetry()
        {
            var line = new SlaveLine(frame => SlaveLine.Rtu(frame[0], (byte)(frame[1] | 0x80), 2));
            var master = ModbusSerialMaster.CreateRtu(line);

            var e = Assert.Throws<SlaveException>(() => master.ReadInputRegisters(4, 100, 2));

            Assert.Equal(0x84, e.FunctionCode);
            Assert.Equal(2, e.SlaveExceptionCode);
            Assert.Single(line.Requests);
        }

        [Fact]
        public void FirmwareFrameRoundTripsWithItsOwnLength()
        {
            // READ_DEVICE_INFO as FirmwareLoader sends it: [0x28][len = bytes after the function byte][command]
            var request = new byte[] { 0x28, 0x00, 0x03, 0x03 };
            var line = new SlaveLine(frame =>
            {
                Assert.Equal(SlaveLine.Rtu(9, request), frame);
                return SlaveLine.Rtu(9, 0x28, 0x00, 0x07, 0x43, 0xDE, 0xAD, 0xBE, 0xEF);
            });
            var master = ModbusSerialMaster.CreateRtu(line);
            master.Transport.ReadTimeout = 300;

            var reply = master.ReadWriteInOtherProtocol(9, request, 1500);

            Assert.Equal(new byte[] { 0x28, 0x00, 0x07, 0x43, 0xDE, 0xAD, 0xBE, 0xEF }, reply);
            Assert.Equal(new[] { 1500, 1500 }, line.ReadTimeouts);
            Assert.Equal(300, master.Transport.ReadTimeout);
        }

        [Fact]
        public async Task IpMasterReadsOverLoopbackAndRetriesAStaleTransaction()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var requests = 0;
            var server = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    for (var n = 0; n < 2; n++)
                    {
                        var request = new byte[12];
                        for (int read = 0, got = 1; read < request.Length; read += got)
                            if ((got = stream.Read(request, read, request.Length - read)) == 0)
                                return;
                        requests++;
                        Assert.Equal(new byte[] { 0, 0, 0, 6, 5, 4, 0, 7, 0, 2 }, request.Skip(2));
                        var reply = new byte[] { request[0], (byte)(request[1] + (n == 0 ? 1 : 0)), 0, 0, 0, 7, 5, 4, 4, 0, 1, 0x10, 0x20 };
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            });
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                var master = ModbusIpMaster.CreateIp(client);
                master.Transport.ReadTimeout = 2000;
                master.Transport.WaitToRetryMilliseconds = 0;

                Assert.Equal(new ushort[] { 1, 0x1020 }, master.ReadInputRegisters(5, 7, 2));
            }
            await server;
            listener.Stop();
            Assert.Equal(2, requests);
        }
    }
}
