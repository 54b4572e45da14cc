namespace Telmevio.SKZV110.Configuration.Updates
{
    public static class Functions
    {
        /// <summary>
        /// Big-endian: b1 is the high byte, so (0x12, 0x34) gives 0x1234.
        /// </summary>
        public static ushort ToUInt16(byte b1, byte b2)
        {
            return (ushort)((b1 << 8) | b2);
        }
        public static ushort ToUInt16(byte[] data, int startIndex)
        {
            // Needs startIndex + 1 to be within the array.
            return (ushort)((data[startIndex] << 8) | data[startIndex + 1]);
        }

        /// <summary>
        /// Конвертер из байтового массива в значение int
        /// </summary>
        /// <param name="data"> массив байт</param>       
        /// <returns>4 первых байта переведенные в число</returns>
        public static uint ToUInt32(params byte[] data)
        {
            // An empty array throws here. Shorter arrays give smaller values, for example {0x01,
            // 0x02} gives 0x0102, and bytes after the fourth are ignored.
            uint result = data[0];
            //выделяем 4 первых байта и склеиваем в результат
            for (int i = 1; i < 4 && i < data.Length; i++)
            {
                result = result << 8;
                result = result | data[i];
            }
            return result;
        }

        public static uint ToUInt32(byte[] data, int startIndex = 0)
        {
            // Reads up to 4 bytes big-endian from startIndex and stops early at the array end.
            uint result = data[startIndex];
            //выделяем 4 первых байта и склеиваем в результат
            for (int i = startIndex + 1; i < startIndex + 4 && i < data.Length; i++)
            {
                result = result << 8;
                result = result | data[i];
            }
            return result;
        }

        #region byteArrayConvertErs
        /// <summary>
        /// Конвертер из параметров в байтовый массив
        /// </summary>
        /// <param name="param">параметры</param>
        /// <returns>массив байт</returns>
        public static byte[] ToByteArray(params byte[] param)
        {
            // Returns the argument array itself, so changes to the result affect an array passed
            // in directly.
            return param;
        }
        #endregion byteArrayConvertErs
        /// <summary>
        /// справа-налево
        /// </summary>
        public static byte[] ToBoolArray(byte b)
        {
            byte[] result = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                // Element i holds bit i, least significant first: 0x05 gives {1,0,1,0,0,0,0,0}.
                result[i] = (byte)(((b & (1 << i)) > 0) ? 1 : 0);
            }
            return result;
        }
    }
}
