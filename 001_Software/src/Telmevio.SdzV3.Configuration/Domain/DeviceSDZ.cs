/*
 * Aggregates everything held for one device: its Rs485DeviceInfo, general information, current
 * state, connection properties and a fixed array of twelve channel configurations. Both
 * constructors finish in Initialize, which creates fresh sub-objects so none of them starts null.
 * Only DeviceInfo and GeneralInfo take part in XML serialization; the state, connection and
 * channel data are neither written nor read by WriteXml and ReadXml.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.SdzV3.Configuration.Domain
{
    /// <summary>
    /// ЗЩИТ-15Х
    /// </summary>
    public class DeviceSDZ : IXmlSerializable
    {
        public const int ArchiveItemCount = 1000;

        private Rs485DeviceInfo _deviceInfo;

        protected DeviceSDZ()
        {
            DeviceInfo = new Rs485DeviceInfo(0, DevicesTypes.SDZ, new Version(), DeviceSubclass.Unknown);
            Initialize();
        }

        public DeviceSDZ(Rs485DeviceInfo deviceInfo)
        {
            // A null argument is rejected here, so the public constructor never leaves DeviceInfo
            // null.
            DeviceInfo = deviceInfo ?? throw new ArgumentNullException(nameof(deviceInfo));

            Initialize();
        }

        public UInt16 UnblockTime { get; set; }

        public UInt16 BlockTime { get; set; }

        public UInt16 AlarmCount { get; set; }

        public Rs485DeviceInfo DeviceInfo
        {
            get { return _deviceInfo; }
            set
            {
                _deviceInfo = value;
                // NewAddress follows each assignment of DeviceInfo and falls back to 127 when null
                // is assigned. It can then be changed on its own through its setter.
                NewAddress = _deviceInfo == null ? (byte)127 : _deviceInfo.Address;
            }
        }
        /// <summary>
        /// Текущее состояние
        /// </summary>
        public CurrentState CurrentState { get; internal set; }
        /// <summary>
        /// Общая информация
        /// </summary>
        public GeneralInfo GeneralInfo { get; internal set; }
        /// <summary>
        /// Настройки соединения
        /// </summary>
        public ConnectionProperties ConnectionProperties { get; internal set; }
        /// <summary>
        /// Выбор каналов связи
        /// </summary>
        public ConnectionConfiguration[] ConnectionConfigurations { get; internal set; }
        /// <summary>
        /// Новый адрес
        /// </summary>
        public Byte NewAddress { get; set; }
        /// <summary>
        /// Индекс последней записи в архиве
        /// </summary>
        public int LastRecordIndex { get; internal set; }
        /// <summary>
        /// Время получения прибором архива
        /// </summary>
        public DateTime ArchiveReadTime { get; internal set; }
        /// <summary>
        /// Старый MAC-адрес
        /// </summary>
        public Byte[] OldMacAddr { get; private set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Read advances from the enclosing element to its first child. After DeviceInfo and
            // GeneralInfo are read, the last ReadEndElement closes that enclosing element.
            reader.Read();
            reader.ReadStartElement("DeviceInfo");
            // Both objects are filled in place through their own ReadXml, so they must already
            // exist; the constructors create them.
            DeviceInfo.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadStartElement("GeneralInfo");
            GeneralInfo.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("DeviceInfo");
            DeviceInfo.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("GeneralInfo");
            GeneralInfo.WriteXml(writer);
            writer.WriteEndElement();
        }

        private void Initialize()
        {
            GeneralInfo = new GeneralInfo();
            CurrentState = new CurrentState();
            ConnectionProperties = new ConnectionProperties();
            // The array length comes from ConnectionConfiguration.Count (12), and each slot gets
            // its own instance with the constructor defaults.
            ConnectionConfigurations = new ConnectionConfiguration[ConnectionConfiguration.Count];
            for (var i = 0; i < ConnectionConfiguration.Count; i++)
            {
                ConnectionConfigurations[i] = new ConnectionConfiguration();
            }
        }

        public Byte RazdelsEnabledToUse { get; set; } = 0;
    }
}
