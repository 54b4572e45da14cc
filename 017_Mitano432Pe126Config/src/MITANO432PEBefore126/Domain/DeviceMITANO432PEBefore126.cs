/*
 * Gathers every configurable part of one device (RS-485 info, general settings, connection
 * properties, connection configurations, sensor loops, keys and a PGM output) plus runtime-only
 * data such as the current state and the archive. Both constructors run Initialize, which creates
 * every child object and sizes the arrays, so ReadXml fills existing objects in place. ReadXml and
 * WriteXml walk the same fixed sequence of wrapper elements and hand each section to the child's
 * own ReadXml or WriteXml. On read, the MAC address comes from StaticMemory rather than the file,
 * a shortage of keys is reported and tolerated, and PgmOut1 is read only when present.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano432Pe126.Configuration.DataAccess;
using Telmevio.Mitano432Pe126;
using Mitano.Enums.Devices;

namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
    /// <summary>
    /// Only the sections handled by WriteXml are persisted; CurrentState, Archive, LastRecordIndex,
    /// ArchiveReadTime, NewAddress, UnblockTime, BlockTime and AlarmCount are not written to the
    /// XML.
    /// </summary>
    public class DeviceMITANO432PEBefore126 : IXmlSerializable
    {
        #region Константы

        // Archive
           
        /// <summary>
        ///     Количество записей в архиве.
        /// </summary>
        public const Int32 ArchiveItemCount = 1000;

        #endregion

        #region Поля

        /// <summary>
        /// Backing field for DeviceInfo; the property setter also updates NewAddress, so changes
        /// should go through the property.
        /// </summary>
        Rs485DeviceInfo _deviceInfo;

        #endregion

        #region Конструкторы

        /// <summary>
        ///    Конструктор для XmlSerialization без параметров. 
        /// </summary>
        protected DeviceMITANO432PEBefore126()
        {
            // set device info and  default param
            this.DeviceInfo = new Rs485DeviceInfo(0, DevicesTypes.MITANO432, new Version(), DeviceSubclass.Unknown);  // For XmlProcessor and DevicesControlTest

            // Set Some default Params
            Initialize();
        }

        /// <summary>
        /// Requires non-null device info; its Address becomes the initial NewAddress through the
        /// DeviceInfo setter.
        /// </summary>
        public DeviceMITANO432PEBefore126(Rs485DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException("deviceInfo");
            }

            // set device info and  default param
            this.DeviceInfo = deviceInfo;  // DeviceInfo have own private field


            // Set Some default Params
            Initialize();
        }

        #endregion
        

        /// <summary>
        ///     Общие параметры.
        /// </summary>
        public UInt16 UnblockTime { get; set; }

        /// <summary>
        ///     Общие параметры.
        /// </summary>
        public UInt16 BlockTime { get; set; }

        public UInt16 AlarmCount { get; set; }

        /// <summary>
        ///     Информация о подключенных устройствах.
        /// </summary>
        public Rs485DeviceInfo DeviceInfo
        {
            get
            {
                return _deviceInfo;
            }
            set
            {
                _deviceInfo = value;
                // Keeps NewAddress in step with the device info: it copies the device's current
                // address, or uses 127 when the info is null.
                this.NewAddress = this._deviceInfo == null ? (byte)127 : this._deviceInfo.Address;
            }

        }

        /// <summary>
        ///     Текущее состояние.
        /// </summary>
        public CurrentState CurrentState { get; internal set; }

        /// <summary>
        ///     Общие параметры.
        /// </summary>
        public GeneralInfo GeneralInfo { get; internal set; }

        /// <summary>
        ///     Параметры подключения к серверу.
        /// </summary>
        public ConnectionProperties ConnectionProperties { get; internal set; }

        /// <summary>
        ///     Параметры конфигурации подключения.
        /// </summary>
        public ConnectionConfiguration[] ConnectionConfigurations { get; internal set; }

        /// <summary>
        ///     Настройка ШС.
        /// </summary>
        public Sensors Sensors { get; internal set; }

        /// <summary>
        ///     Новый адрес устройства.
        /// </summary>
        public byte NewAddress { get; set; }

        /// <summary>
        ///     Ключи ТМ.
        /// </summary>
        public Key[] Keys { get; internal set; }

        /// <summary>
        ///     Архив
        /// </summary>
        public List<ArchiveItem> Archive { get; private set; }

        /// <summary>
        ///     Последний индекс в архиве.
        /// </summary>
        public int LastRecordIndex { get; internal set; }

        /// <summary>
        ///     Время чтении архива.
        /// </summary>
        public DateTime ArchiveReadTime { get; internal set; }

        /// <summary>
        ///      не удаляй,  нужен в функции SetNewDeviceAddress для банального сравнения с expectedMacAddr
        ///      cюда будем собирать настоящий MacAddr
        /// </summary>
        public byte[] oldMacAddr { get; private set; }

        public PgmOut PgmOut1 { get; internal set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// The first Read steps off the current node, so the reader must start on the element
        /// wrapping this object. Sections must then appear in this order: DeviceInfo, GeneralInfo,
        /// ConnectionProperties, ConnectionConfigurations, SensorConfigurations, Keys, and
        /// optionally PgmOut1.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.Read();

            /////////////////////
            // <DeviceInfo>
            /////////////////////
            reader.ReadStartElement("DeviceInfo");

            // Fills the existing DeviceInfo object without calling the property setter, so
            // NewAddress keeps the value it got at construction.
            this.DeviceInfo.ReadXml(reader);

            reader.ReadEndElement();

            /////////////////////
            // <GeneralInfo>
            /////////////////////
            reader.ReadStartElement("GeneralInfo");

            this.GeneralInfo.ReadXml(reader);
            
            reader.ReadEndElement();

            /////////////////////
            // <ConnectionProperties>
            /////////////////////
            reader.ReadStartElement("ConnectionProperties");

            // ReadXml and ReadXml2 run back to back because ConnectionProperties splits its
            // elements between them, and both must run inside the same ConnectionProperties
            // element.
            this.ConnectionProperties.ReadXml(reader);

            // Дополнительные параметры конфигурации LAN

            // BackUp

            byte[] macAddrBackUp = StaticMemory.GetMacAddr(); // здесь МАС из памяти
            // The MAC from StaticMemory is captured before ReadXml2 and assigned after it, so the
            // property ends up holding the in-memory MAC whatever the file contains.
            this.ConnectionProperties.ReadXml2(reader);
            this.ConnectionProperties.MacAddr = macAddrBackUp; // Присвоил уже после ReadXml - это changing - это как бы header так что просто перезаписали 

            reader.ReadEndElement();

            /////////////////////
            // <ConnectionConfigurations>
            /////////////////////
            reader.ReadStartElement("ConnectionConfigurations");

            // Exactly ConnectionConfiguration.Count child elements are expected; the id attribute
            // written by WriteXml is not checked on read, so entries are matched by position only.
            for (int i = 0; i < ConnectionConfiguration.Count; i++)
            {
                reader.ReadStartElement("ConnectionConfiguration");
                this.ConnectionConfigurations[i].ReadXml(reader);
                reader.ReadEndElement();
            }

            reader.ReadEndElement();

            /////////////////////
            // <SensorConfigurations>
            /////////////////////
            reader.ReadStartElement("SensorConfigurations");

            this.Sensors.ReadXml(reader);

            reader.ReadEndElement();

            /////////////////////
            // <Keys>
            /////////////////////
            reader.ReadStartElement("Keys");

            // Each key is read in its own try block. When the file has fewer keys than Key.Count,
            // ReadStartElement("Key") throws on the closing Keys tag without moving the reader, so
            // each missing index shows a dialog and keeps its default Key. For example, 20 keys in
            // the file with Count at 25 give five dialogs, for indexes 20 to 24, and the closing
            // Keys tag is then consumed below.
            for (int i = 0; i < Telmevio.Mitano432Pe126.Configuration.Domain.Key.Count; i++)
            {
                try
                {
                    reader.ReadStartElement("Key");
                    this.Keys[i].ReadXml(reader);
                    reader.ReadEndElement();
                }
                catch   // Опасное место!!! Делаю ради того чтобы с предыдушего сверить остальное если ключей TM в открытом конфиг файле стало меньше чем нужно!!! 
                {
                    MessageBox.Show("В файле конфигурации количество ключей TM не соотвествует данной версией прошивки." +
                                    " Данные ключа TM №" + i + " будут потеряны!",
                                    "Ошибка при чтении параметров конфигурации");
                }
            }

            reader.ReadEndElement();

            // PgmOut1 is optional on read. If the next element isn't PgmOut1, the existing object
            // is kept unchanged; if it is, a fresh PgmOut replaces it before its content is read.
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "PgmOut1")
            {
                this.SetIsOrAfter1P25();
                reader.ReadStartElement("PgmOut1");
                PgmOut1.ReadXml(reader);
                reader.ReadEndElement();
            }
        }

        /// <summary>
        /// Writes the sections in the order ReadXml expects and always includes PgmOut1, so a file
        /// written here passes the optional-section check when read back. Each
        /// ConnectionConfiguration and Key element gets its array index as an id attribute.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            /////////////////////
            // <DeviceInfo>
            /////////////////////
            writer.WriteStartElement("DeviceInfo");
            this.DeviceInfo.WriteXml(writer);
            writer.WriteEndElement();

            /////////////////////
            // <GeneralInfo>
            /////////////////////
            writer.WriteStartElement("GeneralInfo");
            this.GeneralInfo.WriteXml(writer);
            writer.WriteEndElement();

            /////////////////////
            // <ConnectionProperties>
            /////////////////////
            writer.WriteStartElement("ConnectionProperties");
            this.ConnectionProperties.WriteXml(writer);
            writer.WriteEndElement();

            /////////////////////
            // <ConnectionConfigurations>
            /////////////////////
            writer.WriteStartElement("ConnectionConfigurations");

            for (int i = 0; i < ConnectionConfiguration.Count; i++)
            {
                writer.WriteStartElement("ConnectionConfiguration");
                writer.WriteAttributeString("id", i.ToString());
                this.ConnectionConfigurations[i].WriteXml(writer);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            /////////////////////
            // <SensorConfigurations>
            /////////////////////
            writer.WriteStartElement("SensorConfigurations");
            this.Sensors.WriteXml(writer);
            writer.WriteEndElement();

            /////////////////////
            // <Keys>
            /////////////////////
            writer.WriteStartElement("Keys");

            for (int i = 0; i < Telmevio.Mitano432Pe126.Configuration.Domain.Key.Count; i++)
            {
                writer.WriteStartElement("Key");
                writer.WriteAttributeString("id", i.ToString());
                this.Keys[i].WriteXml(writer);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            /////////////////////
            // <PgmOut1>
            /////////////////////
            writer.WriteStartElement("PgmOut1");
            PgmOut1.WriteXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        ///     Инициализация параметров по умолчанию.
        /// </summary>
        private void Initialize()
        {
            this.GeneralInfo = new GeneralInfo();

            this.CurrentState = new CurrentState();

            this.ConnectionProperties = new ConnectionProperties();

            this.ConnectionConfigurations = new ConnectionConfiguration[ConnectionConfiguration.Count];
            for (int i = 0; i < ConnectionConfiguration.Count; i++)
            {
                this.ConnectionConfigurations[i] = new ConnectionConfiguration();
            }

            this.Sensors = new Sensors();
            for (int i = 0; i < SensorConfiguration.Count; i++)
            {
                this.Sensors.SensorConfigurations[i] = new SensorConfiguration();
            }

            // Key.Count is a static field that can be reassigned. The array takes its value now,
            // while ReadXml and WriteXml read it again in their loops, so it must not change after
            // a device is created.
            this.Keys = new Key[Telmevio.Mitano432Pe126.Configuration.Domain.Key.Count];
            for (int i = 0; i < Telmevio.Mitano432Pe126.Configuration.Domain.Key.Count; i++)
            {
                this.Keys[i] = new Key();
            }

            // The archive starts empty and is not part of the XML.
            this.Archive = new List<ArchiveItem>();

            this.PgmOut1 = new PgmOut();
        }

        /// <summary>
        /// Called only when the file contains a PgmOut1 element, so that element's content is read
        /// into a fresh PgmOut.
        /// </summary>
        private void SetIsOrAfter1P25() // для выходов 
        {
            this.PgmOut1 = new PgmOut();
        }
        public byte RazdelsEnabledToUse { get; set; }
    }
}
