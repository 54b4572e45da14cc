// Stand-in for NModbus4's Modbus.Device.ModbusMaster: the IModbusMaster members the project calls, over either transport.
using System;
using System.IO;
using Modbus.IO;

namespace Modbus.Device
{
    public abstract class ModbusMaster : IModbusMaster
    {
        private const ushort MaxRegisters = 125;
        private const ushort MaxCoils = 2000;

        internal ModbusMaster(ModbusTransport transport)
        {
            Transport = transport;
        }

        public ModbusTransport Transport { get; private set; }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadDiscretes(1, slaveAddress, startAddress, numberOfPoints);
        }

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadDiscretes(2, slaveAddress, startAddress, numberOfPoints);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            var request = Pdu(5, coilAddress, value ? (ushort)0xFF00 : (ushort)0, 0);
            Transport.UnicastMessage(slaveAddress, request, reply => CheckEcho(request, reply));
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            var request = Pdu(6, registerAddress, value, 0);
            Transport.UnicastMessage(slaveAddress, request, reply => CheckEcho(request, reply));
        }

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            CheckData(data, MaxCoils - 32);
            var request = Pdu(15, startAddress, (ushort)data.Length, (data.Length + 7) / 8);
            for (var i = 0; i < data.Length; i++)
                if (data[i])
                    request[6 + i / 8] |= (byte)(1 << (i % 8));
            Transport.UnicastMessage(slaveAddress, request, reply => CheckEcho(request, reply));
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            CheckData(data, MaxRegisters - 2);
            var request = Pdu(16, startAddress, (ushort)data.Length, data.Length * 2);
            for (var i = 0; i < data.Length; i++)
            {
                request[6 + i * 2] = (byte)(data[i] >> 8);
                request[7 + i * 2] = (byte)data[i];
            }
            Transport.UnicastMessage(slaveAddress, request, reply => CheckEcho(request, reply));
        }

        public byte[] ReadWriteInOtherProtocol(byte unitAddress, byte[] pdu, int timeoutMilliseconds)
        {
            if (pdu == null || pdu.Length < 3)
                throw new ArgumentException("The frame needs a function byte and two length bytes.", nameof(pdu));
            return Transport.UnicastMessage(unitAddress, pdu, reply =>
            {
                if (reply.Length < 3 || ((reply[1] << 8) | reply[2]) != reply.Length - 1)
                    throw new IOException("Reply length does not match its length bytes.");
            }, timeoutMilliseconds);
        }

        public void Dispose()
        {
            Transport?.Dispose();
            Transport = null;
        }

        private ushort[] ReadRegisters(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            CheckCount(numberOfPoints, MaxRegisters);
            var reply = Transport.UnicastMessage(slaveAddress, Pdu(function, startAddress, numberOfPoints, 0),
                r => CheckByteCount(r, numberOfPoints * 2));
            var result = new ushort[numberOfPoints];
            for (var i = 0; i < result.Length; i++)
                result[i] = (ushort)((reply[2 + i * 2] << 8) | reply[3 + i * 2]);
            return result;
        }

        private bool[] ReadDiscretes(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            CheckCount(numberOfPoints, MaxCoils);
            var reply = Transport.UnicastMessage(slaveAddress, Pdu(function, startAddress, numberOfPoints, 0),
                r => CheckByteCount(r, (numberOfPoints + 7) / 8));
            var result = new bool[numberOfPoints];
            for (var i = 0; i < result.Length; i++)
                result[i] = (reply[2 + i / 8] & (1 << (i % 8))) != 0;
            return result;
        }

        /// <summary>[function][address hi][lo][value hi][lo], and for the multiple writes [byte count][data bytes]</summary>
        private static byte[] Pdu(byte function, ushort address, ushort value, int dataBytes)
        {
            var pdu = new byte[dataBytes == 0 ? 5 : 6 + dataBytes];
            pdu[0] = function;
            pdu[1] = (byte)(address >> 8);
            pdu[2] = (byte)address;
            pdu[3] = (byte)(value >> 8);
            pdu[4] = (byte)value;
            if (dataBytes != 0)
                pdu[5] = (byte)dataBytes;
            return pdu;
        }

        private static void CheckByteCount(byte[] reply, int byteCount)
        {
            if (reply.Length < 2 || reply[1] != byteCount || reply.Length != 2 + byteCount)
                throw new IOException(string.Format("Unexpected byte count. Expected {0}, received {1}.", byteCount, reply.Length < 2 ? 0 : reply[1]));
        }

        /// <summary>A write's reply repeats the request's function, address and value (or count)</summary>
        private static void CheckEcho(byte[] request, byte[] reply)
        {
            if (reply.Length != 5)
                throw new IOException(string.Format("Unexpected reply length {0}.", reply.Length));
            for (var i = 1; i < 5; i++)
                if (reply[i] != request[i])
                    throw new IOException("Reply does not repeat the written address and value.");
        }

        private static void CheckCount(ushort numberOfPoints, ushort max)
        {
            if (numberOfPoints < 1 || numberOfPoints > max)
                throw new ArgumentException(string.Format("Number of points must be from 1 to {0}.", max), nameof(numberOfPoints));
        }

        private static void CheckData<T>(T[] data, int max)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (data.Length < 1 || data.Length > max)
                throw new ArgumentException(string.Format("Data must hold from 1 to {0} values.", max), nameof(data));
        }
    }
}
