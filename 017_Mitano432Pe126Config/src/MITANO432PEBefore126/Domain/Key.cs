/*
 * Describes one key (an eight-byte Id, its function and four partition flags) and reads and writes
 * it as XML. The Id travels as hyphen-separated hex and Functions as the enum member name. The
 * partition flags form a group that falls back to false, with a dialog, when it is absent.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
    public class Key : IXmlSerializable
    {
        /// <summary>
        /// The number of keys a device holds. It is a plain static field rather than a constant,
        /// and the device sizes its Keys array and its read and write loops from it.
        /// </summary>
        public static Int32 Count = 25;

        public Key()
        {
            // Starts as eight zero bytes, so WriteXml can format a key that was never read.
            this.Id = new byte[8];
        }

        public byte[] Id { get; set; }

        public KeyFunctions Functions { get; set; }

        public bool Razdel1 { get; set; }

        public bool Razdel2 { get; set; }

        public bool Razdel3 { get; set; }

        public bool Razdel4 { get; set; }

        public bool RazdelsEnabled { get; set; }

        public bool Razdel1Enabled { get; set; }

        public bool Razdel2Enabled { get; set; }

        public bool Razdel3Enabled { get; set; }

        public bool Razdel4Enabled { get; set; }

        public string Razdel1Visible { get; set; }

        public string Razdel2Visible { get; set; }

        public string Razdel3Visible { get; set; }

        public string Razdel4Visible { get; set; }



        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // The Id must be exactly eight hyphen-separated hex parts, e.g.
            // "01-A2-00-00-00-00-00-FF". Any other count throws, and a part that isn't hex throws
            // FormatException from Byte.Parse.
            var id = reader.ReadElementString("Id").Split('-');
            if (id.Length != 8)
            {
                throw new InvalidOperationException("Ожидается восемь байт в элементе Id.");
            }
            this.Id = Array.ConvertAll(id, v => Byte.Parse(v, NumberStyles.HexNumber));
            // Enum.Parse matches the member name written by WriteXml; an unknown name throws.
            this.Functions = (KeyFunctions)Enum.Parse(typeof(KeyFunctions), reader.ReadElementString("Functions"));
            try
            {
                this.RazdelsEnabled = Boolean.Parse(reader.ReadElementString("RazdelsEnabled"));
                this.Razdel1 = Boolean.Parse(reader.ReadElementString("Razdel1"));
                this.Razdel2 = Boolean.Parse(reader.ReadElementString("Razdel2"));
                this.Razdel3 = Boolean.Parse(reader.ReadElementString("Razdel3"));
                this.Razdel4 = Boolean.Parse(reader.ReadElementString("Razdel4"));
            }
            catch
            {
                // Only the partition flags are defaulted; Id and Functions keep the values already
                // read. The per-partition Enabled and Visible members are neither read nor written
                // by this class.
                this.RazdelsEnabled = false;
                this.Razdel1 = false;
                this.Razdel2 = false;
                this.Razdel3 = false;
                this.Razdel4 = false;

                MessageBox.Show("Отсуствуют параметры 'Разделы' в закладке 'Ключи ТМ: Ключь №XX'",
                                "Ошибка при чтении параметров конфигурации");
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("Id", BitConverter.ToString(this.Id));
            writer.WriteElementString("Functions", this.Functions.ToString());
            writer.WriteElementString("RazdelsEnabled", this.RazdelsEnabled.ToString());
            writer.WriteElementString("Razdel1", this.Razdel1.ToString());
            writer.WriteElementString("Razdel2", this.Razdel2.ToString());
            writer.WriteElementString("Razdel3", this.Razdel3.ToString());
            writer.WriteElementString("Razdel4", this.Razdel4.ToString());
        }
        #endregion
    }
}
