using System;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.Mitano432Tm.Configuration.Domain
{
    /// <summary>
    /// Ключ Touch Memory
    /// </summary>
    public class Key : IXmlSerializable
    {
        public static int Count = 25;

        public Key()
        {
            Id = new byte[8];
        }

        public byte[] Id { get; set; }

        public KeyFunctions Functions { get; set; }

        public bool RazdelsEnabled { get; set; }

        public bool Razdel1 { get; set; }

        public bool Razdel2 { get; set; }

        public bool Razdel3 { get; set; }

        public bool Razdel4 { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var id = reader.ReadElementString("Id").Split('-');
            if (id.Length != 8)
            {
                throw new InvalidOperationException("Ожидается восемь байт в элементе Id.");
            }

            Id = Array.ConvertAll(id, v => byte.Parse(v, NumberStyles.HexNumber));
            Functions = (KeyFunctions)Enum.Parse(typeof(KeyFunctions), reader.ReadElementString("Functions"));
            RazdelsEnabled = bool.Parse(reader.ReadElementString("RazdelsEnabled"));
            Razdel1 = bool.Parse(reader.ReadElementString("Razdel1"));
            Razdel2 = bool.Parse(reader.ReadElementString("Razdel2"));
            Razdel3 = bool.Parse(reader.ReadElementString("Razdel3"));
            Razdel4 = bool.Parse(reader.ReadElementString("Razdel4"));
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("Id", BitConverter.ToString(Id));
            writer.WriteElementString("Functions", Functions.ToString());
            writer.WriteElementString("RazdelsEnabled", RazdelsEnabled.ToString());
            writer.WriteElementString("Razdel1", Razdel1.ToString());
            writer.WriteElementString("Razdel2", Razdel2.ToString());
            writer.WriteElementString("Razdel3", Razdel3.ToString());
            writer.WriteElementString("Razdel4", Razdel4.ToString());
        }
    }
}
