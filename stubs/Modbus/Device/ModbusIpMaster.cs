// Stand-in for NModbus4's Modbus.Device.ModbusIpMaster (CreateIp), written from its callers (ModBusMasterChannel,
// the direct TCP channel).
using System.Net.Sockets;
using Modbus.IO;

namespace Modbus.Device
{
    public class ModbusIpMaster : ModbusMaster
    {
        private ModbusIpMaster(ModbusTransport transport)
            : base(transport)
        {
        }

        /// <summary>A master speaking Modbus TCP (MBAP header) through a connected TcpClient; disposing it closes the client</summary>
        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return CreateIp(new TcpClientAdapter(tcpClient));
        }

        /// <summary>A master speaking Modbus TCP (MBAP header) through the stream resource</summary>
        public static ModbusIpMaster CreateIp(IStreamResource streamResource)
        {
            return new ModbusIpMaster(new ModbusIpTransport(streamResource));
        }
    }
}
