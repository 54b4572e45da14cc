/*
 * Aggregates all configurable and read-back state of one RS-485 device and serializes it as one
 * XML section per part. Initialize builds every sub-object and fixed-size array up front, so
 * ReadXml fills existing objects in place instead of creating them. ReadXml and WriteXml walk the
 * same sections in the same order: device info, general info, connection properties, 12 connection
 * configurations, 8 sensor configurations, the keys, then two PGM outputs. Several sections warn
 * in a message box and carry on when their content cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Telmevio.Mitano.Configuration.Domain;
using Mitano.Enums.Devices;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano852U4.Configuration.Domain
{
    public class DeviceMITANO852UBefore4 : IXmlSerializable
    {
        public const Int32 ArchiveItemCount = 1000;

        /// <summary>
        /// Used where no device info is known: the placeholder has address 0, so the DeviceInfo
        /// setter makes NewAddress 0; SwVersion is left untouched.
        /// </summary>
        protected DeviceMITANO852UBefore4()
        {
            DeviceInfo = new Rs485DeviceInfo(0, DevicesTypes.MITANO852U, new Version(), DeviceSubclass.Unknown);
            Initialize();
        }

        public DeviceMITANO852UBefore4(Rs485DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
                throw new ArgumentNullException("deviceInfo");
            
            // Assigning through the property also copies the device address into NewAddress.
            DeviceInfo = deviceInfo;
            // SwVersion is static, so every construction through this constructor overwrites the
            // value seen by all instances; the last device constructed wins.
            SwVersion = DeviceInfo.SoftwareVersion;
            Initialize();
        }

        public static Version SwVersion { get; private set; }

        public UInt16 UnblockTime { get; set; }

        public UInt16 BlockTime { get; set; }

        public UInt16 AlarmCount { get; set; }

        private Rs485DeviceInfo _deviceInfo;
        public Rs485DeviceInfo DeviceInfo
        {
            get { return _deviceInfo; }
            // Keeps NewAddress in step with the device: it is reset to the current address
            // whenever DeviceInfo changes, or to 127 when set to null.
            set
            { 
                _deviceInfo = value;
                NewAddress = _deviceInfo == null ? (byte)127 : _deviceInfo.Address;
            }
        }

        public bool IsOrAfterV126 { get { return ((Telmevio.Mitano.Configuration.Domain.DeviceInfo)_deviceInfo).SoftwareVersion >= new Version(1, 26, 0, 0); } }

        public CurrentState CurrentState { get; internal set; }

        public GeneralInfo GeneralInfo { get; internal set; }

        public ConnectionProperties ConnectionProperties { get; internal set; }

        public ConnectionConfiguration[] ConnectionConfigurations { get; internal set; }

        public SensorConfiguration[] SensorConfigurations { get; internal set; }

        public Byte NewAddress { get; set; }

        public Key[] Keys { get; internal set; }

        public List<ArchiveItem> Archive { get; private set; }

        public Int32 LastRecordIndex { get; internal set; }
        
        public DateTime ArchiveReadTime { get; internal set; }
        
        public PgmOut PgmOut1 { get; internal set; }
        
        public PgmOut PgmOut2 { get; internal set; }

        #region IXmlSerializable Member

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Read steps past the node the reader is on so the first ReadStartElement finds
        /// DeviceInfo. Each section's start and end tags are consumed here, while the section
        /// object reads only its inner elements.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.Read();
            reader.ReadStartElement("DeviceInfo");
            DeviceInfo.ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("GeneralInfo");
            GeneralInfo.ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("ConnectionProperties");
            ConnectionProperties.ReadXml(reader);
            // The MAC address is captured from StaticMemory before ReadXml2 and assigned
            // afterwards, so the property ends up with that value and not with the file's MacAddr
            // element.
            Byte[] macAddr = StaticMemory.GetMacAddr();
            ConnectionProperties.ReadXml2(reader);
            ConnectionProperties.MacAddr = macAddr;
            reader.ReadEndElement();

            reader.ReadStartElement("ConnectionConfigurations");
            // Exactly 12 entries are required; a missing or malformed one throws, with no
            // fallback.
            for (Int32 i = 0; i < 12; i++)
            {
                reader.ReadStartElement("ConnectionConfiguration");
                ConnectionConfigurations[i].ReadXml(reader);
                reader.ReadEndElement();
            }
            reader.ReadEndElement();

            reader.ReadStartElement("SensorConfigurations");
            for (Int32 i = 0; i < 8; i++)
            {
                reader.ReadStartElement("SensorConfiguration");
                // A failed sensor read warns with the zero-based index i and continues. Fields
                // read before the failure keep their new values and the rest keep their previous
                // ones. ReadEndElement still runs.
                try
                {
                    SensorConfigurations[i].ReadXml(reader);
                }
                catch
                {
                    System.Windows.MessageBox.Show("Отсуствуют параметры 'Раздел, Индикация взятого ШС, Режим Блокировка ШС' в закладке 'Шлейфы: ШС-" + i + "'", "Ошибка при чтении параметров конфигурации");
                }
                reader.ReadEndElement();
            }
            reader.ReadEndElement();

            reader.ReadStartElement("Keys");
            for (Int32 i = 0; i < Key.Count; i++)
            {
                // The whole Key element, tags included, sits inside the try, so a file with fewer
                // keys than Key.Count warns once per missing index and those keys keep their
                // defaults.
                try
                {
                    reader.ReadStartElement("Key");
                    Keys[i].ReadXml(reader);
                    reader.ReadEndElement();
                }
                catch
                {
                    System.Windows.MessageBox.Show("В файле конфигурации количество ключей TM не соотвествует данной версией прошивки. Данные ключа TM №" + i + " будут потеряны!", "Ошибка при чтении параметров конфигурации");
                }
            }
            reader.ReadEndElement();
            
            // PgmOut1 and PgmOut2 are optional and read only as a pair; when the next node is not
            // a PgmOut1 element, both keep the objects Initialize created.
            if(reader.NodeType == XmlNodeType.Element && reader.Name == "PgmOut1")
            {
                PgmOut1 = new PgmOut();
                PgmOut2 = new PgmOut();

                reader.ReadStartElement("PgmOut1");
                PgmOut1.ReadXml(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("PgmOut2");
                PgmOut2.ReadXml(reader);
                reader.ReadEndElement();
            }
        }

        /// <summary>
        /// Writes only the inner content and leaves the enclosing element to the caller; the id
        /// attributes are ignored by ReadXml, which relies purely on element order.
        /// </summary>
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
            for (Int32 i = 0; i < 12; i++)
            {
                writer.WriteStartElement("ConnectionConfiguration");
                writer.WriteAttributeString("id", i.ToString());
                ConnectionConfigurations[i].WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteStartElement("SensorConfigurations");
            for (Int32 i = 0; i < 8; i++)
            {
                writer.WriteStartElement("SensorConfiguration");
                writer.WriteAttributeString("id", i.ToString());
                SensorConfigurations[i].WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteStartElement("Keys");
            for (Int32 i = 0; i < Key.Count; i++)
            {
                writer.WriteStartElement("Key");
                writer.WriteAttributeString("id", i.ToString());
                Keys[i].WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            // PGM outputs are always written, so files saved here always take the optional branch
            // in ReadXml.
            writer.WriteStartElement("PgmOut1");
            PgmOut1.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("PgmOut2");
            PgmOut2.WriteXml(writer);
            writer.WriteEndElement();
        }

        #endregion
        /// <summary>
        /// Builds every sub-object so ReadXml and WriteXml can index into them. Keys is sized from
        /// Key.Count at this moment, while the read and write loops use the then-current Key.Count,
        /// so the two must stay equal.
        /// </summary>
        private void Initialize()
        {
            GeneralInfo = new GeneralInfo();
            CurrentState = new CurrentState();
            ConnectionProperties = new ConnectionProperties();
            ConnectionConfigurations = new ConnectionConfiguration[12];
            for (int i = 0; i < 12; i++)
            {
                ConnectionConfigurations[i] = new ConnectionConfiguration();
            }
            SensorConfigurations = new SensorConfiguration[8];
            for (int i = 0; i < 8; i++)
            {
                SensorConfigurations[i] = new SensorConfiguration();
            }
            Keys = new Key[Key.Count];
            for (int i = 0; i < Key.Count; i++)
            {
                Keys[i] = new Key();
            }
            Archive = new List<ArchiveItem>();
            PgmOut1 = new PgmOut();
            PgmOut2 = new PgmOut();
        }

        public byte RazdelsEnabledToUse { get; set; }
    }
}
