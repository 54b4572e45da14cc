/*
 * Maps an RS485 address to a LoRa device id, with a binary parser for one six-byte record.
 */
namespace Telmevio.SkzLoraBridge.Configuration.Domain.Rs485
{
    using System.IO;
    using Telmevio.Mitano.Configuration;

    public class Rs485LoraDevice
    {
        public Rs485LoraDevice(ushort rsAddress, uint deviceId)
        {
            // A zero address or id is replaced by 1, so a constructed device never has zero in
            // either field.
            RsAddress = (rsAddress == 0) ? (ushort)1 : rsAddress;
            DeviceId = (deviceId == 0) ? 1 : deviceId;
        }

        public ushort RsAddress { get; set; }

        public uint DeviceId { get; set; }

        public static Rs485LoraDevice ParseFromReader(BinaryReader r)
        {
            ushort rsAddress = BitUtils.ToHostOrder(r.ReadUInt16());
            // Rejection happens after only the two address bytes are read, so the stream is left
            // before the id.
            if (rsAddress > 254 || rsAddress < 1)
            {
                return null;
            }

            uint deviceId = BitUtils.ToHostOrder(r.ReadUInt32());
            return new Rs485LoraDevice(rsAddress, deviceId);
        }
    }
}
