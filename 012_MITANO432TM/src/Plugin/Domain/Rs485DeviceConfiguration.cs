using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Mitano.Enums.Devices;

namespace Telmevio.Mitano432Tm.Configuration.Domain
{
    /// <summary>
    /// Ведомый прибор на линии RS-485 (таблица интеграции)
    /// </summary>
    public class Rs485DeviceConfiguration : IXmlSerializable
    {
        public const int MaxCount = 32;

        public Rs485DeviceConfiguration(byte addressRs485, bool isUsing, DevicesTypes type, ushort deviceNumber, bool isThisDevice = false)
        {
            AddressRs485 = addressRs485;
            IsUsing = isUsing;
            Type = type;
            DeviceNumber = deviceNumber;
            IsThisDevice = isThisDevice;
        }

        protected Rs485DeviceConfiguration()
        {
        }

        public byte AddressRs485 { get; set; }

        public bool IsUsing { get; set; }

        public DevicesTypes Type { get; set; }

        public ushort DeviceNumber { get; set; }

        public bool IsThisDevice { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            AddressRs485 = byte.Parse(reader.ReadElementString("AddressRs485"));
            IsUsing = bool.Parse(reader.ReadElementString("IsUsing"));
            DevicesTypes type;
            Type = Enum.TryParse(reader.ReadElementString("Type"), out type) ? type : DevicesTypes.Unknown;
            DeviceNumber = ushort.Parse(reader.ReadElementString("DeviceNumber"));
            IsThisDevice = bool.Parse(reader.ReadElementString("IsThisDevice"));
        }

        public static Rs485DeviceConfiguration ParseXml(XmlReader reader)
        {
            var result = new Rs485DeviceConfiguration();
            result.ReadXml(reader);
            return result;
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("AddressRs485", AddressRs485.ToString());
            writer.WriteElementString("IsUsing", IsUsing.ToString());
            writer.WriteElementString("Type", Type.ToString());
            writer.WriteElementString("DeviceNumber", DeviceNumber.ToString());
            writer.WriteElementString("IsThisDevice", IsThisDevice.ToString());
        }
    }
}
