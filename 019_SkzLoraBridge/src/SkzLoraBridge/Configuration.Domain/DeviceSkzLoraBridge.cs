/*
 * Combines device identity, general settings, live state and the measurement archive for one
 * bridge. Both constructors route through Initialize, so every instance starts with both RS485
 * ports disabled, an empty state and an empty archive. XML persistence covers only DeviceInfo and
 * GeneralInfo, each inside its own named element; CurrentState and Archive are runtime data only.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using MitanoDeviceInfo = Telmevio.Mitano.Configuration.Domain.DeviceInfo;

namespace Telmevio.SkzLoraBridge.Configuration.Domain
{
    public class DeviceSkzLoraBridge : IXmlSerializable
    {
        private Rs485DeviceInfo _deviceInfo;
        
        #region .ctor

        protected DeviceSkzLoraBridge()
        {
            // Builds placeholder device info for the parameterless path, before Initialize fills
            // the rest.
            DeviceInfo = new Rs485DeviceInfo(0, DevicesTypes.SkzLoraBridge, new Version(), DeviceSubclass.Unknown);
            Initialize();
        }

        public DeviceSkzLoraBridge(Rs485DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo ?? throw new ArgumentNullException(nameof(deviceInfo));
            Initialize();
        }

        #endregion

        public Rs485DeviceInfo DeviceInfo {
            get => _deviceInfo;
            set
            {
                _deviceInfo = value;
                // Assigning DeviceInfo overwrites any edited NewAddress with the new info's
                // Address, or with 127 when the info is null.
                NewAddress = _deviceInfo == null ? (byte)127 : _deviceInfo.Address;
            }
        }

        public CurrentState CurrentState { get; internal set; }

        public GeneralInfo GeneralInfo { get; internal set; }

        public byte NewAddress { get; set; }

        public List<ArchiveItem> Archive { get; private set; }

        public uint LastRecordIndex { get; internal set; }

        public DateTime ArchiveReadTime { get; internal set; }

        #region IXmlSerializable Member

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader)
        {
            // Steps past the start tag of the wrapping element before the named children are read.
            // ReadEndElement at the end then consumes the matching close tag.
            reader.Read();

            reader.ReadStartElement("DeviceInfo");
            ((MitanoDeviceInfo)DeviceInfo).ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("GeneralInfo");
            // GeneralInfo must already exist, which Initialize guarantees; only the fields that
            // GeneralInfo.ReadXml handles are replaced.
            GeneralInfo.ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("DeviceInfo");
            ((MitanoDeviceInfo)DeviceInfo).WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("GeneralInfo");
            GeneralInfo.WriteXml(writer);
            writer.WriteEndElement();
        }

        #endregion

        private void Initialize()
        {
            // Ports 2 and 3 start as Rs485DisabledConfig, so their IsEnabled is false until
            // another config is assigned.
            GeneralInfo = new GeneralInfo { Rs485Config2 = new Domain.Rs485.Rs485DisabledConfig(), Rs485Config3 = new Domain.Rs485.Rs485DisabledConfig() };
            CurrentState = new CurrentState();
            Archive = new List<ArchiveItem>();
        }
    }
}
