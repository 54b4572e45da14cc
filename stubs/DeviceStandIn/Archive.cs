// Stand-in for a device's archive: a few records, seeded at start for the device's type, kept as data and encoded in the
// format its plugins read:
// - КИП, СКЗ, СКЗ LoRa bridge, МКСОВ ТМ: frame 0x28 with command 0x20, [0x28][length, 2 bytes][0x20][first record, 4 bytes,
//   high byte first][count], answered with [0x28][length][0x20] and 28-byte records (numbered from 1); the record count and
//   the last record's number in input registers, two words each, high word first: 16-19, МКСОВ ТМ 87-90;
// - the ИСТОК 852U family: 1024 records of 15 input registers from register 0 (unwritten ones 0xFF, the first word of each
//   record left alone: the reader skips it, and register 0 holds the subclass), the record count in holding register 25;
// - С2000-ПП: events of 7 holding registers from 47000 (by number modulo 1024), newest and oldest number in 46160/46161,
//   the event count in 46162-46163; writing 1 to 46172 clears the archive.
using System;
using System.Collections.Generic;
using Mitano.Enums.Devices;

namespace DeviceStandIn
{
    public sealed class Archive
    {
        private enum Family { None, Measurements, Events, BolidEvents }

        private readonly SimulatedDevice _device;
        private readonly Family _family;
        private readonly List<Record> _records = new List<Record>();

        public Archive(SimulatedDevice device)
        {
            _device = device;
            switch (device.Type)
            {
                case DevicesTypes.KipLora:
                case DevicesTypes.SKZH110:
                case DevicesTypes.SKZH120:
                case DevicesTypes.SkzLoraBridge:
                case DevicesTypes.MksovTMRs:
                    _family = Family.Measurements;
                    break;
                case DevicesTypes.MITANO852U:
                case DevicesTypes.MitanoKalancha:
                case DevicesTypes.MITANO850Rs:
                case DevicesTypes.MITANO432TM:
                case DevicesTypes.MITANODtr:
                case DevicesTypes.MITANO432:
                    _family = Family.Events;
                    break;
                case DevicesTypes.BolidS2000PP:
                    _family = Family.BolidEvents;
                    break;
            }
            // три записи за последние часы вчерашнего дня: замеры - статус (220 В есть; дверь открыта; энергосбережение)
            // и потенциал, события 852U - снятие, взятие, медицинская тревога, С2000-ПП - снятие, взятие, тревога проникновения
            var time = DateTime.Today.AddHours(-3);
            if (_family == Family.Measurements)
                _records.AddRange(new[] { new Record(time, 2, 0, 0, 2237), new Record(time.AddHours(1), 3, 0, 0, 2427), new Record(time.AddHours(2), 6, 0, 0, 2617) });
            else if (_family == Family.Events)
                _records.AddRange(new[] { new Record(time, 400, 1, 2, 124), new Record(time.AddHours(1), 400, 3, 2, 124), new Record(time.AddHours(2), 100, 1, 4, 123) });
            else if (_family == Family.BolidEvents)
                _records.AddRange(new[] { new Record(time, 0x6D, 0, 0, 0), new Record(time.AddHours(1), 0x18, 0, 0, 0), new Record(time.AddHours(2), 0x03, 0, 0, 0) });
            Store();
        }

        /// <summary>Записи архива, первая - самая старая</summary>
        public IReadOnlyList<Record> Records => _records;

        /// <summary>Ответ на кадр 0x28 с командой 0x20 (чтение записей замеров); null - кадр не архива</summary>
        internal byte[] Answer(byte[] pdu)
        {
            if (_family != Family.Measurements || pdu.Length < 9 || pdu[3] != 0x20)
                return null;
            var first = (pdu[4] << 24) | (pdu[5] << 16) | (pdu[6] << 8) | pdu[7];
            var reply = new byte[4 + 28 * pdu[8]];
            reply[0] = 0x28;
            reply[1] = (byte)((reply.Length - 1) >> 8);
            reply[2] = (byte)(reply.Length - 1);
            reply[3] = 0x20;
            for (var i = 0; i < pdu[8]; i++)
            {
                var number = first + i;
                var at = 4 + 28 * i;
                if (number < 1 || number > _records.Count)
                {
                    for (var j = 0; j < 28; j++)
                        reply[at + j] = 0xFF;
                    continue;
                }
                var record = _records[number - 1];
                BitConverter.GetBytes(number).CopyTo(reply, at);
                reply[at + 4] = 80;                   // батарея, %
                reply[at + 5] = 15;                   // уровень GSM
                reply[at + 6] = (byte)record.Code;
                BitConverter.GetBytes(record.Value).CopyTo(reply, at + 7);
                BitConverter.GetBytes((ushort)2100).CopyTo(reply, at + 9);
                BitConverter.GetBytes((ushort)2200).CopyTo(reply, at + 11);
                Time(record.Time).CopyTo(reply, at + 13);
                Time(record.Time.AddMinutes(1)).CopyTo(reply, at + 20);
                reply[at + 27] = 1;                   // отправлена
            }
            return reply;
        }

