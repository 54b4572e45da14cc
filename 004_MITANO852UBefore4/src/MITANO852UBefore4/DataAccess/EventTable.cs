/*
 * Builds a fixed catalogue of event-852 event descriptions and answers lookups on it by a numeric
 * event code and a one-byte attribute. The static constructor first fills the Table array with
 * Item entries, each holding a code, an attribute, a display name, a zone flag, a background and
 * foreground colour key, and one or more Group tags. It then indexes that array into the two-level
 * Map, keyed by code and then by attribute. FindItem reads only Map, so the constructor must
 * finish first, which the runtime guarantees before any static member is used. Nothing in the
 * shown code writes to either collection after that.
 */
using System;
using System.Collections.Generic;

namespace Telmevio.Mitano852U4.Configuration.DataAccess
{
    /// <summary>
    /// Класс таблицы событий истока 852
    /// </summary>
    public static class EventTable
    {
        #region Константы

        /// <summary>
        /// Фоновые цвета событий невосстанавливаемых
        /// </summary>
        private const string AlrBg1 = "AlrBg1";

        /// <summary>
        /// Фоновые цвета событий восстанавливаемых 
        /// </summary>
        private const string AlrBg2 = "AlrBg2";

        /// <summary>
        /// Цвета событий невосстанавливаемых
        /// </summary>
        private const string AlrFg1 = "AlrFg1";

        /// <summary>
        /// Фоновые цвета событий невосстанавливаемых
        /// </summary>
        private const string ArmBg1 = "ArmBg1";

        /// <summary>
        /// Фоновые цвета событий восстанавливаемых 
        /// </summary>
        private const string ArmBg2 = "ArmBg2";

        /// <summary>
        /// Цвета событий невосстанавливаемых
        /// </summary>
        private const string ArmFg1 = "ArmFg1";

        /// <summary>
        /// Фоновые цвета событий по умолчанию 
        /// </summary>
        public const string DefaultBg = "DefaultBg";

        /// <summary>
        /// Цвета событий по умолчанию
        /// </summary>
        public const string DefaultFg = "DefaultFg";

        /// <summary>
        /// Фоновые цвета событий невосстанавливаемых
        /// </summary>
        private const string EmrBg1 = "EmrBg1";

        /// <summary>
        /// Фоновые цвета событий восстанавливаемых 
        /// </summary>
        private const string EmrBg2 = "EmrBg2";

        /// <summary>
        /// Цвета событий невосстанавливаемых
        /// </summary>
        private const string EmrFg1 = "EmrFg1";

        /// <summary>
        /// Фоновые цвета событий невосстанавливаемых
        /// </summary>
        private const string FreBg1 = "FreBg1";

        /// <summary>
        /// Фоновые цвета событий восстанавливаемых 
        /// </summary>
        private const string FreBg2 = "FreBg2";

        /// <summary>
        /// Цвета событий невосстанавливаемых
        /// </summary>
        private const string FreFg1 = "FreFg1";

        /// <summary>
        /// Цвета событий восстанавливаемых
        /// </summary>
        private const string FreFg2 = "FreFg2";

        /// <summary>
        /// Фоновые цвета событий невосстанавливаемых
        /// </summary>
        private const string FrMBg1 = "FrMBg1";

        /// <summary>
        /// Фоновые цвета событий восстанавливаемых 
        /// </summary>
        private const string FrMBg2 = "FrMBg2";

        /// <summary>
        /// Цвета событий невосстанавливаемых
        /// </summary>
        private const string FrMFg1 = "FrMFg1";

        /// <summary>
        /// Цвета событий восстанавливаемых
        /// </summary>
        private const string FrMFg2 = "FrMFg2";

        /// <summary>
        /// Фоновые цвета событий ГБР
        /// </summary>
        private const string GbrBg = "GbrBg";

        /// <summary>
        /// Цвета событий ГБР
        /// </summary>
        private const string GbrFg = "GbrFg";

        /// <summary>
        /// Фоновые цвета событий невосстанавливаемых
        /// </summary>
        private const string MedBg1 = "MedBg1";

        /// <summary>
        /// Фоновые цвета событий восстанавливаемых 
        /// </summary>
        private const string MedBg2 = "MedBg2";

        /// <summary>
        /// Цвета событий невосстанавливаемых
        /// </summary>
        private const string MedFg1 = "MedFg1";

        /// <summary>
        /// Фоновые цвета событий невосстанавливаемых
        /// </summary>
        private const string RmtBg1 = "RmtBg1";

        /// <summary>
        /// Фоновые цвета событий восстанавливаемых 
        /// </summary>
        private const string RmtBg2 = "RmtBg2";

        /// <summary>
        /// Цвета событий невосстанавливаемых
        /// </summary>
        private const string RmtFg1 = "RmtFg1";

        /// <summary>
        /// Фоновые цвета событий невосстанавливаемых
        /// </summary>
        private const string ShtBg1 = "ShtBg1";

        /// <summary>
        /// Фоновые цвета событий восстанавливаемых 
        /// </summary>
        private const string ShtBg2 = "ShtBg2";

        /// <summary>
        /// Цвета событий невосстанавливаемых
        /// </summary>
        private const string ShtFg1 = "ShtFg1";

        /// <summary>
        /// Фоновые цвета событий невосстанавливаемых
        /// </summary>
        private const string SysBg1 = "SysBg1";

        /// <summary>
        /// Фоновые цвета событий восстанавливаемых 
        /// </summary>
        private const string SysBg2 = "SysBg2";

        /// <summary>
        /// Цвета событий невосстанавливаемых
        /// </summary>
        private const string SysFg1 = "SysFg1";

        /// <summary>
        /// Фоновые цвета событий невосстанавливаемых
        /// </summary>
        private const string TstBg1 = "TstBg1";

        /// <summary>
        /// Фоновые цвета событий восстанавливаемых 
        /// </summary>
        private const string TstBg2 = "TstBg2";

        /// <summary>
        /// Цвета событий невосстанавливаемых
        /// </summary>
        private const string TstFg1 = "TstFg1";

        #endregion

        #region Открытые типы

        /// <summary>
        /// Группы событий
        /// </summary>
        public enum Group
        {
            /// <summary>
            /// События с градациями уровня тревоги
            /// </summary>
            Alert = 0,

            /// <summary>
            /// Пожарные события (не тревоги)
            /// </summary>
            Fire,

            /// <summary>
            /// Технические события (исправность оборудования)
            /// </summary>
            Technical,

            /// <summary>
            /// События взятия на охрану
            /// </summary>
            Arm,

            /// <summary>
            /// События снятия с охраны
            /// </summary>
            Disarm,

