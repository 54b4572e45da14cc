namespace Telmevio.Kip.Configuration.Domain
{
    using System;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using System.Windows;

    /// <summary>
    /// Информация о соединениях КИП
    /// </summary>
    public class ConnectionConfiguration : IXmlSerializable
    {
        /// <summary>
        /// Количество регистров, которые занимает структура
        /// </summary>
        public const int Count = 12;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ConnectionConfiguration"/>.
        /// </summary>
        public ConnectionConfiguration()
        {
            // These defaults hold only until ReadXml runs; a failed read replaces them with zeros,
            // not with these values.
            ConnectionType = ConnectionType.NotUsed;
            TriesCount = 3;
            MinutesToSwitchToPrimaryChannel = 5;
        }

        /// <summary>
        /// Режим подключения КИП
        /// </summary>
        public ConnectionType ConnectionType { get; set; }

        /// <summary>
        /// Количество попыток подключения
        /// </summary>
        public byte TriesCount { get; set; }

        /// <summary>
        /// Количество минут, по истечении которых необходимо попытаться переключиться основной канал
        /// </summary>
        public ushort MinutesToSwitchToPrimaryChannel { get; set; }

        #region IXmlSerializable

        /// <summary>
        /// This method is reserved and should not be used. When implementing the IXmlSerializable interface, you should return null (Nothing in Visual Basic) from this method, and instead, if specifying a custom schema is required, apply the <see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute" /> to the class.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Xml.Schema.XmlSchema" /> that describes the XML representation of the object that is produced by the <see cref="M:System.Xml.Serialization.IXmlSerializable.WriteXml(System.Xml.XmlWriter)" /> method and consumed by the <see cref="M:System.Xml.Serialization.IXmlSerializable.ReadXml(System.Xml.XmlReader)" /> method.
        ///   </returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Generates an object from its XML representation.
        /// </summary>
        /// <param name="reader">
        /// The <see cref="T:System.Xml.XmlReader" /> stream from which the object is deserialized.
        /// </param>
        public void ReadXml(XmlReader reader)
        {
            try
            {
                // ReadElementString consumes the current element and moves on, so the elements
                // must come in exactly this order with these names, as WriteXml writes them.
                // Enum.Parse takes the member name that ToString produced.
                ConnectionType = (ConnectionType)Enum.Parse(typeof(ConnectionType), reader.ReadElementString("ConnectionType"));
                // byte.Parse throws on text outside 0..255, and that sends the whole section to
                // the catch block.
                TriesCount = byte.Parse(reader.ReadElementString("TriesCount"));
                MinutesToSwitchToPrimaryChannel = ushort.Parse(reader.ReadElementString("MinutesToSwitchToPrimaryChannel"));
            }
            catch
            {
                // On any failure all three values are zeroed and a message box is shown; the
                // exception is swallowed, so the caller sees a successful read.
                ConnectionType = default(ConnectionType);
                TriesCount = 0;
                MinutesToSwitchToPrimaryChannel = 0;
                MessageBox.Show("Отсуствуют параметры в закладке 'Параметры соединения'", "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// Converts an object into its XML representation.
        /// </summary>
        /// <param name="writer">The <see cref="T:System.Xml.XmlWriter" /> stream to which the object is serialized.</param>
        public void WriteXml(XmlWriter writer)
        {
            // The write order must stay the same as the read order in ReadXml.
            writer.WriteElementString("ConnectionType", ConnectionType.ToString());
            writer.WriteElementString("TriesCount", TriesCount.ToString());
            writer.WriteElementString("MinutesToSwitchToPrimaryChannel", MinutesToSwitchToPrimaryChannel.ToString());
        }

        #endregion
    }
}
