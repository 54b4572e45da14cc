/*
 * Represents one key entry: an 8-byte identifier, its function and eight section flags. These are
 * stored in XML as Id, Functions, RazdelsEnabled and Razdel1–Razdel8 in that order. The
 * per-section Enabled and Visible properties are not written or read by these methods. Count sets
 * how many keys the device class allocates and serializes.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.Mitano852U4.Configuration.Domain
{
    public class Key : IXmlSerializable
    {
        public Key()
        {
            // A fresh key gets an identifier of the eight-byte length that ReadXml enforces.
            Id = new Byte[8];
        }

        public Byte[] Id { get; set; }

        public KeyFunctions Functions { get; set; }

        public Boolean Razdel1 { get; set; }

        public Boolean Razdel2 { get; set; }

        public Boolean Razdel3 { get; set; }

        public Boolean Razdel4 { get; set; }

        public Boolean Razdel5 { get; set; }

        public Boolean Razdel6 { get; set; }

        public Boolean Razdel7 { get; set; }

        public Boolean Razdel8 { get; set; }

        public Boolean RazdelsEnabled { get; set; }

        public Boolean Razdel1Enabled { get; set; }

        public Boolean Razdel2Enabled { get; set; }

        public Boolean Razdel3Enabled { get; set; }

        public Boolean Razdel4Enabled { get; set; }

        public Boolean Razdel5Enabled { get; set; }

        public Boolean Razdel6Enabled { get; set; }

        public Boolean Razdel7Enabled { get; set; }

        public Boolean Razdel8Enabled { get; set; }

        public String Razdel1Visible { get; set; }

        public String Razdel2Visible { get; set; }

        public String Razdel3Visible { get; set; }

        public String Razdel4Visible { get; set; }

        public String Razdel5Visible { get; set; }

        public String Razdel6Visible { get; set; }

        public String Razdel7Visible { get; set; }

        public String Razdel8Visible { get; set; }

        #region IXmlSerializable Member

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Id and Functions have no fallback: a wrong part count throws InvalidOperationException,
        /// and bad hex or an unknown function name throws from Parse; the device class catches
        /// these per key.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // The format matches BitConverter.ToString in WriteXml, e.g. '01-A2-00-00-00-00-00-FF'
            // splits into 8 parts parsed as hex to 0x01, 0xA2, …, 0xFF.
            var buffer = reader.ReadElementString("Id").Split('-');
            if (buffer.Length != 8)
                throw new InvalidOperationException("Ожидается восемь байт в элементе Id.");

            Id = Array.ConvertAll(buffer, v => Byte.Parse(v, System.Globalization.NumberStyles.HexNumber));
            // Enum.Parse takes the member name that Functions.ToString wrote.
            Functions = (KeyFunctions)Enum.Parse(typeof(KeyFunctions), reader.ReadElementString("Functions"));
            // A missing or malformed section group resets all nine flags to false, even those
            // already read, and warns instead of throwing.
            try
            {
                RazdelsEnabled = Boolean.Parse(reader.ReadElementString("RazdelsEnabled"));
                Razdel1 = Boolean.Parse(reader.ReadElementString("Razdel1"));
                Razdel2 = Boolean.Parse(reader.ReadElementString("Razdel2"));
                Razdel3 = Boolean.Parse(reader.ReadElementString("Razdel3"));
                Razdel4 = Boolean.Parse(reader.ReadElementString("Razdel4"));
                Razdel5 = Boolean.Parse(reader.ReadElementString("Razdel5"));
                Razdel6 = Boolean.Parse(reader.ReadElementString("Razdel6"));
                Razdel7 = Boolean.Parse(reader.ReadElementString("Razdel7"));
                Razdel8 = Boolean.Parse(reader.ReadElementString("Razdel8"));
            }
            catch
            {
                RazdelsEnabled = false;
                Razdel1 = false;
                Razdel2 = false;
                Razdel3 = false;
                Razdel4 = false;
                Razdel5 = false;
                Razdel6 = false;
                Razdel7 = false;
                Razdel8 = false;

                System.Windows.MessageBox.Show("Отсуствуют параметры 'Разделы' в закладке 'Ключи ТМ: Ключь №XX'", "Ошибка при чтении параметров конфигурации");
            }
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
            writer.WriteElementString("Razdel5", Razdel5.ToString());
            writer.WriteElementString("Razdel6", Razdel6.ToString());
            writer.WriteElementString("Razdel7", Razdel7.ToString());
            writer.WriteElementString("Razdel8", Razdel8.ToString());
        }

        #endregion

        /// <summary>
        /// A mutable static rather than a constant; the device class's Keys array length and its
        /// read and write loops both depend on it.
        /// </summary>
        public static Int32 Count = 25;
    }
}
