/*
 * Static lookup of device event codes. Table lists each code with its display priority, a Mitano
 * code and attribute, zone and section descriptions, and a colour category. The static constructor
 * indexes Table by Code for GetItem. ZoneConfigurationViewModel maps a zone's status bytes through
 * GetItem, sorts the results by Priority and takes its background colour from the first item's
 * Background.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telmevio.BolidS2000pp.Configuration.DataAccess
{
    public static class BolidEventTable
    {
        /// <summary>
        /// Immutable description of one event code; the constructor sets every value.
        /// </summary>
        public class BolidEventTableItem
        {
            public BolidEventTableItem(byte code, byte priority, UInt16 mitanoCode, byte mitanoAttribute, string descriptionForZone, string descriptionForSection, EventTableColors background)
            {
                Code = code;
                Priority = priority;
				MitanoCode = mitanoCode;
	            MitanoAttribute = mitanoAttribute;
                DescriptionForZone = descriptionForZone;
                DescriptionForSection = descriptionForSection;
                Background = background;
            }

            public byte Code { get; }
            /// <summary>
            /// Lower values sort first in ZoneConfigurationViewModel.Status, so the lowest Priority
            /// present decides the zone's background colour.
            /// </summary>
            public byte Priority { get; }
	        public UInt16 MitanoCode { get;  }
	        public byte MitanoAttribute { get; }
            public string DescriptionForZone { get; }
            public string DescriptionForSection { get; }
            public EventTableColors Background { get; }
        }

        /// <summary>
        /// ZoneConfigurationViewModel passes member names as text to PluginSettings.GetColor, so
        /// renaming a member changes which colour setting is looked up.
        /// </summary>
        public enum EventTableColors
        {
            Alert = 0,
            AlertRestore = 1,
            Fire = 2,
            FireRestore = 3,
            Technical = 4,
            TechnicalRestore = 5,
            Arm = 6,
            Disarm = 7,
            System = 8,
            Other = 9
        }

        /// <summary>
        /// Codes must be unique, because ToDictionary in the static constructor throws on a
        /// duplicate and that fails the type's initialisation. Codes 0x18 and 0x6D are the values
        /// ZoneConfigurationViewModel.SetArmCommandHandle raises for a positive and a zero
        /// parameter.
        /// </summary>
        public static BolidEventTableItem[] Table { get; } = {
            new BolidEventTableItem(0x01, 0x44, 0x0000, 0x00, "Восстановление сети 220 В", "Восстановление сети 220 В", EventTableColors.AlertRestore),
            new BolidEventTableItem(0x02, 0x2A, 0x0000, 0x00, "Авария сети 220 В", "Авария сети 220 В", EventTableColors.Alert),
            new BolidEventTableItem(0x03, 0x0D, 0x0000, 0x00, "Тревога проникновения", "Тревога проникновения", EventTableColors.Alert),
            new BolidEventTableItem(0x11, 0x20, 0x0000, 0x00, "Неудачное взятие", "Неудачное взятие", EventTableColors.Alert),
            new BolidEventTableItem(0x17, 0x24, 0x0000, 0x00, "Задержка взятия", "Задержка взятия", EventTableColors.Alert),
            new BolidEventTableItem(0x25, 0x0A, 0x0000, 0x00, "Пожар", "Пожар", EventTableColors.Alert),
            new BolidEventTableItem(0x28, 0x09, 0x0000, 0x00, "Пожар 2", "Пожар 2", EventTableColors.Alert),
            new BolidEventTableItem(0x29, 0x1A, 0x0000, 0x00, "Неисправность оборудования", "Неисправность оборудования", EventTableColors.Alert),
            new BolidEventTableItem(0x2C, 0x0B, 0x0000, 0x00, "Внимание!", "Внимание!", EventTableColors.Alert),
            new BolidEventTableItem(0x18, 0x1E, 0x190, 0x03, "Взята на охрану", "Взят на охрану", EventTableColors.Arm),
            new BolidEventTableItem(0x2E, 0x16, 0x0000, 0x00, "Обрыв ДПЛС", "Обрыв ДПЛС", EventTableColors.Alert),
            new BolidEventTableItem(0x2F, 0x40, 0x0000, 0x00, "Восстановление ДПЛС", "Восстановление ДПЛС", EventTableColors.AlertRestore),
            new BolidEventTableItem(0x6D, 0x1B, 0x190, 0x01, "Снята с охраны", "Снят с охраны", EventTableColors.Disarm),
            new BolidEventTableItem(0x76, 0x0E, 0x190, 0x01, "Тревога входа", "Тревога входа", EventTableColors.Alert),
            new BolidEventTableItem(0x95, 0x0D, 0x17F, 0x01, "Корпус прибора открыт", "Корпус прибора открыт", EventTableColors.Technical),
            new BolidEventTableItem(0x98, 0x42, 0x17F, 0x03, "Корпус прибора закрыт", "Корпус прибора закрыт", EventTableColors.TechnicalRestore),
            new BolidEventTableItem(0xBB, 0x0F, 0x0000, 0x00, "Зона отключена", "Раздел отключен", EventTableColors.Disarm),
            new BolidEventTableItem(0xBC, 0x41, 0x0000, 0x00, "Зона подключена", "Раздел подключен", EventTableColors.Arm),
            new BolidEventTableItem(0xC6, 0x23, 0x190, 0x03, "Отсутствие питания", "Отсутствие питания", EventTableColors.Technical),
            new BolidEventTableItem(0xC7, 0x3D, 0x190, 0x03, "Питание в норме", "Питание в норме", EventTableColors.TechnicalRestore),
            new BolidEventTableItem(0xFA, 0x12, 0x190, 0x03, "Потеряна связь с прибором", "Потеряна связь с прибором", EventTableColors.Alert),
            new BolidEventTableItem(0xFB, 0x4F, 0x190, 0x03, "Восстановлена связь с прибором", "Восстановлена связь с прибором", EventTableColors.AlertRestore)
        };

        /// <summary>
        /// Built once from Table, so later replacement of Table's elements does not affect GetItem.
        /// </summary>
        private static Dictionary<byte, BolidEventTableItem> BolidTable;

        static BolidEventTable()
        {
            // C# runs static initializers before the static constructor body, so Table is already
            // filled here.
            BolidTable = Table.ToDictionary(i => i.Code);
        }

        /// <summary>
        /// Returns null for any code not in Table. Callers must filter that out, as
        /// ZoneConfigurationViewModel.Status does.
        /// </summary>
        public static BolidEventTableItem GetItem(byte code)
        {
            BolidEventTableItem item = null;
            return BolidTable.TryGetValue(code, out item) ? item : null;
        }
    }
}
