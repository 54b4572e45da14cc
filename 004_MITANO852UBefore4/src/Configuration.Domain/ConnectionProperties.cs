/*
 * Holds a device's cellular, TCP server, CSD and Ethernet connection settings and maps them to and
 * from a flat sequence of XML elements. WriteXml emits every field in one run. Reading is split:
 * ReadXml takes the SIM, server and CSD elements, then ReadXml2 must be called on the same reader
 * for the Ethernet ones. Both depend on the elements arriving in exactly the written order. The
 * server, CSD and Ethernet groups fall back to defaults and warn the user in a message box when
 * their elements are absent or unparsable, whereas a problem in the SIM groups is thrown to the
 * caller.
 */
using System;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Telmevio.Mitano852U4.Configuration.Domain
{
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
        /// <summary>
        /// IsDhcpDisabled is neither written nor read by the XML methods here, so it keeps whatever
        /// value the caller assigns.
        /// </summary>
        public bool IsDhcpDisabled { get; set; }
        /// <summary>
        /// Written as hyphenated hex by WriteXml; when loaded through the device class, it is
        /// assigned afterwards from StaticMemory.GetMacAddr rather than taken from the file.
        /// </summary>
        public Byte[] MacAddr { get; set; }
        public IPAddress EthernetIp { get; set; }
        public IPAddress EthernetMask { get; set; }
        public IPAddress EthernetGetway { get; set; }

        #region IXmlSerializable Members

        /// <summary>
        /// No schema is supplied; the element layout is defined only by the order used in ReadXml,
        /// ReadXml2 and WriteXml.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// ReadElementString checks each element name in turn, so the elements must arrive in this
        /// exact order; the SIM elements have no fallback, and a missing element or non-boolean
        /// flag there throws out of this method.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Boolean.Parse accepts the 'True'/'False' text that WriteXml produces, ignoring case.
            UseSim1 = Boolean.Parse(reader.ReadElementString("UseSim1"));
            Sim1Apn = reader.ReadElementString("Sim1Apn");
            Sim1UserName = reader.ReadElementString("Sim1UserName");
            Sim1Password = reader.ReadElementString("Sim1Password");
            
            UseSim2 = Boolean.Parse(reader.ReadElementString("UseSim2"));
            Sim2Apn = reader.ReadElementString("Sim2Apn");
            Sim2UserName = reader.ReadElementString("Sim2UserName");
            Sim2Password = reader.ReadElementString("Sim2Password");

            // Any failure in this block resets all six server fields, including ones already read,
            // so the group is never left half-loaded. Failures include a missing element, a
            // malformed address, or a port outside 0–65535 (70000 overflows UInt16).
            try
            {
                UsePrimaryServer = Boolean.Parse(reader.ReadElementString("UsePrimaryServer"));
                PrimaryServerIp = IPAddress.Parse(reader.ReadElementString("PrimaryServerIp"));
                PrimaryServerPort = UInt16.Parse(reader.ReadElementString("PrimaryServerPort"));

                UseBackupServer = Boolean.Parse(reader.ReadElementString("UseBackupServer"));
                BackupServerIp = IPAddress.Parse(reader.ReadElementString("BackupServerIp"));
                BackupServerPort = UInt16.Parse(reader.ReadElementString("BackupServerPort"));
            }
            catch
            {
                UsePrimaryServer = false;
                PrimaryServerIp = IPAddress.None;
                PrimaryServerPort = 0;

                UseBackupServer = false;
                BackupServerIp = IPAddress.None;
                BackupServerPort = 0;

                // The reader is not rewound, so the CSD block below continues from wherever the
                // failed read stopped.
                System.Windows.MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: Параметры подклюения к серверу TCP/IP'", "Ошибка при чтении параметров конфигурации");
            }

            // Same all-or-nothing fallback for the CSD group, with the numbers defaulting to empty
            // strings.
            try
            {
                UsePrimaryCsd = Boolean.Parse(reader.ReadElementString("UsePrimaryCsd"));
                PrimaryCsdNumber = reader.ReadElementString("PrimaryCsdNumber");

                UseBackupCsd = Boolean.Parse(reader.ReadElementString("UseBackupCsd"));
                BackupCsdNumber = reader.ReadElementString("BackupCsdNumber");
            }
            catch
            {
                UsePrimaryCsd = false;
                PrimaryCsdNumber = "";

                UseBackupCsd = false;
                BackupCsdNumber = "";

                System.Windows.MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: Параметры подклюения к серверу CSD'", "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// Must run right after ReadXml on the same reader, because WriteXml places the Ethernet
        /// elements directly after BackupCsdNumber.
        /// </summary>
        public void ReadXml2(XmlReader reader)
        {            
            try
            {
                UseEthernet = Boolean.Parse(reader.ReadElementString("UseEthernet"));
                UseEthernetDhcp = Boolean.Parse(reader.ReadElementString("UseEthernetDhcp"));
                // The MAC text is split on '-', matching BitConverter.ToString output such as
                // '00-1A-2B-3C-4D-5E'. Fewer than six parts make mac[5] throw, which lands in the
                // catch. A part that is not hex just leaves its byte at 0, because TryParse does
                // not throw.
                String[] mac = reader.ReadElementString("MacAddr").Split('-');
                Byte[] macAddr = new Byte[6];
                Byte.TryParse(mac[0], System.Globalization.NumberStyles.HexNumber, null, out macAddr[0]);
                Byte.TryParse(mac[1], System.Globalization.NumberStyles.HexNumber, null, out macAddr[1]);
                Byte.TryParse(mac[2], System.Globalization.NumberStyles.HexNumber, null, out macAddr[2]);
                Byte.TryParse(mac[3], System.Globalization.NumberStyles.HexNumber, null, out macAddr[3]);
                Byte.TryParse(mac[4], System.Globalization.NumberStyles.HexNumber, null, out macAddr[4]);
                Byte.TryParse(mac[5], System.Globalization.NumberStyles.HexNumber, null, out macAddr[5]);
                EthernetIp = IPAddress.Parse(reader.ReadElementString("EthernetIp"));
                EthernetMask = IPAddress.Parse(reader.ReadElementString("EthernetMask"));
                EthernetGetway = IPAddress.Parse(reader.ReadElementString("EthernetGetway"));
            }
            catch
            {
                // On failure every Ethernet field is reset and the three addresses become
                // IPAddress.None.
                UseEthernet = false;
                UseEthernetDhcp = false;
                String[] mac = "00-00-00-00-00-00".Split('-');
                Byte[] macAddr = new Byte[6];
                Byte.TryParse(mac[0], System.Globalization.NumberStyles.HexNumber, null, out macAddr[0]);
                Byte.TryParse(mac[1], System.Globalization.NumberStyles.HexNumber, null, out macAddr[1]);
                Byte.TryParse(mac[2], System.Globalization.NumberStyles.HexNumber, null, out macAddr[2]);
                Byte.TryParse(mac[3], System.Globalization.NumberStyles.HexNumber, null, out macAddr[3]);
                Byte.TryParse(mac[4], System.Globalization.NumberStyles.HexNumber, null, out macAddr[4]);
                Byte.TryParse(mac[5], System.Globalization.NumberStyles.HexNumber, null, out macAddr[5]);
                EthernetIp = IPAddress.None;
                EthernetMask = IPAddress.None;
                EthernetGetway = IPAddress.None;
                System.Windows.MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: Сетевые настройки адаптера LAN'", "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// Writes all groups as one flat element sequence in the order ReadXml then ReadXml2
        /// expect; booleans become 'True'/'False' and ports their decimal text.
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
            // The IP properties must be non-null here, since ToString is called on them directly;
            // the readers' fallbacks set IPAddress.None, which keeps these lines working.
            writer.WriteElementString("PrimaryServerIp", PrimaryServerIp.ToString());
            writer.WriteElementString("PrimaryServerPort", PrimaryServerPort.ToString());
            writer.WriteElementString("UseBackupServer", UseBackupServer.ToString());
            writer.WriteElementString("BackupServerIp", BackupServerIp.ToString());
            writer.WriteElementString("BackupServerPort", BackupServerPort.ToString());
            
            writer.WriteElementString("UsePrimaryCsd", UsePrimaryCsd.ToString());
            writer.WriteElementString("PrimaryCsdNumber", PrimaryCsdNumber);
            writer.WriteElementString("UseBackupCsd", UseBackupCsd.ToString());
            writer.WriteElementString("BackupCsdNumber", BackupCsdNumber);
            writer.WriteElementString("UseEthernet", UseEthernet.ToString());
            writer.WriteElementString("UseEthernetDhcp", UseEthernetDhcp.ToString());
            // BitConverter.ToString gives uppercase hyphenated hex, e.g. bytes 0x00,0x1A,…,0x5E
            // become '00-1A-…-5E', and throws ArgumentNullException when MacAddr is null, so
            // MacAddr must be set before saving.
            writer.WriteElementString("MacAddr", BitConverter.ToString(MacAddr));
            writer.WriteElementString("EthernetIp", EthernetIp.ToString());
            writer.WriteElementString("EthernetMask", EthernetMask.ToString());
            writer.WriteElementString("EthernetGetway", EthernetGetway.ToString());
        }

        #endregion
    }
}
