using System;

namespace Telmevio.Mitano.Configuration
{
    /// <summary>
    /// Порядок байт: регистры Modbus и поля устройств передаются старшим байтом вперёд (network order)
    /// </summary>
    public static class BitUtils
    {
        public static ushort NetworkToHostOrder(this ushort value)
        {
            return (ushort)((value >> 8) | (value << 8));
        }

        public static short NetworkToHostOrder(this short value)
        {
            return (short)NetworkToHostOrder((ushort)value);
        }

        public static uint NetworkToHostOrder(this uint value)
        {
            return ((uint)NetworkToHostOrder((ushort)value) << 16) | NetworkToHostOrder((ushort)(value >> 16));
        }

        public static ushort HostToNetworkOrder(this ushort value)
        {
            return NetworkToHostOrder(value);
        }

        public static uint HostToNetworkOrder(this uint value)
        {
            return NetworkToHostOrder(value);
        }

        public static ushort ToHostOrder(this ushort value)
        {
            return NetworkToHostOrder(value);
        }

        public static uint ToHostOrder(this uint value)
        {
            return NetworkToHostOrder(value);
        }

        /// <summary>
        /// Байты в регистры: каждая пара байт - старший, младший
        /// </summary>
        public static ushort[] BytesToUShorts(this byte[] bytes)
        {
            var result = new ushort[(bytes.Length + 1) / 2];
            for (int i = 0; i < bytes.Length; i++)
                result[i / 2] |= (ushort)(i % 2 == 0 ? bytes[i] << 8 : bytes[i]);
            return result;
        }

        /// <summary>
        /// Байты в регистры в порядке машины (младший байт первым)
        /// </summary>
        public static ushort[] BytesToUShortsWithoutOrder(this byte[] bytes)
        {
            var result = new ushort[(bytes.Length + 1) / 2];
            for (int i = 0; i < bytes.Length; i++)
                result[i / 2] |= (ushort)(i % 2 == 0 ? bytes[i] : bytes[i] << 8);
            return result;
        }

        /// <summary>
        /// Регистры в байты: старший байт регистра первым
        /// </summary>
        public static byte[] UShortsToBytes(this ushort[] values)
        {
            var result = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                result[2 * i] = (byte)(values[i] >> 8);
                result[2 * i + 1] = (byte)values[i];
            }
            return result;
        }

        /// <summary>
        /// Число из байт, старший первым (до 4 байт)
        /// </summary>
        public static uint BytesToUint(byte[] bytes)
        {
            uint result = 0;
            foreach (var b in bytes)
                result = (result << 8) | b;
            return result;
        }
    }
}
