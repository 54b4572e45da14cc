/*
 * Holds one RS-485 device entry: its bus address, use flag, device type, number, and whether it is
 * this device. It maps the entry to XML. Element names come from
 * ViewModelExtensions.GetPropertyName on the same property lambdas in ReadXml and WriteXml, so
 * both sides use one name per property. ParseXml builds an entry from XML through the protected
 * parameterless constructor.
 */
namespace Telmevio.MitanoKalancha.Configuration.Domain
{
    using System;
    using System.Windows;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using global::Mitano.Enums.Devices;
    using Telmevio.Mitano.Configuration.ViewModel;

    /// <summary>
    /// Параметр интегрируемого устройства
    /// </summary>
    public class Rs485DeviceConfiguration : IXmlSerializable
    {
        public const int MaxCount = 32;

        /// <summary> 
        /// Конструктор
        /// </summary>
        public Rs485DeviceConfiguration(
            byte addressRs485,
            bool isUsing,
            DevicesTypes type,
            ushort deviceNumber,
            bool isThisDevice = false)
        {
            AddressRs485 = addressRs485;
            IsUsing = isUsing;
            Type = type;
            DeviceNumber = deviceNumber;
            IsThisDevice = isThisDevice;
        }

        /// <summary> 
        /// Конструктор
        /// </summary>
        protected Rs485DeviceConfiguration()
        {
        }

        /// <summary>
        /// Адреса в сети rs485
        /// </summary>
        public byte AddressRs485 { get; set; }

        /// <summary>
        /// Признак использования
        /// </summary>
        public bool IsUsing { get; set; }

        /// <summary>
        /// Тип интегрируемого устройства
        /// </summary>
        public DevicesTypes Type { get; set; }

        /// <summary>
        /// Идентификатор интегрируемого устройства 
        /// </summary>
        public ushort DeviceNumber { get; set; }

        /// <summary>
        /// Данное устройство
        /// </summary>
        public bool IsThisDevice { get; set; }

        // === реализация интерфейса IXmlSerializable

        public XmlSchema GetSchema() { return null; }

        public void ReadXml(XmlReader reader)
        {
            try
            {
                // Fields are read in a fixed order. The first failing parse stops the sequence,
                // leaving earlier fields set and later ones at their previous values.
                AddressRs485 = byte.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => AddressRs485)));
                IsUsing = bool.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => IsUsing)));
                // Only Type uses TryParse, so an unknown type name gives default(DevicesTypes)
                // instead of stopping the read.
                Type = Enum.TryParse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => Type)), out DevicesTypes devicesTypes) ? devicesTypes : default(DevicesTypes);
                DeviceNumber = ushort.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => DeviceNumber)));
                IsThisDevice = bool.Parse(reader.ReadElementString(ViewModelExtensions.GetPropertyName(() => IsThisDevice)));
            }
            catch (Exception)
            {
                // After the message box the method returns normally, and the object keeps whatever
                // was parsed before the failure.
                MessageBox.Show(
                    "Отсуствуют параметры в закладке 'Интеграция'",
                    "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// Creates an empty entry and fills it from the reader. On malformed input it still returns
        /// an object, with unread fields at their type defaults: 0, false or the default enum
        /// value.
        /// </summary>
        public static Rs485DeviceConfiguration ParseXml(XmlReader reader)
        {
            var result = new Rs485DeviceConfiguration();
            result.ReadXml(reader);
            return result;
        }

        /// <summary>
        /// Writes the five elements in the order ReadXml reads them, each value as its ToString
        /// text.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => AddressRs485), AddressRs485.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => IsUsing), IsUsing.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => Type), Type.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => DeviceNumber), DeviceNumber.ToString());
            writer.WriteElementString(ViewModelExtensions.GetPropertyName(() => IsThisDevice), IsThisDevice.ToString());
        }
    }
}
