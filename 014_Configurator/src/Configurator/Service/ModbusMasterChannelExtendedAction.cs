using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telmevio.Mitano.Configuration;

namespace Telmevio.Mitano.Configuration.Service
{
    class ModbusMasterChannelExtendedAction
    {
        public ModbusMasterChannelExtendedAction(ushort startRegister, ushort registersCount, byte[] data = null)
        {
            if (data != null && data.Length != registersCount * 2)
                throw new Exception("Длина данных не соответствует количеству регистров");
            StartRegister = startRegister;
            RegistersCount = registersCount;
            Data = data;
        }

        public ushort StartRegister { get; }

        public ushort RegistersCount { get; }
        public byte[] Data { get; }

        public IEnumerable<byte> ToBytes()
        {
            var result = BitConverter.GetBytes(StartRegister).Reverse().Concat(BitConverter.GetBytes(RegistersCount).Reverse());
            return Data == null
                ? result
                : result.Concat(Data);
        }

        public ModbusMasterChannelExtendedAction[] Divide(int maxBytesCount)
        {
            if (maxBytesCount % 2 != 0)
                throw new NotSupportedException();
            var maxRegCount = (ushort)(maxBytesCount / 2);
            return new[] { new ModbusMasterChannelExtendedAction(StartRegister, maxRegCount,Data?.Take(maxBytesCount).ToArray()), 
                new ModbusMasterChannelExtendedAction((ushort)(StartRegister + maxRegCount), (ushort)(RegistersCount - maxRegCount), Data?.Skip(maxBytesCount).ToArray()) };
        }


        public static ModbusMasterChannelExtendedAction[] Parse(byte[] data)
        {
            var result = new List<ModbusMasterChannelExtendedAction>();
            using (var ms = new MemoryStream(data))
            {
                using (var br = new BinaryReader(ms))
                {
                    byte funcCode;
                    if ((funcCode = br.ReadByte()) != 0x29)
                        throw new NotSupportedException($"Функция 0x{funcCode:X} не поддерживается");
                    int bytesCount = BitUtils.HostToNetworkOrder(br.ReadUInt16()) - 3;
                    var resType = (ModBusMasterChannel.ActionType)br.ReadByte();
                    var readBytes = 0;
                    while (readBytes < bytesCount)
                    {
                        var startRegister = BitUtils.HostToNetworkOrder(br.ReadUInt16());
                        var registerCount = BitUtils.HostToNetworkOrder(br.ReadUInt16());
                        var tmp = new ModbusMasterChannelExtendedAction(startRegister, registerCount,
                            resType == ModBusMasterChannel.ActionType.Read ? br.ReadBytes(registerCount * 2) : null);
                        result.Add(tmp);
                        readBytes += 4 + (tmp.Data?.Length ?? 0);
                    }
                }
            }
            return result.ToArray();
        }
    }
}
