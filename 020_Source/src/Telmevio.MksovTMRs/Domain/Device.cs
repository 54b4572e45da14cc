using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.MksovTMRs.Configuration.Domain
{
    // ReSharper disable InconsistentNaming

    /// <summary>
    /// Устройство.
    /// </summary>
    public class Device : IXmlSerializable
    {
        public ushort UnblockTime { get; set; } //разблокировка

        public ushort BlockTime { get; set; }   //блокировка

        public ushort AlarmCount { get; set; }  //количество превышений

        private Rs485DeviceInfo _deviceInfo;

        /// <summary>
        /// Конструктор по умолчанию.
        /// </summary>
        protected Device()
        {
            DeviceInfo = new Rs485DeviceInfo(0, DevicesTypes.MksovTMRs, new Version(), DeviceSubclass.MksovTMRs1321);
            Initialize();
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="deviceInfo">Информация об устройстве.</param>
        public Device(Rs485DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException(nameof(deviceInfo));
            }

            DeviceInfo = deviceInfo;

            Initialize();
        }

        /// <summary>
        /// Информация об устройстве.
        /// </summary>
        public Rs485DeviceInfo DeviceInfo
        {
            get { return _deviceInfo; }
            set
            {
                _deviceInfo = value;
                NewAddress = (byte)(_deviceInfo == null ? 127 : _deviceInfo.Address);
            }
        }

        /// <summary>
        /// Текущее состояние.
        /// </summary>
        public CurrentState CurrentState { get; internal set; }

        /// <summary>
        /// Основная информация об устройстве.
        /// </summary>
        public GeneralInfo GeneralInfo { get; internal set; }

        /// <summary>
        /// Новый адрес устройства.
        /// </summary>
        public byte NewAddress { get; set; }

        /// <summary>
        /// Архив устройства.
        /// </summary>
        public List<ArchiveItem> Archive { get; private set; }

        /// <summary>
        /// Индекс последней записи в Archive, для перезаписи не ответивших устройств
        /// (группа не прошла, установить RecordNumberGroup для повторной записи)
        /// </summary>
        public uint LastRecordIndex { get; internal set; }

        /// <summary>
        /// Время последней дату считывания архива
        /// </summary>
        public DateTime ArchiveReadTime { get; internal set; }

        /// <summary>
        /// This method is reserved and should not be used.
        /// When implementing the IXmlSerializable interface,
        /// you should return null (Nothing in Visual Basic) from this method,
        /// and instead, if specifying a custom schema is required,
        /// apply the <see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute" /> to the class.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Xml.Schema.XmlSchema" /> that describes the XML representation of the object
        /// that is produced by the <see cref="M:System.Xml.Serialization.IXmlSerializable.WriteXml(System.Xml.XmlWriter)" /> method
        /// and consumed by the <see cref="M:System.Xml.Serialization.IXmlSerializable.ReadXml(System.Xml.XmlReader)" />method.
        /// </returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Generates an object from its XML representation.
        /// </summary>
        /// <param name="reader">The <see cref="T:System.Xml.XmlReader" /> stream from which the object is deserialized.</param>
        public void ReadXml(XmlReader reader)
        {
            reader.Read();
            reader.ReadStartElement("DeviceInfo");
            DeviceInfo.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadStartElement("GeneralInfo");
            GeneralInfo.ReadXml(reader);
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

        /// <summary>
        /// Инициализация объекта.
        /// </summary>
        private void Initialize()
        {
            GeneralInfo = new GeneralInfo();
            CurrentState = new CurrentState();
            Archive = new List<ArchiveItem>();
        }
    }
}
