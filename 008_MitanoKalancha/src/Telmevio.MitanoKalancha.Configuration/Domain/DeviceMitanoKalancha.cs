/*
 * Holds the whole editable configuration of one device and round-trips it to XML through
 * IXmlSerializable. Both constructors call Initialize, which creates every sub-object and fills
 * the fixed-size arrays, so ReadXml can load each section into existing instances instead of
 * allocating them. WriteXml emits the sections in one fixed order, and ReadXml consumes them in
 * that same order, matching repeated elements by position only. Later sections tolerate some gaps:
 * missing sensor or key data, surplus keys, absent output sections and a broken device list
 * produce message boxes instead of aborting the load. SwVersion is static, so every instance sees
 * the version of the most recently constructed device.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.MitanoKalancha.Configuration.DataAccess;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.ViewModel;
using System.Windows;

namespace Telmevio.MitanoKalancha.Configuration.Domain
{
    /// <summary>
    /// Устройство Исток-Каланча
    /// </summary>
    public class DeviceMitanoKalancha : IXmlSerializable
    {
        #region Config
        /// <summary>
        /// Количество записей в архиве
        /// </summary>
        public const int ArchiveItemCount = 1024;
        #endregion
        #region Fields
        /// <summary>
        /// Поле свойства "Информация об устройстве"
        /// </summary>
        private DeviceInfo _deviceInfo;
        #endregion
        #region Constructors
        /// <summary>
        /// Конструктор
        /// </summary>
        protected DeviceMitanoKalancha()
        {
            // Assigning through the property makes NewAddress follow the placeholder address 0;
            // this constructor does not touch SwVersion.
            DeviceInfo = new Rs485DeviceInfo(0, DevicesTypes.MitanoKalancha, new Version(), DeviceSubclass.Unknown);
            Initialize();
        }
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="deviceInfo">Информация об устройстве</param>
        public DeviceMitanoKalancha(DeviceInfo deviceInfo)
        {
            // Rejecting null up front gives an ArgumentNullException instead of a failure on the
            // SoftwareVersion read two lines below.
            if (deviceInfo == null)
            {
                throw new ArgumentNullException("deviceInfo");
            }
            DeviceInfo = deviceInfo;
            // SwVersion is static, so creating a second device overwrites the version seen through
            // every existing instance.
            SwVersion = DeviceInfo.SoftwareVersion;
            Initialize();
        }
        #endregion
        #region Properties
        /// <summary>
        /// Версия ПО прибора
        /// </summary>
        public static Version SwVersion { get; private set; }
        /// Время автоматической разблокировки ШС 
        public ushort UnblockTime
        {
            // UnblockTime, BlockTime and AlarmCount are neither written by WriteXml nor read by
            // ReadXml, so their values are lost across a save and load.
            get;
            set;
        }
        /// Таймаут нарушений ШС перед блокировкой
        public ushort BlockTime
        {
            get;
            set;
        }
        /// Количество срабатываний ШС перед блокировкой 
        public ushort AlarmCount
        {
            get;
            set;
        }
        /// <summary>
        /// Информация об устройстве
        /// </summary>
        public DeviceInfo DeviceInfo
        {
            get
            {
                return _deviceInfo;
            }
            set
            {
                // Each assignment resets NewAddress and discards any address set earlier: a
                // DeviceInfo with address 5 gives NewAddress 5, and null gives 127.
                _deviceInfo = value;
                NewAddress = _deviceInfo == null ? (byte)127 : _deviceInfo.Address;
            }
        }
        /// <summary>
        /// Версия ПО прибора равна или выше 1.26.0.0
        /// </summary>
        public bool IsOrAfterV126 => _deviceInfo.SoftwareVersion >= new Version(1, 26, 0, 0);
        /// <summary>
        /// Текущее состояние устройства
        /// </summary>
        // Not readonly due to serialization
        public CurrentState CurrentState { get; internal set; }
        /// <summary>
        /// Информация об устройстве
        /// </summary>
        // Not readonly due to serialization
        public GeneralInfo GeneralInfo { get; internal set; }
        /// <summary>
        /// Свойства соединений
        /// </summary>
        // Not readonly due to serialization
        public ConnectionProperties ConnectionProperties { get; internal set; }
        /// <summary>
        /// Конфигурации соединений
        /// </summary>

        // Not readonly due to serialization
        public ConnectionConfiguration[] ConnectionConfigurations { get; internal set; }
        /// <summary>
        /// Программирование ШС
        /// </summary>
        public SensorConfiguration[] SensorConfigurations { get; internal set; }
        /// <summary>
        /// Программирование ДУ
        /// </summary>
        public List<Rs485DeviceConfiguration> RsDevicesConfigurations { get; internal set; }
        /// <summary>
        /// Адрес устройства
        /// </summary>
        public byte Address => _deviceInfo.Address;
        /// <summary>
        /// Новый адрес устройства
        /// </summary>
        public byte NewAddress
        {
            // NewAddress starts equal to Address through the DeviceInfo setter and can then change
            // on its own; changing it does not alter DeviceInfo.Address.
            get;
            set;
        }
        /// <summary>
        /// Конфигурации ключей
        /// </summary>
        // Not readonly due to serialization
        public Key[] Keys { get; internal set; }
        /// <summary>
        /// Архив
        /// </summary>
        public List<ArchiveItem> Archive { get; private set; }
        /// <summary>
        /// Индекс последней записи архива
        /// </summary>
        public int LastRecordIndex { get; internal set; }
        /// <summary>
        /// Время последнего чтения архива
        /// </summary>
        public DateTime ArchiveReadTime { get; internal set; }
        /// <summary>
        /// Программирование выхода 1
        /// </summary>
        public PgmOut PgmOut1 { get; internal set; }
        /// <summary>
        /// Программирование выхода 2
        /// </summary>
        public PgmOut PgmOut2 { get; internal set; }
        #endregion
        #region IXmlSerializable Members
        /// <summary>Schema проперти, не используется</summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            // Null is the value IXmlSerializable expects when a type provides no schema.
            return null;
        }
        /// <summary>Чтение из Xml</summary>
        /// <param name="reader">XmlReader</param>
        public void ReadXml(XmlReader reader)
        {
            // Steps off the current node, which is the enclosing element's start tag when
            // XmlSerializer calls this, so that the DeviceInfo section comes next.
            reader.Read();
            reader.ReadStartElement("DeviceInfo");
            // Loads into the existing DeviceInfo, which the constructors guarantee is not null;
            // the setter is not invoked, so NewAddress keeps its earlier value even if the file
            // holds another address.
            DeviceInfo.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadStartElement("GeneralInfo");
            GeneralInfo.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadStartElement("ConnectionProperties");
            ConnectionProperties.ReadXml(reader);
            // The MAC address is fetched from StaticMemory before ReadXml2 runs and put back
            // afterwards, so whatever ReadXml2 leaves in MacAddr is replaced by that value.
            byte[] mac_addr = StaticMemory.GetMacAddr();
            ConnectionProperties.ReadXml2(reader);
            ConnectionProperties.MacAddr = mac_addr;
            reader.ReadEndElement();
            reader.ReadStartElement("ConnectionConfigurations");
            // Exactly ConnectionConfiguration.Count elements are read with no error handling, so a
            // file with fewer elements throws out of ReadXml; the id attribute is ignored and
            // position decides the index.
            for (int i = 0; i < ConnectionConfiguration.Count; ++i)
            {
                reader.ReadStartElement("ConnectionConfiguration");
                ConnectionConfigurations[i].ReadXml(reader);
                reader.ReadEndElement();
            }
            reader.ReadEndElement();
            reader.ReadStartElement("SensorConfigurations");
            for (int i = 0; i < SensorConfiguration.Count; ++i)
            {
                reader.ReadStartElement("SensorConfiguration");
                // Only the body read is guarded, so the start and end tags around it are still
                // required; the message uses the zero-based index i, so the first zone is reported
                // with number 0.
                try
                {
                    SensorConfigurations[i].ReadXml(reader);
                }
                catch
                {
                    MessageBox.Show("Отсуствуют параметры 'Раздел, Индикация взятого ШС, Режим Блокировка ШС' в закладке 'Шлейфы: ШС-" + i + "'", "Ошибка при чтении параметров конфигурации");
                }
                reader.ReadEndElement();
            }
            reader.ReadEndElement();
            reader.ReadStartElement("Keys");
            // Each iteration is guarded as a whole, so when the file has fewer Key elements than
            // Key.Count, each missing index raises its own message and keeps the default Key from
            // Initialize; with Key.Count of 8 and 6 keys in the file, indices 6 and 7 are
            // reported.
            for (int i = 0; i < Key.Count; ++i)
            {
                try
                {
                    reader.ReadStartElement("Key");
                    Keys[i].ReadXml(reader);
                    reader.ReadEndElement();
                }
                catch
                {
                    MessageBox.Show("В файле конфигурации количество ключей TM не соотвествует данной версией прошивки. Данные ключа TM №" + i + " будут потеряны!", "Ошибка при чтении параметров конфигурации");
                }
            }
            // Keys beyond Key.Count trigger one warning in total, and each surplus element is then
            // skipped so that the closing Keys tag can be read.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.Name == "Key")
            {
                MessageBox.Show("В файле конфигурации количество ключей TM не соотвествует данной версией прошивки. Лишние ключи TM будут пропущены!", "Ошибка при чтении параметров конфигурации");
            }
            while (reader.MoveToContent() == XmlNodeType.Element && reader.Name == "Key")
            {
                reader.Skip();
            }
            reader.ReadEndElement();
            // The output sections are optional, and without them the instances from Initialize
            // stay; when PgmOut1 is present, both outputs are recreated and PgmOut2 must follow at
            // once, or ReadStartElement throws out of ReadXml.
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "PgmOut1")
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
            // The tag name comes from the same expression WriteXml uses, so reader and writer stay
            // in step.
            if (reader.NodeType == XmlNodeType.Element && reader.Name == ViewModelExtensions.GetPropertyName(() => this.RsDevicesConfigurations))
            {
                try
                {
                    // A missing count attribute makes int.Parse throw ArgumentNullException, which
                    // the catch below turns into a message.
                    int count = int.Parse(reader.GetAttribute("count"));
                    reader.ReadStartElement(ViewModelExtensions.GetPropertyName(() => RsDevicesConfigurations));
                    for (int i = 0; i < count; ++i)
                    {
                        reader.ReadStartElement("RsDeviceConfiguration");
                        // Entries are appended, not replaced, so a list that already has items
                        // keeps them ahead of the loaded ones; if parsing fails midway, the
                        // entries read before the failure remain.
                        RsDevicesConfigurations.Add(Rs485DeviceConfiguration.ParseXml(reader));
                        reader.ReadEndElement();
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Отсуствуют параметры в закладке 'Интеграция'", "Ошибка при чтении параметров конфигурации");
                }
            }
        }
        /// <summary>Запись в Xml</summary>
        /// <param name="writer">XmlWriter</param>
        public void WriteXml(XmlWriter writer)
        {
            // Section order here must match ReadXml exactly, because the reader checks element
            // names in sequence.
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
            for (int i = 0; i < ConnectionConfiguration.Count; ++i)
            {
                writer.WriteStartElement("ConnectionConfiguration");
                // ReadXml ignores the id attribute and relies on element order.
                writer.WriteAttributeString("id", i.ToString());
                ConnectionConfigurations[i].WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteStartElement("SensorConfigurations");
            for (int i = 0; i < SensorConfiguration.Count; ++i)
            {
                writer.WriteStartElement("SensorConfiguration");
                writer.WriteAttributeString("id", i.ToString());
                SensorConfigurations[i].WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteStartElement("Keys");
            for (int i = 0; i < Key.Count; ++i)
            {
                writer.WriteStartElement("Key");
                writer.WriteAttributeString("id", i.ToString());
                Keys[i].WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            // Both outputs are always written, so files produced here always contain the optional
            // section ReadXml looks for.
            writer.WriteStartElement("PgmOut1");
            PgmOut1.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("PgmOut2");
            PgmOut2.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement(ViewModelExtensions.GetPropertyName(() => RsDevicesConfigurations));
            // The count attribute tells ReadXml how many RsDeviceConfiguration children to read;
            // an empty list writes count 0 and no children.
            writer.WriteAttributeString("count", RsDevicesConfigurations.Count.ToString());
            for (int i = 0; i < RsDevicesConfigurations.Count; i++)
            {
                writer.WriteStartElement("RsDeviceConfiguration");
                RsDevicesConfigurations[i].WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        #endregion
        #region Methods
        /// <summary>
        /// Инициализирует поля
        /// </summary>
        private void Initialize()
        {
            // The arrays are sized from the same static Count values the ReadXml and WriteXml
            // loops use, so every index those loops touch exists.
            GeneralInfo = new GeneralInfo();
            CurrentState = new CurrentState();
            ConnectionProperties = new ConnectionProperties();
            ConnectionConfigurations = new ConnectionConfiguration[ConnectionConfiguration.Count];
            for (int i = 0; i < ConnectionConfiguration.Count; ++i)
            {
                ConnectionConfigurations[i] = new ConnectionConfiguration();
            }
            SensorConfigurations = new SensorConfiguration[SensorConfiguration.Count];
            for (int i = 0; i < SensorConfiguration.Count; ++i)
            {
                SensorConfigurations[i] = new SensorConfiguration();
            }
            Keys = new Key[Key.Count];
            for (int i = 0; i < Key.Count; ++i)
            {
                Keys[i] = new Key();
            }
            // Archive starts empty; neither it nor LastRecordIndex, ArchiveReadTime or
            // CurrentState is written or read by the XML methods.
            Archive = new List<ArchiveItem>();
            PgmOut1 = new PgmOut();
            PgmOut2 = new PgmOut();
            RsDevicesConfigurations = new List<Rs485DeviceConfiguration>();
        }
        #endregion

        /// <summary>
        /// This property is not part of the XML this class writes or reads.
        /// </summary>
        public byte RazdelsEnabledToUse { get; set; }
    }
}
