/*
 * Holds the four sensor loop configurations and three shared blocking counters, and reads and
 * writes them as one XML section. Each loop is read inside its own SensorConfiguration element and
 * its own try block, so a bad loop produces a dialog naming its index and reading moves on to the
 * next loop. The three counters follow the loops and all fall back to zero together when any of
 * them can't be read.
 */
using System;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
    public class Sensors : IXmlSerializable
    {
        #region Property name constants

        /// <summary>
        /// Element names shared by ReadXml and WriteXml, so the two methods stay in agreement.
        /// </summary>
        private const string SensorConfigurationAlarmCountPropertyName = "SensorConfigurationAlarmCount";

        private const string SensorConfigurationBlockTimePropertyName = "SensorConfigurationBlockTime";

        private const string SensorConfigurationUnblockTimePropertyName = "SensorConfigurationUnblockTime";

        #endregion

        public Sensors()
        {
            // The array always has SensorConfiguration.Count entries, each built in advance so
            // ReadXml can fill it in place.
            SensorConfigurations = new SensorConfiguration[SensorConfiguration.Count];
            for (int i = 0; i < SensorConfigurations.Length; i++)
            {
                SensorConfigurations[i] = new SensorConfiguration();
            }
        }

        public UInt16 SensorConfigurationAlarmCount { get; set; }

        public UInt16 SensorConfigurationBlockTime { get; set; }

        public UInt16 SensorConfigurationUnblockTime { get; set; }

        public SensorConfiguration[] SensorConfigurations { get; set; }


        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            for (int i = 0; i < this.SensorConfigurations.Length; i++)
            {
                // The start tag is read outside the try block, so a missing SensorConfiguration
                // element throws out of this method instead of showing a dialog.
                reader.ReadStartElement("SensorConfiguration");

                try
                {
                    this.SensorConfigurations[i].ReadXml(reader);
                }
                catch
                {
                    // The index in the dialog is zero-based, so the first loop is reported as 0.
                    MessageBox.Show("Отсуствуют параметры 'Раздел, Индикация взятого ШС, Режим Блокировка ШС' " +
                                    "в закладке 'Шлейфы: ШС-" + i + "'",
                                    "Ошибка при чтении параметров конфигурации");
                }

                reader.ReadEndElement();
            }

            try
            {
                this.SensorConfigurationAlarmCount = UInt16.Parse(reader.ReadElementString(SensorConfigurationAlarmCountPropertyName));
                this.SensorConfigurationBlockTime = UInt16.Parse(reader.ReadElementString(SensorConfigurationBlockTimePropertyName));
                this.SensorConfigurationUnblockTime = UInt16.Parse(reader.ReadElementString(SensorConfigurationUnblockTimePropertyName));
            }
            catch
            {
                // All three counters are reset, even ones already read before the failure.
                this.SensorConfigurationAlarmCount = 0;
                this.SensorConfigurationBlockTime = 0;
                this.SensorConfigurationUnblockTime = 0;

                MessageBox.Show("Отсуствуют параметры в закладке 'Шлейфы: Параметры блокировки ШС'",
                                "Ошибка при чтении параметров конфигурации");
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            for (int i = 0; i < this.SensorConfigurations.Length; i++)
            {
                writer.WriteStartElement("SensorConfiguration");
                // The id attribute records the index in the file only; ReadXml ignores it and
                // matches loops by position.
                writer.WriteAttributeString("id", i.ToString());
                this.SensorConfigurations[i].WriteXml(writer);
                writer.WriteEndElement();
            }

            writer.WriteElementString(SensorConfigurationAlarmCountPropertyName, this.SensorConfigurationAlarmCount.ToString());
            writer.WriteElementString(SensorConfigurationBlockTimePropertyName, this.SensorConfigurationBlockTime.ToString());
            writer.WriteElementString(SensorConfigurationUnblockTimePropertyName, this.SensorConfigurationUnblockTime.ToString());
        }

        #endregion // IXmlSerializable Members
    }
}
