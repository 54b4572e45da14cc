/*
 * Holds a fixed catalogue of event codes, each with a display name, background and foreground
 * style keys and one or more groups, and looks entries up by code. The static constructor builds a
 * dictionary from Table once, and FindItem answers through it, so an entry's position in the array
 * does not matter for lookup. Codes absent from the catalogue can be turned into a generic entry
 * by GetUnknownItem.
 */
using System.Collections.Generic;
using System.Linq;


namespace Telmevio.MitanoKalancha.Configuration.DataAccess
{
    public static class BolidEventTable
    {
        /// <summary>
        /// Each style key's value is its own constant name; Background takes a Bg key and
        /// Foreground an Fg key, and many entries share a pair, such as SysBg1 with SysFg1.
        /// </summary>
        private const string AlrBg1 = "AlrBg1";
        private const string AlrBg2 = "AlrBg2";
        private const string AlrFg1 = "AlrFg1";
        private const string ArmBg1 = "ArmBg1";
        private const string ArmBg2 = "ArmBg2";
        private const string ArmFg1 = "ArmFg1";
        /// <summary>
        /// Unlike the other keys these two are public; they are the keys GetUnknownItem assigns.
        /// </summary>
        public const string DefaultBg = "DefaultBg";
        public const string DefaultFg = "DefaultFg";
        private const string EmrBg1 = "EmrBg1";
        private const string EmrBg2 = "EmrBg2";
        private const string EmrFg1 = "EmrFg1";
        private const string FreBg1 = "FreBg1";
        private const string FreBg2 = "FreBg2";
        private const string FreFg1 = "FreFg1";
        private const string FreFg2 = "FreFg2";
        private const string FrMBg1 = "FrMBg1";
        private const string FrMBg2 = "FrMBg2";
        private const string FrMFg1 = "FrMFg1";
        private const string FrMFg2 = "FrMFg2";
        private const string GbrBg = "GbrBg";
        private const string GbrFg = "GbrFg";
        private const string MedBg1 = "MedBg1";
        private const string MedBg2 = "MedBg2";
        private const string MedFg1 = "MedFg1";
        private const string RmtBg1 = "RmtBg1";
        private const string RmtBg2 = "RmtBg2";
        private const string RmtFg1 = "RmtFg1";
        private const string ShtBg1 = "ShtBg1";
        private const string ShtBg2 = "ShtBg2";
        private const string ShtFg1 = "ShtFg1";
        private const string SysBg1 = "SysBg1";
        private const string SysBg2 = "SysBg2";
        private const string SysFg1 = "SysFg1";
        private const string TstBg1 = "TstBg1";
        private const string TstBg2 = "TstBg2";
        private const string TstFg1 = "TstFg1";

        /// <summary>
        /// Built from Table in the static constructor. It holds copies of the struct values, so
        /// replacing an element of Table later does not change what FindItem returns.
        /// </summary>
        private static readonly Dictionary<ushort, BolidItem> _map;

