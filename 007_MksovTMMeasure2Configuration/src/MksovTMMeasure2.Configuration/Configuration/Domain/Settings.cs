/*
 * Holds one analog channel's address, interpolation bounds and voltages. Only the three
 * interpolation fields are written to and read from XML, so Address, CalibrationVoltage and
 * CurrentVoltage are not persisted.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.MksovTMMeasure2.Configuration.Domain
{
    public class AnalogChannelSettings : IXmlSerializable
    {
        public byte Address { get; set; }

        public bool UseInterpolation { get; set; }

        public ushort InterpolationMin { get; set; }

        public ushort InterpolationMax { get; set; }


        public float CalibrationVoltage { get; set; }

        public float CurrentVoltage { get; set; }

        /// <summary>
        /// Для сериализации.
        /// </summary>
        public AnalogChannelSettings()
        {

        }

        /// <summary>
        /// The address is set only here, and XML loading does not change it.
        /// </summary>
        public AnalogChannelSettings(byte address)
        {
            Address = address;
        }

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Elements must appear in this order with these names; bool.Parse accepts True or
            // False in any case and throws on anything else.
            UseInterpolation = bool.Parse(reader.ReadElementString("UseInterpolation"));
            InterpolationMin = ushort.Parse(reader.ReadElementString("InterpolationMin"));
            InterpolationMax = ushort.Parse(reader.ReadElementString("InterpolationMax"));
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.Write(() => UseInterpolation);
            writer.Write(() => InterpolationMin);
            writer.Write(() => InterpolationMax);
        }
        #endregion
    }
}
