/*
 * Describes one TM key entry: an eight-byte identifier, its functions and per-partition flags, and
 * serializes part of it to XML. ReadXml and WriteXml cover Id, Functions, RazdelsEnabled and
 * Razdel1 to Razdel8, in that order. The Enabled and Visible properties for each partition are not
 * written to the XML. A bad Id or Functions element throws to the caller, while a bad partition
 * block only resets the partition flags and shows a message.
 */
namespace Telmevio.MitanoKalancha.Configuration.Domain
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    public class Key : IXmlSerializable
    {
        public static int Count = 25;

        /// <summary>
        /// Id starts as an eight-byte array, so WriteXml can format a key that was never read.
        /// </summary>
        public Key()
        {
            Id = new byte[8];
        }

        public byte[] Id { get; set; }

        public KeyFunctions Functions { get; set; }

        public bool Razdel1 { get; set; }

        public bool Razdel2 { get; set; }

        public bool Razdel3 { get; set; }

        public bool Razdel4 { get; set; }

        public bool Razdel5 { get; set; }

        public bool Razdel6 { get; set; }

        public bool Razdel7 { get; set; }

        public bool Razdel8 { get; set; }

        public bool RazdelsEnabled { get; set; }

        public bool Razdel1Enabled { get; set; }

        public bool Razdel2Enabled { get; set; }

        public bool Razdel3Enabled { get; set; }

        public bool Razdel4Enabled { get; set; }

        public bool Razdel5Enabled { get; set; }

        public bool Razdel6Enabled { get; set; }

        public bool Razdel7Enabled { get; set; }

        public bool Razdel8Enabled { get; set; }

        public string Razdel1Visible { get; set; }

        public string Razdel2Visible { get; set; }

        public string Razdel3Visible { get; set; }

        public string Razdel4Visible { get; set; }

        public string Razdel5Visible { get; set; }

        public string Razdel6Visible { get; set; }

        public string Razdel7Visible { get; set; }

        public string Razdel8Visible { get; set; }

        // --- IXmlSerializable methods:

        public XmlSchema GetSchema() { return null; }

        public void ReadXml(XmlReader reader)
        {
            // Id must be exactly eight dash-separated hex pairs, the format BitConverter.ToString
            // gives in WriteXml, e.g. "01-23-45-67-89-AB-CD-EF". Any other count throws before Id
            // is assigned.
            var idStr = reader.ReadElementString("Id").Split('-');
            if (idStr.Length != 8)
                throw new InvalidOperationException("Ожидается восемь байт в элементе Id.");
            // byte.Parse with HexNumber throws on a part that is not a valid one-byte hex value,
            // such as "1G" or "100".
            Id = Array.ConvertAll(idStr, v => byte.Parse(v, NumberStyles.HexNumber));

            // Functions is parsed by enum member name, to match Functions.ToString in WriteXml; an
            // unknown name throws.
            Functions = (KeyFunctions)Enum.Parse(typeof(KeyFunctions), reader.ReadElementString("Functions"));

            try
            {
                RazdelsEnabled = bool.Parse(reader.ReadElementString("RazdelsEnabled"));
                Razdel1 = bool.Parse(reader.ReadElementString("Razdel1"));
                Razdel2 = bool.Parse(reader.ReadElementString("Razdel2"));
                Razdel3 = bool.Parse(reader.ReadElementString("Razdel3"));
                Razdel4 = bool.Parse(reader.ReadElementString("Razdel4"));
                Razdel5 = bool.Parse(reader.ReadElementString("Razdel5"));
                Razdel6 = bool.Parse(reader.ReadElementString("Razdel6"));
                Razdel7 = bool.Parse(reader.ReadElementString("Razdel7"));
                Razdel8 = bool.Parse(reader.ReadElementString("Razdel8"));
            }
            catch
            {
                // Any failure in the partition block clears RazdelsEnabled and all eight partition
                // flags together, so a half-read block never leaves mixed values.
                RazdelsEnabled = false;
                Razdel1 = false;
                Razdel2 = false;
                Razdel3 = false;
                Razdel4 = false;
                Razdel5 = false;
                Razdel6 = false;
                Razdel7 = false;
                Razdel8 = false;

                MessageBox.Show(
                    "Отсуствуют параметры 'Разделы' в закладке 'Ключи ТМ: Ключь №XX'",
                    "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// ReadXml expects the elements in exactly this order; changing one side without the other
        /// breaks reading.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("Id", BitConverter.ToString(Id));
            writer.WriteElementString("Functions", Functions.ToString());
            writer.WriteElementString("RazdelsEnabled", RazdelsEnabled.ToString());
            writer.WriteElementString("Razdel1", Razdel1.ToString());
            writer.WriteElementString("Razdel2", Razdel2.ToString());
            writer.WriteElementString("Razdel3", Razdel3.ToString());
            writer.WriteElementString("Razdel4", Razdel4.ToString());
            writer.WriteElementString("Razdel5", Razdel5.ToString());
            writer.WriteElementString("Razdel6", Razdel6.ToString());
            writer.WriteElementString("Razdel7", Razdel7.ToString());
            writer.WriteElementString("Razdel8", Razdel8.ToString());
        }
    }
}
