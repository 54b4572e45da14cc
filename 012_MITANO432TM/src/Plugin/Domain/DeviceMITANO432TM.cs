using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano432Tm.Configuration.DataAccess;

namespace Telmevio.Mitano432Tm.Configuration.Domain
{
    /// <summary>
    /// Все настройки ИСТОК 432TM; сохраняется в файл конфигурации
    /// </summary>
    public class DeviceMITANO432TM : IXmlSerializable
    {
        public const int ArchiveItemCount = 1000;

        private DeviceInfo _deviceInfo;

        /// <summary>
        /// Версия прошивки подключённого прибора
        /// </summary>
        public static Version SwVersion { get; private set; }

        protected DeviceMITANO432TM()
        {
            DeviceInfo = new Rs485DeviceInfo(0, DevicesTypes.MITANO432TM, new Version(), DeviceSubclass.Unknown);
            Initialize();
        }

        public DeviceMITANO432TM(DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException(nameof(deviceInfo));
            }

            DeviceInfo = deviceInfo;
            SwVersion = deviceInfo.SoftwareVersion;
            Initialize();
        }

        public DeviceInfo DeviceInfo
        {
            get { return _deviceInfo; }
            set
            {
                _deviceInfo = value;
                NewAddress = _deviceInfo == null ? (byte)0x7F : _deviceInfo.Address;
            }
        }

        public byte NewAddress { get; set; }

        public CurrentState CurrentState { get; internal set; }

        public GeneralInfo GeneralInfo { get; internal set; }

        public ConnectionProperties ConnectionProperties { get; internal set; }

        public ConnectionConfiguration[] ConnectionConfigurations { get; internal set; }

        public Sensors Sensors { get; internal set; }

        public Key[] Keys { get; internal set; }

        public PgmOut PgmOut { get; internal set; }

        public List<Rs485DeviceConfiguration> RsDevicesConfigurations { get; internal set; }

        public List<ArchiveItem> Archive { get; private set; }

        public int LastRecordIndex { get; internal set; }

        public DateTime ArchiveReadTime { get; internal set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            reader.Read();

            reader.ReadStartElement("DeviceInfo");
            DeviceInfo.ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("GeneralInfo");
            GeneralInfo.ReadXml(reader);
            reader.ReadEndElement();

            // MAC-адрес остаётся прочитанным с прибора
            reader.ReadStartElement("ConnectionProperties");
            var macAddr = ConnectionProperties.MacAddr;
            ConnectionProperties.ReadXml(reader);
            ConnectionProperties.MacAddr = StaticMemory.GetMacAddr() ?? macAddr;
            reader.ReadEndElement();

            reader.ReadStartElement("ConnectionConfigurations");
            for (int i = 0; i < ConnectionConfiguration.Count; i++)
            {
                reader.ReadStartElement("ConnectionConfiguration");
                ConnectionConfigurations[i].ReadXml(reader);
                reader.ReadEndElement();
            }
            reader.ReadEndElement();

            reader.ReadStartElement("SensorConfigurations");
            Sensors.ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("Keys");
            for (int i = 0; i < Key.Count; i++)
            {
                reader.ReadStartElement("Key");
                Keys[i].ReadXml(reader);
                reader.ReadEndElement();
            }
            reader.ReadEndElement();

            reader.ReadStartElement("PgmOut");
            PgmOut.ReadXml(reader);
            reader.ReadEndElement();

            RsDevicesConfigurations.Clear();
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "RsDevicesConfigurations")
            {
                int count = int.Parse(reader.GetAttribute("count"));
                reader.ReadStartElement("RsDevicesConfigurations");
                for (int i = 0; i < count; ++i)
                {
                    reader.ReadStartElement("RsDeviceConfiguration");
                    RsDevicesConfigurations.Add(Rs485DeviceConfiguration.ParseXml(reader));
                    reader.ReadEndElement();
                }
                if (count > 0)
                    reader.ReadEndElement();
            }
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

            writer.WriteStartElement("SensorConfigurations");
            Sensors.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("Keys");
            for (int i = 0; i < Key.Count; i++)
            {
                writer.WriteStartElement("Key");
                writer.WriteAttributeString("id", i.ToString());
                Keys[i].WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteStartElement("PgmOut");
            PgmOut.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("RsDevicesConfigurations");
            writer.WriteAttributeString("count", RsDevicesConfigurations.Count.ToString());
            foreach (var config in RsDevicesConfigurations)
            {
                writer.WriteStartElement("RsDeviceConfiguration");
                config.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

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

            Sensors = new Sensors();
            Keys = new Key[Key.Count];
            for (int i = 0; i < Key.Count; i++)
            {
                Keys[i] = new Key();
            }

            PgmOut = new PgmOut();
            RsDevicesConfigurations = new List<Rs485DeviceConfiguration>();
            Archive = new List<ArchiveItem>();
        }
    }
}
