/*
 * Big-endian byte helpers: they combine bytes into 16- and 32-bit values with the first byte most
 * significant, and split a byte into per-bit flags.
 */
namespace Telmevio.SdzV3.Configuration.Updates
{
    public static class Functions
    {
        public static ushort ToUInt16(byte b1, byte b2)
        {
            // For example, 0x12 and 0x34 give 0x1234.
            var b = (ushort)(b1 << 8);
            return (ushort)(b | b2);
        }

        public static ushort ToUInt16(byte[] data, int startIndex)
        {
            var b = (ushort)(data[startIndex] << 8);
            return (ushort)(b | data[startIndex + 1]);
        }

        public static uint ToUInt32(params byte[] data)
        {
            // At most four bytes are used, and fewer give a smaller value: {0x01, 0x02} yields
            // 0x0102. An empty array throws.
            uint ret = data[0];
            for (int i = 1; i < 4 && i < data.Length; i++)
            {
                ret <<= 8;
                ret |= data[i];
            }
            return ret;
        }

        public static uint ToUInt32(byte[] data, int startIndex = 0)
        {
            var ret = (uint)data[startIndex];
            // Reads up to four bytes from startIndex and stops early at the end of the array.
            for (var i = startIndex + 1; i < startIndex + 4 && i < data.Length; i++)
            {
                ret <<= 8;
                ret |= data[i];
            }
            return ret;
        }

        public static byte[] ToByteArray(params byte[] param)
        {
            return param;
        }

        public static byte[] ToBoolArray(byte b)
        {
            var ret = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                // Index 0 holds the least significant bit, so 0x05 gives 1, 0, 1, 0, 0, 0, 0, 0.
                ret[i] = (b & (1 << i)) > 0 ? (byte)1 : (byte)0;
            }
            return ret;
        }
    }
}
