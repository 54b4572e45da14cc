namespace Telmevio.Kip.Configuration.Domain
{
    using System;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using Telmevio.Mitano.Configuration.ViewModel;

    /// <summary>
    /// Структура общей информации о КИП
    /// </summary>
    public class GeneralInfo : IXmlSerializable
    {
        #region Fields
        #region CONFIG

        /// <summary>
        /// Уникальный идентификтор КИП
        /// </summary>
        public uint Id { get; set; }

        #region GPS
        /// <summary>
        /// Широта
        /// </summary>
        public uint GpsLatitude { get; set; }

        /// <summary>
        /// Долгота
        /// </summary>
        public uint GpsLongitude { get; set; }

        /// <summary>
        /// Порядок отображения GPS координат
        /// </summary>
        public byte GpsLatHi { get; set; }

        /// <summary>
        /// Порядок отображения GPS координат
        /// </summary>
        public uint GpsLatLow { get; set; }

        /// <summary>
        /// Порядок отображения GPS координат
        /// </summary>
        public byte GpsLongHi { get; set; }

        /// <summary>
        /// Порядок отображения GPS координат
        /// </summary>
        public uint GpsLongLow { get; set; }

        #endregion GPS

        /// <summary>
        /// Количество попыток выйти в связь
        /// </summary>
        public ushort SendRetryCount { get; set; }

        /// <summary>
        /// Level of battery charge,
        /// greater or equal to this level, 
        /// script makes high frequency data collecting
        /// </summary>
        public ushort HighDataCollectingBatteryLvl { get; set; }

        /// <summary>
        /// Интервал измерения и записи на SD карту, x10 с
        /// </summary>
        public ushort DataCollectingInterval { get; set; }

        /// <summary>
        /// Интервал измерения и отправки нв сервер при переменном тоне включения ДПЛ, x10 с
        /// </summary>
        public ushort PolLineMeasureInterval { get; set; }

        /// <summary>
        /// Control the door
        /// </summary>
        public bool DoorControlEnable { get; set; }

        /// <summary>
        /// This REGISTER define which controller should be used
        /// </summary>
        public ushort DoorControllerType { get; set; }

        /// <summary>
        /// New value for door controller type
        /// </summary>
        public ushort DoorControllerTypeNew { get; set; }

        /// <summary>
        /// KIP specific controll reister
        /// </summary>
        public ushort ControlRegister { get; set; }

        /// <summary>
        /// BIT 0 - COMMUNICATION_MODULE AlWAYS ON
        /// BIT 1 - OBJECT_MODULE ON
        /// BIT 2 - CAMERA_MODULE ON
        /// BIT 3 - POTENTIAL_COMPENSATION_MODULE ON
        /// BIT 4 - GPS_MODULE ON
        /// BIT 5 - GSM_MODULE ON
        /// BIT 6 - LORA_MODULE ON
        /// </summary>
        public ushort AlarmsEnableMask { get; set; }

        /// <summary>
        /// Service mode enable
        /// </summary>
        public ushort ServiceModeEnable { get; set; }

        /// <summary>
        /// Value of potential to set a High Potential Alarm
        /// </summary>
        public ushort HighPotentialAlarmValue { get; set; }

        /// <summary>
        /// Value of potential to set a Low Potential Alarm
        /// </summary>
        public ushort LowPotentialAlarmValue { get; set; }

        /// <summary>
        /// Название маршрута
        /// </summary>
        public string TubeName { get; set; }

        /// <summary>
        /// Номер замерного пункта, в километрах
        /// </summary>
        public float TubeKilometer { get; set; }

        /// <summary>
        /// Тип устройства
        /// </summary>
        public ushort DeviceType { get; set; }

        /// <summary>
        /// Размер металлического тела устройства, кг
        /// support value from 0 to 16000
        /// </summary>
        public ushort PolarizationMetalSize { get; set; }
        #endregion CONFIG

        #region Identification

        /// <summary>
        /// Серийный номер устройства, [0..65535], 10 чисел
        /// </summary>
        public ushort[] SerialNumber { get; set; }

        /// <summary>
        /// Серийный номер документа (например + + + + + №133990), 
        /// может быть буквенно-цифровым, по Вене
        /// </summary>
        public string DocumentSerialNumber { get; set; }

        /// <summary>
        /// Дата создания документа
        /// </summary>
        public DateTime DocumentBuildDate { get; set; }

        #endregion Identification

        #endregion Fields

        #region Methods

        #region IXmlSerializable

        /// <summary>
        /// This method is reserved and should not be used. When implementing the IXmlSerializable interface, you should return null (Nothing in Visual Basic) from this method, and instead, if specifying a custom schema is required, apply the <see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute" /> to the class.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Xml.Schema.XmlSchema" /> that describes the XML representation of the object that is produced by the <see cref="M:System.Xml.Serialization.IXmlSerializable.WriteXml(System.Xml.XmlWriter)" /> method and consumed by the <see cref="M:System.Xml.Serialization.IXmlSerializable.ReadXml(System.Xml.XmlReader)" /> method.
        ///   </returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Generates an object from its XML representation.
        /// </summary>
        /// <param name="reader">
        /// The <see cref="T:System.Xml.XmlReader" /> stream from which the object is deserialized.
        /// </param>
        public void ReadXml(XmlReader reader)
        {
            // Only the ten values below take part in XML; every other property keeps its current
            // value on read. Element names come from the same GetPropertyName calls in WriteXml,
            // so reader and writer stay paired. There is no try here, so a missing element or bad
            // number reaches the caller.
            Id = uint.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => Id)));
            // byte.Parse throws for GpsLatHi or GpsLongHi text above 255.
            GpsLatHi = byte.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => GpsLatHi)));
            GpsLatLow = uint.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => GpsLatLow)));
            GpsLongHi = byte.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => GpsLongHi)));
            GpsLongLow = uint.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => GpsLongLow)));

            DoorControlEnable = bool.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => DoorControlEnable)));
            DoorControllerType = ushort.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => DoorControllerType)));
            // DoorControllerTypeNew is never stored in XML; after a read it starts equal to the
            // loaded DoorControllerType.
            DoorControllerTypeNew = DoorControllerType;
            // The mask is stored as decimal text: bits 0 and 5 set give 1 + 32 = 33.
            AlarmsEnableMask = ushort.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => AlarmsEnableMask)));
            HighPotentialAlarmValue = ushort.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => HighPotentialAlarmValue)));
            LowPotentialAlarmValue = ushort.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => LowPotentialAlarmValue)));
        }

        /// <summary>
        /// Converts an object into its XML representation.
        /// </summary>
        /// <param name="writer">The <see cref="T:System.Xml.XmlWriter" /> stream to which the object is serialized.</param>
        public void WriteXml(XmlWriter writer)
        {
            // The write order must match the read order in ReadXml. DoorControllerTypeNew is not
            // written.
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => Id), Id.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => GpsLatHi), GpsLatHi.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => GpsLatLow), GpsLatLow.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => GpsLongHi), GpsLongHi.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => GpsLongLow), GpsLongLow.ToString());
            // bool.ToString writes "True" or "False", which bool.Parse reads back.
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => DoorControlEnable), DoorControlEnable.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => DoorControllerType), DoorControllerType.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => AlarmsEnableMask), AlarmsEnableMask.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => HighPotentialAlarmValue), HighPotentialAlarmValue.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => LowPotentialAlarmValue), LowPotentialAlarmValue.ToString());
        }
        #endregion

        #endregion
    }
}
