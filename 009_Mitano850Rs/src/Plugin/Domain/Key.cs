/*
 * Describes one key stored in the device and converts it to and from XML: an eight-byte
 * identifier, its functions, and eight per-section flags with a master flag. The static Count
 * decides how many Key objects the device configuration allocates, reads and writes. ReadXml
 * requires the Id and Functions elements but treats the section flags as optional, falling back to
 * all false with a warning. Only Razdel1–8 and RazdelsEnabled are saved; the Enabled and Visible
 * variants are not part of the XML.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;

namespace Telmevio.Mitano850Rs.Configuration.Domain
{
    public class Key : IXmlSerializable
    {
        /// <summary>
        /// Static and writable rather than const, so a change affects arrays and read/write loops
        /// created afterwards; the default is 25 keys.
        /// </summary>
        public static int Count = 25;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="Key"/>.
        /// </summary>
        public Key()
        {
            // Starts as eight zero bytes, the length ReadXml demands, so a fresh key writes an Id
            // that reads back.
            Id = new byte[8];
        }

        /// <summary>
        /// Получает или задает идентификатор.
        /// </summary>
        public byte[] Id { get; set; }

        /// <summary>
        /// Получает или задает функции.
        /// </summary>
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

        #region IXmlSerializable

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // The Id text is hex byte pairs joined by hyphens, as WriteXml produces. For example,
            // "01-AB-00-00-00-00-00-10" splits into eight parts, and "AB" parses to 171.
            var parts = reader.ReadElementString("Id").Split('-');
            // Any other part count throws, and the device-level key loop catches this and reports
            // it as a warning.
            if (parts.Length != 8)
            {
                throw new InvalidOperationException("Ожидается восемь байт в элементе Id.");
            }

            this.Id = Array.ConvertAll(parts, v => byte.Parse(v, NumberStyles.HexNumber));
            // The stored text must match a KeyFunctions member name, otherwise Enum.Parse throws.
            this.Functions = (KeyFunctions)Enum.Parse(typeof(KeyFunctions), reader.ReadElementString("Functions"));


            // If any of these nine elements is missing or not a boolean, all nine are reset to
            // false, including those already parsed, and a warning is shown. Id and Functions keep
            // their newly read values.
            try
            {
                this.RazdelsEnabled = bool.Parse(reader.ReadElementString("RazdelsEnabled"));
                this.Razdel1 = bool.Parse(reader.ReadElementString("Razdel1"));
                this.Razdel2 = bool.Parse(reader.ReadElementString("Razdel2"));
                this.Razdel3 = bool.Parse(reader.ReadElementString("Razdel3"));
                this.Razdel4 = bool.Parse(reader.ReadElementString("Razdel4"));
                this.Razdel5 = bool.Parse(reader.ReadElementString("Razdel5"));
                this.Razdel6 = bool.Parse(reader.ReadElementString("Razdel6"));
                this.Razdel7 = bool.Parse(reader.ReadElementString("Razdel7"));
                this.Razdel8 = bool.Parse(reader.ReadElementString("Razdel8"));
            }
            catch
            {
                this.RazdelsEnabled = false;
                this.Razdel1 = false;
                this.Razdel2 = false;
                this.Razdel3 = false;
                this.Razdel4 = false;
                this.Razdel5 = false;
                this.Razdel6 = false;
                this.Razdel7 = false;
                this.Razdel8 = false;
                System.Windows.MessageBox.Show("Отсуствуют параметры 'Разделы' в закладке 'Ключи ТМ: Ключь №XX'", "Ошибка при чтении параметров конфигурации");
            }

        }

        public void WriteXml(XmlWriter writer)
        {
            // BitConverter.ToString gives uppercase hex pairs joined by hyphens, the form ReadXml
            // splits. An Id of any length other than eight writes text that ReadXml rejects.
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
    }
}
