using System;
using System.IO;
using System.Text;

namespace Telmevio.Mitano.Configuration
{
    /// <summary>
    /// Чтение и запись полей устройства: числа старшим байтом вперёд, строки фиксированной длины с нулями в конце
    /// </summary>
    public static class BinaryExtensions
    {
        public static ushort ReadUInt16Rev(this BinaryReader reader)
        {
            return BitUtils.NetworkToHostOrder(reader.ReadUInt16());
        }

        public static short ReadInt16Rev(this BinaryReader reader)
        {
            return BitUtils.NetworkToHostOrder(reader.ReadInt16());
        }

        public static uint ReadUInt32Rev(this BinaryReader reader)
        {
            return BitUtils.NetworkToHostOrder(reader.ReadUInt32());
        }

        public static string ReadAsciiString(this BinaryReader reader, int length)
        {
            return ReadAsciiString(reader, length, Encoding.ASCII);
        }

        public static string ReadAsciiString(this BinaryReader reader, int length, Encoding encoding)
        {
            var bytes = reader.ReadBytes(length);
            var end = Array.IndexOf(bytes, (byte)0);
            return encoding.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        }

        public static void WriteAsciizString(this BinaryWriter writer, string value, int length)
        {
            WriteAsciizString(writer, value, length, Encoding.ASCII);
        }

        public static void WriteAsciizString(this BinaryWriter writer, string value, int length, Encoding encoding)
        {
            var bytes = new byte[length];
            var text = encoding.GetBytes(value ?? string.Empty);
            Array.Copy(text, bytes, Math.Min(text.Length, length));
            writer.Write(bytes);
        }

        public static void WriteUInt16(this BinaryWriter writer, ushort value)
        {
            writer.Write(BitUtils.HostToNetworkOrder(value));
        }

        public static void WriteUInt16(this BinaryWriter writer, int value)
        {
            WriteUInt16(writer, (ushort)value);
        }

        public static void WriteSingle(this BinaryWriter writer, float value)
        {
            var bytes = BitConverter.GetBytes(value);
            Array.Reverse(bytes);
            writer.Write(bytes);
        }
    }
}