        /// <summary>
        /// Codes mix hex and decimal for the same ushort: 0x0011 is 17, just before 18. Every code
        /// must be unique, since ToDictionary throws ArgumentException on a duplicate, which here
        /// surfaces as TypeInitializationException on first use of the class. Many pairs differ
        /// only in background, such as 0x0001 with SysBg2 against 0x0002 with SysBg1, and 24 with
        /// ArmBg2 against 109 with ArmBg1. Codes 37 and 40 belong to both Fire and Alert.
        /// </summary>
        public static BolidItem[] Table { get; } = {
            new BolidItem(0x0001, SysBg2, SysFg1, "Восстановление сети 220 В", new []{Group.System}),
            new BolidItem(0x0002, SysBg1, SysFg1, "Авария сети 220 В", new []{Group.System}),
            new BolidItem(0x0003, AlrBg1, AlrFg1, "Тревога проникновения", new []{Group.Alert}),
            new BolidItem(0x0004, SysBg1, SysFg1, "Помеха", new []{Group.Technical}),
            new BolidItem(0x0006, SysBg2, SysFg1, "Помеха устранена", new []{Group.Technical}),
            new BolidItem(0x0009, SysBg2, SysFg1, "Активация УДП", new []{Group.Technical}),
            new BolidItem(0x000A, SysBg2, SysFg1, "Восстановление УДП", new []{Group.Technical}),
            new BolidItem(0x0011, ArmBg2, ArmFg1, "Неудачное взятие", new []{Group.Alert}),
            new BolidItem(18, AlrBg1, AlrFg1, "Предъявлен код принуждения", new []{Group.Alert}),
            new BolidItem(19, TstBg1, TstFg1, "Тест", new []{Group.System}),
            new BolidItem(20, TstBg1, TstFg1, "Вход в режим тестирования", new []{Group.System}),
            new BolidItem(21, TstBg1, TstFg1, "Выход из режима тестирования", new []{Group.System}),
            new BolidItem(22, AlrBg2, AlrFg1, "Восстановление контроля", new []{Group.Alert}),
            new BolidItem(23, AlrBg1, AlrFg1, "Задержка взятия", new []{Group.Alert}),
            new BolidItem(24, ArmBg2, ArmFg1, "Взятие ШС на охрану", new []{Group.Arm}),
            new BolidItem(34, SysBg2, SysFg1, "Идентификация", new []{Group.System}),
            new BolidItem(35, SysBg2, SysFg1, "Восстановление технологического входа", new []{Group.System}),
            new BolidItem(36, SysBg1, SysFg1, "Нарушение технологического входа", new []{Group.System}),
            new BolidItem(37, FreBg1, FreFg1, "Пожар", new []{Group.Fire, Group.Alert}),
            new BolidItem(38, SysBg1, SysFg1, "Нарушение 2-го технологического входа", new []{Group.System}),
            new BolidItem(39, SysBg2, SysFg1, "Восстановление нормы оборудования", new []{Group.System}),
            new BolidItem(40, FreBg1, FreFg1, "Пожар 2", new []{Group.Fire, Group.Alert}),
            new BolidItem(41, SysBg1, SysFg1, "Неисправность оборудования", new []{Group.System}),
            new BolidItem(42, SysBg1, SysFg1, "Неизвестное устройство", new []{Group.System}),
            new BolidItem(44, AlrBg1, AlrFg1, "Внимание!", new []{Group.Alert}),
            new BolidItem(45, SysBg1, SysFg1, "Обрыв входа", new []{Group.System}),
            new BolidItem(46, SysBg1, SysFg1, "Обрыв ДПЛС", new []{Group.System}),
            new BolidItem(47, SysBg2, SysFg1, "Восстановление ДПЛС", new []{Group.System}),
            new BolidItem(58, AlrBg1, AlrFg1, "Тихая тревога", new []{Group.Alert}),
            new BolidItem(71, SysBg1, SysFg1, "Понижение уровня", new []{Group.System}),
            new BolidItem(72, SysBg2, SysFg1, "Норма уровня", new []{Group.System}),
            new BolidItem(74, SysBg1, SysFg1, "Повышение уровня", new []{Group.System}),
            new BolidItem(75, SysBg1, SysFg1, "Аварийное повышение уровня", new []{Group.System}),
            new BolidItem(76, SysBg1, SysFg1, "Повышение температуры", new []{Group.System}),
            new BolidItem(77, SysBg1, SysFg1, "Аварийное понижение уровня", new []{Group.System}),
            new BolidItem(78, SysBg1, SysFg1, "Температура в норме", new []{Group.System}),
            new BolidItem(79, SysBg1, SysFg1, "Тревога затопления", new []{Group.System}),
            new BolidItem(80, SysBg2, SysFg1, "Восстановление датчика затопления", new []{Group.System}),
            new BolidItem(82, SysBg1, SysFg1, "Неисправность термометра", new []{Group.System}),
            new BolidItem(83, SysBg2, SysFg1, "Восстановление термометра", new []{Group.System}),
            new BolidItem(84, SysBg2, SysFg1, "Начало локального программирования", new []{Group.System}),
            new BolidItem(90, SysBg1, SysFg1, "Неисправность канала связи", new []{Group.System}),
            new BolidItem(91, SysBg2, SysFg1, "Восстановление канала связи", new []{Group.System}),
            new BolidItem(109, ArmBg1, ArmFg1, "Снятие ШС с охраны", new []{Group.Disarm}),
            new BolidItem(110, AlrBg2, AlrFg1, "Сброс тревоги", new []{Group.Alert}),
            new BolidItem(117, SysBg2, SysFg1, "Восстановление снятого входа", new []{Group.System}),
            new BolidItem(118, AlrBg1, AlrFg1, "Тревога входа", new []{Group.Alert}),
            new BolidItem(128, SysBg1, SysFg1, "Изменение состояния выхода", new []{Group.Technical}),
            new BolidItem(149, SysBg1, SysFg1, "Корпус прибора открыт", new []{Group.Technical}),
            new BolidItem(152, SysBg2, SysFg1, "Корпус прибора закрыт", new []{Group.Technical}),
            new BolidItem(187, SysBg1, SysFg1, "Потеря связи со входом", new []{Group.System}),
            new BolidItem(188, SysBg2, SysFg1, "Восстановление связи со входом", new []{Group.System}),
            new BolidItem(198, SysBg1, SysFg1, "Отсутствие питания", new []{Group.System}),
            new BolidItem(199, SysBg2, SysFg1, "Питание в норме", new []{Group.System}),
            new BolidItem(203, SysBg1, SysFg1, "Перезапуск прибора", new []{Group.System}),
            new BolidItem(250, SysBg1, SysFg1, "Потеряна связь с прибором", new []{Group.System}),
            new BolidItem(251, SysBg1, SysFg1, "Восстановлена связь с прибором", new []{Group.System}),
            
            new BolidItem(241, ArmBg2, ArmFg1, "Раздел взят", new []{Group.Arm}),
            new BolidItem(242, ArmBg1, ArmFg1, "Раздел снят", new []{Group.Disarm}),
        };

