// Stand-in for one device: its Modbus memory and the answers to the Modbus functions the configurator uses.
// Frames of the device's own protocol (0x28 firmware update, 0x29 extended read/write) go to OtherProtocol;
// without a handler, 0x28 frames are answered by the archive (command 0x20) or the bootloader stand-in, and 0x29 extended
// reads from the registers.
// What the device type plays by itself: the ИСТОК family's BCD clock (holding 11-13, the time at start), the own address
// register (3, КИП 4: writing another address moves the device), the СКЗ LoRa bridge's tables selected by an index register
// (one bank per index value) and С2000-ПП's counts of relays, zones, sections and alarms.
using System;
using System.Collections.Generic;
using System.Linq;
using Mitano.Enums.Devices;

namespace DeviceStandIn
{
    public sealed class SimulatedDevice
    {
        public SimulatedDevice(byte address, DevicesTypes type)
        {
            Address = address;
            Type = type;
            Bootloader = new Bootloader(this);
            Seed();
            Archive = new Archive(this);
        }

        /// <summary>Адрес на линии; запись другого адреса в регистр адреса переносит устройство</summary>
        public byte Address { get; private set; }

        /// <summary>Тип прибора, который играет устройство</summary>
        public DevicesTypes Type { get; }

        public ushort[] Holding { get; } = new ushort[65536];

        public ushort[] Input { get; } = new ushort[65536];

        public bool[] Coils { get; } = new bool[65536];

        public bool[] Inputs { get; } = new bool[65536];

        /// <summary>Не отвечает (например, перезагружается)</summary>
        public bool Silent { get; set; }

        /// <summary>Обработчик кадров собственного протокола: запрос с кода функции -> ответ с кода функции</summary>
        public Func<byte[], byte[]> OtherProtocol { get; set; }

        public Bootloader Bootloader { get; }

        public Archive Archive { get; }

        internal byte[] Answer(byte[] pdu)
        {
            lock (this)
            {
                var function = pdu[0];
                if (function >= 0x28 && function <= 0x29)
                {
                    if (OtherProtocol != null)
                        return OtherProtocol(pdu);
                    if (function == 0x28)
                        return Archive.Answer(pdu) ?? Bootloader.Answer(pdu);
                    return ExtendedRead(pdu);
                }

                var start = Word(pdu, 1);
                var count = Word(pdu, 3);
                switch (function)
                {
                    case 1:
                    case 2:
                        return ReadBits(function, function == 1 ? Coils : Inputs, start, count);
                    case 3:
                    case 4:
                        return ReadRegisters(function, function == 3 ? Holding : Input, start, count);
                    case 5:
                        Coils[start] = count == 0xFF00;
                        return (byte[])pdu.Clone();
                    case 6:
                        WriteHolding(start, count);
                        Archive.Written(start, 1);
                        return (byte[])pdu.Clone();
                    case 15:
                        for (var i = 0; i < count; i++)
                            Coils[start + i] = (pdu[6 + i / 8] & (1 << (i % 8))) != 0;
                        return Echo(pdu);
                    case 16:
                        for (var i = 0; i < count; i++)
                            WriteHolding((ushort)(start + i), Word(pdu, 6 + 2 * i));
                        Archive.Written(start, count);
                        return Echo(pdu);
                    default:
                        return Error(function, 1);
                }
            }
        }

        /// <summary>ИСТОК 852U/852PE/432PE/850RS/DTR, Каланча, 432TM: часы BCD в регистрах 11-13, адрес в регистре 3</summary>
        private static readonly DevicesTypes[] MitanoFamily =
        {
            DevicesTypes.MITANO852U, DevicesTypes.MITANO852Pe, DevicesTypes.MITANO432, DevicesTypes.MITANO850Rs,
            DevicesTypes.MITANODtr, DevicesTypes.MitanoKalancha, DevicesTypes.MITANO432TM
        };

        /// <summary>Окна СКЗ LoRa моста, выбираемые индексным регистром: индекс, начало, длина (таблица опроса RS-485, узлы LoRa)</summary>
        private static readonly ushort[][] IndexedWindows = { new ushort[] { 149, 150, 21 }, new ushort[] { 61, 62, 7 } };

