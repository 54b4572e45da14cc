// Stand-in for NModbus4's Modbus.Device.IModbusMaster, written from its callers (ModBusMasterChannel, RemoteConfigurationChannel,
// the channels' IModbusChannel members); ReadWriteInOtherProtocol is not NModbus4's: it carries the device's own frames.
using System;
using Modbus.IO;

namespace Modbus.Device
{
    public interface IModbusMaster : IDisposable
    {
        ModbusTransport Transport { get; }

        /// <summary>Function 1</summary>
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>Function 2</summary>
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>Function 3</summary>
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>Function 4</summary>
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>Function 5</summary>
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);

        /// <summary>Function 6</summary>
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);

        /// <summary>Function 15</summary>
        void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);

        /// <summary>Function 16</summary>
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);

        /// <summary>
        /// Sends a frame of the device's own protocol and returns its reply. <paramref name="pdu"/> starts at the function byte
        /// (0x28 firmware update, 0x29 extended read/write), then the count of the bytes after the function byte (big-endian),
        /// then the data. The reply comes back the same way: function byte first, without unit and CRC.
        /// </summary>
        byte[] ReadWriteInOtherProtocol(byte unitAddress, byte[] pdu, int timeoutMilliseconds);
    }
}
