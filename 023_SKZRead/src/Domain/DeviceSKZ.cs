/*
 * Gathers what is held about one device: its RS-485 identity, general settings, current state and
 * archive records. Both constructors run Initialize, so GeneralInfo, CurrentState and Archive are
 * never null after construction. XML serialization covers only DeviceInfo and GeneralInfo, read in
 * the same order they are written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.SKZV2.Configuration.DataAccess;

namespace Telmevio.SKZV2.Configuration.Domain
{
    public class DeviceSKZ : IXmlSerializable
    {
        private Rs485DeviceInfo _deviceInfo;

        /// <summary>
        /// Parameterless constructor for serialization; it gives default device info with address 0
        /// and type SKZH120, so ReadXml has instances to fill.
        /// </summary>
        protected DeviceSKZ()
        {
            DeviceInfo = new Rs485DeviceInfo(0, DevicesTypes.SKZH120, new Version(), DeviceSubclass.Unknown);
            Initialize();
        }

        public DeviceSKZ(Rs485DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException("deviceInfo");
            }
            DeviceInfo = deviceInfo;

            Initialize();
        }

        public ushort UnblockTime { get; set; }

        public ushort BlockTime { get; set; }

        public ushort AlarmCount { get; set; }

        /// <summary>
        /// Информация об устройстве.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public Rs485DeviceInfo DeviceInfo
        {
            get { return _deviceInfo; }
            set
            {
                _deviceInfo = value;
                // NewAddress follows each assignment of DeviceInfo and falls back to 127 when it
                // is null; later changes to NewAddress do not touch DeviceInfo.
                NewAddress = _deviceInfo == null ? (byte)127 : _deviceInfo.Address;
            }
        }

        /// <summary>
        /// Текущее состояние СКЗ.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public CurrentState CurrentState { get; internal set; }

        public GeneralInfo GeneralInfo { get; internal set; }

        public byte NewAddress { get; set; }

        public List<ArchiveItem> Archive { get; private set; }

        public uint LastRecordIndex { get; internal set; }

        public DateTime ArchiveReadTime { get; internal set; }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Steps past the wrapper start element the reader is positioned on; the final
            // ReadEndElement consumes that wrapper's end tag.
            reader.Read();
            reader.ReadStartElement("DeviceInfo");
            // Fills the existing DeviceInfo and GeneralInfo objects in place, which is why the
            // constructors must create them first.
            DeviceInfo.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadStartElement("GeneralInfo");
            GeneralInfo.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadEndElement();
        }

        /// <summary>
        /// The wrapper element itself is written by the serializer, so only the two child elements
        /// are emitted here.
        /// </summary>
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
            GeneralInfo = new GeneralInfo();
            CurrentState = new CurrentState();
            Archive = new List<ArchiveItem>();
        }
    }
}
