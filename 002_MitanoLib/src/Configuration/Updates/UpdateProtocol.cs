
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
}
