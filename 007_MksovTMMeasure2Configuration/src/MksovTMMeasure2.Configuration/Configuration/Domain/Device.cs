/*
 * Represents one configured device: its RS-485 identity, its settings, its live state and its read
 * archive. Both constructors run Initialize, so GeneralInfo, CurrentState and Archive exist from
 * the start. XML persistence covers only DeviceInfo and GeneralInfo, written and read in the same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.MksovTMMeasure2.Configuration.Domain
{
    public class Device : IXmlSerializable
    {
        private Rs485DeviceInfo _deviceInfo;

        protected Device()
        {
            DeviceInfo = new Rs485DeviceInfo(0, DevicesTypes.MksovTMRs, new Version(), DeviceSubclass.Unknown);
            Initialize();
        }

        public Device(Rs485DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException("deviceInfo");
            }
            DeviceInfo = deviceInfo;
            Initialize();
        }

        public Rs485DeviceInfo DeviceInfo
        {
            get { return _deviceInfo; }
            set
            {
                _deviceInfo = value;
                // Assigning DeviceInfo resets NewAddress to the new info's address, or to 127 when
                // null, so any value already placed in NewAddress is replaced on reassignment.
                NewAddress = (_deviceInfo == null) ? (byte)127 : _deviceInfo.Address;
            }
        }

        public CurrentState CurrentState { get; internal set; }

        public GeneralInfo GeneralInfo { get; internal set; }

        public byte NewAddress { get; set; }
        public List<ArchiveItem> Archive { get; private set; }

        public uint LastRecordIndex { get; internal set; }

        /// <summary>
        /// Время чтения архива.
        /// </summary>
        public DateTime ArchiveReadTime { get; internal set; }

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // The first Read moves past the device's wrapper element so the DeviceInfo start tag
            // comes next. Loading updates the existing DeviceInfo and GeneralInfo objects in
            // place, so the DeviceInfo setter does not run.
            reader.Read(); // skip first Element
            reader.ReadStartElement("DeviceInfo");
            DeviceInfo.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadStartElement("GeneralInfo");
            GeneralInfo.ReadXml(reader);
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

        #endregion

        private void Initialize()
        {
            // Both constructors call this, and ReadXml depends on GeneralInfo being non-null.
            GeneralInfo = new GeneralInfo();

            CurrentState = new CurrentState();

            Archive = new List<ArchiveItem>();
        }
    }
}
