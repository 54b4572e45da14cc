/*
 * Holds one channel's connection settings (connection type, retry count and minutes before
 * switching back to the primary channel) and stores them as three XML elements through
 * IXmlSerializable. ReadXml and WriteXml must use the same element names in the same order.
 */
using System;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.Mitano432Tm.Configuration.Domain
{
    /// <summary>
    /// Параметры соединения.
    /// </summary>
    public class ConnectionConfiguration : IXmlSerializable
    {
        public const int Count = 12;

        /// <summary>
        /// Новый объект с параметрами соединения по умолчанию.
        /// </summary>
        public ConnectionConfiguration()
        {
            // Defaults for a new object. A failed ReadXml sets zeros instead of these values.
            ConnectionType = ConnectionType.NotUsed;
            TriesCount = 3;
            MinutesToSwitchToPrimaryChannel = 5;
        }

        #region IXmlSerializable

        public ConnectionType ConnectionType { get; set; }
        public byte TriesCount { get; set; }
        public ushort MinutesToSwitchToPrimaryChannel { get; set; }


        public XmlSchema GetSchema()
        {
            // The IXmlSerializable contract expects null here, so no schema is supplied.
            return null;
        }

        /// <summary>
        /// Десериализует конфигурацию из XML-представления.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            try
            {
                // ReadElementString needs the elements in exactly this order. A missing or
                // reordered element, an unknown enum name or an out-of-range number throws and
                // goes to the catch block.
                ConnectionType = (ConnectionType)Enum.Parse(typeof(ConnectionType), reader.ReadElementString("ConnectionType"));
                TriesCount = byte.Parse(reader.ReadElementString("TriesCount"));
                MinutesToSwitchToPrimaryChannel = ushort.Parse(reader.ReadElementString("MinutesToSwitchToPrimaryChannel"));
            }
            catch 
            {
                // All three fields are reset, including any already parsed, so a partial read
                // never leaves a mix of values. The dialog is shown each time this happens.
                ConnectionType = default(ConnectionType);
                TriesCount = 0;
                MinutesToSwitchToPrimaryChannel = 0;
                MessageBox.Show("Отсуствуют параметры в закладке 'Параметры соединения'",
                    "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// Сериализует конфигурацию в XML-представление.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            // The enum is written by name, and Enum.Parse in ReadXml turns that name back into the
            // same member.
            writer.WriteElementString("ConnectionType", ConnectionType.ToString());
            writer.WriteElementString("TriesCount", TriesCount.ToString());
            writer.WriteElementString("MinutesToSwitchToPrimaryChannel", MinutesToSwitchToPrimaryChannel.ToString());
        }

        #endregion IXmlSerializable
    }
}
