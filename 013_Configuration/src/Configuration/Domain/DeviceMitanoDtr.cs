/*
 * Aggregates one device's configuration (device info, general settings, connection properties and
 * a fixed array of connection configurations) along with its current state and archive. Only the
 * configuration parts are written to XML, in a fixed section order. Both constructors call
 * Initialize, so every sub-object and array slot exists before ReadXml fills them in place.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Timer = System.Timers.Timer;
using Telmevio.Mitano.Configuration.Domain;
using Mitano.Enums.Devices;

namespace Telmevio.MitanoDtr.Configuration.Domain
{
    public class DeviceMitanoDtr : IXmlSerializable
    {
        public const int ArchiveItemCount = 1000;

        /*
            Для записи типа DtrR введен новый номер типа:
            DevicesTypes.DtrR Энергия 485	14	  	
            
            Для записи типа DtrR введен новый номер подтипа:
            DeviceSubclass.MitanoDtrR Энергия 485 MitanoDtr	0  	

        */

        public static Version SwVersion { get; private set; }
        /// <summary>
        /// Backing field for DeviceInfo; assign it only through the property so that NewAddress
        /// stays in step.
        /// </summary>
        private Telmevio.Mitano.Configuration.Domain.DeviceInfo _deviceInfo;
        /// <summary>
        /// Builds a placeholder RS-485 device info with address 0, so NewAddress starts at 0;
        /// SwVersion is left unchanged here.
        /// </summary>
        protected DeviceMitanoDtr()
        {
            DeviceInfo = new Telmevio.Mitano.Configuration.Domain.Rs485DeviceInfo((byte)0, DevicesTypes.MITANODtr, new Version(), DeviceSubclass.Unknown); 
            Initialize();
        }
        

        public DeviceMitanoDtr(Telmevio.Mitano.Configuration.Domain.DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
                throw new ArgumentNullException("deviceInfo");
            
            DeviceInfo = deviceInfo;
            // SwVersion is static, so each instance built this way overwrites the value seen by
            // all instances.
            SwVersion = DeviceInfo.SoftwareVersion;
            Initialize();
        }

        public Telmevio.Mitano.Configuration.Domain.DeviceInfo DeviceInfo
        {
            get
            {
                return _deviceInfo;
            }
            set
            {
                _deviceInfo = value;
                // NewAddress is reset whenever DeviceInfo is assigned, to the device's current
                // address or to 127 when null, which discards any pending edit.
                NewAddress = _deviceInfo==null?(byte)127:_deviceInfo.Address;
            }
        }

        public CurrentState CurrentState { get; internal set; }

        public GeneralInfo GeneralInfo { get; internal set; }

        public ConnectionProperties ConnectionProperties { get; internal set; }

        public ConnectionConfiguration[] ConnectionConfigurations { get; internal set; }

        public byte NewAddress { get; set; }

        public List<ArchiveItem> Archive { get; private set; }

        public int LastRecordIndex { get; internal set; }

        public DateTime ArchiveReadTime { get; internal set; }

        #region Implementation of IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// The first Read steps past the wrapping element so the section elements can be consumed;
        /// the sections must appear in the order WriteXml writes them.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.Read();

            reader.ReadStartElement("DeviceInfo");
            // Sub-objects are filled in place, so DeviceInfo, GeneralInfo, ConnectionProperties
            // and every array slot must already exist, which the constructors and Initialize
            // ensure.
            DeviceInfo.ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("GeneralInfo");
            GeneralInfo.ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("ConnectionProperties");
            ConnectionProperties.ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("ConnectionConfigurations");
            // Exactly ConnectionConfiguration.Count entries are expected; the id attribute written
            // by WriteXml is not checked, so entries are matched by position.
            for (int i = 0; i < ConnectionConfiguration.Count; i++)
            {
                reader.ReadStartElement("ConnectionConfiguration");
                ConnectionConfigurations[i].ReadXml(reader);
                reader.ReadEndElement();
            }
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

            writer.WriteStartElement("ConnectionProperties");
            ConnectionProperties.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("ConnectionConfigurations");
            for (int i = 0; i < ConnectionConfiguration.Count; i++)
            {
                writer.WriteStartElement("ConnectionConfiguration");
                writer.WriteAttributeString("id", i.ToString());
                ConnectionConfigurations[i].WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        #endregion

        #region Private Methods

        private void Initialize()
        {
            GeneralInfo = new GeneralInfo();
            CurrentState = new CurrentState();
            ConnectionProperties = new ConnectionProperties();
            ConnectionConfigurations = new ConnectionConfiguration[ConnectionConfiguration.Count];
            for (int i = 0; i < ConnectionConfiguration.Count; i++)
            {
                ConnectionConfigurations[i] = new ConnectionConfiguration();
            }
            Archive = new List<ArchiveItem>();
        }

        #endregion
    }
}
