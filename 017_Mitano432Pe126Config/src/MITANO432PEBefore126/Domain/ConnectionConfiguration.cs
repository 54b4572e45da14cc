/*
 * Stores the connection settings for one channel and writes them to XML as three child elements,
 * which it reads back in the same fixed order. If any read fails, all three values become zero and
 * a message box says the parameters are missing, so loading still produces an object.
 */
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using ConnectionType = Telmevio.Mitano852U4.Configuration.Domain.ConnectionType;

namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
	public class ConnectionConfiguration : IXmlSerializable
	{
		public const int Count = 12;

		/// <summary>
		/// Defaults for a new object: the channel is unused, with 3 tries and 5 minutes.
		/// </summary>
		public ConnectionConfiguration()
		{
			ConnectionType = ConnectionType.NotUsed;
			TriesCount = 3;
			MinutesToSwitchToPrimaryChannel = 5;
		}

		public ConnectionType ConnectionType { get; set; }

		public byte TriesCount { get; set; }

		public ushort MinutesToSwitchToPrimaryChannel { get; set; }

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			// ReadElementString moves the reader forward, so the elements must appear in exactly
			// this order. One element out of place makes the next read throw, and control lands in
			// the catch block.
			try
			{
				ConnectionType = (ConnectionType)System.Enum.Parse(typeof(ConnectionType),
									   reader.ReadElementString("ConnectionType"));
				TriesCount = byte.Parse(reader.ReadElementString("TriesCount"));
				MinutesToSwitchToPrimaryChannel = ushort.Parse(reader.ReadElementString("MinutesToSwitchToPrimaryChannel"));
			}
			catch
			{
				ConnectionType = 0;
				TriesCount = 0;
				MinutesToSwitchToPrimaryChannel = 0;
				MessageBox.Show(@"Отсуствуют параметры в закладке 'Параметры соединения'", @"Ошибка при чтении параметров конфигурации");
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteElementString("ConnectionType", ConnectionType.ToString());
			writer.WriteElementString("TriesCount", TriesCount.ToString());
			writer.WriteElementString("MinutesToSwitchToPrimaryChannel", MinutesToSwitchToPrimaryChannel.ToString());
		}
	}
}
