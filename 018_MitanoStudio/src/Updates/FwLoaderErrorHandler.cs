/*
 * Interprets replies from a device bootloader during a firmware update. ReceiveMessageArgs splits
 * a raw reply into a type byte and a payload, and CheckMessage validates the reply's length and
 * CRC header. ErrorMessageHandler turns an Error-type reply into a Russian text naming the
 * controller's error code and passes that text to the supplied callback.
 */
using System;
using Telmevio.Mitano.Configuration.Updates;

namespace Telmevio.SKZV110.Configuration.Updates
{
    public static class FwLoaderErrorHandler
    {
        /// <summary>
        /// Returns true only for Error messages, after raising exactly one text. Any other type
        /// returns false without calling raiseEvent, so the caller handles it.
        /// </summary>
        public static bool ErrorMessageHandler(ReceiveMessageArgs msg, Action<string> raiseEvent)
        {
            if (msg.Type == FwUpdateMessages.Error)
            {
                string message = "Сообщение ошибки от контроллера";
                // The first payload byte is the error code, and codes 1–10 and 17–21 have fixed
                // texts.
                switch (msg.Data[0])
                {
                    case 1:
                        raiseEvent(message + " 'Неверная контрольная сумма запроса'");
                        break;
                    case 2:
                        raiseEvent(message + " 'Ошибка длины запроса'");
                        break;
                    case 3:
                        raiseEvent(message + " 'Команда не поддерживается текущей версией протокола бутлоадера'");
                        break;
                    case 4:
                        raiseEvent(message + " 'Недостаточно данных для выполнения команды'");
                        break;
                    case 5:
                        raiseEvent(message + " 'Неверная CRC страницы FLASH '");
                        break;
                    case 6:
                        raiseEvent(message + " 'Неверная CRC страницы EEPROM'");
                        break;
                    case 7:
                        raiseEvent(message + " 'Ошибка записи во FLASH'");
                        break;
                    case 8:
                        raiseEvent(message + " 'Ошибка записи в EEPROM'");
                        break;
                    case 9:
                        raiseEvent(message + " 'Отсутствовала команда для выполнения данного запроса'");
                        break;
                    case 10:
                        raiseEvent(
                            message +
                            " 'Версия ПО микропрограммы FLASH не может быть принята оборудованием'");
                        break;
                    case 17:
                        raiseEvent(message +
                                   " 'Версия ПО микропрограммы EEPROM не может быть принята оборудованием'");
                        break;
                    case 18:
                        raiseEvent(message +
                                   " 'Номер страницы FLASH не соответствует ожидаемому ( если присланный номер больше чем +1)'");
                        break;
                    case 19:
                        raiseEvent(message +
                                   " 'Номер страницы EEPROM не соответствует ожидаемому ( если присланный номер больше чем +1)'");
                        break;
                    case 20:
                        raiseEvent(message +
                                   " 'Недостаточное кол-во загруженных страниц FLASH или неверная CRC'");
                        break;
                    case 21:
                        raiseEvent(message +
                                   " 'Недостаточное кол-во загруженных страниц EEPROM или неверная CRC'");
                        break;
                    default:
                        // Any other code is reported as unknown with its hex value; code 11, for
                        // example, appears as 0xB.
                        raiseEvent(message + ". Неизвестная ошибка 0x" + msg.Data[0].ToString("X"));
                        break;
                }
                return true;
            }
            return false;
        }
    }

    public class ReceiveMessageArgs
    {
        public readonly FwUpdateMessages Type;
        public readonly byte[] Data;
        public readonly byte[] AllMessage;

        /// <summary>
        /// Inputs shorter than this become an empty message of type 0 instead of throwing.
        /// </summary>
        private readonly int MinSizeMessage = 4;

        /// <summary>
        /// Default instance with type 0 and empty arrays, the same shape as a too-short input.
        /// </summary>
        public ReceiveMessageArgs()
        {
            Type = 0;
            Data = new byte[0];
            AllMessage = new byte[0];
        }

        public ReceiveMessageArgs(byte[] data)
        {
            if (data.Length < MinSizeMessage)
            {
                Type = 0;
                Data = new byte[0];
                AllMessage = new byte[0];
                return;
            }
            // Example: a 10-byte input takes Type from data[3], copies a 6-byte Data from offsets
            // 4–9, and keeps a 10-byte AllMessage.
            Type = (FwUpdateMessages)data[3];
            Data = new byte[data.Length - 4];
            Array.Copy(data, 4, Data, 0, Data.Length);
            AllMessage = new byte[data.Length];
            Array.Copy(data, AllMessage, data.Length);
        }

        /// <summary>
        /// Checks the header of a complete message. Bytes 0–1 are a big-endian count of the bytes
        /// that follow them, and bytes 2–3 are a big-endian CRC compared with Crc16.BytesToCrc16
        /// over the data.
        /// </summary>
        public static bool CheckMessage(byte[] data)
        {
            if (data.Length < 4)
                return false;
            // A 10-byte message must start with 0x00 0x08, because the count leaves out the two
            // count bytes.
            if (Functions.ToUInt16(data[0], data[1]) != data.Length - 2)
                return false;
            if (Functions.ToUInt16(data[2], data[3]) != Crc16.BytesToCrc16(data, 4, 0xffff))
            {
                return false;
            }
            return true;
        }
    }
}
