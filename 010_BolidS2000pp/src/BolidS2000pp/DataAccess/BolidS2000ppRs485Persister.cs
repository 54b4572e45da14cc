using System;
using System.Linq;
using Telmevio.BolidS2000pp.Configuration.Domain;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;

namespace Telmevio.BolidS2000pp.Configuration.DataAccess
{
    /// <summary>
    /// Чтение и запись С2000-ПП по Modbus (регистры хранения)
    /// </summary>
    public class BolidS2000ppRs485Persister : IBolidS2000ppRs485Persister
    {
        // Карта регистров С2000-ПП. Описания протокола прибора в проекте нет: карта выведена из вызовов презентера и
        // из предметной области (состояние зоны и раздела - два байта кода в одном регистре, команда - код события
        // взятия 0x18 или снятия 0x6D в регистр зоны или раздела, событие - до ArchiveItem.MaxLengthEvent байт,
        // время - байты час, минута, секунда, день, месяц, год как в записи события) и собрана здесь в одном месте.
        private const ushort ZonesStart = 40000;
        private const ushort SectionsStart = 44096;
        private const ushort GeneralInfoStart = 46144;
        private const ushort NewAndOldEventNum = 46160;
        private const ushort RecordsCount = 46162;
        private const ushort ArchiveCommand = 46172;
        private const ushort ArchiveClearCode = 1;
        private const ushort DateTimeStart = 46176;
        private const ushort EventsStart = 47000;
        private const ushort EventsCapacity = 1024;

        private static readonly ushort EventRegisters = (ushort)(ArchiveItem.MaxLengthEvent / 2);

        private readonly IModbusChannel _channel;

        public BolidS2000ppRs485Persister(IModbusChannel channel)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        }

        public IModbusChannel Channel => _channel;

        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState state)
        {
            var r = _channel.Read(address, GeneralInfoStart, 4);
            state = ReadCurrentState(address);
            return new GeneralInfo(r[0], r[1], r[2], r[3]);
        }

        public CurrentState ReadCurrentState(byte address)
        {
            var b = _channel.Read(address, DateTimeStart, 3).UShortsToBytes();
            DateTime time;
            try
            {
                time = new DateTime(2000 + b[5], b[4], b[3], b[0], b[1], b[2]);
            }
            catch (ArgumentException)
            {
                time = DateTime.MinValue;
            }
            return new CurrentState { CurrentDateTime = time };
        }

        public ZoneConfiguration[] ReadZonesConfigurations(byte address, ushort start, ushort count)
        {
            return _channel.Read(address, (ushort)(ZonesStart + start), count)
                .Select((r, i) => new ZoneConfiguration(start + i, new[] { (byte)(r >> 8), (byte)r })).ToArray();
        }

        public SectionConfiguration[] ReadSectionsConfigurations(byte address, ushort start, ushort count)
        {
            return _channel.Read(address, (ushort)(SectionsStart + start), count)
                .Select((r, i) => new SectionConfiguration(start + i, new[] { (byte)(r >> 8), (byte)r })).ToArray();
        }

        public void WriteZoneState(byte address, int number, ushort state)
        {
            _channel.WriteSingleRegister(address, (ushort)(ZonesStart + number), state);
        }

        public void WriteSectionState(byte address, int number, ushort state)
        {
            _channel.WriteSingleRegister(address, (ushort)(SectionsStart + number), state);
        }

        public void WriteCurrentDateTime(DeviceBolidS2000pp device)
        {
            var now = DateTime.Now;
            var bytes = new[] { (byte)now.Hour, (byte)now.Minute, (byte)now.Second, (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000) };
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, DateTimeStart, bytes.BytesToUShorts());
        }

        public ushort[] ReadArchiveNewAndOldEventNum(byte address)
        {
            return _channel.Read(address, NewAndOldEventNum, 2);
        }

        public uint ReadArchiveRecordsCount(byte address)
        {
            var r = _channel.Read(address, RecordsCount, 2);
            return ((uint)r[0] << 16) | r[1];
        }

        public ArchiveItem ReadArchiveEvent(byte address, ushort number)
        {
            var start = (ushort)(EventsStart + number % EventsCapacity * EventRegisters);
            return ArchiveReader.Read(_channel.Read(address, start, EventRegisters).UShortsToBytes(), number);
        }

        public void ClearArchive(byte address)
        {
            _channel.WriteSingleRegister(address, ArchiveCommand, ArchiveClearCode);
        }
    }
}
