/*
 * One connection-channel setting (connection type, retry count and minutes before returning to the
 * primary channel) with its own XML form; DeviceMitanoDtr keeps Count of these and reads and
 * writes them in order.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.MitanoDtr.Configuration.Domain
{
    public class ConnectionConfiguration : IXmlSerializable
    {
        /// <summary>
        /// Fixes the length of DeviceMitanoDtr.ConnectionConfigurations and the number of entries
        /// it reads and writes.
        /// </summary>
        public const int Count = 4;

        /// <summary>
        /// Defaults for a new channel: not used, 3 tries, 5 minutes.
        /// </summary>
        public ConnectionConfiguration()
        {
            ConnectionType = ConnectionType.NotUsed;
            TriesCount = 3;
            MinutesToSwitchToPrimaryChannel = 5;
        }

        public ConnectionType ConnectionType { get; set; }

        public byte TriesCount { get; set; }

        public UInt16 MinutesToSwitchToPrimaryChannel { get; set; }

        #region Implementation of IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            try
            {
                // The type is stored by enum member name, so renaming a ConnectionType member
                // makes older files fail here.
                ConnectionType = (ConnectionType) Enum.Parse(typeof (ConnectionType),
                                                             reader.ReadElementString("ConnectionType"));
                TriesCount = byte.Parse(reader.ReadElementString("TriesCount"));
                MinutesToSwitchToPrimaryChannel = UInt16.Parse(reader.ReadElementString("MinutesToSwitchToPrimaryChannel"));
            }
            catch
            {
                // Any missing or unparsable element zeroes all three values, not the constructor
                // defaults, and shows a message box; reading then continues with the caller's next
                // element.
                ConnectionType = 0;
                TriesCount = 0;
                MinutesToSwitchToPrimaryChannel = 0;
                System.Windows.MessageBox.Show("Отсуствуют параметры в закладке 'Параметры соединения'", "Ошибка при чтении параметров конфигурации");
                
            }
            
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("ConnectionType", ConnectionType.ToString());
            writer.WriteElementString("TriesCount", TriesCount.ToString());
            writer.WriteElementString("MinutesToSwitchToPrimaryChannel", MinutesToSwitchToPrimaryChannel.ToString());
        }

        #endregion
    }
}
