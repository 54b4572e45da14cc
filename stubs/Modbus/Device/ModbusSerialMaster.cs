// Stand-in for NModbus4's Modbus.Device.ModbusSerialMaster (CreateRtu), written from its callers (ModBusMasterChannel,
// RemoteConfigurationChannel, which holds it in a field of this type).
using Modbus.IO;

namespace Modbus.Device
{
    public class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(ModbusTransport transport)
            : base(transport)
        {
        }

        /// <summary>A master speaking Modbus RTU (frames with CRC16) through the stream resource</summary>
        public static ModbusSerialMaster CreateRtu(IStreamResource streamResource)
        {
            return new ModbusSerialMaster(new ModbusRtuTransport(streamResource));
        }
    }
}
