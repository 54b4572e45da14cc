/*
 * Static helpers that assemble big-endian integers from bytes and expand a byte into its bits.
 */
using System;

namespace Telmevio.Mitano.Configuration.Updates
{
    public static class Functions
    {
        //Склейка для CRC
        public static UInt16 ToUInt16(byte b1, byte b2)
        {
            // b1 becomes the high byte, so (0x12, 0x34) gives 0x1234.
            UInt16 res = b1;
            res <<= 8;
            res |= b2;
            return res;
        }
        //Перегрузка для облегчения ввода ручного
        public static UInt16 ToUInt16(byte[] data, int startIndex)
        {
            UInt16 res = data[startIndex];
            res <<= 8;
            res |= data[startIndex + 1];
            return res;
        }

        public static UInt32 ToUInt32(params Byte[] data)
        {
            // Folds at most the first four bytes, high byte first. Fewer bytes give a smaller
            // value, so 01 02 gives 0x0102, and an empty array throws.
            UInt32 resultData = data[0];

            for (var i = 1; i < 4 && i < data.Length; i++)
            {
                resultData <<= 8;
                resultData |= data[i];
            }
            return resultData;
        }

        public static UInt32 ToUInt32(byte[] data, int startIndex = 0)
        {
            UInt32 resultData = data[startIndex];
            // Same fold starting at startIndex, stopping early at the end of the array.
            for (var i = (startIndex + 1); i < (startIndex + 4) && i < data.Length; i++)
            {
                resultData <<= 8;
                resultData |= data[i];
            }
            return resultData;
        }

        public static Byte[] ToByteArray(params Byte[] param)
        {
            return param;
        }

        public static Byte[] ToBoolArray(Byte b)
        {
            Byte[] data = new Byte[8];

            // Entry i holds bit i, least significant first, so 0x05 gives 1,0,1,0,0,0,0,0.
            for (var i = 0; i < 8; i++)
            {
                data[i] = (Byte)((b & (1 << i)) >
                                 0
                    ? 1
                    : 0);
            }
            return data;
        }
    }
}
