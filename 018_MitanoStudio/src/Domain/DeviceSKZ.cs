/*
 * Models one device: its bus identity (DeviceInfo), its editable settings (GeneralInfo), its live
 * readings (CurrentState) and a list of archived records. Both constructors call Initialize, so
 * GeneralInfo, CurrentState and Archive are never null after construction. XML serialization
 * persists only DeviceInfo and GeneralInfo, as two child elements written and read in the same
 * order. Readings, the archive, counters and NewAddress are not saved. Through the alias above,
 * Archive holds the ArchiveItem type from the SKZV2 namespace, not the class of the same name in
 * this namespace.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.ViewModel;
using ArchiveItem = Telmevio.SKZV2.Configuration.Domain.ArchiveItem;

namespace Telmevio.SKZV110.Configuration.Domain
{
    public class DeviceSKZ : IXmlSerializable
    {
        private Rs485DeviceInfo _deviceInfo;

        protected DeviceSKZ()
        {
            // The parameterless path builds a zeroed SKZH110 info, so ReadXml has an existing
            // object to fill in.
            DeviceInfo = new Rs485DeviceInfo(0, DevicesTypes.SKZH110, new Version(), 0);
            Initialize();
        }

        public DeviceSKZ(Rs485DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
                throw new ArgumentNullException(nameof(deviceInfo));
            DeviceInfo = deviceInfo;
            Initialize();
        }

        public ushort UnblockTime { get; set; }
        public ushort BlockTime { get; set; }
        public ushort AlarmCount { get; set; }

        public Rs485DeviceInfo DeviceInfo
        {
            get => _deviceInfo;
            set
            {
                _deviceInfo = value;
                // Keeps NewAddress in step with the current address whenever DeviceInfo is
                // replaced; with no info it falls back to 127.
                NewAddress = _deviceInfo == null ? (byte)127 : _deviceInfo.Address;
            }
        }

        public CurrentState CurrentState { get; internal set; }
        public GeneralInfo GeneralInfo { get; internal set; }

        public byte NewAddress { get; set; }

        public List<ArchiveItem> Archive { get; private set; }

        public uint LastRecordIndex { get; internal set; }

        public DateTime ArchiveReadTime { get; internal set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Steps past the wrapper start element so the reader sits on the DeviceInfo child; the
            // final ReadEndElement then consumes the wrapper's end tag.
            reader.Read();
            reader.ReadStartElement(nameof(DeviceInfo));
            // Fills the existing DeviceInfo and GeneralInfo in place, so both must already exist
            // from construction.
            DeviceInfo.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadStartElement(nameof(GeneralInfo));
            GeneralInfo.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(nameof(DeviceInfo));
            DeviceInfo.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement(nameof(GeneralInfo));
            GeneralInfo.WriteXml(writer);
            writer.WriteEndElement();
        }

        private void Initialize()
        {
            GeneralInfo = new GeneralInfo();
            CurrentState = new CurrentState();
            Archive = new List<ArchiveItem>();
        }
    }
}
