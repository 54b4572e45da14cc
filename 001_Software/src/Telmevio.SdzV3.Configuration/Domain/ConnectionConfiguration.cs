/*
 * Holds one connection-channel setting (connection type, retry count, and minutes before switching
 * back to the primary channel) and maps it to three sibling XML elements through IXmlSerializable.
 * WriteXml emits ConnectionType, TriesCount and MinutesToSwitchToPrimaryChannel in that order, and
 * ReadXml expects exactly that order, because each ReadElementString call consumes one element and
 * checks its name.
 */
using System;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using ConnectionType = Telmevio.Mitano852U4.Configuration.Domain.ConnectionType;

namespace Telmevio.SdzV3.Configuration.Domain
{
    /// <summary>
    /// Конфигурация соединения
    /// </summary>
    public class ConnectionConfiguration : IXmlSerializable
    {
        /// <summary>
        /// A new instance starts unused, with 3 tries and 5 minutes; DeviceSDZ gives these values
        /// to every slot it creates.
        /// </summary>
        public ConnectionConfiguration()
        {
            ConnectionType = ConnectionType.NotUsed;
            TriesCount = 3;
            MinutesToSwitchToPrimaryChannel = 5;
        }
        /// <summary>
        /// Тип подключения
        /// </summary>
        public ConnectionType ConnectionType { get; set; }
        /// <summary>
        /// Количество попыток посылки сообщения 
        /// или соединения с сервером
        /// </summary>
        public byte TriesCount { get; set; }
        /// <summary>
        /// Количество минут через которые происходит 
        /// автоматическое переключение на основной канал соединения
        /// </summary>
        public UInt16 MinutesToSwitchToPrimaryChannel { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            try
            {
                // Enum.Parse takes the member name that ToString wrote in WriteXml, so renaming an
                // enum member stops existing files from being read.
                ConnectionType = (ConnectionType)Enum.Parse(typeof(ConnectionType), reader.ReadElementString("ConnectionType"));
                TriesCount = Byte.Parse(reader.ReadElementString("TriesCount"));
                MinutesToSwitchToPrimaryChannel = UInt16.Parse(reader.ReadElementString("MinutesToSwitchToPrimaryChannel"));
            }
            catch
            {
                // Any failure ends up here, including a missing element or a value that cannot be
                // parsed. The fallback uses zero tries and zero minutes rather than the
                // constructor's 3 and 5, and shows a message box.
                ConnectionType = ConnectionType.NotUsed;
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

        /// <summary>
        /// Количество элементов в массиве configurations
        /// </summary>
        public const int Count = 12;
    }
}
