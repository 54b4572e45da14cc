/*
 * Holds a device's RS-485 link settings together with four analog and two discrete channel
 * settings, and persists them as XML in a fixed element order. ReadXml expects exactly the
 * sequence WriteXml produces, including the serial settings that sit between Discrete1 and
 * Discrete2, because each element is consumed in turn.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.MksovTMMeasure2.Configuration.Domain
{
    public class GeneralInfo : IXmlSerializable
    {
        public ushort Rs485Address { get; set; }

        public ushort Rs485BaudRate { get; set; }

        public ushort Rs485Parity { get; set; }

        public ushort Rs485StopBits { get; set; }

        /// <summary>
        /// The channel objects are get-only and created with addresses 1 to 4; AnalogOut1 uses the
        /// same settings type as the inputs.
        /// </summary>
        public AnalogChannelSettings AnalogIn1 { get; } = new AnalogChannelSettings(1);

        public AnalogChannelSettings AnalogIn2 { get; } = new AnalogChannelSettings(2);

        public AnalogChannelSettings AnalogIn3 { get; } = new AnalogChannelSettings(3);

        public AnalogChannelSettings AnalogOut1 { get; } = new AnalogChannelSettings(4);

        public DiscreteInChannelSettings Discrete1 { get; } = new DiscreteInChannelSettings();

        public DiscreteInChannelSettings Discrete2 { get; } = new DiscreteInChannelSettings();

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // The version is parsed only to check that it is an integer and is then discarded, so
            // a non-numeric value throws FormatException while any number is accepted.
            int.Parse(reader.ReadElementString("file_version"));

            Rs485Address = ushort.Parse(reader.ReadElementString("Rs485Address"));

            reader.ReadObj(() => AnalogIn1);

            reader.ReadObj(() => AnalogIn2);

            reader.ReadObj(() => AnalogIn3);

            reader.ReadObj(() => AnalogOut1);

            reader.ReadObj(() => Discrete1);

            // ushort.Parse throws on text that is not a number from 0 to 65535, which aborts the
            // rest of the load.
            Rs485BaudRate = ushort.Parse(reader.ReadElementString("Rs485BaudRate"));
            Rs485Parity = ushort.Parse(reader.ReadElementString("Rs485Parity"));
            Rs485StopBits = ushort.Parse(reader.ReadElementString("Rs485StopBits"));
            reader.ReadObj(() => Discrete2);

        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("file_version", "1");
            writer.Write(() => Rs485Address);
            writer.WriteObj(() => AnalogIn1);
            writer.WriteObj(() => AnalogIn2);
            writer.WriteObj(() => AnalogIn3);
            writer.WriteObj(() => AnalogOut1);
            writer.WriteObj(() => Discrete1);
            writer.Write(() => Rs485BaudRate);
            writer.Write(() => Rs485Parity);
            writer.Write(() => Rs485StopBits);
            writer.WriteObj(() => Discrete2);
        }
        #endregion
    }
}
