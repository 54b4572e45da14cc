using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Telmevio.Mitano850Rs.Configuration.Domain
{
    /// <summary>
    /// One programmable output. Value and Closed are not serialized and keep their defaults after a
    /// load.
    /// </summary>
    public class PgmOut : IXmlSerializable
    {
        /// <summary>
        /// Length of ZoneAlert and ZoneBroken, and the number of entries ReadXml copies from each
        /// stored list.
        /// </summary>
        public const int ZoneCount = 8;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="PgmOut"/>.
        /// </summary>
        public PgmOut()
        {
            // ReadXml writes into these arrays in place, so any array assigned through the setters
            // must hold at least ZoneCount items.
            this.ZoneAlert = new bool[ZoneCount];
            this.ZoneBroken = new bool[ZoneCount];
        }

        /// <summary>
        /// Gets or sets the enabled.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public bool Value { get; set; }

        /// <summary>
        /// Gets or sets the closed.
        /// </summary>
        public bool Closed { get; set; }

        /// <summary>
        /// Gets or sets the action.
        /// </summary>
        public PgmAction Action { get; set; }

        /// <summary>
        /// Gets or sets period in seconds.
        /// </summary>
        public UInt16 PeriodSeconds { get; set; }

        /// <summary>
        /// Gets or sets the zone alert.
        /// </summary>
        public bool[] ZoneAlert { get; set; }

        /// <summary>
        /// Gets or sets the zone broken.
        /// </summary>
        public bool[] ZoneBroken { get; set; }

        /// <summary>
        /// Gets or sets the tamper opened.
        /// </summary>
        public bool TamperOpened { get; set; }

        /// <summary>
        /// Gets or sets the power 220 failed.
        /// </summary>
        public bool Power220Failed { get; set; }

        /// <summary>
        /// Gets or sets the battery discharged.
        /// </summary>
        public bool BatteryDischarged { get; set; }

        /// <summary>
        /// Gets or sets the code bruteforced.
        /// </summary>
        public bool CodeBruteforced { get; set; }

        /// <summary>
        /// Gets or sets the RRT arrival.
        /// </summary>
        public bool RrtArrival { get; set; }

        /// <summary>
        /// Gets or sets the forced disarm.
        /// </summary>
        public bool ForcedDisarm { get; set; }

        /// <summary>
        /// Gets or sets the armed.
        /// </summary>
        public bool Armed { get; set; }

        /// <summary>
        /// Gets or sets the disarmed.
        /// </summary>
        public bool Disarmed { get; set; }

        #region IXmlSerializable

        /// <summary>
        /// Этот метод зарезервирован и не должен использоваться. При реализации интерфейса <see cref="T:System.Xml.Serialization.IXmlSerializable"/> 을(를) 구현하면 <see cref="M:System.Xml.Serialization.IXmlSerializable.GetSchema"/> 메서드에서 유형에 대한 XML 스키마를 설명하는 스키마를 반환해야 합니다. 또한 LT<see cref="M:System.Xml.Serialization.IXmlSerializable.WriteXml(System.Xml.XmlWriter)"/> 및 <see cref="M:System.Xml.Serialization.IXmlSerializable.ReadXml(System.Xml.XmlReader)"/> 메서드가 type을 직렬화하고 역직렬화 하는 시 쓰는 XML 형식과 같아야 합니다.<see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute"/> 을(를) 사용할 수 있습니다. 이 특성은 type에 적용될 수 있습니다. XML 스키마를 반환하기 위해 메서드가 제공되는 경우에는 <see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute"/> 이 <see cref="P:System.Xml.Serialization.XmlSchemaProviderAttribute.IsAny"/> 를 true로 설정합니다.스키마에 대한 추가 정보는 <see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute"/> 에 대한 설명서를 참조하세요.
        /// </summary>
        /// <returns>
        /// 가 클래스를 설명하는 데 필요한 <see cref="T:System.Xml.Schema.XmlSchema"/> .
        /// </returns>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// XML 형식 표현에서 type을 읽어 들입니다.
        /// </summary>
        /// <param name="reader">type 역직렬화 메서드에 의해 구축되는 개체의 데이터를 읽는 <see cref="T:System.Xml.XmlReader"/> 스트림입니다.</param>
        public void ReadXml(XmlReader reader)
        {
            // Elements are read in fixed order, with ZoneBroken last after the event flags,
            // matching WriteXml. A missing or misnamed element throws.
            this.Enabled = bool.Parse(reader.ReadElementString("Enabled"));
            this.Action = (PgmAction)Enum.Parse(typeof(PgmAction), reader.ReadElementString("Action"));
            // Must fit 0–65535; a larger number makes ushort.Parse throw.
            this.PeriodSeconds = ushort.Parse(reader.ReadElementString("PeriodSeconds"));

            // The list is booleans joined by '-', e.g.
            // "True-False-False-False-False-False-False-False". Shorter lists are padded with
            // false, and entries past ZoneCount are ignored, so "True-True" sets zones 1 and 2 and
            // clears the rest. An empty element throws, because Split returns one empty string
            // that bool.Parse rejects.
            var alarms = reader.ReadElementString("ZoneAlert").Split('-').Select(bool.Parse).ToList();
            while (alarms.Count < ZoneCount)
            {
                alarms.Add(false);
            }
            for (int i = 0; i < ZoneCount; i++)
            {
                this.ZoneAlert[i] = alarms[i];
            }

            this.TamperOpened = bool.Parse(reader.ReadElementString("TamperOpened"));
            this.Power220Failed = bool.Parse(reader.ReadElementString("Power220Failed"));
            this.BatteryDischarged = bool.Parse(reader.ReadElementString("BatteryDischarged"));
            this.CodeBruteforced = bool.Parse(reader.ReadElementString("CodeBruteforced"));
            this.RrtArrival = bool.Parse(reader.ReadElementString("RrtArrival"));
            this.ForcedDisarm = bool.Parse(reader.ReadElementString("ForcedDisarm"));
            this.Armed = bool.Parse(reader.ReadElementString("Armed"));
            this.Disarmed = bool.Parse(reader.ReadElementString("Disarmed"));

            // Same format, padding and truncation rules as ZoneAlert.
            var brokens = reader.ReadElementString("ZoneBroken").Split('-').Select(bool.Parse).ToList();
            while (brokens.Count < ZoneCount)
            {
                brokens.Add(false);
            }

            for (int i = 0; i < ZoneCount; i++)
            {
                this.ZoneBroken[i] = brokens[i];
            }
        }

        /// <summary>
        /// type을 개체의 XML 형식 표현으로 변환합니다.
        /// </summary>
        /// <param name="writer">type을 직렬화하는 메서드에 의해 생성된 개체의 상태를 쓰는 <see cref="T:System.Xml.XmlWriter"/> 스트림입니다.</param>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("Enabled", this.Enabled.ToString());
            writer.WriteElementString("Action", this.Action.ToString());
            writer.WriteElementString("PeriodSeconds", this.PeriodSeconds.ToString());
            // Joined with '-' to match the Split in ReadXml. bool.ToString gives "True" or
            // "False", which bool.Parse accepts.
            writer.WriteElementString("ZoneAlert", string.Join("-", ZoneAlert.Select(x => x.ToString())));
            writer.WriteElementString("TamperOpened", this.TamperOpened.ToString());
            writer.WriteElementString("Power220Failed", this.Power220Failed.ToString());
            writer.WriteElementString("BatteryDischarged", this.BatteryDischarged.ToString());
            writer.WriteElementString("CodeBruteforced", CodeBruteforced.ToString());
            writer.WriteElementString("RrtArrival", this.RrtArrival.ToString());
            writer.WriteElementString("ForcedDisarm", this.ForcedDisarm.ToString());
            writer.WriteElementString("Armed", this.Armed.ToString());
            writer.WriteElementString("Disarmed", this.Disarmed.ToString());
            writer.WriteElementString("ZoneBroken", string.Join("-", ZoneBroken.Select(x => x.ToString())));
        }

        #endregion
    }
}
