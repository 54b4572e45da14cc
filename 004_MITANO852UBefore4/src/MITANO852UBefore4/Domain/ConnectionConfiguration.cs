/*
 * Connection settings that write themselves to XML, and read themselves back, as three child
 * elements. WriteXml and ReadXml use the same element names in the same order, and ReadXml expects
 * exactly that order. A new instance starts as not used, with 3 tries and 5 minutes.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telmevio.Mitano852U4.Configuration.Domain;
using System.Windows;
using System;

namespace Telmevio.Mitano852U4.Configuration.Domain
{
    public class ConnectionConfiguration : IXmlSerializable
    {
        public const int Count = 12;

        public ConnectionConfiguration()
        {
            ConnectionType = ConnectionType.NotUsed;
            TriesCount = 3;
            MinutesToSwitchToPrimaryChannel = 5;
        }
		
        public XmlSchema GetSchema()
        {
            return null;
        }

		#region Реализация IXmlSerializable

		/// <summary>
		/// Any failure resets all three values to zero defaults, not to the constructor's defaults,
		/// and shows a message box instead of throwing. Failures include a missing element, a wrong
		/// order, text that does not parse, or an unknown enum name.
		/// </summary>
		public void ReadXml(XmlReader reader)
        {
            try
            {
                ConnectionType = (ConnectionType)Enum.Parse(typeof(ConnectionType), reader.ReadElementString("ConnectionType"));
                TriesCount = byte.Parse(reader.ReadElementString("TriesCount"));
                MinutesToSwitchToPrimaryChannel = UInt16.Parse(reader.ReadElementString("MinutesToSwitchToPrimaryChannel"));
            }
            catch
            {
                ConnectionType = default(ConnectionType);
                TriesCount = 0;
                MinutesToSwitchToPrimaryChannel = 0;
                MessageBox.Show("Отсуствуют параметры в закладке 'Параметры соединения'", "Ошибка при чтении параметров конфигурации");
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("ConnectionType", ConnectionType.ToString());
            writer.WriteElementString("TriesCount", TriesCount.ToString());
            writer.WriteElementString("MinutesToSwitchToPrimaryChannel", MinutesToSwitchToPrimaryChannel.ToString());
        }

        #endregion
		#region Свойства

		public ConnectionType ConnectionType { get; set; }

        public byte TriesCount { get; set; }

        public UInt16 MinutesToSwitchToPrimaryChannel { get; set; }

        #endregion
    }
}
