/*
 * Computes the reflected CRC-16 with polynomial 0xA001 and start value 0xFFFF (the Modbus
 * variant). It also checks that CRC against a frame laid out as a length field, then the CRC high
 * byte first, then the payload.
 */
using System;

namespace Telmevio.SKZV110.Configuration.Updates
{
    public static class Crc16
    {
        /// <summary>
        ///     Проверяет CRC16 строки
        /// </summary>
        /// <param name="data">Проверяемый байт-массив</param>
        /// <param name="sizeLength">Длина размера. По умолчанию = 1</param>
        public static bool CheckCrc16(byte[] data, byte sizeLength = 1)
        {
            var len = 0;
            if (sizeLength == 1)
            {
                len = data[0];
            }
            else if (sizeLength == 2)
            {
                len = Functions.ToUInt16(data[0], data[1]);
            }

            // The buffer holds len bytes, but only len-2 of them are copied, and they go in from
            // index 2, so the two CRC positions are zero during the check; with sizeLength=1 and
            // len=10, data[3..10] lands in masCrc[2..9].
            var masCrc = new byte[len];
            Array.Copy(data, sizeLength + 2, masCrc, 2, len - 2);

            ushort tCrc = BytesToCrc16(masCrc);
            var bCRc = BitConverter.GetBytes(tCrc);
            // On a little-endian host bCRc[0] is the low byte, so the frame keeps the high byte at
            // data[sizeLength] and the low byte right after it.
            if (data[sizeLength + 1] != bCRc[0] || data[sizeLength] != bCRc[1])
            {
                return false;
            }

            return true;
        }

        public static ushort BytesToCrc16(byte[] data, int startPosition = 0, ushort startCRC = 0xFFFF)
        {
            ushort crc = startCRC;
            // Bytes before startPosition are skipped, and an empty range returns startCRC
            // unchanged, so passing an earlier result as startCRC continues a running CRC.
            for (int i = startPosition; i < data.Length; i++)
            {
                crc = (ushort)(crc ^ (ushort)(data[i]));

                for (int j = 8; j != 0; j--)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        // если младший бит равен 1
                        crc >>= 1;
                        crc ^= 0xA001;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }

            return (ushort)(crc);
        }
    }
}
