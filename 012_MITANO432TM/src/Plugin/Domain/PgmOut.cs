using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Telmevio.Mitano432Tm.Configuration.Domain
{
    public class PgmOut : IXmlSerializable
    {
        public const int ZoneCount = 8;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="PgmOut"/>.
        /// </summary>
        public PgmOut()
        {
            this.ZoneAlert = new bool[ZoneCount];
            this.ZoneBroken = new bool[ZoneCount];
            Phone1 = Phone2 = Phone3 = Phone4 = "";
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

        public bool Phone1Enabled { get; set; }
        public bool Phone2Enabled { get; set; }
        public bool Phone3Enabled { get; set; }
        public bool Phone4Enabled { get; set; }

        /// <summary>
        /// Gets or sets the answer after 1 second for the phone.
        /// </summary>
        public bool Phone1Answer1Sec { get; set; }
        public bool Phone2Answer1Sec { get; set; }
        public bool Phone3Answer1Sec { get; set; }
        public bool Phone4Answer1Sec { get; set; }

        public string Phone1 { get; set; }
        public string Phone2 { get; set; }
        public string Phone3 { get; set; }
        public string Phone4 { get; set; }

        #region IXmlSerializable

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            this.Enabled = bool.Parse(reader.ReadElementString("Enabled"));
            this.Action = (PgmAction)Enum.Parse(typeof(PgmAction), reader.ReadElementString("Action"));
            this.PeriodSeconds = ushort.Parse(reader.ReadElementString("PeriodSeconds"));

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

            var brokens = reader.ReadElementString("ZoneBroken").Split('-').Select(bool.Parse).ToList();
            while (brokens.Count < ZoneCount)
            {
                brokens.Add(false);
            }

            for (int i = 0; i < ZoneCount; i++)
            {
                this.ZoneBroken[i] = brokens[i];
            }

            for (int i = 1; i <= 4; i++)
            {
                var enabled = bool.Parse(reader.ReadElementString("Phone" + i + "Enabled"));
                var answer1Sec = bool.Parse(reader.ReadElementString("Phone" + i + "Answer1Sec"));
                SetPhone(i, enabled, answer1Sec, reader.ReadElementString("Phone" + i));
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("Enabled", this.Enabled.ToString());
            writer.WriteElementString("Action", this.Action.ToString());
            writer.WriteElementString("PeriodSeconds", this.PeriodSeconds.ToString());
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
            writer.WriteElementString("Phone1Enabled", Phone1Enabled.ToString());
            writer.WriteElementString("Phone1Answer1Sec", Phone1Answer1Sec.ToString());
            writer.WriteElementString("Phone1", Phone1 ?? "");
            writer.WriteElementString("Phone2Enabled", Phone2Enabled.ToString());
            writer.WriteElementString("Phone2Answer1Sec", Phone2Answer1Sec.ToString());
            writer.WriteElementString("Phone2", Phone2 ?? "");
            writer.WriteElementString("Phone3Enabled", Phone3Enabled.ToString());
            writer.WriteElementString("Phone3Answer1Sec", Phone3Answer1Sec.ToString());
            writer.WriteElementString("Phone3", Phone3 ?? "");
            writer.WriteElementString("Phone4Enabled", Phone4Enabled.ToString());
            writer.WriteElementString("Phone4Answer1Sec", Phone4Answer1Sec.ToString());
            writer.WriteElementString("Phone4", Phone4 ?? "");
        }

        #endregion

        private void SetPhone(int number, bool enabled, bool answer1Sec, string phone)
        {
            switch (number)
            {
                case 1: Phone1Enabled = enabled; Phone1Answer1Sec = answer1Sec; Phone1 = phone; break;
                case 2: Phone2Enabled = enabled; Phone2Answer1Sec = answer1Sec; Phone2 = phone; break;
                case 3: Phone3Enabled = enabled; Phone3Answer1Sec = answer1Sec; Phone3 = phone; break;
                default: Phone4Enabled = enabled; Phone4Answer1Sec = answer1Sec; Phone4 = phone; break;
            }
        }
    }
}
