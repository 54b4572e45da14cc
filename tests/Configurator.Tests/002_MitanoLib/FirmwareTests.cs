using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DeviceStandIn;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.Updates;
using Xunit;

namespace Configurator.Tests.Updates
{
    public class FirmwareTests
    {
        private static byte[][] MakePages(int count)
        {
            var random = new Random(7);
            return Enumerable.Range(0, count).Select(i =>
            {
                var page = new byte[256];
                random.NextBytes(page);
                return page;
            }).ToArray();
        }

        /// <summary>Файл обновления, как его выдает сервер обновлений: описание и страницы в XML, зашифрованные AES</summary>
        private static string WriteUpdateFile(byte[][] pages)
        {
            var xml = new StringBuilder("<Firmware><Description><MCU>STM32F103</MCU><DeviceType>MT MITANO852U</DeviceType>"
                + "<HWVersion>1.0</HWVersion><SWVersion>3.3</SWVersion><CDate>01.02.24</CDate>"
                + "<TotalPages>" + pages.Length + "</TotalPages>"
                + "<FileCRC>" + Crc16.BytesToCrc16(pages.SelectMany(p => p).ToArray()).ToString("X4") + "</FileCRC></Description><Pages>");
            foreach (var page in pages)
                xml.Append("<Page><Crc>" + Crc16.BytesToCrc16(page).ToString("X4") + "</Crc><Data>"
                    + BitConverter.ToString(page).Replace('-', ' ') + "</Data></Page>");
            xml.Append("</Pages></Firmware>");
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, AesCrypt.EncryptStringToBytes(xml.ToString()));
            return path;
        }

