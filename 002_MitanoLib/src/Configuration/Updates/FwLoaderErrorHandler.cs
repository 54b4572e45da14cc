/*
 * Turns a bootloader error reply into readable text. ErrorMessageHandler returns false without
 * raising anything when the reply's Type is not AnswerType.ERROR. For an error reply, it raises
 * exactly one message through the supplied callback and returns true, so the return value tells
 * the caller whether the reply was an error.
 */
using System;

namespace Telmevio.Mitano.Configuration.Updates
{
    public static class FwLoaderErrorHandler
    {
        public static bool ErrorMessageHandler(ReceiveMessageArgs msg, Action<String> raiseEvent)
        {
            if(msg.Type != (byte)AnswerType.ERROR)
            {
                return false;
            }

            var errorMsg = "Сообщение ошибки от контроллера";
            // The error code is the first data byte, so an error reply must carry at least one
            // data byte or this indexing throws.
            switch (msg.Data[0])
            {
                // Codes 0x01 to 0x0A and 0x11 to 0x15 have fixed texts, appended in quotes after
                // the common prefix. Codes 0x0B to 0x10 have no case of their own and fall to
                // default.
                case 0x01:
                    raiseEvent(errorMsg + " 'Неверная контрольная сумма запроса'");
                    break;

                case 0x02:
                    raiseEvent(errorMsg + " 'Ошибка длины запроса'");
                    break;

                case 0x03:
                    raiseEvent(errorMsg + " 'Команда не поддерживается текущей версией протокола бутлоадера'");
                    break;

                case 0x04:
                    raiseEvent(errorMsg + " 'Недостаточно данных для выполнения команды'");
                    break;

                case 0x05:
                    raiseEvent(errorMsg + " 'Неверная CRC страницы FLASH '");
                    break;

                case 0x06:
                    raiseEvent(errorMsg + " 'Неверная CRC страницы EEPROM'");
                    break;

                case 0x07:
                    raiseEvent(errorMsg + " 'Ошибка записи во FLASH'");
                    break;

                case 0x08:
                    raiseEvent(errorMsg + " 'Ошибка записи в EEPROM'");
                    break;

                case 0x09:
                    raiseEvent(errorMsg + " 'Отсутствовала команда для выполнения данного запроса'");
                    break;

                case 0x0A:
                    raiseEvent(errorMsg + " 'Версия ПО микропрограммы FLASH не может быть принята оборудованием'");
                    break;

                case 0x11:
                    raiseEvent(errorMsg + " 'Версия ПО микропрограммы EEPROM не может быть принята оборудованием'");
                    break;

                case 0x12:
                    raiseEvent(errorMsg + " 'Номер страницы FLASH не соответствует ожидаемому ( если присланный номер больше чем +1)'");
                    break;

                case 0x13:
                    raiseEvent(errorMsg + " 'Номер страницы EEPROM не соответствует ожидаемому ( если присланный номер больше чем +1)'");
                    break;

                case 0x14:
                    raiseEvent(errorMsg + " 'Недостаточное кол-во загруженных страниц FLASH или неверная CRC'");
                    break;

                case 0x15:
                    raiseEvent(errorMsg + " 'Недостаточное кол-во загруженных страниц EEPROM или неверная CRC'");
                    break;

                default:
                    // Unknown codes are shown in hex without padding, so code 0x0B appends 0xB.
                    raiseEvent(errorMsg + ". Неизвестная ошибка 0x" + msg.Data[0].ToString("X"));
                    break;
            }

            return true;
        }
    }
}