        /// <summary>
        /// Возвращает неизвестное событие по данному коду
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static BolidItem GetUnknownItem(ushort code)
        {
            // A new item is built on each call and is not added to the map, so FindItem still
            // returns false for that code afterwards.
            return new BolidItem(code, DefaultBg, DefaultFg, "Неизвестное событие", new[] { Group.Other });
        }

        /// <summary>
        /// Находит событие по данному коду
        /// </summary>
        /// <param name="code"></param>
        /// <param name="bolidItem"></param>
        /// <returns></returns>
        public static bool FindItem(ushort code, out BolidItem bolidItem)
        {
            // On a miss TryGetValue leaves default(BolidItem), with Code 0 and null name, keys and
            // Groups, so callers must check the result or fall back to GetUnknownItem.
            bolidItem = default;
            return _map.TryGetValue(code, out bolidItem);
        }
        /// <summary>
        /// Table's initializer runs before this body, since static initializers run ahead of the
        /// static constructor, so _map sees the full array.
        /// </summary>
        static BolidEventTable()
        {
            _map = Table.ToDictionary(item => item.Code);
        }

#pragma warning disable CA1027 // Пометьте перечисления флагами
        public enum Group
#pragma warning restore CA1027 // Пометьте перечисления флагами
        {
            Alert,
            Fire,
            Technical,
            Arm,
            Disarm,
            System,
            Other
        }

        /// <summary>
        /// Copies of an item share one Groups list, so changing that list is seen by every later
        /// lookup of the same code.
        /// </summary>
        public readonly struct BolidItem
        {
            public ushort Code { get; }

            public string Name { get; }
            public string Background { get; }
            public string Foreground { get; }
            public List<Group> Groups { get; }

            public BolidItem(ushort code, string background, string foreground, string name, IEnumerable<Group> groups)
            {
                Code = code;
                Background = background;
                Foreground = foreground;
                Name = name;
                // Copies the groups into a new list, so the caller's array is not shared; a null
                // groups argument makes the List constructor throw ArgumentNullException.
                Groups = new List<Group>(groups);
            }
        }
    }
}
