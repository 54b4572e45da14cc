/*
 * Describes where a value sits in a LoRa message: register address, size, byte order, byte offset
 * and message type. ParseFromReader decodes one six-byte record made of a packed word, an offset
 * word and a type word, and returns null for records it rejects.
 */
namespace Telmevio.SkzLoraBridge.Configuration.Domain.Rs485
{
    using System.IO;
    using Telmevio.Mitano.Configuration;

    public class Rs485LoraMessageParam
    {
        public Rs485LoraMessageParam(ushort registerAddress, LoraMessageParamSize size,
            LoraMessageParamBytesOrder order, ushort offsetBytesCnt, ushort loraMessageType)
        {
            RegisterAddress = registerAddress;
            Size = size;
            Order = order;
            OffsetBytesCnt = offsetBytesCnt;
            LoraMessageType = loraMessageType;
        }

        public enum LoraMessageParamSize
        {
            /// <summary>
            /// Each value plus one equals the byte count.
            /// </summary>
            OneByte = 0,
            TwoBytes = 1,
            ThreeBytes = 2,
            FourBytes = 3,
        }

        public enum LoraMessageParamBytesOrder
        {
            Reverse = 0,
            Direct = 1,
        }

        public ushort RegisterAddress { get; set; }

        public LoraMessageParamSize Size { get; set; }

        public LoraMessageParamBytesOrder Order { get; set; }

        public ushort OffsetBytesCnt { get; set; }

        public ushort LoraMessageType { get; set; }

        public static Rs485LoraMessageParam ParseFromReader(BinaryReader r)
        {
            // The first word packs three fields: bits 0–12 are the start, bit 13 is the byte
            // order, and bits 14–15 are the size. For example, 0x6005 gives start 5, bit 13 set
            // (Direct), and (0x4000 >> 14) = 1, which is TwoBytes.
            ushort val1 = BitUtils.ToHostOrder(r.ReadUInt16());
            var startBit = (ushort)(val1 & 0x1FFF);

            // Thirteen bits allow up to 8191, but starts above 4095 are rejected after only two
            // bytes have been read.
            if (startBit > 4095)
            {
                return null;
            }

            LoraMessageParamBytesOrder bytesOrder = ((val1 & 0x2000) > 0)
                ? LoraMessageParamBytesOrder.Direct
                : LoraMessageParamBytesOrder.Reverse;

            var size = (LoraMessageParamSize)((val1 & 0xc000) >> 14);

            ushort offset = BitUtils.ToHostOrder(r.ReadUInt16());

            ushort val2 = BitUtils.ToHostOrder(r.ReadUInt16());
            // A zero message type marks the record as rejected, after all six bytes have been
            // consumed.
            if (val2 == 0)
            {
                return null;
            }

            return new Rs485LoraMessageParam(startBit, size, bytesOrder, offset, val2);
        }
    }
}
