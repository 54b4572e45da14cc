/*
 * Holds the trigger settings of one programmable output and stores them as a flat run of child
 * elements in a fixed order. The constructor creates the two zone arrays once with ZoneCount
 * entries; ReadXml fills them in place, and WriteXml encodes each one as its boolean values joined
 * by '-'. Every element is mandatory and read strictly in sequence, so a missing, misnamed or
 * unparseable element throws to the caller. DeviceMitanoKalancha.ReadXml makes that call outside
 * any try block.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Telmevio.MitanoKalancha.Configuration.Domain
{
    /// <summary>
    /// Настройки PGM-выхода
    /// </summary>
    public class PgmOut : IXmlSerializable
    {
        #region Constants
        /// <summary>Количество зон</summary>
        public const int ZoneCount = 8;
        #endregion
        #region Constructors
        /// <summary>Конструктор по умолчанию</summary>
        public PgmOut()
        {
            // ReadXml writes indexes 0 through ZoneCount - 1 into these arrays, so any array
            // assigned through the public setters must keep at least ZoneCount entries.
            ZoneAlert = new bool[ZoneCount];
            ZoneBroken = new bool[ZoneCount];
        }
        #endregion
        #region Properties
        /// <summary>Включен ли</summary>
        public bool Enabled
        {
            get; set;
        }
        /// <summary>Состояние</summary>
        public bool Value
        {
            get; set;
        }
        /// <summary>Замкнутое состояние</summary>
        public bool Closed
        {
            get; set;
        }
        /// <summary>Тип события</summary>
        public PgmAction Action
        {
            get; set;
        }
        /// <summary>Период вкл./откл., сек., 0..255</summary>
        public ushort PeriodSeconds
        {
            get; set;
        }
        /// <summary>Тревога. ШС (всех зон) в сработанном состоянии. 
        /// Только для Sirena</summary>
        public bool[] ZoneAlert
        {
            // Stored in XML as one string such as "True-False-False-..." rather than as child
            // elements.
            get; set;
        }
        /// <summary>Обрыв. ШС (всех зон) в состоянии обрыва</summary>
        public bool[] ZoneBroken
        {
            get; set;
        }
        /// <summary>Вскрытие корпуса</summary>
        public bool TamperOpened
        {
            get; set;
        }
        /// <summary>Пропадание 220В. Только для Sirena</summary>
        public bool Power220Failed
        {
            get; set;
        }
        /// <summary>Разряд ИП/АКБ</summary>
        public bool BatteryDischarged
        {
            get; set;
        }
        /// <summary>Подбор кода прибора</summary>
        public bool CodeBruteforced
        {
            get; set;
        }
        /// <summary>Выезд/прибытие ГБР</summary>
        public bool RrtArrival
        {
            get; set;
        }
        /// <summary>Снятие под принуждением</summary>
        public bool ForcedDisarm
        {
            get; set;
        }
        /// <summary>Взятие на охрану (по ключу, телефоном, 
        /// с ПЦН, по расписанию, по тревоге)</summary>
        public bool Armed
        {
            get; set;
        }
        /// <summary>Снятие (по ключу, телефоном, с ПЦН, по расписанию)</summary>
        public bool Disarmed
        {
            get; set;
        }
        /// <summary>Вкл. Ph1</summary>
        public bool Phone1Enabled
        {
            get; set;
        }
        /// <summary>Тлф. 1</summary>
        public string Phone1
        {
            // A null number is written as an empty element and read back as an empty string, so
            // null does not survive a save and load.
            get; set;
        }
        /// <summary>Ответ после 1 секунды, Ph1</summary>
        public bool Phone1Answer1Sec
        {
            get; set;
        }
        /// <summary>Вкл. Ph2</summary>
        public bool Phone2Enabled
        {
            get; set;
        }
        /// <summary>Тлф. 2</summary>
        public string Phone2
        {
            get; set;
        }
        /// <summary>Ответ после 1 секунды, Ph2</summary>
        public bool Phone2Answer1Sec
        {
            get; set;
        }
        /// <summary>Вкл. Ph3</summary>
        public bool Phone3Enabled
        {
            get; set;
        }
        /// <summary>Тлф. 3</summary>
        public string Phone3
        {
            get; set;
        }
        /// <summary>Ответ после 1 секунды, Ph3</summary>
        public bool Phone3Answer1Sec
        {
            get; set;
        }
        /// <summary>Вкл. Ph4</summary>
        public bool Phone4Enabled
        {
            get; set;
        }
        /// <summary>Тлф. 4</summary>
        public string Phone4
        {
            get; set;
        }
        /// <summary>Ответ после 1 секунды, Ph4</summary>
        public bool Phone4Answer1Sec
        {
            get; set;
        }
        #endregion
        #region IXmlSerializable Members
        /// <summary>Schema проперти, не используется</summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }
        /// <summary>Чтение из Xml</summary>
        /// <param name="reader">XmlReader</param>
        public void ReadXml(XmlReader reader)
        {
            // Enabled must be the first element; the owner's ReadXml has already consumed the
            // PgmOut1 or PgmOut2 start tag before calling this method.
            Enabled = bool.Parse(reader.ReadElementString("Enabled"));
            // Enum.Parse matches, case-sensitively, the member name that ToString produces in
            // WriteXml; a numeric string is also accepted and mapped to that underlying value.
            Action = (PgmAction)Enum.Parse(typeof(PgmAction),
                reader.ReadElementString("Action"));
            PeriodSeconds = ushort.Parse(reader.ReadElementString("PeriodSeconds"));            
            // The query runs when ToList is called, so a non-boolean part throws FormatException
            // there; an empty element splits into one empty part and fails the same way.
            var zoneAlertParts =
                from item
                in reader.ReadElementString("ZoneAlert").Split('-')
                select bool.Parse(item);
            var zoneAlertList = zoneAlertParts.ToList();
            // Short lists are padded with false so that files with fewer zones still load:
            // "True-False" becomes True, False and six false entries, and entries beyond ZoneCount
            // are ignored by the copy loop.
            while (zoneAlertList.Count < ZoneCount)
            {
                zoneAlertList.Add(false);
            }
            for (var i = 0; i < ZoneCount; ++i)
            {
                // The values are copied into the existing array rather than replacing it, so any
                // reference to it held elsewhere sees the loaded values.
                ZoneAlert[i] = zoneAlertList[i];
            }
            // The single flags follow ZoneAlert in the order WriteXml uses; ZoneBroken is not read
            // here, even though its property sits next to ZoneAlert.
            TamperOpened = bool.Parse(reader.ReadElementString("TamperOpened"));
            Power220Failed = bool.Parse(reader.ReadElementString("Power220Failed"));
            BatteryDischarged = bool.Parse(reader.ReadElementString("BatteryDischarged"));
            CodeBruteforced = bool.Parse(reader.ReadElementString("CodeBruteforced"));
            RrtArrival = bool.Parse(reader.ReadElementString("RrtArrival"));
            ForcedDisarm = bool.Parse(reader.ReadElementString("ForcedDisarm"));
            Armed = bool.Parse(reader.ReadElementString("Armed"));
            Disarmed = bool.Parse(reader.ReadElementString("Disarmed"));

            // Each phone entry is read as an enabled flag, a number and an answer flag, and the
            // number is kept as raw text without parsing.
            Phone1Enabled = bool.Parse(reader.ReadElementString("Phone1Enabled"));
            Phone1 = reader.ReadElementString("Phone1");
            Phone1Answer1Sec = bool.Parse(reader.ReadElementString("Phone1Answer1Sec"));
            Phone2Enabled = bool.Parse(reader.ReadElementString("Phone2Enabled"));
            Phone2 = reader.ReadElementString("Phone2");
            Phone2Answer1Sec = bool.Parse(reader.ReadElementString("Phone2Answer1Sec"));

            Phone3Enabled = bool.Parse(reader.ReadElementString("Phone3Enabled"));
            Phone3 = reader.ReadElementString("Phone3");
            Phone3Answer1Sec = bool.Parse(reader.ReadElementString("Phone3Answer1Sec"));
            Phone4Enabled = bool.Parse(reader.ReadElementString("Phone4Enabled"));
            Phone4 = reader.ReadElementString("Phone4");
            Phone4Answer1Sec = bool.Parse(reader.ReadElementString("Phone4Answer1Sec"));
            



            // ZoneBroken is the last element in the file and gets the same padding and truncation
            // as ZoneAlert.
            var zoneBrokenParts =
                from item
                in reader.ReadElementString("ZoneBroken").Split('-')
                select bool.Parse(item);
            var zoneBrokenList = zoneBrokenParts.ToList();
            while (zoneBrokenList.Count < ZoneCount)
            {
                zoneBrokenList.Add(false);
            }
            for (var i = 0; i < ZoneCount; ++i)
            {
                ZoneBroken[i] = zoneBrokenList[i];
            }
        }
        /// <summary>Запись в Xml</summary>
        /// <param name="writer">XmlWriter</param>
        public void WriteXml(XmlWriter writer)
        {
            // Every element must stay at the position where ReadXml reads it; this order is the
            // only link between the two methods.
            writer.WriteElementString("Enabled", Enabled.ToString());
            writer.WriteElementString("Action", Action.ToString());
            writer.WriteElementString("PeriodSeconds", PeriodSeconds.ToString());
            // With the default eight false entries, this writes
            // "False-False-False-False-False-False-False-False".
            writer.WriteElementString("ZoneAlert", string.Join("-", ZoneAlert.Select(x => x.ToString())));

            writer.WriteElementString("TamperOpened", TamperOpened.ToString());
            writer.WriteElementString("Power220Failed", Power220Failed.ToString());
            writer.WriteElementString("BatteryDischarged", BatteryDischarged.ToString());
            writer.WriteElementString("CodeBruteforced", CodeBruteforced.ToString());
            writer.WriteElementString("RrtArrival", RrtArrival.ToString());
            writer.WriteElementString("ForcedDisarm", ForcedDisarm.ToString());
            writer.WriteElementString("Armed", Armed.ToString());
            writer.WriteElementString("Disarmed", Disarmed.ToString());

            writer.WriteElementString("Phone1Enabled", Phone1Enabled.ToString());
            // The number is passed as is, and the writer escapes any markup characters in it,
            // which the reader restores on load.
            writer.WriteElementString("Phone1", Phone1);
            writer.WriteElementString("Phone1Answer1Sec", Phone1Answer1Sec.ToString());
            writer.WriteElementString("Phone2Enabled", Phone2Enabled.ToString());
            writer.WriteElementString("Phone2", Phone2);
            writer.WriteElementString("Phone2Answer1Sec", Phone2Answer1Sec.ToString());

            writer.WriteElementString("Phone3Enabled", Phone3Enabled.ToString());
            writer.WriteElementString("Phone3", Phone3);
            writer.WriteElementString("Phone3Answer1Sec", Phone3Answer1Sec.ToString());
            writer.WriteElementString("Phone4Enabled", Phone4Enabled.ToString());
            writer.WriteElementString("Phone4", Phone4);
            writer.WriteElementString("Phone4Answer1Sec", Phone4Answer1Sec.ToString());

            


            // ZoneBroken is written last, after the phone entries, at the position ReadXml expects
            // it.
            writer.WriteElementString("ZoneBroken", string.Join("-", ZoneBroken.Select(x => x.ToString())));
        }
        #endregion
    }
}