        private readonly Dictionary<int, ushort[]> _banks = new Dictionary<int, ushort[]>();

        private ushort AddressRegister => Type == DevicesTypes.KipLora ? (ushort)4
            : MitanoFamily.Contains(Type) || Type == DevicesTypes.SDZ || Type == DevicesTypes.SKZH120 ? (ushort)3 : (ushort)0;

        private void Seed()
        {
            if (MitanoFamily.Contains(Type))
            {
                var now = DateTime.Now;
                Holding[11] = (ushort)(Bcd(now.Day) << 8 | Bcd(now.Month));
                Holding[12] = (ushort)(Bcd(now.Year % 100) << 8 | Bcd(now.Hour));
                Holding[13] = (ushort)(Bcd(now.Minute) << 8 | Bcd(now.Second));
            }
            if (Type == DevicesTypes.BolidS2000PP)
                new ushort[] { 4, 8, 2, 16 }.CopyTo(Holding, 46144);   // реле, зоны, разделы, тревоги
        }

        private static int Bcd(int value)
        {
            return value / 10 << 4 | value % 10;
        }

        private void WriteHolding(ushort register, ushort value)
        {
            if (Type == DevicesTypes.SkzLoraBridge)
                foreach (var w in IndexedWindows.Where(w => w[0] == register && Holding[register] != value))
                {
                    _banks[register << 16 | Holding[register]] = Holding.Skip(w[1]).Take(w[2]).ToArray();
                    Array.Copy(_banks.TryGetValue(register << 16 | value, out var bank) ? bank : new ushort[w[2]], 0, Holding, w[1], w[2]);
                }
            Holding[register] = value;
            if (register == AddressRegister && register != 0 && value >= 1 && value <= 247)
                Address = (byte)value;
        }

        /// <summary>Расширенное чтение 0x29 (команда 24): диапазоны регистров хранения [начало][количество] -> [начало][количество][данные]</summary>
        private byte[] ExtendedRead(byte[] pdu)
        {
            if (pdu.Length < 4 || pdu[3] != 24)
                return Error(pdu[0], 1);
            var reply = new List<byte> { 0x29, 0, 0, 24 };
            for (var i = 4; i + 3 < pdu.Length; i += 4)
            {
                reply.AddRange(pdu.Skip(i).Take(4));
                for (int r = Word(pdu, i), end = r + Word(pdu, i + 2); r < end && r < Holding.Length; r++)
                    reply.AddRange(new[] { (byte)(Holding[r] >> 8), (byte)Holding[r] });
            }
            reply[1] = (byte)((reply.Count - 1) >> 8);
            reply[2] = (byte)(reply.Count - 1);
            return reply.ToArray();
        }

        private static byte[] ReadBits(byte function, bool[] memory, ushort start, ushort count)
        {
            if (start + count > memory.Length)
                return Error(function, 2);
            var reply = new byte[2 + (count + 7) / 8];
            reply[0] = function;
            reply[1] = (byte)(reply.Length - 2);
            for (var i = 0; i < count; i++)
                if (memory[start + i])
                    reply[2 + i / 8] |= (byte)(1 << (i % 8));
            return reply;
        }

        private static byte[] ReadRegisters(byte function, ushort[] memory, ushort start, ushort count)
        {
            if (start + count > memory.Length)
                return Error(function, 2);
            var reply = new byte[2 + 2 * count];
            reply[0] = function;
            reply[1] = (byte)(2 * count);
            for (var i = 0; i < count; i++)
            {
                reply[2 + 2 * i] = (byte)(memory[start + i] >> 8);
                reply[3 + 2 * i] = (byte)memory[start + i];
            }
            return reply;
        }

        private static byte[] Echo(byte[] pdu)
        {
            var reply = new byte[5];
            Array.Copy(pdu, reply, 5);
            return reply;
        }

        internal static byte[] Error(byte function, byte code)
        {
            return new[] { (byte)(function | 0x80), code };
        }

        internal static ushort Word(byte[] data, int index)
        {
            return (ushort)((data[index] << 8) | data[index + 1]);
        }
    }
}
