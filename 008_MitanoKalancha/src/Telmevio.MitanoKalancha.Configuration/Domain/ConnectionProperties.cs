/*
 * Holds the network settings for two SIM cards, a primary and a backup TCP/IP server, and the LAN
 * adapter, and maps them to flat XML elements. WriteXml emits every group in one sequence, but
 * reading is split in two. ReadXml consumes the SIM, server and CSD elements, and ReadXml2
 * consumes the Ethernet elements. The server and LAN groups each have their own try block, so a
 * broken one falls back to defaults and shows a message box without stopping the rest.
 */
namespace Telmevio.MitanoKalancha.Configuration.Domain
{
    using System;
    using System.Globalization;
    using System.Net;
    using System.Windows;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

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

        public ushort PrimaryServerPort { get; set; }

        public bool UseBackupServer { get; set; }

        public IPAddress BackupServerIp { get; set; }

        public ushort BackupServerPort { get; set; }

        public bool UseEthernet { get; set; }

        public bool UseEthernetDhcp { get; set; }

        public bool IsDhcpDisabled { get; set; }

        public byte[] MacAddr { get; set; }

        public IPAddress EthernetIp { get; set; }

        public IPAddress EthernetMask { get; set; }

        public IPAddress EthernetGetway { get; set; }

        // --- IXmlSerializable methods:

        public XmlSchema GetSchema() { return null; }

        /// <summary>
        /// The SIM elements sit outside any try block, so a missing or unparsable SIM element
        /// throws to the caller. bool.Parse accepts the "True"/"False" text that WriteXml produces.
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
                // The six server elements are read as one unit. The first failure discards
                // whatever was already parsed and resets both servers to disabled, IPAddress.None
                // and port 0.
                UsePrimaryServer = false;
                PrimaryServerIp = IPAddress.None;
                PrimaryServerPort = 0;

                UseBackupServer = false;
                BackupServerIp = IPAddress.None;
                BackupServerPort = 0;

                MessageBox.Show(
                    "Отсуствуют параметры в закладке 'Сетевые настройки: Параметры подклюения к серверу TCP/IP'",
                    "Ошибка при чтении параметров конфигурации");
            }

            try
            {
                // The CSD elements are read only to move the reader past them and their values are
                // discarded. Any failure here, including their absence, is ignored without a
                // message.
                bool.Parse(reader.ReadElementString("UsePrimaryCsd"));
                reader.ReadElementString("PrimaryCsdNumber");
                bool.Parse(reader.ReadElementString("UseBackupCsd"));
                reader.ReadElementString("BackupCsdNumber");
            }
            catch
            {
                // do nothing...
            }
        }

        /// <summary>
        /// Reads the LAN adapter elements, UseEthernet through EthernetGetway, which ReadXml does
        /// not touch. As with the server block, any failure resets the whole group and shows a
        /// message instead of throwing.
        /// </summary>
        public void ReadXml2(XmlReader reader)
        {
            try
            {
                UseEthernet = bool.Parse(reader.ReadElementString("UseEthernet"));
                UseEthernetDhcp = bool.Parse(reader.ReadElementString("UseEthernetDhcp"));

                // The MAC text is split on '-', the format BitConverter.ToString gives in
                // WriteXml; e.g. "00-1A-2B-3C-4D-5E" becomes the bytes 0x00, 0x1A, 0x2B, 0x3C,
                // 0x4D, 0x5E.
                var macAddrStr = reader.ReadElementString("MacAddr").Split('-');
                var macAddr = new byte[6];
                // TryParse leaves a byte at 0 when its part is not hex, without failing the block.
                // Fewer than six parts makes the indexing throw, which lands in the catch.
                byte.TryParse(macAddrStr[0], NumberStyles.HexNumber, null, out macAddr[0]);
                byte.TryParse(macAddrStr[1], NumberStyles.HexNumber, null, out macAddr[1]);
                byte.TryParse(macAddrStr[2], NumberStyles.HexNumber, null, out macAddr[2]);
                byte.TryParse(macAddrStr[3], NumberStyles.HexNumber, null, out macAddr[3]);
                byte.TryParse(macAddrStr[4], NumberStyles.HexNumber, null, out macAddr[4]);
                byte.TryParse(macAddrStr[5], NumberStyles.HexNumber, null, out macAddr[5]);
                MacAddr = macAddr;

                EthernetIp = IPAddress.Parse(reader.ReadElementString("EthernetIp"));
                EthernetMask = IPAddress.Parse(reader.ReadElementString("EthernetMask"));
                EthernetGetway = IPAddress.Parse(reader.ReadElementString("EthernetGetway"));
            }
            catch
            {
                UseEthernet = false;
                UseEthernetDhcp = false;

                // Builds a six-byte MAC of zeros through the same parsing path as the read branch.
                var macAddrStr = "00-00-00-00-00-00".Split('-');
                var macAddr = new byte[6];
                byte.TryParse(macAddrStr[0], NumberStyles.HexNumber, null, out macAddr[0]);
                byte.TryParse(macAddrStr[1], NumberStyles.HexNumber, null, out macAddr[1]);
                byte.TryParse(macAddrStr[2], NumberStyles.HexNumber, null, out macAddr[2]);
                byte.TryParse(macAddrStr[3], NumberStyles.HexNumber, null, out macAddr[3]);
                byte.TryParse(macAddrStr[4], NumberStyles.HexNumber, null, out macAddr[4]);
                byte.TryParse(macAddrStr[5], NumberStyles.HexNumber, null, out macAddr[5]);
                MacAddr = macAddr;

                // IPAddress.None keeps these properties non-null, so WriteXml can still call
                // ToString on them.
                EthernetIp = IPAddress.None;
                EthernetMask = IPAddress.None;
                EthernetGetway = IPAddress.None;

                MessageBox.Show(
                    "Отсуствуют параметры в закладке 'Сетевые настройки: Сетевые настройки адаптера LAN'",
                    "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// Writes the SIM, server and LAN groups in the order ReadXml and ReadXml2 read them.
        /// MacAddr goes out as dash-separated hex pairs such as "00-1A-2B-3C-4D-5E".
        /// </summary>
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
            writer.WriteElementString("PrimaryServerIp", PrimaryServerIp.ToString());
            writer.WriteElementString("PrimaryServerPort", PrimaryServerPort.ToString());
            writer.WriteElementString("UseBackupServer", UseBackupServer.ToString());
            writer.WriteElementString("BackupServerIp", BackupServerIp.ToString());
            writer.WriteElementString("BackupServerPort", BackupServerPort.ToString());

            writer.WriteElementString("UseEthernet", UseEthernet.ToString());
            writer.WriteElementString("UseEthernetDhcp", UseEthernetDhcp.ToString());
            writer.WriteElementString("MacAddr", BitConverter.ToString(MacAddr));
            writer.WriteElementString("EthernetIp", EthernetIp.ToString());
            writer.WriteElementString("EthernetMask", EthernetMask.ToString());
            writer.WriteElementString("EthernetGetway", EthernetGetway.ToString());
        }
    }
}
