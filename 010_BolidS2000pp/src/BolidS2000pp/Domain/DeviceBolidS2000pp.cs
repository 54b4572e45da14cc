/*
 * Aggregates one device's configuration: device info, general limits, current state, zone and
 * section status arrays, and the event archive. Initialize gives every collection an empty value,
 * so neither constructor leaves them null. Only DeviceInfo and GeneralInfo pass through the XML
 * methods, each in its own element. ReadXml expects them in the order WriteXml produces.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.BolidS2000pp.Configuration.Domain
{
    public class DeviceBolidS2000pp : IXmlSerializable
    {
        /// <summary>
        /// Builds a default Rs485DeviceInfo for the BolidS2000PP type, so DeviceInfo is set before
        /// the XML methods use it.
        /// </summary>
        protected DeviceBolidS2000pp()
        {
            DeviceInfo = new Rs485DeviceInfo(0, DevicesTypes.BolidS2000PP, new Version(), DeviceSubclass.Unknown);
            Initialize();
        }

        public DeviceBolidS2000pp(DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
                throw new ArgumentNullException(nameof(deviceInfo));
            DeviceInfo = deviceInfo;
            Initialize();
        }

        public ushort UnblockTime { get; set; }
        public ushort BlockTime { get; set; }
        public ushort AlarmCount { get; set; }
        private DeviceInfo _deviceInfo;

        public DeviceInfo DeviceInfo
        {
            get { return _deviceInfo; }
            // Keeps NewAddress in step with the assigned info: null gives 0x7F, otherwise the
            // info's Address. A later edit of NewAddress does not change DeviceInfo.
            set
            {
                _deviceInfo = value;
                NewAddress = _deviceInfo == null ? (byte) 0x7F : _deviceInfo.Address;
            }
        }

        public CurrentState CurrentState { get; internal set; }
        public GeneralInfo GeneralInfo { get; internal set; }

        public ZoneConfiguration[] ZonesConfigurations { get; internal set; }
        public SectionConfiguration[] SectionsConfigurations { get; internal set; }

        public byte NewAddress { get; set; }
        public List<ArchiveItem> Archive { get; private set; }

        public UInt32 LastRecordIndex { get; internal set; }
        public DateTime ArchiveReadTime { get; internal set; }

        #region Implementation of IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Moves past the node the reader is on, then reads the DeviceInfo and GeneralInfo
            // elements in that order and consumes the enclosing end tag.
            reader.Read();
            reader.ReadStartElement("DeviceInfo");
            DeviceInfo.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadStartElement("GeneralInfo");
            GeneralInfo.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // Writes only DeviceInfo and GeneralInfo. State, zones, sections and the archive are
            // not persisted.
            writer.WriteStartElement("DeviceInfo");
            DeviceInfo.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("GeneralInfo");
            GeneralInfo.WriteXml(writer);
            writer.WriteEndElement();
        }

        #endregion

        private void Initialize()
        {
            GeneralInfo = new GeneralInfo();
            CurrentState = new CurrentState();
            Archive = new List<ArchiveItem>();
            // Empty arrays rather than null, so loops and bindings see zero zones and sections
            // until they are set.
            ZonesConfigurations = new ZoneConfiguration[0];
            SectionsConfigurations = new SectionConfiguration[0];
        }
    }

    /// <summary>
    /// Number is zero-based and Status holds event codes. The debugger display reads Status[0] and
    /// Status[1].
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Number={Number} Status=[{Status[0]},{Status[1]}]")]
    public class SectionConfiguration
    {
        public SectionConfiguration(int number, byte[] status)
        {
            Number = number;
            Status = status;
        }

        public int Number { get; }
        public byte[] Status { get; set; }
    }

    /// <summary>
    /// Same shape as SectionConfiguration. ZoneConfigurationViewModel shows Number + 1 and maps the
    /// Status bytes through BolidEventTable.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Number={Number} Status=[{Status[0]},{Status[1]}]")]
    public class ZoneConfiguration
    {
        public ZoneConfiguration(int number, byte[] status)
        {
            Number = number;
            Status = status;
        }

        public int Number { get; }
        public byte[] Status { get; set; }
    }
}