        /// <summary>Записаны регистры хранения: 1 в 46172 очищает архив С2000-ПП</summary>
        internal void Written(ushort start, int count)
        {
            if (_family != Family.BolidEvents || start > 46172 || start + count <= 46172 || _device.Holding[46172] != 1)
                return;
            for (var number = 1; number <= _records.Count; number++)
                Array.Clear(_device.Holding, 47000 + number % 1024 * 7, 7);
            _records.Clear();
            Store();
        }

        /// <summary>Записи и счетчики - в регистры, как их читает прибор своего семейства</summary>
        private void Store()
        {
            var count = _records.Count;
            switch (_family)
            {
                case Family.Measurements:
                    var at = _device.Type == DevicesTypes.MksovTMRs ? 87 : 16;
                    _device.Input[at] = _device.Input[at + 2] = 0;
                    _device.Input[at + 1] = _device.Input[at + 3] = (ushort)count;
                    break;
                case Family.Events:
                    for (var i = 0; i < 1024 * 15; i++)
                        if (i % 15 != 0)
                            _device.Input[i] = 0xFFFF;
                    for (var i = 0; i < count; i++)
                    {
                        var r = _records[i];
                        var b = new byte[30];
                        EventTime(r.Time).CopyTo(b, 2);                 // зарегистрировано
                        EventTime(r.Time.AddSeconds(4)).CopyTo(b, 8);   // передано
                        b[14] = _device.Address;                        // прибор
                        b[16] = 1;                                      // объект
                        b[17] = 1;                                      // протокол
                        b[18] = r.Attribute;
                        b[19] = (byte)(r.Code >> 8);
                        b[20] = (byte)r.Code;
                        b[21] = 1;                                      // раздел
                        b[22] = r.Zone;
                        b[23] = 1;                                      // канал
                        b[24] = 17;                                     // уровень GSM
                        b[26] = 0x05;                                   // питание и корпус в норме
                        b[27] = (byte)r.Value;                          // напряжение питания, десятые доли вольта
                        for (var w = 1; w < 15; w++)
                            _device.Input[i * 15 + w] = (ushort)((b[2 * w] << 8) | b[2 * w + 1]);
                    }
                    _device.Holding[25] = (ushort)count;
                    break;
                case Family.BolidEvents:
                    for (var number = 1; number <= count; number++)
                    {
                        var t = _records[number - 1].Time;
                        // номер, длина (код и атрибуты), код, атрибут "дата": 11, длина 6, час, минута, секунда, день, месяц, год
                        var b = new byte[] { (byte)(number >> 8), (byte)number, 9, (byte)_records[number - 1].Code, 11, 6,
                            (byte)t.Hour, (byte)t.Minute, (byte)t.Second, (byte)t.Day, (byte)t.Month, (byte)(t.Year - 2000), 0, 0 };
                        for (var w = 0; w < 7; w++)
                            _device.Holding[47000 + number % 1024 * 7 + w] = (ushort)((b[2 * w] << 8) | b[2 * w + 1]);
                    }
                    _device.Holding[46160] = (ushort)count;
                    _device.Holding[46161] = (ushort)(count > 0 ? 1 : 0);
                    _device.Holding[46162] = 0;
                    _device.Holding[46163] = (ushort)count;
                    break;
            }
        }

        /// <summary>Время записи замеров: секунда, минута, час, день недели, день, месяц, год</summary>
        private static byte[] Time(DateTime t)
        {
            return new[] { (byte)t.Second, (byte)t.Minute, (byte)t.Hour, (byte)((int)t.DayOfWeek + 1), (byte)t.Day, (byte)t.Month, (byte)(t.Year - 2000) };
        }

        /// <summary>Время события 852U: день, месяц, год, час, минута, секунда</summary>
        private static byte[] EventTime(DateTime t)
        {
            return new[] { (byte)t.Day, (byte)t.Month, (byte)(t.Year - 2000), (byte)t.Hour, (byte)t.Minute, (byte)t.Second };
        }

        public sealed class Record
        {
            public Record(DateTime time, ushort code, byte attribute, byte zone, ushort value)
            {
                Time = time;
                Code = code;
                Attribute = attribute;
                Zone = zone;
                Value = value;
            }

            /// <summary>Время замера или события</summary>
            public DateTime Time { get; }

            /// <summary>Статус прибора (замеры) или код события (852U, С2000-ПП)</summary>
            public ushort Code { get; }

            /// <summary>Атрибут события (852U)</summary>
            public byte Attribute { get; }

            /// <summary>Зона или пользователь (852U)</summary>
            public byte Zone { get; }

            /// <summary>Потенциал, код АЦП (замеры); напряжение питания в десятых долях вольта (852U)</summary>
            public ushort Value { get; }
        }
    }
}
