using System;
using System.Collections.Generic;

namespace Telmevio.Mitano.Configuration.Updates
{
    /// <summary>
    /// Сервисы собственного протокола устройства (код функции кадра)
    /// </summary>
    public enum Services : byte
    {
        UPDATE_SERVICES = 0x28
    }

    /// <summary>
    /// Команды загрузчика (запросы)
    /// </summary>
    public enum UpdateCommands : byte
    {
        READ_BASE_INFO = 1,
        END = 2,
        READ_DEVICE_INFO = 3,
        SET_FIRMWARE_INFO = 5,
        READ_FIRMWARE_INFO = 7,
        START_PAGE_TRANSFER = 17,
        CHECK_CRC_ALL_PAGE = 18,
        COPY_PAGES = 19,
        PAGE_WRITE_PROGRESS = 20,
        READ_CRC_ALL_STATUS = 21,
        READ_FIRMWARE_LAST_WRITED_PAGE = 22,
        /// <summary>Копирование страниц через сервер: ответ приходит до перезагрузки устройства</summary>
        COPY_PAGES_TCP = 23
    }

    /// <summary>
    /// Ответы загрузчика
    /// </summary>
    public enum AnswerType : byte
    {
        ANSWER_READ_BASE_INFO = 65,
        END_SERVICE_ANSWER = 66,
        ANSWER_READ_DEVICE_INFO = 67,
        ANSWER_SET_FIRMWARE_INFO = 69,
        ANSWER_READ_FIRMWARE_INFO = 71,
        PAGE_WRITE_SUCCESFULLY = 81,
        CRC_CHECK_PENDING = 82,
        COPY_PAGES_PENDING = 83,
        GET_PAGE_WRITE_PROGRESS = 84,
        GET_CRC_ALL_STATUS = 85,
        ANSWER_READ_FIRMWARE_LAST_WRITED_PAGE = 86,
        DEBUG_STRING = 254,
        ERROR = 255
    }

    /// <summary>
    /// Ответ загрузчика: [функция][длина, 2 байта][тип ответа][данные]
    /// </summary>
    public class ReceiveMessageArgs
    {
        public readonly byte Type;
        public readonly byte[] Data;
        public readonly byte[] AllMessage;

        public ReceiveMessageArgs(byte[] data)
        {
            if (data == null || data.Length < 4)
            {
                Data = new byte[0];
                AllMessage = new byte[0];
                return;
            }

            Type = data[3];
            Data = new byte[data.Length - 4];
            Array.Copy(data, 4, Data, 0, Data.Length);
            AllMessage = (byte[])data.Clone();
        }
    }

    public static class FwLoaderErrorHandler
    {
        private static readonly Dictionary<byte, string> Errors = new Dictionary<byte, string>
        {
            { 0x01, "Неверная контрольная сумма запроса" }, { 0x02, "Ошибка длины запроса" },
            { 0x03, "Команда не поддерживается текущей версией протокола бутлоадера" }, { 0x04, "Недостаточно данных для выполнения команды" },
            { 0x05, "Неверная CRC страницы FLASH " }, { 0x06, "Неверная CRC страницы EEPROM" }, { 0x07, "Ошибка записи во FLASH" },
            { 0x08, "Ошибка записи в EEPROM" }, { 0x09, "Отсутствовала команда для выполнения данного запроса" },
            { 0x0A, "Версия ПО микропрограммы FLASH не может быть принята оборудованием" },
            { 0x11, "Версия ПО микропрограммы EEPROM не может быть принята оборудованием" },
            { 0x12, "Номер страницы FLASH не соответствует ожидаемому ( если присланный номер больше чем +1)" },
            { 0x13, "Номер страницы EEPROM не соответствует ожидаемому ( если присланный номер больше чем +1)" },
            { 0x14, "Недостаточное кол-во загруженных страниц FLASH или неверная CRC" },
            { 0x15, "Недостаточное кол-во загруженных страниц EEPROM или неверная CRC" }
        };

        /// <summary>
        /// Сообщение об ошибке от загрузчика: показывает его и возвращает true
        /// </summary>
        public static bool ErrorMessageHandler(ReceiveMessageArgs msg, Action<string> raiseEvent)
        {
            if (msg.Type != (byte)AnswerType.ERROR)
                return false;

            var code = msg.Data.Length > 0 ? msg.Data[0] : (byte)0;
            raiseEvent("Сообщение ошибки от контроллера" + (Errors.TryGetValue(code, out var text) ? " '" + text + "'" : ". Неизвестная ошибка 0x" + code.ToString("X")));
            return true;
        }
    }

    /// <summary>
    /// Параметры прошивки: из файла обновления и из устройства
    /// </summary>
    public class FwFlashOptions : IEquatable<FwFlashOptions>
    {
        public string MCU { get; set; }
        public string DeviceTypeFull { get; set; }
        public string DeviceType => DeviceTypeFull == null || DeviceTypeFull.Length < 3 ? DeviceTypeFull : DeviceTypeFull.Substring(3);
        public Version HWVersion { get; set; }
        public Version SWVersion { get; set; }
        public string CDate { get; set; }
        public int PageSize { get; set; } = 256;
        public int TotalPages { get; set; }
        public ushort FileCrc { get; set; }

        public bool Equals(FwFlashOptions option)
        {
            return option != null && PageSize == option.PageSize && TotalPages == option.TotalPages && FileCrc == option.FileCrc
                   && MCU == option.MCU && DeviceTypeFull == option.DeviceTypeFull && Equals(HWVersion, option.HWVersion)
                   && Equals(SWVersion, option.SWVersion) && CDate == option.CDate;
        }
    }
}
