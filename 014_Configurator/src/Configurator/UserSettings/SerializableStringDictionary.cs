/*
 * Lets a string-to-string dictionary be stored as a settings value. Each entry is written as a
 * Pair element with Name and Value attributes, and those elements are read back into the
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.Mitano.Configuration.DataAccess
{
    /// <summary>
    /// Словарь с возможностью сериализации в user.config.
    /// </summary>
    public class SerializableStringDictionary : Dictionary<string, string>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Starting from the next node...
            while (reader.Read() && !(
                reader.NodeType == XmlNodeType.EndElement
                && reader.LocalName == GetType().Name))
            {
                // Comments are skipped. Every other node up to the closing tag named after this
                // runtime type must carry a Name attribute, or FormatException is thrown; a
                // repeated Name overwrites the earlier value.
                if (reader.NodeType == XmlNodeType.Comment) continue;
                var key = reader["Name"];
                if (key == null) throw new FormatException();
                var value = reader["Value"];
                this[key] = value;
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            // Keys are written sorted, so the same contents always produce the same XML.
            foreach (var key in Keys.OrderBy(k => k))
            {
                writer.WriteStartElement("Pair");
                writer.WriteAttributeString("Name", key);
                writer.WriteAttributeString("Value", this[key]);
                writer.WriteEndElement();
            }
        }
    }
}
