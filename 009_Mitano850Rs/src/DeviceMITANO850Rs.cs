/*
 * Holds the whole configuration of one device and converts it to and from XML. Each section
 * handles its own XML through its ReadXml/WriteXml, called in a fixed order: DeviceInfo,
 * GeneralInfo, SensorsGeneralInfo, Keys, then the two PgmOut outputs. Both constructors run
 * Initialize, so every section object exists before ReadXml fills it in place. Reading tolerates a
 * key count that differs from Key.Count and files without PgmOut elements, showing message boxes
 * instead of failing. Writing always emits every section.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Telmevio.Mitano850Rs.Configuration.Domain
{
    using Telmevio.Mitano.Configuration.Domain;

    public class DeviceMITANO850Rs : IXmlSerializable
    {
        public const int ArchiveItemCount = 1000;

        /// <summary>
        /// Static, so it is shared by all instances. Only the public constructor sets it, so it
        /// reflects the DeviceInfo of the last instance built that way.
        /// </summary>
        public static Version SwVersion { get; private set; }

        /// <summary>
        /// Gets or sets the unblock time.
        /// </summary>
        public ushort UnblockTime { get; set; }

        /// <summary>
        /// Gets or sets the block time.
        /// </summary>
        public ushort BlockTime { get; set; }

        /// <summary>
        /// Gets or sets the alarm count.
        /// </summary>
        public ushort AlarmCount { get; set; }

        private DeviceInfo _deviceInfo;

        /// <summary>
        /// Gets or sets the device info.
        /// </summary>
        public DeviceInfo DeviceInfo
        {
            get
            {
                return _deviceInfo;
            }
            set
            {
                _deviceInfo = value;
                // NewAddress follows every assignment of DeviceInfo: a DeviceInfo with Address 5
                // sets it to 5, and null sets it to 0x7F. A later direct assignment to NewAddress
                // stands until DeviceInfo is set again.
                this.NewAddress = _deviceInfo == null ? (byte)0x7F : _deviceInfo.Address;
            }
        }

        /// <summary>
        /// Gets the current state.
        /// </summary>
        public CurrentState CurrentState { get; internal set; }

        /// <summary>
        /// Gets the device parameters.
        /// </summary>
        public GeneralInfo GeneralInfo { get; internal set; }

        /// <summary>
        /// Gets the inputs information.
        /// </summary>
        public SensorsGeneralInfo SensorsInfo { get; internal set; }

        /// <summary>
        /// Gets the new address.
        /// </summary>
        public byte NewAddress { get; set; }

        /// <summary>
        /// Gets the keys.
        /// </summary>
        public Key[] Keys { get; internal set; }


        /// <summary>
        /// Gets the archive.
        /// </summary>
        public List<ArchiveItem> Archive { get; private set; }

        /// <summary>
        /// Gets or sets the index of the last record.
        /// </summary>
        public int LastRecordIndex { get; internal set; }

        /// <summary>
        /// Gets or sets the archive read time.
        /// </summary>
        public DateTime ArchiveReadTime { get; internal set; }


        public byte[] OldMacAddr { get; private set; }

        /// <summary>
        /// Gets the output 1.
        /// </summary>
        public PgmOut PgmOut1 { get; internal set; }

        /// <summary>
        /// Gets the output 2.
        /// </summary>
        public PgmOut PgmOut2 { get; internal set; }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="DeviceMITANO850Rs"/>.
        /// </summary>
        protected DeviceMITANO850Rs()
        {
            // Goes through the DeviceInfo setter so NewAddress is derived from this default;
            // SwVersion is left untouched here.
            this.DeviceInfo = new Rs485DeviceInfo(0, global::Mitano.Enums.Devices.DevicesTypes.MITANO850Rs, new System.Version(), global::Mitano.Enums.Devices.DeviceSubclass.Unknown);
            this.Initialize();
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="DeviceMITANO850Rs"/>.
        /// </summary>
        public DeviceMITANO850Rs(DeviceInfo deviceInfo)
        {
            // Checked up front because the SwVersion line below dereferences the argument, while
            // the setter itself accepts null.
            if (deviceInfo == null)
            {
                throw new ArgumentNullException("deviceInfo");
            }

            this.DeviceInfo = deviceInfo;

            SwVersion = this.DeviceInfo.SoftwareVersion;

            this.Initialize();
        }


        #region IXmlSerializable

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {            
            // Steps past the node the reader starts on, which is the wrapping start tag when this
            // object is the element being read, so the DeviceInfo start element comes next.
            reader.Read();

            reader.ReadStartElement("DeviceInfo");
            this.DeviceInfo.ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("GeneralInfo");
            this.GeneralInfo.ReadXml(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("SensorsGeneralInfo");
            this.SensorsInfo.ReadXml(reader);
            reader.ReadEndElement();

            // Reads up to Key.Count Key elements into the existing Keys array. A failure on one
            // key shows a warning and leaves that key as it was. With Key.Count 25, a file holding
            // 20 keys raises five warnings, for indexes 20 to 24.
            reader.ReadStartElement("Keys");
            for (int i = 0; i < Key.Count; i++)
            {
                try
                {
                    reader.ReadStartElement("Key");
                    this.Keys[i].ReadXml(reader);
                    reader.ReadEndElement();
                }
                catch
                {
                    System.Windows.MessageBox.Show("В файле конфигурации количество ключей TM не соотвествует данной версией прошивки. Данные ключа TM №" + i.ToString() + " будут потеряны!", "Ошибка при чтении параметров конфигурации");
                }
            }
            // Key elements beyond Key.Count get a single warning and are then skipped one by one,
            // so ReadEndElement can close Keys. A file with 30 keys loses the last 5.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.Name == "Key")
            {
                System.Windows.MessageBox.Show("В файле конфигурации количество ключей TM не соотвествует данной версией прошивки. Лишние ключи TM будут пропущены!", "Ошибка при чтении параметров конфигурации");
            }
            while (reader.MoveToContent() == XmlNodeType.Element && reader.Name == "Key")
            {
                reader.Skip();
            }
            reader.ReadEndElement();

            // PgmOut elements are optional. When they are absent, the outputs created by
            // Initialize remain. When present, fresh objects are filled, and PgmOut2 must follow
            // PgmOut1.
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "PgmOut1")
            {
                this.PgmOut1 = new PgmOut();
                this.PgmOut2 = new PgmOut();

                reader.ReadStartElement("PgmOut1");
                this.PgmOut1.ReadXml(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("PgmOut2");
                this.PgmOut2.ReadXml(reader);
                reader.ReadEndElement();
            }
        }

        /// <summary>
        /// Writes sections in the order ReadXml consumes them. Unlike reading, both PgmOut elements
        /// are always written, so PgmOut1 and PgmOut2 must not be null.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("DeviceInfo");
            this.DeviceInfo.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("GeneralInfo");
            this.GeneralInfo.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("SensorsGeneralInfo");
            this.SensorsInfo.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("Keys");
            for (int i = 0; i < Key.Count; i++)
            {
                writer.WriteStartElement("Key");
                // ReadXml does not check this attribute and relies on element order alone.
                writer.WriteAttributeString("id", i.ToString());
                this.Keys[i].WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            // новый пункт
            writer.WriteStartElement("PgmOut1");
            this.PgmOut1.WriteXml(writer);
            writer.WriteEndElement();

            // новый пункт
            writer.WriteStartElement("PgmOut2");
            this.PgmOut2.WriteXml(writer);
            writer.WriteEndElement();
        }

        #endregion

        /// <summary>
        /// Creates every section with default values. Keys is sized from the static Key.Count at
        /// this moment, and ReadXml and WriteXml index it up to the then-current Key.Count.
        /// </summary>
        private void Initialize()
        {
            this.GeneralInfo = new GeneralInfo();
            this.SensorsInfo = new SensorsGeneralInfo();
            this.CurrentState = new CurrentState();

            this.Keys = new Key[Key.Count];
            for (int i = 0; i < Key.Count; i++)
            {
                this.Keys[i] = new Key();
            }
            this.Archive = new List<ArchiveItem>();

            this.PgmOut1 = new PgmOut();
            this.PgmOut2 = new PgmOut();
        }

        public byte RazdelsEnabledToUse { get; set; }
    }
}
