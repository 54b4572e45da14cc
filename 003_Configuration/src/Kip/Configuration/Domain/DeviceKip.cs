namespace Telmevio.Kip.Configuration.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using global::Mitano.Enums.Devices;
    using Telmevio.Mitano.Configuration.Domain;

    /// <summary>
    /// Контроллер КИП
    /// </summary>
    public class DeviceKip : IXmlSerializable
    {
        #region Fields

        private Rs485DeviceInfo _deviceInfo;

        #endregion

        #region Constructors

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="DeviceKip"/>.
        /// </summary>
        protected DeviceKip()
        {
            DeviceInfo = new Rs485DeviceInfo(0, DevicesTypes.KipLora, new Version(), DeviceSubclass.Unknown);
            Initialize();
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="DeviceKip"/>.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device information.
        /// </param>
        public DeviceKip(Rs485DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo ?? throw new ArgumentNullException(nameof(deviceInfo));
            Initialize();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Информация об устройстве
        /// </summary>
        public Rs485DeviceInfo DeviceInfo {
            get => _deviceInfo;
            set {
                _deviceInfo = value;
                NewAddress = _deviceInfo == null ? (byte)127 : _deviceInfo.Address;
            }
        }

        /// <summary>
        /// Текущее состояние КИП
        /// </summary>
        public CurrentState CurrentState { get; internal set; }

        /// <summary>
        /// Общая информация о КИП
        /// </summary>
        public GeneralInfo GeneralInfo { get; internal set; }

        /// <summary>
        /// Новый адрес устройства для присваивания
        /// </summary>
        public byte NewAddress { get; set; }

        /// <summary>
        /// Архив на контроллере
        /// </summary>
        public List<ArchiveItem> Archive { get; private set; }

        /// <summary>
        /// Индекс последней записи в архиве
        /// </summary>
        public uint LastRecordIndex { get; internal set; }

        /// <summary>
        /// Время последнего чтения архива
        /// </summary>
        public DateTime ArchiveReadTime { get; internal set; }

        #endregion

        #region Methods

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
            reader.Read();
            reader.ReadStartElement("DeviceInfo");
            DeviceInfo.ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("GeneralInfo");
            GeneralInfo.ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadEndElement();
        }

        /// <summary>
        /// Converts an object into its XML representation.
        /// </summary>
        /// <param name="writer">The <see cref="T:System.Xml.XmlWriter" /> stream to which the object is serialized.</param>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("DeviceInfo");
            DeviceInfo.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("GeneralInfo");
            GeneralInfo.WriteXml(writer);
            writer.WriteEndElement();
        }
        #endregion

        #region Private

        private void Initialize()
        {
            GeneralInfo = new GeneralInfo();
            CurrentState = new CurrentState();
            Archive = new List<ArchiveItem>();
        }

        #endregion

        #endregion
    }
}
