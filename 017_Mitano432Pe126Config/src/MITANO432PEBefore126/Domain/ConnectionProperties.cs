/*
 * Holds a device's network settings (two SIM profiles, primary and backup TCP/IP servers, primary
 * and backup CSD numbers, and LAN adapter settings) and moves them to and from XML. Reading
 * happens in two steps. ReadXml consumes the SIM, server and CSD elements, and ReadXml2 must be
 * called right after it on the same reader to consume the LAN elements. WriteXml emits all of them
 * in one run, in that same order. Elements are matched by name in strict sequence; the server, CSD
 * and LAN groups each fall back to defaults and show an error dialog when they can't be read,
 * while the SIM group has no such fallback.
 */
using System;
using System.Globalization;
using System.Net;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Telmevio.Mitano432Pe126.Configuration.DataAccess;

namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
    /// <summary>
    /// A new instance starts with null IP address fields and a null MacAddr, so these must be
    /// filled before WriteXml is called.
    /// </summary>
    public class ConnectionProperties : IXmlSerializable
    {
        public bool UseSim1 { get; set; }

        public string Sim1Apn { get; set; }

        public string Sim1UserName { get; set; }

        public string Sim1Password { get; set; }

        public bool UseSim2 { get; set; }

        public string Sim2Apn { get; set; }

        public string Sim2UserName { get; set; }

        public string Sim2Password { get; set; }

        public bool UsePrimaryServer { get; set; }

        public IPAddress PrimaryServerIp { get; set; }

        /// <summary>
        /// Parsed with UInt16.Parse, so text above 65535, a negative number or non-numeric text
        /// fails the whole server group and resets this to 0.
        /// </summary>
        public UInt16 PrimaryServerPort { get; set; }

        public bool UseBackupServer { get; set; }

        public IPAddress BackupServerIp { get; set; }

        public UInt16 BackupServerPort { get; set; }

        public bool UsePrimaryCsd { get; set; }

        public string PrimaryCsdNumber { get; set; }

        public bool UseBackupCsd { get; set; }

        public string BackupCsdNumber { get; set; }

        public bool UseEthernet { get; set; }

        public bool UseEthernetDhcp { get; set; }

        public bool IsDhcpDisabled { get; set; }

        /// <summary>
        /// Written by WriteXml through BitConverter.ToString as hyphen-separated hex, so it must
        /// not be null at that point; ReadXml2 parses that same hyphenated format.
        /// </summary>
        public byte[] MacAddr { get; set; } // Read Only

        public IPAddress EthernetIp { get; set; }

        public IPAddress EthernetMask { get; set; }

        public IPAddress EthernetGetway { get; set; }


        #region IXmlSerializable Members

        /// <summary>
        /// Returning null is the usual IXmlSerializable answer; the element layout is defined only
        /// by the read and write methods below.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Expects the reader to be positioned on the UseSim1 element. Each ReadElementString call
        /// checks the element name, reads its text and advances, so the elements must appear
        /// exactly in this order. A missing or renamed SIM element throws out of this method to the
        /// caller, because nothing here catches it.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Параметры подключения к серверу
            // UseSim1
            UseSim1 = Boolean.Parse(reader.ReadElementString("UseSim1"));

            // APN text is taken as-is; an empty element gives an empty string.
            Sim1Apn = reader.ReadElementString("Sim1Apn");

            // Sim1UserName   // Имя пользователя для APN
            Sim1UserName = reader.ReadElementString("Sim1UserName");

            // Sim1Password   // Пароль для APN
            Sim1Password = reader.ReadElementString("Sim1Password");

            // UseSim2
            UseSim2 = Boolean.Parse(reader.ReadElementString("UseSim2"));

            Sim2Apn = reader.ReadElementString("Sim2Apn");

            // Sim2UserName   // Имя пользователя для APN
            Sim2UserName = reader.ReadElementString("Sim2UserName");

            // Sim2Password   // Пароль для APN
            Sim2Password = reader.ReadElementString("Sim2Password");

            /////////////////////////////////////////////
            // Параметры подключения к серверу 2010.11.18 ///////
            /////////////////////////////////////////////
            try
            {
                // UsePrimaryServer
                UsePrimaryServer = Boolean.Parse(reader.ReadElementString("UsePrimaryServer"));

                // PrimaryServerIp
                PrimaryServerIp = IPAddress.Parse(reader.ReadElementString("PrimaryServerIp"));

                // PrimaryServerPort
                PrimaryServerPort = UInt16.Parse(reader.ReadElementString("PrimaryServerPort"));

                // UseBackupServer
                UseBackupServer = Boolean.Parse(reader.ReadElementString("UseBackupServer"));

                // BackupServerIp
                BackupServerIp = IPAddress.Parse(reader.ReadElementString("BackupServerIp"));

                // BackupServerPort
                BackupServerPort = UInt16.Parse(reader.ReadElementString("BackupServerPort"));
            }
            catch
            {
                // Any failure in the server group resets all six server fields, including ones
                // already parsed before the failing element. For example, if both primary fields
                // parse but UseBackupServer is missing, the primary address and port are still
                // cleared.
                UsePrimaryServer = false;
                PrimaryServerIp = IPAddress.None;
                PrimaryServerPort = 0;
                UseBackupServer = false;
                BackupServerIp = IPAddress.None;
                BackupServerPort = 0;

                // The dialog blocks until it is closed, after which reading continues with the CSD
                // group from wherever the reader stopped.
                MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: " +
                                "Параметры подклюения к серверу TCP/IP'",
                                "Ошибка при чтении параметров конфигурации");
            }

            // UsePrimaryCsd
            try
            {
                // bool.Parse accepts "True" or "False" in any letter case, which matches what
                // bool.ToString produces in WriteXml.
                UsePrimaryCsd = bool.Parse(reader.ReadElementString("UsePrimaryCsd"));
                PrimaryCsdNumber = reader.ReadElementString("PrimaryCsdNumber");
                UseBackupCsd = bool.Parse(reader.ReadElementString("UseBackupCsd"));
                BackupCsdNumber = reader.ReadElementString("BackupCsdNumber");
            }
            catch
            {
                // Same reset rule as the server group: both flags become false and both numbers
                // become empty strings, whatever was read before the failure.
                UsePrimaryCsd = false;
                PrimaryCsdNumber = "";
                UseBackupCsd = false;
                BackupCsdNumber = "";

                MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: " +
                                "Параметры подклюения к серверу CSD'",
                                "Ошибка при чтении параметров конфигурации");
            }


        }

        // Дополнительные параметры конфигурации LAN
        public void ReadXml2(XmlReader reader)
        {
            // Expects the reader on UseEthernet, directly after the BackupCsdNumber element
            // consumed by ReadXml.
            try
            {
                // UseEthernet
                UseEthernet = Boolean.Parse(reader.ReadElementString("UseEthernet"));

                // UseEthernetDhcp
                UseEthernetDhcp = Boolean.Parse(reader.ReadElementString("UseEthernetDhcp"));

                // MacAddr // Read Only


                // MAC адрес MAC: 6 байт: у всех устройство первые 3 байта одиаковы
                var macAddr = reader.ReadElementString("MacAddr");
                // Splits text such as "00-1A-2B-3C-4D-5E" into six hex parts. A part that isn't
                // valid hex leaves its byte at 0, because TryParse doesn't throw. Fewer than six
                // parts throws IndexOutOfRangeException and drops into the catch block.
                var items = macAddr.Split('-');
                var macAddrTyped = new byte[6];
                byte.TryParse(items[0], NumberStyles.HexNumber, null, out macAddrTyped[0]);
                byte.TryParse(items[1], NumberStyles.HexNumber, null, out macAddrTyped[1]);
                byte.TryParse(items[2], NumberStyles.HexNumber, null, out macAddrTyped[2]);
                byte.TryParse(items[3], NumberStyles.HexNumber, null, out macAddrTyped[3]);
                byte.TryParse(items[4], NumberStyles.HexNumber, null, out macAddrTyped[4]);
                byte.TryParse(items[5], NumberStyles.HexNumber, null, out macAddrTyped[5]);


                // EthernetIp
                this.EthernetIp = IPAddress.Parse(reader.ReadElementString("EthernetIp"));

                // EthernetMask
                this.EthernetMask = IPAddress.Parse(reader.ReadElementString("EthernetMask"));

                // EthernetGetway
                this.EthernetGetway = IPAddress.Parse(reader.ReadElementString("EthernetGetway"));
            }
            catch
            {
                // Any failure in the LAN group resets every LAN field, including ones read before
                // the failure.
                this.UseEthernet = false;
                this.UseEthernetDhcp = false;

                // MAC адрес MAC: 6 байт: у всех устройство первые 3 байта одиаковы
                var macAddr = "00-00-00-00-00-00";  // передача устройству no matter we do not use it
                var items = macAddr.Split('-');
                var macAddrTyped = new byte[6];
                byte.TryParse(items[0], NumberStyles.HexNumber, null, out macAddrTyped[0]);
                byte.TryParse(items[1], NumberStyles.HexNumber, null, out macAddrTyped[1]);
                byte.TryParse(items[2], NumberStyles.HexNumber, null, out macAddrTyped[2]);
                byte.TryParse(items[3], NumberStyles.HexNumber, null, out macAddrTyped[3]);
                byte.TryParse(items[4], NumberStyles.HexNumber, null, out macAddrTyped[4]);
                byte.TryParse(items[5], NumberStyles.HexNumber, null, out macAddrTyped[5]);

                // IPAddress.None keeps these fields non-null, so a later WriteXml can still call
                // ToString on them.
                this.EthernetIp = IPAddress.None;
                this.EthernetMask = IPAddress.None;
                this.EthernetGetway = IPAddress.None;

                MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: " +
                                "Сетевые настройки адаптера LAN'",
                                "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// Emits the elements in exactly the order that ReadXml followed by ReadXml2 reads them, so
        /// a written file reads back field for field. Every IPAddress field is dereferenced for
        /// ToString and MacAddr goes to BitConverter.ToString, so none of them may be null here.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            // Параметры подключения к серверу
            // UseSim1
            writer.WriteElementString("UseSim1", this.UseSim1.ToString());

            // Sim1Apn
            writer.WriteElementString("Sim1Apn", this.Sim1Apn);

            // Sim1UserName   // Имя пользователя для APN
            writer.WriteElementString("Sim1UserName", this.Sim1UserName);

            // Sim1Password   // Пароль для APN
            writer.WriteElementString("Sim1Password", this.Sim1Password);

            // UseSim2
            writer.WriteElementString("UseSim2", this.UseSim2.ToString());

            // Sim2Apn
            writer.WriteElementString("Sim2Apn", this.Sim2Apn);

            // Sim2UserName   // Имя пользователя для APN
            writer.WriteElementString("Sim2UserName", this.Sim2UserName);

            // Sim2Password   // Пароль для APN
            writer.WriteElementString("Sim2Password", this.Sim2Password);

            /////////////////////////////////////////////
            // Параметры подключения к серверу 2010.11.18 ///////
            /////////////////////////////////////////////

            // UsePrimaryServer
            writer.WriteElementString("UsePrimaryServer", this.UsePrimaryServer.ToString());

            // PrimaryServerIp
            writer.WriteElementString("PrimaryServerIp", this.PrimaryServerIp.ToString());

            // PrimaryServerPort
            writer.WriteElementString("PrimaryServerPort", this.PrimaryServerPort.ToString());

            // UseBackupServer
            writer.WriteElementString("UseBackupServer", this.UseBackupServer.ToString());

            // BackupServerIp
            writer.WriteElementString("BackupServerIp", this.BackupServerIp.ToString());

            // BackupServerPort
            writer.WriteElementString("BackupServerPort", this.BackupServerPort.ToString());


            // UsePrimaryCsd
            writer.WriteElementString("UsePrimaryCsd", this.UsePrimaryCsd.ToString());
            // PrimaryCsdNumber
            writer.WriteElementString("PrimaryCsdNumber", this.PrimaryCsdNumber);
            // UseBackupCsd
            writer.WriteElementString("UseBackupCsd", this.UseBackupCsd.ToString());
            // BackupCsdNumber
            writer.WriteElementString("BackupCsdNumber", this.BackupCsdNumber);

            // UseEthernet
            writer.WriteElementString("UseEthernet", this.UseEthernet.ToString());

            // UseEthernetDhcp
            writer.WriteElementString("UseEthernetDhcp", this.UseEthernetDhcp.ToString());

            // MacAddr
            writer.WriteElementString("MacAddr", BitConverter.ToString(this.MacAddr));

            // EthernetIp
            writer.WriteElementString("EthernetIp", this.EthernetIp.ToString());

            // EthernetMask
            writer.WriteElementString("EthernetMask", this.EthernetMask.ToString());

            // EthernetGetway
            writer.WriteElementString("EthernetGetway", this.EthernetGetway.ToString());
        }

        #endregion // IXmlSerializable Members
    }
}
