/*
 * Holds the device's maximum relay, zone, section and alarm counts. Its XML methods read and write
 * nothing, so DeviceBolidS2000pp writes an empty GeneralInfo element and the counts are not
 * persisted.
 */
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.BolidS2000pp.Configuration.Domain
{
    public class GeneralInfo : IXmlSerializable
    {
		public GeneralInfo(ushort relayMaxCount, ushort zonesMaxCount, ushort sectionsMaxCount, ushort alarmsMaxCount)
		{
			RelayMaxCount = relayMaxCount;
			ZonesMaxCount = zonesMaxCount;
			SectionsMaxCount = sectionsMaxCount;
			AlarmsMaxCount = alarmsMaxCount;
		}

		/// <summary>
		/// Leaves every count at 0.
		/// </summary>
		public GeneralInfo()
		{
		}

		public ushort RelayMaxCount { get; set; }
	    public ushort ZonesMaxCount { get; set; }
	    public ushort SectionsMaxCount { get; set; }
	    public ushort AlarmsMaxCount { get; set; }

		#region Implementation of IXmlSerializable

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(System.Xml.XmlReader reader)
		{
		}

		public void WriteXml(System.Xml.XmlWriter writer)
		{
		}

		#endregion
	}
}
