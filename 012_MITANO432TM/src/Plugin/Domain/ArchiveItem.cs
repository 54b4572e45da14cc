using System;
using System.Collections.Generic;
using System.Linq;
using Telmevio.Mitano432Tm.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano432Tm.Configuration.Domain
{
    /// <summary>
    /// Элемент архива.
    /// </summary>
    public class ArchiveItem
    {
        /// <summary>
        /// Количество значащих байтов записи в файле.
        /// </summary>
        public const int ValuesCount = 15;

        /// <summary>
        /// Инициализирует новый элемент архива, используя заданные значения.
        /// </summary>
        public ArchiveItem(int index, DateTime registered, DateTime? transferred,
            byte controllerAddress, ushort objectIndex, byte protocol, byte attribute, ushort code,
            byte razdel, byte zoneOrUser, byte channel, byte gsmSignalStrength, byte gsmErrorRate,
            byte supplyStatus, float supplyVoltage, IEnumerable<string> errors)
        {
            Index = index;
            Registered = registered;
            Transferred = transferred;
            ControllerAddress = controllerAddress;
            ObjectIndex = objectIndex;
            Protocol = protocol;
            Attribute = attribute;
            Code = code;
            Razdel = razdel;
            ZoneOrUser = zoneOrUser;
            Chanel = channel;
            GsmSignalStrength = gsmSignalStrength;
            GsmBitErrorRate = gsmErrorRate;
            SupplyStatus = supplyStatus;
            SupplyVoltage = supplyVoltage;
            Errors = errors.ToArray();

            SetGroups();
        }

        /// <summary>
        /// Возвращает порядковый номер записи.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Возвращает время регистрации.
        /// </summary>
        public DateTime Registered { get; private set; }

        /// <summary>
        /// Возвращает точное время передачи.
        /// Значение null указывает на неопределённость.
        /// </summary>
        public DateTime? Transferred { get; private set; }

        /// <summary>
        /// Возвращает значение поля сетевого адреса контроллера.
        /// </summary>
        public byte ControllerAddress { get; private set; }

        /// <summary>
        /// Возвращает значение поля идентификатора объекта.
        /// </summary>
        public ushort ObjectIndex { get; private set; }

        /// <summary>
        /// Возвращает значение поля типа протокола обмена ПЦН/БЧС.
        /// </summary>
        public byte Protocol { get; private set; }

        /// <summary>
        /// Возвращает тип (код) операции.
        /// </summary>
        public byte Attribute { get; private set; }

        /// <summary>
        /// Возвращает код события.
        /// </summary>
        public ushort Code { get; private set; }

        /// <summary>
        /// Возвращает получившие извещение зоны, группы или разделы.
        /// </summary>
        public byte Razdel { get; private set; }

        /// <summary>
        /// Возвращает номер шлейфа или ключа.
        /// </summary>
        public byte ZoneOrUser { get; private set; }

        /// <summary>
        /// Возвращает номер канала связи.
        /// </summary>
        public byte Chanel { get; private set; }

        /// <summary>
        /// Возвращает значение параметра "GSM-уровень сигнала".
        /// </summary>
        public byte GsmSignalStrength { get; private set; }

        /// <summary>
        /// Возвращает значение параметра "GSM-коэффициент BER".
        /// </summary>
        public byte GsmBitErrorRate { get; private set; }

        /// <summary>
        /// Возвращает состояние источника питания.
        /// </summary>
        public byte SupplyStatus { get; private set; }

        /// <summary>
        /// Возвращает напряжение (батарейного) источника питания.
        /// </summary>
        public float SupplyVoltage { get; private set; }

        /// <summary>
        /// Возвращает ошибки, если таковые имеются.
        /// </summary>
        public IEnumerable<string> Errors { get; private set; }

        /// <summary>
        /// Возвращает набор группировок данной записи.
        /// </summary>
        public IList<EventTable.Group> Groups { get; private set; }

        /// <summary>
        /// Возвращает значение, показывающее, содержатся ли ошибки в составе данной записи.
        /// </summary>
        public bool HasErrors { get { return Errors.Any(); } }


        private void SetGroups()
        {
            EventTable.Item item;
            if (EventTable.FindItem(Code, Attribute, out item) && item.Groups.Any())
            {
                Groups = item.Groups;
            }
            else
            {
                Groups = new List<EventTable.Group> { EventTable.Group.Other };
            }
        }
    }
}