            /// <summary>
            /// События составления схемы объекта и установки центрального
            /// </summary>
            System,

            /// <summary>
            /// Другие события
            /// </summary>
            Other
        }

        /// <summary>
        /// Данные по одиночному событию
        /// </summary>
        public struct Item
        {
            /// <summary>
            /// Код события
            /// </summary>
            public readonly ushort Code;

            /// <summary>
            /// Атрибут события
            /// </summary>
            public readonly byte Attribute;

            /// <summary>
            /// Имя события
            /// </summary>
            public readonly string Name;

            /// <summary>
            /// Признак зональности
            /// </summary>
            public readonly bool IsZone;

            /// <summary>
            /// Фоновый цвет события 
            /// </summary>
            public readonly string Background;

            /// <summary>
            /// Цвет события
            /// </summary>
            public readonly string Foreground;

            /// <summary>
            /// Группы событий
            /// </summary>
            public readonly List<Group> Groups;

            #region Методы

            /// <summary>
            /// Инициализирует структуру
            /// </summary>
            /// <param name="code">Код события</param>
            /// <param name="attribute">Атрибут события</param>
            /// <param name="background">Фоновый цвет события</param>
            /// <param name="foreground">Цвет события</param>
            /// <param name="isZone">Признак зональности события</param>
            /// <param name="name">Имя события</param>
            /// <param name="groups">Группы событий</param>
            /// <exception cref="ArgumentNullException">Ошибка</exception>
            public Item(ushort code, byte attribute, string background, string foreground, bool isZone, string name, IEnumerable<Group> groups)
            {
                // A struct constructor has to assign every field before it returns, and readonly
                // fields can only be set here, so each of the seven fields is written once. The
                // order of these assignments does not matter, because none of them reads another
                // field. The Item parameter order (code, attribute, background, foreground, zone
                // flag, name, groups) differs from the field order, and every table entry in the
                // static constructor relies on that parameter order.
                this.Attribute = attribute;
                // Code becomes the outer key of Map. Codes repeat in Table, because one code
                // usually has two entries that differ only in attribute. For example, code 110
                // appears with 0x01 ("Пожарная тревога") and with 0x03 ("ВОССТ: Пожарная
                // тревога"), and both land under the same outer key.
                this.Code = code;
                // The background is stored as the name of one of the colour constants, such as
                // "AlrBg1", and not as a colour value. In most of the table, 0x01 entries get a
                // *Bg1 key and 0x03 entries a *Bg2 key. For example, 130/0x01 carries AlrBg1 and
                // 130/0x03 carries AlrBg2. A few entries differ: 456/0x01 uses ArmBg2, and
                // 625/0x03 uses TstBg1.
                this.Background = background;
                // The foreground key is shared by both attributes of a code in most families, for
                // example MedFg1 for 100/0x01 and for 100/0x03. The fire codes 110–118 and the
                // 200–206 range are the exception: they switch from FreFg1/FrMFg1 to FreFg2/FrMFg2
                // on the 0x03 entry.
                this.Foreground = foreground;
                // The name is kept exactly as written in the table and is not checked. Most 0x03
                // entries carry the "ВОССТ:" prefix in their name. In the arm and shutdown
                // families, the 0x03 entry instead has a wording of its own, for example 400/0x03
                // "Взятие на охрану" against 400/0x01 "Снятие с охраны".
                this.Name = name;
                // The zone flag is stored as given. Most table entries pass true. The arm, disarm
                // and remote-access codes (400–462, 411–422), as well as 121, 313, 574, 604, 607
                // and 625, pass false.
                this.IsZone = isZone;
                // The groups are copied into a new List, so a later change to the array passed in
                // does not show through Groups. The List constructor throws ArgumentNullException
                // if groups is null. The copy keeps the source order, so 461 yields Alert,
                // Technical, Arm, Disarm in that order, and 110 yields Fire then Alert.
                this.Groups = new List<Group>(groups);
            }

            #endregion
        }

        #endregion

        #region Закрытые поля

        /// <summary>
        /// Таблица событий
        /// </summary>
        private static readonly Item[] Table;

        /// <summary>
        /// Карта для быстрого доступа к таблице событий
        /// </summary>
        private static readonly Dictionary<ushort, Dictionary<byte, Item>> Map;

        #endregion

        #region Конструктор