        /// <summary>Открытие файла обновления, как в моделях представления</summary>
        private static FirmwareUpdate OpenUpdateFile(string path)
        {
            var update = new FirmwareUpdate { LocalPath = path, Downloaded = true };
            update.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(File.ReadAllBytes(path), null, null));
            update.ReadOptions();
            return update;
        }

        [Fact]
        public void UpdateFileGivesBackItsOptionsAndPages()
        {
            var pages = MakePages(3);
            var path = WriteUpdateFile(pages);
            try
            {
                var update = OpenUpdateFile(path);

                Assert.Equal("STM32F103", update.Options.MCU);
                Assert.Equal("MITANO852U", update.DeviceName);
                Assert.Equal(new Version(1, 0), update.Options.HWVersion);
                Assert.Equal(new Version(3, 3), update.Version);
                Assert.Equal(3, update.Options.TotalPages);
                Assert.Equal(Crc16.BytesToCrc16(pages.SelectMany(p => p).ToArray()), update.Options.FileCrc);
                for (var i = 0; i < pages.Length; i++)
                {
                    Assert.Equal(pages[i], update.GetPage(i).Data.ToArray());
                    Assert.Equal(Crc16.BytesToCrc16(pages[i]), update.GetPage(i).CRC);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static TasksViewModel MakeTasks()
        {
            return new TasksViewModel(new[]
            {
                new TaskObject("Буферизация прошивки"),
                new TaskObject("Проверка целостности прошивки"),
                new TaskObject("Копирование страниц во Flash память контроллера")
            });
        }

        [Fact]
        public void FillFirmwareFlashesThePagesAndTheDeviceComesBackWithTheNewVersion()
        {
            var pages = MakePages(4);
            var path = WriteUpdateFile(pages);
            var errors = new List<string>();
            try
            {
                using (var sim = new DeviceSimulator())
                {
                    var device = sim.Add(1, DevicesTypes.MITANO852U, new Version(3, 2));
                    var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true);
                    var tasks = MakeTasks();
                    var loader = new FirmwareLoader(1);
                    loader.ShowTaskProgress += p => { };
                    // перезагрузка дольше запроса со всеми его повторами: ожидание переживает истекшие запросы
                    device.Bootloader.RestartMilliseconds = 4000;

                    var result = loader.FillFirmware(OpenUpdateFile(path), channel, tasks, m => { }, errors.Add);

                    Assert.True(result, string.Join("; ", errors));
                    Assert.Empty(errors);
                    Assert.All(tasks.Tasks, t => Assert.True(t.Status));
                    Assert.Equal(new[] { 1, 2, 3, 4 }, device.Bootloader.Pages.Keys);
                    Assert.Equal(pages, device.Bootloader.Pages.Values);
                    Assert.Equal((3 << 8) | 3, channel.Read(1, 0, 1)[0]);
                    channel.Disconnect();
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void InterruptedUpdateResumesFromTheLastWrittenPage()
        {
            var pages = MakePages(4);
            var path = WriteUpdateFile(pages);
            var errors = new List<string>();
            try
            {
                using (var sim = new DeviceSimulator())
                {
                    var device = sim.Add(1, DevicesTypes.MITANO852U, new Version(3, 2));
                    var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true);
                    var loader = new FirmwareLoader(1);
                    var progress = new List<int>();
                    loader.ShowTaskProgress += p =>
                    {
                        progress.Add(p);
                        if (p == 2 && progress.Count == 3)
                            loader.CancelFillFirmware = true;
                    };

                    Assert.False(loader.FillFirmware(OpenUpdateFile(path), channel, MakeTasks(), m => { }, errors.Add));
                    Assert.Equal(new[] { 1, 2 }, device.Bootloader.Pages.Keys);

                    progress.Clear();
                    Assert.True(loader.FillFirmware(OpenUpdateFile(path), channel, MakeTasks(), m => { }, errors.Add), string.Join("; ", errors));
                    Assert.Equal(new[] { 2, 3, 4 }, progress.Take(3));
                    Assert.Equal(pages, device.Bootloader.Pages.Values);
                    channel.Disconnect();
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void PageWithAWrongCrcEndsInTheBootloadersErrorAndAFailedTask()
        {
            // страница длиннее страницы FLASH: CRC считается по всей, а передается 256 байт;
            // в приборе уже та же версия 3.3 - сверяются даты сборки
            var pages = MakePages(2);
            pages[1] = pages[1].Concat(new byte[] { 1, 2, 3 }).ToArray();
            var path = WriteUpdateFile(pages);
            var errors = new List<string>();
            try
            {
                using (var sim = new DeviceSimulator())
                {
                    var device = sim.Add(1, DevicesTypes.MITANO852U, new Version(3, 3));
                    var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true);
                    var tasks = MakeTasks();
                    var loader = new FirmwareLoader(1);
                    loader.ShowTaskProgress += p => { };

                    Assert.False(loader.FillFirmware(OpenUpdateFile(path), channel, tasks, m => { }, errors.Add));

                    Assert.Contains(errors, e => e.Contains("Неверная CRC страницы FLASH"));
                    Assert.False(tasks[0].Status);
                    Assert.Equal(new[] { 1 }, device.Bootloader.Pages.Keys);
                    channel.Disconnect();
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>Прибор, который подтверждает каждую страницу чужим номером</summary>
        private sealed class WrongPageNumberChannel : IModbusChannel
        {
            private readonly ModBusMasterIpChannel _channel;

            public WrongPageNumberChannel(ModBusMasterIpChannel channel) { _channel = channel; }

            public byte[] WriteReadOtherProtocol(byte unitAddress, byte[] reqData, int timeout)
            {
                var reply = _channel.WriteReadOtherProtocol(unitAddress, reqData, timeout);
                if (reply[3] == 81) // PAGE_WRITE_SUCCESFULLY: [номер 2][CRC 2]
                    reply[5]++;
                return reply;
            }

            public ChannelType ChannelType => _channel.ChannelType;
            public bool IsAvailable => _channel.IsAvailable;
            public int Retries { get => _channel.Retries; set => _channel.Retries = value; }
            public int ReadTimeout { get => _channel.ReadTimeout; set => _channel.ReadTimeout = value; }
            public ushort[] Read(byte unitAddress, ushort startAddress, ushort amount) => _channel.Read(unitAddress, startAddress, amount);
            public ushort[] ReadInputRegisters(byte unitAddress, ushort startAddress, ushort amount) => _channel.ReadInputRegisters(unitAddress, startAddress, amount);
            public bool[] ReadCoils(byte unitAddress, ushort startAddress, ushort amount) => _channel.ReadCoils(unitAddress, startAddress, amount);
            public bool[] ReadInputs(byte unitAddress, ushort startAddress, ushort amount) => _channel.ReadInputs(unitAddress, startAddress, amount);
            public void Write(byte unitAddress, ushort startAddress, params ushort[] data) => _channel.Write(unitAddress, startAddress, data);
            public void WriteMultipleRegisters(byte unitAddress, ushort startAddress, ushort[] data) => _channel.WriteMultipleRegisters(unitAddress, startAddress, data);
            public void WriteSingleRegister(byte unitAddress, ushort startAddress, ushort data) => _channel.WriteSingleRegister(unitAddress, startAddress, data);
            public void WriteSingleCoil(byte unitAddress, ushort startAddress, bool value) => _channel.WriteSingleCoil(unitAddress, startAddress, value);
            public void WriteMultipleCoils(byte unitAddress, ushort startAddress, bool[] data) => _channel.WriteMultipleCoils(unitAddress, startAddress, data);
            public void Dispose() => _channel.Dispose();
        }

        [Fact]
        public void PageConfirmedWithAWrongNumberIsSentAgainUntilTheUserCancels()
        {
            var path = WriteUpdateFile(MakePages(2));
            var errors = new List<string>();
            try
            {
                using (var sim = new DeviceSimulator())
                {
                    sim.Add(1, DevicesTypes.MITANO852U, new Version(3, 2));
                    var channel = new ModBusMasterIpChannel("127.0.0.1", sim.Port, 1000, true);
                    var loader = new FirmwareLoader(1);
                    loader.ShowTaskProgress += p => { };
                    var fill = Task.Run(() => loader.FillFirmware(OpenUpdateFile(path), new WrongPageNumberChannel(channel), MakeTasks(), m => { }, e =>
                    {
                        lock (errors) errors.Add(e);
                        if (errors.Count == 3)
                            loader.CancelFillFirmware = true;
                    }));

                    Assert.True(fill.Wait(TimeSpan.FromSeconds(20)), "the update can't be cancelled");
                    Assert.False(fill.Result);
                    Assert.All(errors, e => Assert.StartsWith("Неверный номер записанной страницы", e));
                    channel.Disconnect();
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
