/*
 * Holds the three sensor blocking parameters and one SensorConfiguration per input, and converts
 * them to and from XML. The constructor fills the array so ReadXml can update each entry in place.
 * Reading forgives missing blocking parameters and bad per-sensor data by showing message boxes.
 * Any entry whose ZoneNumContactId is 0 gets its one-based position instead.
 */
using System.Xml;
using System.Xml.Serialization;

namespace Telmevio.Mitano850Rs.Configuration.Domain
{
    public class SensorsGeneralInfo : IXmlSerializable
    {
        /// <summary>
        /// Gets or sets the sensor configuration alarm count.
        /// </summary>
        public ushort SensorConfigurationAlarmCount { get; set; }

        /// <summary>
        /// Gets or sets the sensor configuration block time.
        /// </summary>
        public ushort SensorConfigurationBlockTime { get; set; }

        /// <summary>
        /// Gets or sets the sensor configuration unblock time.
        /// </summary>
        public ushort SensorConfigurationUnblockTime { get; set; }

        /// <summary>
        /// Gets the sensor configurations.
        /// </summary>
        public SensorConfiguration[] SensorConfigurations { get; internal set; }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="SensorsGeneralInfo"/>.
        /// </summary>
        public SensorsGeneralInfo()
        {
            // The length comes from SensorConfiguration.Count (8), and every slot is filled so
            // ReadXml never meets a null entry.
            SensorConfigurations = new SensorConfiguration[SensorConfiguration.Count];
            for (var i = 0; i < SensorConfiguration.Count; i++)
            {
                SensorConfigurations[i] = new SensorConfiguration();
            }
        }


        #region IXmlSerializable

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // The three values are all-or-nothing. If BlockTime is missing after AlarmCount parsed
            // as 5, all three become 0 and a warning is shown.
            try
            {
                this.SensorConfigurationAlarmCount = ushort.Parse(reader.ReadElementString("SensorConfigurationAlarmCount"));
                this.SensorConfigurationBlockTime = ushort.Parse(reader.ReadElementString("SensorConfigurationBlockTime"));
                this.SensorConfigurationUnblockTime = ushort.Parse(reader.ReadElementString("SensorConfigurationUnblockTime"));
            }
            catch
            {
                this.SensorConfigurationAlarmCount = 0;
                this.SensorConfigurationBlockTime = 0;
                this.SensorConfigurationUnblockTime = 0;
                System.Windows.MessageBox.Show("Отсуствуют параметры в закладке 'Шлейфы: Параметры блокировки ШС'", "Ошибка при чтении параметров конфигурации");
            }

            // The wrapper name must match WriteXml. Each SensorConfiguration start and end tag is
            // read outside the try, so a missing element still throws to the caller.
            reader.ReadStartElement("SensorConfigurationsViewModel");
            for (int i = 0; i < SensorConfiguration.Count; i++)
            {
                reader.ReadStartElement("SensorConfiguration");
                try
                {
                    SensorConfigurations[i].ReadXml(reader);
                    // Zero means no zone number was stored, which is what
                    // SensorConfiguration.ReadXml sets when the element is absent. The entry at i
                    // = 2 then gets 3.
                    if (SensorConfigurations[i].ZoneNumContactId == 0)
                    {
                        SensorConfigurations[i].ZoneNumContactId = (ushort)(i + 1);
                    }
                }
                catch
                {
                    // The warning names the zero-based index, and the entry keeps whatever fields
                    // were parsed before the failure.
                    System.Windows.MessageBox.Show("Отсуствуют параметры 'Раздел, Индикация взятого ШС, Режим Блокировка ШС' в закладке 'Шлейфы: ШС-" + i.ToString() + "'", "Ошибка при чтении параметров конфигурации");
                }
                reader.ReadEndElement();
            }
            reader.ReadEndElement();

        }

        public void WriteXml(XmlWriter writer)
        {
            // Writes in exactly the order ReadXml reads. The id attribute on each entry is not
            // checked on reading.
            writer.WriteElementString("SensorConfigurationAlarmCount", SensorConfigurationAlarmCount.ToString());
            writer.WriteElementString("SensorConfigurationBlockTime", SensorConfigurationBlockTime.ToString());
            writer.WriteElementString("SensorConfigurationUnblockTime", SensorConfigurationUnblockTime.ToString());
            writer.WriteStartElement("SensorConfigurationsViewModel");
            for (int i = 0; i < SensorConfiguration.Count; i++)
            {
                writer.WriteStartElement("SensorConfiguration");
                writer.WriteAttributeString("id",i.ToString());
                SensorConfigurations[i].WriteXml(writer);
                writer.WriteEndElement();

            }
            writer.WriteEndElement();
        }

        #endregion

    }
}
