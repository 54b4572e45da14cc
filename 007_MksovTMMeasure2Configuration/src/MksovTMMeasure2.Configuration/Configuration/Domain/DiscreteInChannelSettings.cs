/*
 * Holds one discrete input's channel type and kilowatt-hour counter settings. It is serialized to
 * XML through expression-based helpers and read back in the same order.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.MksovTMMeasure2.Configuration.Domain
{
    public class DiscreteInChannelSettings : IXmlSerializable
    {
        public DiscreteInChannelType ChannelType { get; set; }

        /// <summary>
        /// Значение счетчика кВт*ч.
        /// </summary>
        public float StartCounterValueKwh { get; set; }

        /// <summary>
        /// Количество импульсов на 1кВт*ч.
        /// </summary>
        public ushort ImpulsesOnKwh { get; set; }

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            DiscreteInChannelType channelType;
            // Text that does not parse as a DiscreteInChannelType leaves the current ChannelType
            // unchanged rather than throwing.
            if (Enum.TryParse(reader.ReadStr(() => ChannelType), out channelType))
            {
                ChannelType = channelType;
            }
            // These reads must keep the order of WriteXml, because an XmlReader moves forward
            // only.
            StartCounterValueKwh = reader.Read(() => StartCounterValueKwh);
            ImpulsesOnKwh = reader.Read(() => ImpulsesOnKwh);
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.Write(() => ChannelType);
            writer.Write(() => StartCounterValueKwh);
            writer.Write(() => ImpulsesOnKwh);
        }
        #endregion
    }
}
