using System;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using PgmAction = Telmevio.Mitano852U4.Configuration.Domain.PgmAction;

namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
	public class PgmOut : IXmlSerializable
	{
		public const int ZoneCount = 8;

		public PgmOut ()
		{
			ZoneAlert = new bool[ZoneCount];
		}

		#region Properties

		public bool Enabled { get; set; }

		public bool Value { get; set; }

		public bool Closed { get; set; }

		public PgmAction Action { get; set; }

		public ushort PeriodSeconds { get; set; }

		public bool[] ZoneAlert { get; set; }

		public bool TamperOpened { get; set; }

		public bool Power220Failed { get; set; }

		public bool BatteryDischarged { get; set; }

		public bool CodeBruteforced { get; set; }

		public bool RrtArrival { get; set; }

		public bool ForcedDisarm { get; set; }

		public bool Armed { get; set; }

		public bool Disarmed { get; set; }

		public bool Phone1Enabled { get; set; }
		public string Phone1 { get; set; }
		public bool Phone1Answer1Sec { get; set; }

		public bool Phone2Enabled { get; set; }
		public string Phone2 { get; set; }
		public bool Phone2Answer1Sec { get; set; }

		public bool Phone3Enabled { get; set; }
		public string Phone3 { get; set; }
		public bool Phone3Answer1Sec { get; set; }

		public bool Phone4Enabled { get; set; }
		public string Phone4 { get; set; }
		public bool Phone4Answer1Sec { get; set; }

		#endregion

		#region IXmlSerializable implementation

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			Enabled = Boolean.Parse(reader.ReadElementString("Enabled"));
			Action = (PgmAction) Enum.Parse(typeof(PgmAction), reader.ReadElementString("Action"));
			PeriodSeconds = UInt16.Parse(reader.ReadElementString("PeriodSeconds"));
			var zones = reader.ReadElementString("ZoneAlert").Split(new[] { '-' }).Select(Boolean.Parse).ToList();
			while (zones.Count < ZoneCount)
			{
				zones.Add(false);
			}

			for (int i = 0; i < ZoneCount; i++)
			{
				ZoneAlert[i] = zones[i];
			}

			TamperOpened = Boolean.Parse(reader.ReadElementString("TamperOpened"));
			Power220Failed = Boolean.Parse(reader.ReadElementString("Power220Failed"));
			BatteryDischarged = Boolean.Parse(reader.ReadElementString("BatteryDischarged"));
			CodeBruteforced = Boolean.Parse(reader.ReadElementString("CodeBruteforced"));
			RrtArrival = Boolean.Parse(reader.ReadElementString("RrtArrival"));
			ForcedDisarm = Boolean.Parse(reader.ReadElementString("ForcedDisarm"));
			Armed = Boolean.Parse(reader.ReadElementString("Armed"));
			Disarmed = Boolean.Parse(reader.ReadElementString("Disarmed"));

			Phone1Enabled = Boolean.Parse(reader.ReadElementString("Phone1Enabled"));
			Phone1 = reader.ReadElementString("Phone1");
			Phone1Answer1Sec = Boolean.Parse(reader.ReadElementString("Phone1Answer1Sec"));

			Phone2Enabled = Boolean.Parse(reader.ReadElementString("Phone2Enabled"));
			Phone2 = reader.ReadElementString("Phone2");
			Phone2Answer1Sec = Boolean.Parse(reader.ReadElementString("Phone2Answer1Sec"));

			Phone3Enabled = Boolean.Parse(reader.ReadElementString("Phone3Enabled"));
			Phone3 = reader.ReadElementString("Phone3");
			Phone3Answer1Sec = Boolean.Parse(reader.ReadElementString("Phone3Answer1Sec"));

			Phone4Enabled = Boolean.Parse(reader.ReadElementString("Phone4Enabled"));
			Phone4 = reader.ReadElementString("Phone4");
			Phone4Answer1Sec = Boolean.Parse(reader.ReadElementString("Phone4Answer1Sec"));
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteElementString("Enabled", Enabled.ToString());
			writer.WriteElementString("Action", Action.ToString());
			writer.WriteElementString("PeriodSeconds", PeriodSeconds.ToString());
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
		}
		#endregion
	}
}