        /// <summary>
        /// Инициализирует класс
        /// </summary>
        static EventTable()
        {
            // This array is the single source from which Map is built, so it must be assigned
            // before the indexing loop below runs. Entries are grouped by the comment blocks, but
            // codes are not kept in strict ascending order: 462 is listed before 411. No code here
            // depends on that order. Every entry uses attribute 0x01 or 0x03. Some codes have only
            // one of the two, for example 305 and 354 only 0x01, and 408, 441 and 454 only 0x03. A
            // lookup for the missing pair therefore fails even though the code is present.
            Table = new[]
            {
                // Медицинские события
                new Item(
                    100, 0x01,
                    MedBg1, MedFg1, true,
                    "Медицинская тревога",
                    new[] { Group.Alert }
                ),
                new Item(
                    100, 0x03,
                    MedBg2, MedFg1, true,
                    "ВОССТ: Медицинская тревога",
                    new[] { Group.Alert }
                ),

                new Item(
                    101, 0x01,
                    MedBg1, MedFg1, true,
                    "Медицинская тревога с брелка",
                    new[] { Group.Alert }
                ),
                new Item(
                    101, 0x03,
                    MedBg2, MedFg1, true,
                    "ВОССТ: Медицинская тревога с брелка",
                    new[] { Group.Alert }
                ),

                new Item(
                    102, 0x01,
                    MedBg1, MedFg1, true,
                    "Медицинское сообщение не передано",
                    new[] { Group.Alert }
                ),
                new Item(
                    102, 0x03,
                    MedBg2, MedFg1, true,
                    "ВОССТ: Медицинское сообщение не передано",
                    new[] { Group.Alert }
                ),

                // Фоновые цвета событий пожаров
                new Item(
                    110, 0x01,
                    FreBg1, FreFg1, true,
                    "Пожарная тревога",
                    new[] { Group.Fire, Group.Alert }
                ),
                new Item(
                    110, 0x03,
                    FreBg2, FreFg2, true,
                    "ВОССТ: Пожарная тревога",
                    new[] { Group.Fire, Group.Alert }
                ),

                new Item(
                    111, 0x01,
                    FreBg1, FreFg1, true,
                    "Задымление",
                    new[] { Group.Fire, Group.Alert }
                ),
                new Item(
                    111, 0x03,
                    FreBg2, FreFg2, true,
                    "ВОССТ: Задымление",
                    new[] { Group.Fire, Group.Alert }
                ),

                new Item(
                    112, 0x01,
                    FreBg1, FreFg1, true,
                    "Горение",
                    new[] { Group.Fire, Group.Alert }
                ),
                new Item(
                    112, 0x03,
                    FreBg2, FreFg2, true,
                    "ВОССТ: Горение",
                    new[] { Group.Fire, Group.Alert }
                ),

                new Item(
                    113, 0x01,
                    FreBg1, FreFg1, true,
                    "Водяная система сработала",
                    new[] { Group.Fire }
                ),
                new Item(
                    113, 0x03,
                    FreBg2, FreFg2, true,
                    "ВОССТ: Водяная система сработала",
                    new[] { Group.Fire }
                ),

                new Item(
                    114, 0x01,
                    FreBg1, FreFg1, true,
                    "Перегрев",
                    new[] { Group.Fire, Group.Alert }
                ),
                new Item(
                    114, 0x03,
                    FreBg2, FreFg2, true,
                    "ВОССТ: Перегрев",
                    new[] { Group.Fire, Group.Alert }
                ),

                new Item(
                    115, 0x01,
                    FreBg1, FreFg1, true,
                    "Пожарная вентиляция",
                    new[] { Group.Fire }
                ),
                new Item(
                    115, 0x03,
                    FreBg2, FreFg2, true,
                    "ВОССТ: Пожарная вентиляция",
                    new[] { Group.Fire }
                ),

                new Item(
                    116, 0x01,
                    FreBg1, FreFg1, true,
                    "Пожарный поток",
                    new[] { Group.Fire }
                ),
                new Item(
                    116, 0x03,
                    FreBg2, FreFg2, true,
                    "ВОССТ: Пожарный поток",
                    new[] { Group.Fire }
                ),

                new Item(
                    117, 0x01,
                    FreBg1, FreFg1, true,
                    "Пламя",
                    new[] { Group.Fire, Group.Alert }
                ),
                new Item(
                    117, 0x03,
                    FreBg2, FreFg2, true,
                    "ВОССТ: Пламя",
                    new[] { Group.Fire, Group.Alert }
                ),

                new Item(
                    118, 0x01,
                    FreBg1, FreFg1, true,
                    "Внимание. Возможность пожара",
                    new[] { Group.Fire, Group.Alert }
                ),
                new Item(
                    118, 0x03,
                    FreBg2, FreFg2, true,
                    "ВОССТ: Возможность пожара",
                    new[] { Group.Fire, Group.Alert }
                ),

                // Фоновые цвета событий чрезвычайных ситуаций
                new Item(
                    120, 0x01,
                    EmrBg1, EmrFg1, true,
                    "Тревожная кнопка",
                    new[] { Group.Alert }
                ),
                new Item(
                    120, 0x03,
                    EmrBg2, EmrFg1, true,
                    "ВОССТ: Тревожная кнопка",
                    new[] { Group.Alert }
                ),

                new Item(
                    121, 0x01,
                    EmrBg1, EmrFg1, false,
                    "Снятие под принуждением",
                    new[] { Group.Alert, Group.Disarm }
                ),
                new Item(
                    121, 0x03,
                    EmrBg2, EmrFg1, false,
                    "ВОССТ: Снятие под принуждением",
                    new[] { Group.Alert, Group.Disarm }
                ),

                new Item(
                    122, 0x01,
                    EmrBg1, EmrFg1, true,
                    "Тихая тревога (паника)",
                    new[] { Group.Alert }
                ),
                new Item(
                    122, 0x03,
                    EmrBg2, EmrFg1, true,
                    "ВОССТ: Тихая тревога (паника)",
                    new[] { Group.Alert }
                ),

                new Item(
                    123, 0x01,
                    EmrBg1, EmrFg1, true,
                    "Тревожная сигнализация",
                    new[] { Group.Alert }
                ),
                new Item(
                    123, 0x03,
                    EmrBg2, EmrFg1, true,
                    "ВОССТ: Тревожная сигнализация",
                    new[] { Group.Alert }
                ),

                // Фоновые цвета событий тревог
                new Item(
                    130, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога в зоне",
                    new[] { Group.Alert }
                ),
                new Item(
                    130, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога в зоне",
                    new[] { Group.Alert }
                ),

                new Item(
                    131, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: периметр",
                    new[] { Group.Alert }
                ),
                new Item(
                    131, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (периметр)",
                    new[] { Group.Alert }
                ),

                new Item(
                    132, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: объем",
                    new[] { Group.Alert }
                ),
                new Item(
                    132, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (объем)",
                    new[] { Group.Alert }
                ),

                new Item(
                    133, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: 24 часовая зона",
                    new[] { Group.Alert }
                ),
                new Item(
                    133, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (24 часовая зона)",
                    new[] { Group.Alert }
                ),

                new Item(
                    134, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: входная зона",
                    new[] { Group.Alert }
                ),
                new Item(
                    134, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (входная зона)",
                    new[] { Group.Alert }
                ),

                new Item(
                    135, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: дневная/ночная зона",
                    new[] { Group.Alert }
                ),
                new Item(
                    135, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (дневная/ночная зона)",
                    new[] { Group.Alert }
                ),

                new Item(
                    136, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: внешняя зона",
                    new[] { Group.Alert }
                ),
                new Item(
                    136, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (внешняя зона)",
                    new[] { Group.Alert }
                ),

                new Item(
                    137, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: вскрытие тампера",
                    new[] { Group.Alert }
                ),
                new Item(
                    137, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (вскрытие тампера )",
                    new[] { Group.Alert }
                ),

                new Item(
                    138, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: возможность тревоги",
                    new[] { Group.Alert }
                ),
                new Item(
                    138, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (возможность тревоги)",
                    new[] { Group.Alert }
                ),

                new Item(
                    139, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: вскрытие тампера панели (передатчика)",
                    new[] { Group.Alert }
                ),
                new Item(
                    139, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: вскрытие тампера панели (передатчика)",
                    new[] { Group.Alert }
                ),

                new Item(
                    140, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Общая тревога",
                    new[] { Group.Alert }
                ),
                new Item(
                    140, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Общая тревога",
                    new[] { Group.Alert }
                ),

                new Item(
                    141, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: общий шлейф разомкнут",
                    new[] { Group.Alert }
                ),
                new Item(
                    141, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (общий шлейф разомкнут)",
                    new[] { Group.Alert }
                ),

                new Item(
                    142, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: общий шлейф закорочен",
                    new[] { Group.Alert }
                ),
                new Item(
                    142, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (общий шлейф закорочен)",
                    new[] { Group.Alert }
                ),

                new Item(
                    143, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: сбой расширителя",
                    new[] { Group.Alert }
                ),
                new Item(
                    143, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (сбой расширителя)",
                    new[] { Group.Alert }
                ),

                new Item(
                    144, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: вскрытие тампера датчика",
                    new[] { Group.Alert }
                ),
                new Item(
                    144, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (вскрытие тампера датчика)",
                    new[] { Group.Alert }
                ),

                new Item(
                    145, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: вскрытие тампера расширителя",
                    new[] { Group.Alert }
                ),
                new Item(
                    145, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (вскрытие тампера расширителя)",
                    new[] { Group.Alert }
                ),

                new Item(
                    150, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: 24 часовая зона",
                    new[] { Group.Alert }
                ),
                new Item(
                    150, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (24 часовая зона)",
                    new[] { Group.Alert }
                ),

                new Item(
                    151, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: обнаружение газа",
                    new[] { Group.Alert }
                ),
                new Item(
                    151, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (обнаружение газа)",
                    new[] { Group.Alert }
                ),

                new Item(
                    152, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: переохлаждение",
                    new[] { Group.Alert }
                ),
                new Item(
                    152, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (переохлаждение)",
                    new[] { Group.Alert }
                ),

                new Item(
                    153, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: потеря тепла",
                    new[] { Group.Alert }
                ),
                new Item(
                    153, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (потеря тепла)",
                    new[] { Group.Alert }
                ),

                new Item(
                    154, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: утечка воды",
                    new[] { Group.Alert }
                ),
                new Item(
                    154, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (утечка воды)",
                    new[] { Group.Alert }
                ),

                new Item(
                    155, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: обрыв фольги",
                    new[] { Group.Alert }
                ),
                new Item(
                    155, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (обрыв фольги)",
                    new[] { Group.Alert }
                ),

                new Item(
                    156, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: дневная зона",
                    new[] { Group.Alert }
                ),
                new Item(
                    156, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (дневная зона)",
                    new[] { Group.Alert }
                ),

                new Item(
                    157, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: низкое давление газа",
                    new[] { Group.Alert }
                ),
                new Item(
                    157, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (низкое давление газа)",
                    new[] { Group.Alert }
                ),

                new Item(
                    158, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: высокая температура",
                    new[] { Group.Alert }
                ),
                new Item(
                    158, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (высокая температура)",
                    new[] { Group.Alert }
                ),

                new Item(
                    159, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: низкая температура",
                    new[] { Group.Alert }
                ),
                new Item(
                    159, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (низкая температура)",
                    new[] { Group.Alert }
                ),

                new Item(
                    161, 0x01,
                    AlrBg1, AlrFg1, true,
                    "Тревога: слабый поток воздуха",
                    new[] { Group.Alert }
                ),
                new Item(
                    161, 0x03,
                    AlrBg2, AlrFg1, true,
                    "ВОССТ: Тревога (слабый поток воздуха)",
                    new[] { Group.Alert }
                ),

                // Фоновые цвета пожарных событий
                new Item(
                    200, 0x01,
                    FrMBg1, FrMFg1, true,
                    "Система пожаротушения объекта",
                    new[] { Group.Technical, Group.Fire }
                ),
                new Item(
                    200, 0x03,
                    FrMBg2, FrMFg2, true,
                    "ВОССТ: Система пожаротушения",
                    new[] { Group.Technical, Group.Fire }
                ),

                new Item(
                    201, 0x01,
                    FrMBg1, FrMFg1, true,
                    "Низкое давление воды",
                    new[] { Group.Technical, Group.Fire }
                ),
                new Item(
                    201, 0x03,
                    FrMBg2, FrMFg2, true,
                    "ВОССТ: Низкое давление воды",
                    new[] { Group.Technical, Group.Fire }
                ),

                new Item(
                    202, 0x01,
                    FrMBg1, FrMFg1, true,
                    "Низкий уровень CO",
                    new[] { Group.Technical, Group.Fire }
                ),
                new Item(
                    202, 0x03,
                    FrMBg2, FrMFg2, true,
                    "ВОССТ: Низкий уровень CO",
                    new[] { Group.Technical, Group.Fire }
                ),

                new Item(
                    203, 0x01,
                    FrMBg1, FrMFg1, true,
                    "Неисправность датчика клапана",
                    new[] { Group.Technical, Group.Fire }
                ),
                new Item(
                    203, 0x03,
                    FrMBg2, FrMFg2, true,
                    "ВОССТ: Неисправность датчика клапана",
                    new[] { Group.Technical, Group.Fire }
                ),

                new Item(
                    204, 0x01,
                    FrMBg1, FrMFg1, true,
                    "Низкий уровень воды",
                    new[] { Group.Technical, Group.Fire }
                ),
                new Item(
                    204, 0x03,
                    FrMBg2, FrMFg2, true,
                    "ВОССТ: Низкий уровень воды",
                    new[] { Group.Technical, Group.Fire }
                ),

                new Item(
                    205, 0x01,
                    FrMBg1, FrMFg1, true,
                    "Включение пожарного насоса",
                    new[] { Group.Technical, Group.Fire }
                ),
                new Item(
                    205, 0x03,
                    FrMBg2, FrMFg2, true,
                    "ВОССТ: Включение пожарного насоса",
                    new[] { Group.Technical, Group.Fire }
                ),

                new Item(
                    206, 0x01,
                    FrMBg1, FrMFg1, true,
                    "Неисправность пожарного насоса",
                    new[] { Group.Technical, Group.Fire }
                ),
                new Item(
                    206, 0x03,
                    FrMBg2, FrMFg2, true,
                    "ВОССТ: Неисправность пожарного насоса",
                    new[] { Group.Technical, Group.Fire }
                ),

                // Фоновые цвета событий неисправностей системы
                new Item(
                    300, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность панели",
                    new[] { Group.Technical }
                ),
                new Item(
                    300, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность панели",
                    new[] { Group.Technical }
                ),

                new Item(
                    301, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность сети 220",
                    new[] { Group.Technical }
                ),
                new Item(
                    301, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность сети 220",
                    new[] { Group.Technical }
                ),

                new Item(
                    302, 0x01,
                    SysBg1, SysFg1, true,
                    "Разряд аккумулятора",
                    new[] { Group.Technical }
                ),
                new Item(
                    302, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Разряд аккумулятора",
                    new[] { Group.Technical }
                ),

                new Item(
                    303, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность памяти RAM",
                    new[] { Group.Technical }
                ),
                new Item(
                    303, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность памяти RAM",
                    new[] { Group.Technical }
                ),

                new Item(
                    304, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность памяти ROM",
                    new[] { Group.Technical }
                ),
                new Item(
                    304, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность памяти ROM",
                    new[] { Group.Technical }
                ),

                new Item(
                    305, 0x01,
                    SysBg1, SysFg1, true,
                    "Перезагрузка системы",
                    new[] { Group.Technical }
                ),

                new Item(
                    306, 0x01,
                    SysBg1, SysFg1, true,
                    "Программирование панели завершено",
                    new[] { Group.Technical }
                ),

                new Item(
                    307, 0x01,
                    SysBg1, SysFg1, true,
                    "Автотест не прошел",
                    new[] { Group.Technical }
                ),
                new Item(
                    307, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Автотест не прошел",
                    new[] { Group.Technical }
                ),

                new Item(
                    308, 0x01,
                    SysBg1, SysFg1, true,
                    "Зависание' панели",
                    new[] { Group.Technical }
                ),
                new Item(
                    308, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: 'Зависание' панели",
                    new[] { Group.Technical }
                ),

                new Item(
                    309, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность батареи",
                    new[] { Group.Technical }
                ),
                new Item(
                    309, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность батареи",
                    new[] { Group.Technical }
                ),

                new Item(
                    310, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность заземления",
                    new[] { Group.Technical }
                ),
                new Item(
                    310, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность заземления",
                    new[] { Group.Technical }
                ),

                new Item(
                    312, 0x01,
                    SysBg1, SysFg1, true,
                    "Перегрузка аккумулятора",
                    new[] { Group.Technical }
                ),
                new Item(
                    312, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Перегрузка аккумулятора",
                    new[] { Group.Technical }
                ),

                new Item(
                    313, 0x01,
                    SysBg1, SysFg1, false,
                    "Системный сброс (выход из программирования)",
                    new[] { Group.Technical }
                ),

                new Item(
                    319, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность предохранителя сирены",
                    new[] { Group.Technical }
                ),
                new Item(
                    319, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность предохранителя сирены",
                    new[] { Group.Technical }
                ),

                new Item(
                    320, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность реле сирены",
                    new[] { Group.Technical }
                ),
                new Item(
                    320, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность реле сирены",
                    new[] { Group.Technical }
                ),

                new Item(
                    321, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность сирены 1",
                    new[] { Group.Technical }
                ),
                new Item(
                    321, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность сирены 1",
                    new[] { Group.Technical }
                ),

                new Item(
                    322, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность сирены 2",
                    new[] { Group.Technical }
                ),
                new Item(
                    322, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность сирены 2",
                    new[] { Group.Technical }
                ),

                new Item(
                    323, 0x01,
                    SysBg1, SysFg1, true,
                    "Реле сирены тревоги",
                    new[] { Group.Technical }
                ),
                new Item(
                    323, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Реле сирены тревоги",
                    new[] { Group.Technical }
                ),

                new Item(
                    324, 0x01,
                    SysBg1, SysFg1, true,
                    "Реле сирены неисправности",
                    new[] { Group.Technical }
                ),
                new Item(
                    324, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Реле сирены неисправности",
                    new[] { Group.Technical }
                ),

                new Item(
                    325, 0x01,
                    SysBg1, SysFg1, true,
                    "Переустановка сирен",
                    new[] { Group.Technical }
                ),
                new Item(
                    325, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Переустановка сирен",
                    new[] { Group.Technical }
                ),

                new Item(
                    330, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность периферии (клавиатуры)",
                    new[] { Group.Technical }
                ),
                new Item(
                    330, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность периферии (клавиатуры)",
                    new[] { Group.Technical }
                ),

                new Item(
                    331, 0x01,
                    SysBg1, SysFg1, true,
                    "Обрыв шлейфа",
                    new[] { Group.Technical }
                ),
                new Item(
                    331, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Обрыв шлейфа",
                    new[] { Group.Technical }
                ),

                new Item(
                    332, 0x01,
                    SysBg1, SysFg1, true,
                    "Шлейф закорочен",
                    new[] { Group.Technical }
                ),
                new Item(
                    332, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Шлейф закорочен",
                    new[] { Group.Technical }
                ),

                new Item(
                    333, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность расширителя панели",
                    new[] { Group.Technical }
                ),
                new Item(
                    333, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность расширителя панели",
                    new[] { Group.Technical }
                ),

                new Item(
                    334, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность повторителя",
                    new[] { Group.Technical }
                ),
                new Item(
                    334, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность повторителя",
                    new[] { Group.Technical }
                ),

                new Item(
                    335, 0x01,
                    SysBg1, SysFg1, true,
                    "Нет бумаги в локальном принтере",
                    new[] { Group.Technical }
                ),
                new Item(
                    335, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Нет бумаги в локальном принтере",
                    new[] { Group.Technical }
                ),

                new Item(
                    336, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность локального принтера",
                    new[] { Group.Technical }
                ),
                new Item(
                    336, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность локального принтера",
                    new[] { Group.Technical }
                ),

                new Item(
                    341, 0x01,
                    SysBg1, SysFg1, true,
                    "Передатчик контрольной панели не синхронизирован",
                    new[] { Group.Technical }
                ),
                new Item(
                    341, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Передатчик контрольной панели синхронизирован",
                    new[] { Group.Technical }
                ),

                new Item(
                    344, 0x01,
                    SysBg1, SysFg1, true,
                    "Обнаружение радиопомехи",
                    new[] { Group.Technical }
                ),
                new Item(
                    344, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Обнаружение радиопомехи",
                    new[] { Group.Technical }
                ),

                new Item(
                    350, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность телефонной линии",
                    new[] { Group.Technical }
                ),
                new Item(
                    350, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность телефонной линии",
                    new[] { Group.Technical }
                ),

                new Item(
                    351, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность тел. линии 1",
                    new[] { Group.Technical }
                ),
                new Item(
                    351, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность тел. линии 1",
                    new[] { Group.Technical }
                ),

                new Item(
                    352, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность тел. линии 2",
                    new[] { Group.Technical }
                ),
                new Item(
                    352, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность тел. линии 2",
                    new[] { Group.Technical }
                ),

                new Item(
                    353, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность канала дальней связи",
                    new[] { Group.Technical }
                ),
                new Item(
                    353, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность канала дальней связ",
                    new[] { Group.Technical }
                ),

                new Item(
                    354, 0x01,
                    SysBg1, SysFg1, true,
                    "Связь восстановлена после сбоя",
                    new[] { Group.Technical }
                ),

                new Item(
                    355, 0x01,
                    SysBg1, SysFg1, true,
                    "Непрохождение сигнала контроля",
                    new[] { Group.Technical }
                ),
                new Item(
                    355, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Непрохождение сигнала контроля",
                    new[] { Group.Technical }
                ),

                new Item(
                    356, 0x01,
                    SysBg1, SysFg1, true,
                    "Потеря связи с центр. модулем",
                    new[] { Group.Technical }
                ),
                new Item(
                    356, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Потеря связи с центр. модулем",
                    new[] { Group.Technical }
                ),

                new Item(
                    370, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность шлейфа защиты",
                    new[] { Group.Technical }
                ),
                new Item(
                    370, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность шлейфа защиты",
                    new[] { Group.Technical }
                ),

                new Item(
                    371, 0x01,
                    SysBg1, SysFg1, true,
                    "Шлейф защиты оборван",
                    new[] { Group.Technical }
                ),
                new Item(
                    371, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Шлейф защиты оборван",
                    new[] { Group.Technical }
                ),

                new Item(
                    372, 0x01,
                    SysBg1, SysFg1, true,
                    "Шлейф защиты закорочен",
                    new[] { Group.Technical }
                ),
                new Item(
                    372, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Шлейф защиты закорочен",
                    new[] { Group.Technical }
                ),

                new Item(
                    373, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность пожарной зоны",
                    new[] { Group.Technical, Group.Fire }
                ),
                new Item(
                    373, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность пожарной зоны",
                    new[] { Group.Technical, Group.Fire }
                ),

                new Item(
                    380, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность датчика зоны",
                    new[] { Group.Technical }
                ),
                new Item(
                    380, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Неисправность датчика зоны",
                    new[] { Group.Technical }
                ),

                new Item(
                    381, 0x01,
                    SysBg1, SysFg1, true,
                    "Нет контрольного сигнала с RF датчика",
                    new[] { Group.Technical }
                ),
                new Item(
                    381, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Нет контрольного сигнала с RF датчика",
                    new[] { Group.Technical }
                ),

                new Item(
                    382, 0x01,
                    SysBg1, SysFg1, true,
                    "Нет контрольного сигнала с RPM датчика",
                    new[] { Group.Technical }
                ),
                new Item(
                    382, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Нет контрольного сигнала с RPM датчика",
                    new[] { Group.Technical }
                ),

                new Item(
                    383, 0x01,
                    SysBg1, SysFg1, true,
                    "Вскрытие тампера панели",
                    new[] { Group.Technical }
                ),
                new Item(
                    383, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Вскрытие тампера панели",
                    new[] { Group.Technical }
                ),

                new Item(
                    384, 0x01,
                    SysBg1, SysFg1, true,
                    "Разряд аккумулятора RF датчика",
                    new[] { Group.Technical }
                ),
                new Item(
                    384, 0x03,
                    SysBg2, SysFg1, true,
                    "ВОССТ: Разряд аккумулятора RF датчика",
                    new[] { Group.Technical }
                ),

                new Item(
                    391, 0x01,
                    SysBg1, SysFg1, true,
                    "Неисправность зоны самоконтроля активности",
                    new[] { Group.Technical }
                ),
                new Item(
                    391, 0x03,
                    SysBg2, SysFg1, true,
                    "Восстановление зоны самоконтроля активности",
                    new[] { Group.Technical }
                ),

                // Фоновые цвета событий взятия на охрану
                new Item(
                    400, 0x01,
                    ArmBg1, ArmFg1, false,
                    "Снятие с охраны",
                    new[] { Group.Disarm }
                ),
                new Item(
                    400, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Взятие на охрану",
                    new[] { Group.Arm }
                ),

                new Item(
                    401, 0x01,
                    ArmBg1, ArmFg1, false,
                    "Снятие с охраны",
                    new[] { Group.Disarm }
                ),
                new Item(
                    401, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Взятие на охрану",
                    new[] { Group.Arm }
                ),

                new Item(
                    402, 0x01,
                    ArmBg1, ArmFg1, false,
                    "Снятие раздела с охраны",
                    new[] { Group.Disarm }
                ),
                new Item(
                    402, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Взятие раздела на охрану",
                    new[] { Group.Arm }
                ),

                new Item(
                    403, 0x01,
                    ArmBg1, ArmFg1, false,
                    "Автоматическое снятие с охраны",
                    new[] { Group.Disarm }
                ),
                new Item(
                    403, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Автоматическое взятие на охрану",
                    new[] { Group.Arm }
                ),

                new Item(
                    404, 0x01,
                    ArmBg1, ArmFg1, false,
                    "Раннее снятие с охраны",
                    new[] { Group.Disarm }
                ),
                new Item(
                    404, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Раннее взятие на охрану",
                    new[] { Group.Arm }
                ),

                new Item(
                    405, 0x01,
                    ArmBg1, ArmFg1, false,
                    "Отложенное снятие с охраны",
                    new[] { Group.Disarm }
                ),
                new Item(
                    405, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Отложенное взятие на охрану",
                    new[] { Group.Arm }
                ),

                new Item(
                    406, 0x01,
                    ArmBg1, ArmFg1, false,
                    "Снятие с охраны после тревоги",
                    new[] { Group.Disarm }
                ),
                new Item(
                    406, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Отмена тревоги",
                    new[] { Group.Arm }
                ),

                new Item(
                    407, 0x01,
                    ArmBg1, ArmFg1, false,
                    "Дистанционное снятие с охраны",
                    new[] { Group.Disarm }
                ),
                new Item(
                    407, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Дистанционное взятие на охрану",
                    new[] { Group.Arm }
                ),

                new Item(
                    408, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Быстрое взятие на охрану",
                    new[] { Group.Arm }
                ),

                new Item(
                    409, 0x01,
                    ArmBg1, ArmFg1, false,
                    "Снятие с охраны ключом",
                    new[] { Group.Disarm }
                ),
                new Item(
                    409, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Взятие на охрану ключом",
                    new[] { Group.Arm }
                ),

                new Item(
                    441, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Взятие на охрану периметра",
                    new[] { Group.Arm }
                ),

                new Item(
                    451, 0x01,
                    ArmBg1, ArmFg1, false,
                    "Раннее открытие/позднее закрытие",
                    new[] { Group.Disarm, Group.Arm }
                ),

                new Item(
                    453, 0x01,
                    ArmBg1, ArmFg1, false,
                    "Неудачное снятие",
                    new[] { Group.Disarm }
                ),

                new Item(
                    454, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Неудачное взятие",
                    new[] { Group.Arm }
                ),

                new Item(
                    456, 0x01,
                    ArmBg2, ArmFg1, false,
                    "Быстрая особая охрана",
                    new[] { Group.Arm }
                ),
                new Item(
                    456, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Частичное взятие на охрану",
                    new[] { Group.Arm }
                ),

                new Item(
                    457, 0x01,
                    ArmBg2, ArmFg1, false,
                    "Ошибка взятия (неверный номер кода пользователя)",
                    new[] { Group.Arm }
                ),

                new Item(
                    458, 0x01,
                    ArmBg1, ArmFg1, false,
                    "Снятие с охраны после тревоги",
                    new[] { Group.Disarm }
                ),

                new Item(
                    459, 0x01,
                    ArmBg2, ArmFg1, false,
                    "Недавняя постановка на охрану",
                    new[] { Group.Arm }
                ),
                new Item(
                    459, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Ошибка взятия (быстрое возвращение <2 минут)",
                    new[] { Group.Arm, Group.System }
                ),

                new Item(
                    461, 0x03,
                    SysBg1, SysFg1, false,
                    "Неверный код пользователя (подбор ключа)",
                    new[] { Group.Alert, Group.Technical, Group.Arm, Group.Disarm }
                ),

                new Item(
                    462, 0x01,
                    ArmBg2, ArmFg1, false,
                    "Изменение кода пользователя (пароля)",
                    new[] { Group.Arm, Group.System }
                ),
                new Item(
                    462, 0x03,
                    ArmBg2, ArmFg1, false,
                    "Удаление кода пользователя (пароля)",
                    new[] { Group.Arm, Group.System }
                ),

                // Фоновые цвета событий удаленного доступа
                new Item(
                    411, 0x01,
                    RmtBg1, RmtFg1, false,
                    "Запрос обратного отзвона от панели",
                    new[] { Group.System }
                ),

                new Item(
                    412, 0x01,
                    RmtBg1, RmtFg1, false,
                    "Удаленный доступ завершен успешно",
                    new[] { Group.System }
                ),
                new Item(
                    412, 0x03,
                    RmtBg2, RmtFg1, false,
                    "Конец удаленного программирования",
                    new[] { Group.System }
                ),

                new Item(
                    414, 0x01,
                    RmtBg1, RmtFg1, false,
                    "Удаленный доступ не состоялся",
                    new[] { Group.System }
                ),

                new Item(
                    415, 0x01,
                    RmtBg1, RmtFg1, false,
                    "Удаленный доступ не состоялся",
                    new[] { Group.System }
                ),

                new Item(
                    421, 0x01,
                    RmtBg1, RmtFg1, false,
                    "Доступ к панели не состоялся",
                    new[] { Group.System }
                ),

                new Item(
                    422, 0x01,
                    RmtBg1, RmtFg1, false,
                    "Доступ к панели произведен успешно",
                    new[] { Group.System }
                ),

                // Фоновые цвета событий отключения (выключения)
                new Item(
                    500, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Отключение системы",
                    new[] { Group.System }
                ),
                new Item(
                    500, 0x03,
                    ShtBg2, ShtFg1, true,
                    "Включение системы",
                    new[] { Group.System }
                ),

                new Item(
                    520, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Отключение сирены/реле",
                    new[] { Group.System }
                ),
                new Item(
                    520, 0x03,
                    ShtBg2, ShtFg1, true,
                    "Включение сирены/реле",
                    new[] { Group.System }
                ),

                new Item(
                    521, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Отключение сирены 1",
                    new[] { Group.System }
                ),
                new Item(
                    521, 0x03,
                    ShtBg2, ShtFg1, true,
                    "Включение сирены 1",
                    new[] { Group.System }
                ),

                new Item(
                    522, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Отключение сирены 2",
                    new[] { Group.System }
                ),
                new Item(
                    522, 0x03,
                    ShtBg2, ShtFg1, true,
                    "Включение сирены 2",
                    new[] { Group.System }
                ),

                new Item(
                    523, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Отключение реле тревоги",
                    new[] { Group.System }
                ),
                new Item(
                    523, 0x03,
                    ShtBg2, ShtFg1, true,
                    "Включение реле тревоги",
                    new[] { Group.System }
                ),

                new Item(
                    524, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Отключение реле неисправности",
                    new[] { Group.System }
                ),
                new Item(
                    524, 0x03,
                    ShtBg2, ShtFg1, true,
                    "Включение реле неисправности",
                    new[] { Group.System }
                ),

                new Item(
                    525, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Отключение реверсивного реле",
                    new[] { Group.System }
                ),
                new Item(
                    525, 0x03,
                    ShtBg2, ShtFg1, true,
                    "Включение реверсивного реле",
                    new[] { Group.System }
                ),

                new Item(
                    530, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Отключение устройств периферии",
                    new[] { Group.System }
                ),
                new Item(
                    530, 0x03,
                    ShtBg2, ShtFg1, true,
                    "Включение устройств периферии",
                    new[] { Group.System }
                ),

                new Item(
                    550, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Отключение связи",
                    new[] { Group.System }
                ),
                new Item(
                    550, 0x03,
                    ShtBg2, ShtFg1, true,
                    "Включение связи",
                    new[] { Group.System }
                ),

                new Item(
                    551, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Отключение коммуникатора",
                    new[] { Group.System }
                ),
                new Item(
                    551, 0x03,
                    ShtBg2, ShtFg1, true,
                    "Включение коммуникатора",
                    new[] { Group.System }
                ),

                new Item(
                    552, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Отключение радиопередатчика",
                    new[] { Group.System }
                ),
                new Item(
                    552, 0x03,
                    ShtBg2, ShtFg1, true,
                    "Включение радиопередатчика",
                    new[] { Group.System }
                ),

                new Item(
                    570, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Исключение зоны",
                    new[] { Group.System }
                ),
                new Item(
                    570, 0x03,
                    ShtBg2, ShtFg1, true,
                    "ВОССТ: Исключение зоны",
                    new[] { Group.System }
                ),

                new Item(
                    571, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Исключение пожарной зоны",
                    new[] { Group.System }
                ),
                new Item(
                    571, 0x03,
                    ShtBg2, ShtFg1, true,
                    "ВОССТ: Исключение пожарной зоны",
                    new[] { Group.System }
                ),

                new Item(
                    572, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Исключение 24 часовой зоны",
                    new[] { Group.System }
                ),
                new Item(
                    572, 0x03,
                    ShtBg2, ShtFg1, true,
                    "ВОССТ: Исключение 24 часовой зоны",
                    new[] { Group.System }
                ),

                new Item(
                    573, 0x01,
                    ShtBg1, ShtFg1, true,
                    "Исключение зоны взлома",
                    new[] { Group.System }
                ),
                new Item(
                    573, 0x03,
                    ShtBg2, ShtFg1, true,
                    "ВОССТ: Исключение зоны взлома",
                    new[] { Group.System }
                ),

                new Item(
                    574, 0x01,
                    ShtBg1, ShtFg1, false,
                    "Исключение группы зон",
                    new[] { Group.System }
                ),
                new Item(
                    574, 0x03,
                    ShtBg2, ShtFg1, false,
                    "ВОССТ: Исключение группы зон",
                    new[] { Group.System }
                ),

                // Фоновые цвета событий состояний системы, тестов, программирования
                new Item(
                    601, 0x01,
                    TstBg1, TstFg1, true,
                    "Ручной тест",
                    new[] { Group.System }
                ),

                new Item(
                    602, 0x01,
                    TstBg1, TstFg1, true,
                    "Автоматический тест",
                    new[] { Group.System }
                ),

                new Item(
                    603, 0x01,
                    TstBg1, TstFg1, true,
                    "Автоматический тест радио",
                    new[] { Group.System }
                ),

                new Item(
                    604, 0x01,
                    TstBg1, TstFg1, false,
                    "Тест пожарной зоны",
                    new[] { Group.System, Group.Fire }
                ),

                new Item(
                    605, 0x01,
                    TstBg1, TstFg1, true,
                    "Сообщение о первом включении",
                    new[] { Group.System }
                ),

                new Item(
                    606, 0x01,
                    TstBg1, TstFg1, true,
                    "Вкл. режима прослушивания",
                    new[] { Group.System }
                ),
                new Item(
                    606, 0x03,
                    TstBg2, TstFg1, true,
                    "Выкл. режима прослушивания",
                    new[] { Group.System }
                ),

                new Item(
                    607, 0x01,
                    TstBg1, TstFg1, false,
                    "Включение режима \"Тест\"",
                    new[] { Group.System }
                ),
                new Item(
                    607, 0x03,
                    TstBg2, TstFg1, false,
                    "Выкл.режима \"Тест\"",
                    new[] { Group.System }
                ),

                new Item(
                    621, 0x01,
                    TstBg1, TstFg1, true,
                    "Очистка журнала событий",
                    new[] { Group.System }
                ),

                new Item(
                    622, 0x01,
                    TstBg1, TstFg1, true,
                    "Журнал событий заполнен на 50%",
                    new[] { Group.System }
                ),

                new Item(
                    623, 0x01,
                    TstBg1, TstFg1, true,
                    "Журнал событий заполнен на 90%",
                    new[] { Group.System }
                ),

                new Item(
                    624, 0x01,
                    TstBg1, TstFg1, true,
                    "Журнал событий переполнен",
                    new[] { Group.System }
                ),

                new Item(
                    625, 0x01,
                    TstBg1, TstFg1, false,
                    "Сброс даты и времени панели",
                    new[] { Group.System }
                ),
                new Item(
                    625, 0x03,
                    TstBg1, TstFg1, false,
                    "Изменение даты и времени панели",
                    new[] { Group.System }
                ),

                new Item(
                    626, 0x01,
                    TstBg1, TstFg1, true,
                    "Некорректные дата и время",
                    new[] { Group.System }
                ),
                new Item(
                    626, 0x03,
                    TstBg2, TstFg1, true,
                    "ВОССТ: Некорректные дата и время",
                    new[] { Group.System }
                ),

                new Item(
                    627, 0x01,
                    TstBg1, TstFg1, true,
                    "Вход в режим программирования",
                    new[] { Group.System }
                ),

                new Item(
                    628, 0x01,
                    TstBg1, TstFg1, true,
                    "Выход из режима программирования",
                    new[] { Group.System }
                ),

                new Item(
                    631, 0x01,
                    TstBg1, TstFg1, true,
                    "Изменение программного расписания",
                    new[] { Group.System }
                ),

                new Item(
                    654, 0x01,
                    TstBg1, TstFg1, true,
                    "Нет взятия на охрану",
                    new[] { Group.System }
                ),

                new Item(
                    888, 0x01,
                    GbrBg, GbrFg, true,
                    "Прибытие ГБР",
                    new[] { Group.Other }
                )
            };
            // The outer dictionary is created only after Table is complete, since the loop below
            // reads Table. It is keyed by code, and each value is an inner dictionary keyed by
            // attribute. With this layout, FindItem needs two hash lookups instead of a scan over
            // the whole array.
            Map = new Dictionary<ushort, Dictionary<byte, Item>>();
            // Each Table entry is visited once, in array order. Order only matters if the same
            // code and attribute pair appeared twice: because of the indexer assignment below, the
            // later entry would replace the earlier one.
            foreach (var e in Table)
            {
                // g holds the inner attribute dictionary for the current entry's code. It is
                // either fetched from Map or freshly created below.
                Dictionary<byte, Item> g;
                // On the first entry seen for a code, TryGetValue returns false and a new inner
                // dictionary is made. For later entries with the same code, the existing one is
                // reused. For example, 100/0x01 creates the inner dictionary for 100, and 100/0x03
                // then finds it and adds to it.
                if (!Map.TryGetValue(e.Code, out g))
                {
                    // The new inner dictionary starts empty. The line below it fills it with the
                    // current entry.
                    g = new Dictionary<byte, Item>();
                    // The new inner dictionary is registered under the code before the entry is
                    // added. That way, the next entry with this code takes the TryGetValue path
                    // and shares the same dictionary instead of replacing it.
                    Map[e.Code] = g;
                }
                // Indexer assignment adds or overwrites without throwing. Because Item is a
                // struct, the dictionary stores its own copy of the entry. That copy still points
                // to the same Groups list and strings as the array element.
                g[e.Attribute] = e;
            }
        }

        #endregion

        #region Открытые методы

        /// <summary>
        /// Ищет событие по коду и атрибуту
        /// </summary>
        /// <param name="code">Код события</param>
        /// <param name="attribute">Атрибут события</param>
        /// <param name="item">Данные по событию</param>
        /// <returns>Признак успешного окончания <c>True</c> - успешно</returns>
        public static bool FindItem(ushort code, byte attribute, out Item item)
        {
            // The out parameter must be assigned on every path, so it starts as default(Item). In
            // that value Code and Attribute are 0, IsZone is false, and Name, Background,
            // Foreground and Groups are null. A caller that gets false must not read Groups or the
            // strings.
            item = default(Item);
            // The && short-circuits. If the code is absent, for example 999, the inner lookup
            // never runs, item stays default, and the result is false. If the code exists but the
            // attribute does not, for example 408 with 0x01, the inner TryGetValue sets item to
            // default and returns false. For 130 with 0x03, both lookups succeed, and item is
            // "ВОССТ: Тревога в зоне" with background key AlrBg2.
            return Map.TryGetValue(code, out var styles) && styles.TryGetValue(attribute, out item);
        }

        #endregion
    }
}
