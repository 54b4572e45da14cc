/*
 * Holds the access settings for two SIM cards and the primary and backup TCP/IP server addresses,
 * and reads and writes them as a flat sequence of XML elements in a fixed order. The SIM elements
 * are required on read, while the server elements fall back to disabled values when absent.
 * ReadXml2 separately parses a LAN MAC address element.
 */
using System;
using System.Globalization;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.MitanoDtr.Configuration.Domain
{
    public class ConnectionProperties : IXmlSerializable
    {
        //Sim1.
        public bool UseSim1 { get; set; }

        public string Sim1Apn { get; set; }

        public string Sim1UserName { get; set; }

        public string Sim1Password { get; set; }

        //Sim2.
        public bool UseSim2 { get; set; }

        public string Sim2Apn { get; set; }

        public string Sim2UserName { get; set; }

        public string Sim2Password { get; set; }

        //GPRS.
        #region Primary Server

        public bool UsePrimaryServer { get; set; }

        /// <summary>
        /// Null on a fresh instance until assigned; WriteXml then writes IPAddress.None in its
        /// place.
        /// </summary>
        public IPAddress PrimaryServerIp { get; set; }

        public UInt16 PrimaryServerPort { get; set; }

        #endregion

        #region BackuP Server

        public bool UseBackupServer { get; set; }

        public IPAddress BackupServerIp { get; set; }

        public UInt16 BackupServerPort { get; set; }

        #endregion


        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// ReadElementString reads elements strictly in sequence, so this order must match
        /// WriteXml; a missing or misnamed SIM element throws out of this method, since nothing
        /// here is caught.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            UseSim1 = bool.Parse(reader.ReadElementString("UseSim1"));
            Sim1Apn = reader.ReadElementString("Sim1Apn");
            Sim1UserName = reader.ReadElementString("Sim1UserName");
            Sim1Password = reader.ReadElementString("Sim1Password");

            UseSim2 = bool.Parse(reader.ReadElementString("UseSim2"));
            Sim2Apn = reader.ReadElementString("Sim2Apn");
            Sim2UserName = reader.ReadElementString("Sim2UserName");
            Sim2Password = reader.ReadElementString("Sim2Password");

            // The server elements follow the SIM ones, so a file that ends after Sim2Password
            // still loads, with both servers disabled.
            try
            {
                UsePrimaryServer = bool.Parse(reader.ReadElementString("UsePrimaryServer"));
                PrimaryServerIp = IPAddress.Parse(reader.ReadElementString("PrimaryServerIp"));
                PrimaryServerPort = ushort.Parse(reader.ReadElementString("PrimaryServerPort"));

                UseBackupServer = bool.Parse(reader.ReadElementString("UseBackupServer"));
                BackupServerIp = IPAddress.Parse(reader.ReadElementString("BackupServerIp"));
                BackupServerPort = ushort.Parse(reader.ReadElementString("BackupServerPort"));
            }
            catch
            {
                UsePrimaryServer = false;
                PrimaryServerIp = System.Net.IPAddress.None;
                PrimaryServerPort = 0;

                UseBackupServer = false;
                BackupServerIp = System.Net.IPAddress.None;
                BackupServerPort = 0;
                System.Windows.MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: Параметры подклюения к серверу TCP/IP'", "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// Expects a MacAddr element holding six hex pairs separated by '-'; for example
        /// "0A-1B-2C-3D-4E-5F" gives the bytes 0x0A through 0x5F.
        /// </summary>
        public void ReadXml2(XmlReader reader)
        {
            try
            {
                string[] parts = reader.ReadElementString("MacAddr").Split('-');
                byte[] MacAddr = new byte[6];
                // A part that is not valid hex leaves its byte at 0 through TryParse without
                // throwing; only a missing element or fewer than six parts reaches the catch.
                byte.TryParse(parts[0], NumberStyles.HexNumber, null, out MacAddr[0]);
                byte.TryParse(parts[1], NumberStyles.HexNumber, null, out MacAddr[1]);
                byte.TryParse(parts[2], NumberStyles.HexNumber, null, out MacAddr[2]);
                byte.TryParse(parts[3], NumberStyles.HexNumber, null, out MacAddr[3]);
                byte.TryParse(parts[4], NumberStyles.HexNumber, null, out MacAddr[4]);
                byte.TryParse(parts[5], NumberStyles.HexNumber, null, out MacAddr[5]);
            }
            catch
            {
                // The fallback fills a six-byte array the same way from a fixed string and shows a
                // message box instead of rethrowing.
                string[] parts = "00-00-00-00-00-00".Split('-');
                byte[] MacAddr = new byte[6];
                byte.TryParse(parts[0], NumberStyles.HexNumber, null, out MacAddr[0]);
                byte.TryParse(parts[1], NumberStyles.HexNumber, null, out MacAddr[1]);
                byte.TryParse(parts[2], NumberStyles.HexNumber, null, out MacAddr[2]);
                byte.TryParse(parts[3], NumberStyles.HexNumber, null, out MacAddr[3]);
                byte.TryParse(parts[4], NumberStyles.HexNumber, null, out MacAddr[4]);
                byte.TryParse(parts[5], NumberStyles.HexNumber, null, out MacAddr[5]);
                System.Windows.MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: Сетевые настройки адаптера LAN'", "Ошибка при чтении параметров конфигурации");
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("UseSim1", UseSim1.ToString());
            writer.WriteElementString("Sim1Apn", Sim1Apn);
            writer.WriteElementString("Sim1UserName", Sim1UserName);
            writer.WriteElementString("Sim1Password", Sim1Password);

            writer.WriteElementString("UseSim2", UseSim2.ToString());
            writer.WriteElementString("Sim2Apn", Sim2Apn);
            writer.WriteElementString("Sim2UserName", Sim2UserName);
            writer.WriteElementString("Sim2Password", Sim2Password);

            writer.WriteElementString("UsePrimaryServer", UsePrimaryServer.ToString());
            // A null address is written as IPAddress.None so that IPAddress.Parse in ReadXml
            // receives a valid address.
            writer.WriteElementString("PrimaryServerIp", (PrimaryServerIp ?? IPAddress.None).ToString());
            writer.WriteElementString("PrimaryServerPort", PrimaryServerPort.ToString());

            writer.WriteElementString("UseBackupServer", UseBackupServer.ToString());
            writer.WriteElementString("BackupServerIp", (BackupServerIp ?? IPAddress.None).ToString());
            writer.WriteElementString("BackupServerPort", BackupServerPort.ToString());
        }

        #endregion
    }
}
