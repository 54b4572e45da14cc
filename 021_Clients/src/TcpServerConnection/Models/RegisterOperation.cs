/*
 * Models a register read or write as a start register, a count and optional data, where each
 * register takes two bytes. ToBytes writes the start and count high byte first, then any data.
 * Parse reads one leading operation-type byte and then repeated start/count entries until the
 * buffer is used up. Only Read entries carry data bytes there. Divide splits an operation's data
 * into two operations at a byte limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Telmevio.Mitano.Configuration;

namespace TcpServerConnection
{
    public class RegistersOperation
    {
        public ushort StartRegister { get; }
        public ushort RegistersCount { get; }
        public byte[] Data { get; }

        public RegisterOperationTypes OperationType { get; }
        /// <summary>
        /// Конструктор операции записи
        /// </summary>
        /// <param name="startRegister"></param>
        /// <param name="registersCount"></param>
        /// <param name="data"></param>
        public RegistersOperation(ushort startRegister, ushort registersCount, byte[] data)
        {
            // Data may be null, giving a Write with no payload, which Parse builds for non-Read
            // entries; otherwise, for example, 3 registers need exactly 6 bytes.
            if (data != null && data.Length != registersCount * 2)
            {
                throw new Exception("Длина данных не соответствует количеству регистров");
            }
            StartRegister = startRegister;
            RegistersCount = registersCount;
            OperationType = RegisterOperationTypes.Write;
            Data = data;
        }



        /// <summary>
        /// Конструктор операции чтения
        /// </summary>
        /// <param name="startRegister"></param>
        /// <param name="registersCount"></param>
        public RegistersOperation(ushort startRegister, ushort registersCount)
        {
            StartRegister = startRegister;
            RegistersCount = registersCount;
            OperationType = RegisterOperationTypes.Read;
        }

        public IEnumerable<byte> ToBytes()
        {
            // Reversing the BitConverter bytes puts each ushort high byte first on a little-endian
            // host; for example, start 0x0102 becomes 01 02.
            var registerBytes = BitConverter.GetBytes(StartRegister).Reverse().Concat(BitConverter.GetBytes(RegistersCount).Reverse());
            if (Data == null)
            {
                return registerBytes;
            }
            else
            {
                return registerBytes.Concat(Data);
            }
        }


        public RegistersOperation[] Divide(int maxBytesCount)
        {
            // An odd limit would split a register, so only even byte limits are accepted.
            if (maxBytesCount % 2 != 0)
            {
                throw new NotSupportedException();
            }
            // Example: start 10, count 5, 10 data bytes and limit 6 give (10, 3, 6 bytes) and (13,
            // 2, 4 bytes), and each part is validated by the write constructor.
            ushort firstCount = (ushort)(maxBytesCount / 2);
            return new RegistersOperation[]
            {
                new RegistersOperation(StartRegister, firstCount, Data.Take(maxBytesCount).ToArray()),
                new RegistersOperation((ushort)(StartRegister + firstCount), (ushort)(RegistersCount - firstCount), Data.Skip(maxBytesCount).ToArray())
            };
        }

        public static RegistersOperation[] Parse(byte[] data)
        {
            List<RegistersOperation> registersOperations = new List<RegistersOperation>();
            using (MemoryStream memoryStream = new MemoryStream(data))
            {
                using (BinaryReader binaryReader = new BinaryReader(memoryStream))
                {
                    // The leading type byte is excluded, so index counts only the entry bytes
                    // consumed after it.
                    int dataLength = data.Length - 1;
                    var operationType = (RegisterOperationTypes)binaryReader.ReadByte();
                    int index = 0;
                    while (index < dataLength)
                    {
                        ushort startRegister = binaryReader.ReadUInt16().HostToNetworkOrder();
                        ushort registersCount = binaryReader.ReadUInt16().HostToNetworkOrder();
                        RegistersOperation operation = new RegistersOperation(startRegister, registersCount, operationType == RegisterOperationTypes.Read ? binaryReader.ReadBytes(registersCount * 2) : null);

                        registersOperations.Add(operation);
                        // Each entry uses 4 header bytes plus its data; for example, a Read entry
                        // with count 2 advances index by 8.
                        index += 4 + (operation.Data?.Length ?? 0);
                    }
                }
            }
            return registersOperations.ToArray();
        }
    }
}
