// Stand-in for a device's bootloader: answers the firmware update frames (0x28) of FirmwareLoader.
// Request: [0x28][length, 2 bytes][command][data]; reply: [0x28][length, 2 bytes][answer type][data].
// The firmware info is kept as the loader sent it (MCU 15, name 20, HW 7, SW 7, date 8, pages 2, CRC 2 bytes),
// the pages as they arrived; after the copy command the device restarts: silent for a moment, then with the new version
// and date. The device type it reports is the one its update files carry: "MT " and the DevicesTypes name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public sealed class Bootloader
    {
        private readonly SimulatedDevice _device;
        private byte[] _firmwareInfo;
        private Timer _restart;

        public Bootloader(SimulatedDevice device)
        {
            _device = device;
            DeviceTypeFull = "MT " + device.Type;
        }

        /// <summary>Что устройство сообщает о себе (READ_DEVICE_INFO); версия ПО берется из регистра 0</summary>
        public string Mcu { get; set; } = "STM32F103";

        public string DeviceTypeFull { get; set; }

        /// <summary>Дата сборки прошивки, как в файлах обновления (дд.ММ.гг)</summary>
        public string Date { get; set; } = "01.01.24";

        public Version HWVersion { get; set; } = new Version(1, 0);

        /// <summary>Время перезагрузки после копирования страниц</summary>
        public int RestartMilliseconds { get; set; } = 1000;

        /// <summary>Принятые страницы по номерам</summary>
        public SortedDictionary<int, byte[]> Pages { get; } = new SortedDictionary<int, byte[]>();

        internal byte[] Answer(byte[] pdu)
        {
            switch (pdu[3])
            {
                case 1: // READ_BASE_INFO
                    return Reply(65, (byte)'1', (byte)'0');
                case 2: // END
                    return Reply(66);
                case 3: // READ_DEVICE_INFO: версия загрузчика, MCU, тип, HW, SW, дата
                    var version = new Version(_device.Holding[0] >> 8, _device.Holding[0] & 0xFF);
                    return Reply(67, new[] { (byte)'1', (byte)'0' }.Concat(Text(Mcu, 15)).Concat(Text(DeviceTypeFull, 20))
                        .Concat(Text(HWVersion.ToString(2), 7)).Concat(Text(version.ToString(2), 7)).Concat(Text(Date, 8)).ToArray());
                case 5: // SET_FIRMWARE_INFO: новая прошивка, страницы заново
                    _firmwareInfo = pdu.Skip(4).Take(61).ToArray();
                    Pages.Clear();
                    return Reply(69);
                case 7: // READ_FIRMWARE_INFO: пустая память - 0xFF
                    return Reply(71, _firmwareInfo ?? Enumerable.Repeat((byte)0xFF, 61).ToArray());
                case 17: // START_PAGE_TRANSFER: [всего 2][номер 2][CRC 2][данные]
                    var page = pdu.Skip(10).ToArray();
                    if (Crc16(page, 0xFFFF) != SimulatedDevice.Word(pdu, 8))
                        return Reply(255, 0x05);
                    Pages[SimulatedDevice.Word(pdu, 6)] = page;
                    return Reply(81, pdu[6], pdu[7], pdu[8], pdu[9]);
                case 22: // READ_FIRMWARE_LAST_WRITED_PAGE: [всего 2][последняя 2]
                    return Reply(86, _firmwareInfo[57], _firmwareInfo[58], (byte)(Pages.Count >> 8), (byte)Pages.Count);
                case 18: // CHECK_CRC_ALL_PAGE
                    return Reply(82);
                case 21: // READ_CRC_ALL_STATUS: [состояние][страниц 2][CRC всех страниц 2], 2 - подсчет окончен
                    var crc = Pages.Values.Aggregate((ushort)0xFFFF, (c, p) => Crc16(p, c));
                    return Reply(85, 2, (byte)(Pages.Count >> 8), (byte)Pages.Count, (byte)(crc >> 8), (byte)crc);
                case 19: // COPY_PAGES
                case 23: // COPY_PAGES_TCP
                    _device.Silent = true;
                    _restart = new Timer(_ => Restart(), null, RestartMilliseconds, Timeout.Infinite);
                    return Reply(83);
                case 20: // PAGE_WRITE_PROGRESS: [состояние][всего 2][записано 2]
                    return Reply(84, 2, _firmwareInfo[57], _firmwareInfo[58], (byte)(Pages.Count >> 8), (byte)Pages.Count);
                default:
                    // команда не поддерживается
                    return Reply(255, 0x03);
            }
        }

        private void Restart()
        {
            lock (_device)
            {
                var version = Version.Parse(Encoding.ASCII.GetString(_firmwareInfo, 42, 7).TrimEnd('\0'));
                _device.Holding[0] = (ushort)((version.Major << 8) | (version.Minor & 0xFF));
                Date = Encoding.ASCII.GetString(_firmwareInfo, 49, 8).TrimEnd('\0');
                _device.Silent = false;
            }
        }

        private static byte[] Text(string text, int length)
        {
            var bytes = new byte[length];
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, length), bytes, 0);
            return bytes;
        }

        private static ushort Crc16(byte[] data, ushort crc)
        {
            foreach (var b in data)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        private static byte[] Reply(byte type, params byte[] data)
        {
            var reply = new byte[4 + data.Length];
            reply[0] = 0x28;
            reply[1] = (byte)((reply.Length - 1) >> 8);
            reply[2] = (byte)(reply.Length - 1);
            reply[3] = type;
            Array.Copy(data, 0, reply, 4, data.Length);
            return reply;
        }
    }
}
