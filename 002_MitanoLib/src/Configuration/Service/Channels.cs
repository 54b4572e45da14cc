using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mitano.Enums;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.Mitano.Configuration.Service
{
    /// <summary>
    /// Канал связи с устройствами. Одно значение на канал; остальные имена - те же каналы под именами, которыми их зовут вызывающие
    /// </summary>
    public enum ChannelType
    {
        /// <summary>RS-485 через COM-порт (Modbus RTU)</summary>
        COM = 0,
        Com = COM,
        Master = COM,
        RTU_RS485 = COM,
        SerialPort = COM,

        /// <summary>Удалённый сервер конфигурирования</summary>
        TCP = 1,
        TcpServer = TCP,
        Remote = TCP,
        TcpRequests = TCP,

        /// <summary>Прямое подключение Modbus TCP</summary>
        TcpDirect = 2,
        TcpMaster = TcpDirect,

        /// <summary>Modbus TCP через WiFi-модуль</summary>
        WiFi = 3,
        TCP_IP = WiFi
    }

    public static class ChannelTypeExtensions
    {
        public static string GetName(this ChannelType channelType)
        {
            switch (channelType)
            {
                case ChannelType.COM:
                    return "RS-485";
                case ChannelType.TCP:
                    return "Сервер";
                case ChannelType.TcpDirect:
                    return "Прямое подключение";
                case ChannelType.WiFi:
                    return "WiFi";
                default:
                    return channelType.ToString();
            }
        }
    }

    public interface IChannel : IDisposable
    {
        ChannelType ChannelType { get; }

        bool IsAvailable { get; }
    }

    /// <summary>
    /// Канал Modbus: чтение и запись регистров устройства по его адресу
    /// </summary>
    public interface IModbusChannel : IChannel
    {
        int Retries { get; set; }

        int ReadTimeout { get; set; }

        ushort[] Read(byte unitAddress, ushort startAddress, ushort amount);

        ushort[] ReadInputRegisters(byte unitAddress, ushort startAddress, ushort amount);

        bool[] ReadCoils(byte unitAddress, ushort startAddress, ushort amount);

        bool[] ReadInputs(byte unitAddress, ushort startAddress, ushort amount);

        void Write(byte unitAddress, ushort startAddress, params ushort[] data);

        void WriteMultipleRegisters(byte unitAddress, ushort startAddress, ushort[] data);

        void WriteSingleRegister(byte unitAddress, ushort startAddress, ushort data);

        void WriteSingleCoil(byte unitAddress, ushort startAddress, bool value);

        void WriteMultipleCoils(byte unitAddress, ushort startAddress, bool[] data);

        /// <summary>
        /// Обмен кадрами собственного протокола устройства (0x28 - обновление прошивки, 0x29 - расширенное чтение и запись)
        /// </summary>
        byte[] WriteReadOtherProtocol(byte unitAddress, byte[] reqData, int timeout);
    }

    /// <summary>
    /// Канал удалённого сервера конфигурирования
    /// </summary>
    public interface IRemoteChannel : IModbusChannel
    {
        ushort[] ReadForced(byte unitAddress, ushort startAddress, ushort amount);

        void WriteForced(byte unitAddress, ushort startAddress, params ushort[] data);

        void WriteMultipleRegistersForced(byte unitAddress, ushort startAddress, ushort[] data);

        void WriteSingleRegisterForced(byte unitAddress, ushort startAddress, ushort data);

        Task<TransmitterInfo[]> LoadDevicesList();

        void SendRequestToReloadConfig(uint transmitterId, byte unitAddress);

        void SendCommandOnDevice(uint transmitterId, byte unitAddress, GuardV2CommandsParams.GuardCommands command, ushort section);
    }

    public interface IRemoteChannelBase
    {
        uint TransmitterId { set; }

        byte UnitAddress { set; }
    }

    /// <summary>
    /// Канал Modbus TCP, который подключается к устройству сам
    /// </summary>
    public interface IModbusTcpConnectionChannel : IModbusChannel
    {
        bool IsConnected { get; }

        void Connect();

        void Disconnect();
    }

    public interface IChannelExtended
    {
    }

    public interface IChannelExtendedRead : IEnumerable<byte>
    {
        IChannelExtendedRead ReadExtend(ushort startRegister, ushort registersCount);
    }

    public interface IChannelExtendedWriteOrDo
    {
        void DoWrite();
    }

    public interface IChannelExtendedWrite
    {
        IChannelExtendedWriteOrDo WriteExtend(ushort startRegister, ushort registersCount, byte[] data);
    }

    public interface IModbusChannelExtended : IModbusChannel, IChannelExtended, IChannelExtendedRead, IChannelExtendedWrite, IChannelExtendedWriteOrDo
    {
        IChannelExtendedRead ReadExtend(byte unitAddress, ushort startRegister, ushort registersCount);

        IChannelExtendedWrite WriteExtend(byte unitAddress, ushort startRegister, ushort registersCount, byte[] data);
    }
}
