/*
 * Holds the device's network settings and maps them to flat XML elements: two SIM profiles,
 * primary and backup TCP/IP servers, primary and backup CSD numbers, and the Ethernet adapter.
 * WriteXml writes every group in one pass, but reading is split. ReadXml consumes the SIM, server
 * and CSD elements, and ReadXml2 must then be called on the same reader to consume the Ethernet
 * elements that follow. The server, CSD and Ethernet groups each sit in their own try block, so a
 * failure resets only that group to fallback values and shows a message box; the SIM elements have
 * no such fallback.
 */
using System;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Windows;

namespace Telmevio.SdzV3.Configuration.Domain
{
    /// <summary>
    /// Настроки соединения
    /// </summary>
    public class ConnectionProperties : IXmlSerializable
    {
        /// <summary>
        /// Флаг использования первой SIM-карты
        /// </summary>
        public Boolean UseSim1 { get; set; }
        /// <summary>
        /// Apn для доступа к интернету с первой SIM-карты
        /// </summary>
        public String Sim1Apn { get; set; }
        /// <summary>
        /// Имя пользователя для доступа к интернету с первой SIM-карты
        /// </summary>
        public String Sim1UserName { get; set; }
        /// <summary>
        /// Пароль для доступа к интернету с первой SIM-карты
        /// </summary>
        public String Sim1Password { get; set; }
        /// <summary>
        /// Флаг использования второй SIM-карты
        /// </summary>
        public Boolean UseSim2 { get; set; }
        /// <summary>
        /// Apn для доступа к интернету с второй SIM-карты
        /// </summary>
        public String Sim2Apn { get; set; }
        /// <summary>
        /// Имя пользователя для доступа к интернету с второй SIM-карты
        /// </summary>
        public String Sim2UserName { get; set; }
        /// <summary>
        /// Пароль для доступа к интернету с второй SIM-карты
        /// </summary>
        public String Sim2Password { get; set; }

        /// <summary>
        /// Флаг использования основного сервера
        /// </summary>
        public Boolean UsePrimaryServer { get; set; }
        /// <summary>
        /// IP-адрес основного сервера
        /// </summary>
        public IPAddress PrimaryServerIp { get; set; }
        /// <summary>
        /// Порт основного сервера
        /// </summary>
        public UInt16 PrimaryServerPort { get; set; }

        /// <summary>
        /// Флаг использования резервного сервер
        /// </summary>
        public Boolean UseBackupServer { get; set; }
        /// <summary>
        /// IP-адрес резервного сервера
        /// </summary>
        public IPAddress BackupServerIp { get; set; }
        /// <summary>
        /// Порт резервного сервера
        /// </summary>
        public UInt16 BackupServerPort { get; set; }

        /// <summary>
        /// Флаг использования основного CSD-сервера
        /// </summary>
        public Boolean UsePrimaryCsd { get; set; }
        /// <summary>
        /// Номер основного CSD-сервера
        /// </summary>
        public String PrimaryCsdNumber { get; set; }

        /// <summary>
        /// Флаг использования резервного CSD-сервера
        /// </summary>
        public Boolean UseBackupCsd { get; set; }
        /// <summary>
        /// Номер резервного CSD-сервера
        /// </summary>
        public String BackupCsdNumber { get; set; }

        /// <summary>
        /// Флаг использования подключения по Ethernet
        /// </summary>
        public Boolean UseEthernet { get; set; }
        /// <summary>
        /// Включает/выключает получение IP-адреса, маски подсети и адреса шлюза через DHCP
        /// </summary>
        public Boolean UseEthernetDhcp { get; set; }
        /// <summary>
        /// Вкл./выкл.  модуля DHCP
        /// </summary>
        public Boolean IsDhcpDisabled { get; set; }

        /// <summary>
        /// MAC-адрес
        /// </summary>
        public Byte[] MacAddr { get; set; }

        /// <summary>
        /// IP-адрес
        /// </summary>
        public IPAddress EthernetIp { get; set; }
        /// <summary>
        /// Маска подсети
        /// </summary>
        public IPAddress EthernetMask { get; set; }
        /// <summary>
        /// Адрес шлюза
        /// </summary>
        public IPAddress EthernetGetway { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // The SIM elements are read outside any try block. A missing or misnamed element, or a
            // UseSim value that Boolean.Parse rejects, throws out of ReadXml to the caller.
            UseSim1 = Boolean.Parse(reader.ReadElementString("UseSim1"));
            Sim1Apn = reader.ReadElementString("Sim1Apn");
            Sim1UserName = reader.ReadElementString("Sim1UserName");
            Sim1Password = reader.ReadElementString("Sim1Password");

            UseSim2 = Boolean.Parse(reader.ReadElementString("UseSim2"));
            Sim2Apn = reader.ReadElementString("Sim2Apn");
            Sim2UserName = reader.ReadElementString("Sim2UserName");
            Sim2Password = reader.ReadElementString("Sim2Password");

            // Element order in this block must match WriteXml, because ReadElementString checks
            // each name in turn. If any of the six reads fails, all six server values are
            // replaced, including those already parsed.
            try
            {
                UsePrimaryServer = Boolean.Parse(reader.ReadElementString("UsePrimaryServer"));
                // IPAddress.Parse accepts the dotted form that IPAddress.ToString writes in
                // WriteXml, for example 10.0.0.1.
                PrimaryServerIp = IPAddress.Parse(reader.ReadElementString("PrimaryServerIp"));
                PrimaryServerPort = UInt16.Parse(reader.ReadElementString("PrimaryServerPort"));

                UseBackupServer = Boolean.Parse(reader.ReadElementString("UseBackupServer"));
                BackupServerIp = IPAddress.Parse(reader.ReadElementString("BackupServerIp"));
                BackupServerPort = UInt16.Parse(reader.ReadElementString("BackupServerPort"));

            }
            catch
            {
                UsePrimaryServer = false;
                // IPAddress.None is 255.255.255.255. Using it leaves these fields non-null, so a
                // later WriteXml can still call ToString on them.
                PrimaryServerIp = IPAddress.None;
                PrimaryServerPort = 0;

                UseBackupServer = false;
                BackupServerIp = IPAddress.None;
                BackupServerPort = 0;

                MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: Параметры подклюения к серверу TCP/IP'", "Ошибка при чтении параметров конфигурации");
            }

            try
            {
                // CSD numbers are taken as raw strings with no format check. Only the two flags go
                // through Boolean.Parse, so a bad flag or a missing element is what sends this
                // block to its fallback.
                UsePrimaryCsd = Boolean.Parse(reader.ReadElementString("UsePrimaryCsd"));
                PrimaryCsdNumber = reader.ReadElementString("PrimaryCsdNumber");

                UseBackupCsd = Boolean.Parse(reader.ReadElementString("UseBackupCsd"));
                BackupCsdNumber = reader.ReadElementString("BackupCsdNumber");
            }
            catch
            {
                UsePrimaryCsd = false;
                // Empty strings are stored here, so a failed read never leaves the numbers null.
                PrimaryCsdNumber = "";

                UseBackupCsd = false;
                BackupCsdNumber = "";

                MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: Параметры подклюения к серверу CSD'", "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// Reads the Ethernet group that WriteXml writes last. Call it after ReadXml on the same
        /// reader, since ReadXml stops after BackupCsdNumber.
        /// </summary>
        public void ReadXml2(XmlReader reader)
        {
            try
            {
                UseEthernet = Boolean.Parse(reader.ReadElementString("UseEthernet"));
                UseEthernetDhcp = Boolean.Parse(reader.ReadElementString("UseEthernetDhcp"));
                // MacAddr is stored as hyphen-separated hex pairs, the format
                // BitConverter.ToString produces in WriteXml. For example, 01-02-0A-0B-0C-FF
                // becomes bytes 1, 2, 10, 11, 12, 255.
                string[] addr = reader.ReadElementString("MacAddr").Split('-');
                byte[] buffer = new byte[6];
                // TryParse sets the byte to 0 instead of throwing when a pair is not valid hex, so
                // a malformed pair reads as zero without reaching the catch. Fewer than six pairs
                // throws IndexOutOfRangeException, which the catch handles.
                Byte.TryParse(addr[0], System.Globalization.NumberStyles.HexNumber, null, out buffer[0]);
                Byte.TryParse(addr[1], System.Globalization.NumberStyles.HexNumber, null, out buffer[1]);
                Byte.TryParse(addr[2], System.Globalization.NumberStyles.HexNumber, null, out buffer[2]);
                Byte.TryParse(addr[3], System.Globalization.NumberStyles.HexNumber, null, out buffer[3]);
                Byte.TryParse(addr[4], System.Globalization.NumberStyles.HexNumber, null, out buffer[4]);
                Byte.TryParse(addr[5], System.Globalization.NumberStyles.HexNumber, null, out buffer[5]);
                // The buffer is always six bytes long; pairs beyond the sixth are ignored.
                MacAddr = buffer;
                EthernetIp = IPAddress.Parse(reader.ReadElementString("EthernetIp"));
                EthernetMask = IPAddress.Parse(reader.ReadElementString("EthernetMask"));
                EthernetGetway = IPAddress.Parse(reader.ReadElementString("EthernetGetway"));
            }
            catch
            {
                // Any failure in the block resets every Ethernet field, not just the one that
                // failed.
                UseEthernet = false;
                UseEthernetDhcp = false;
                // The fallback MAC goes through the same split-and-parse steps as a read value,
                // which yields a six-byte array of zeros.
                string[] addr = "00-00-00-00-00-00".Split('-');
                byte[] buffer = new byte[6];
                Byte.TryParse(addr[0], System.Globalization.NumberStyles.HexNumber, null, out buffer[0]);
                Byte.TryParse(addr[1], System.Globalization.NumberStyles.HexNumber, null, out buffer[1]);
                Byte.TryParse(addr[2], System.Globalization.NumberStyles.HexNumber, null, out buffer[2]);
                Byte.TryParse(addr[3], System.Globalization.NumberStyles.HexNumber, null, out buffer[3]);
                Byte.TryParse(addr[4], System.Globalization.NumberStyles.HexNumber, null, out buffer[4]);
                Byte.TryParse(addr[5], System.Globalization.NumberStyles.HexNumber, null, out buffer[5]);
                MacAddr = buffer;
                // As in ReadXml, IPAddress.None keeps the addresses non-null for WriteXml.
                EthernetIp = IPAddress.None;
                EthernetMask = IPAddress.None;
                EthernetGetway = IPAddress.None;

                MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: Сетевые настройки адаптера LAN'", "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// Writes all groups as flat siblings in the order the two read methods expect: SIM 1, SIM
        /// 2, primary server, backup server, primary CSD, backup CSD, then Ethernet.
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
            // The IP addresses and MacAddr are dereferenced here, and no constructor sets them. A
            // fresh instance therefore needs them assigned, for example by ReadXml and ReadXml2,
            // before this method runs, or it throws.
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
            // BitConverter.ToString writes uppercase hex pairs joined by hyphens, which is exactly
            // what ReadXml2 splits on '-'.
            writer.WriteElementString("MacAddr", BitConverter.ToString(MacAddr));
            writer.WriteElementString("EthernetIp", EthernetIp.ToString());
            writer.WriteElementString("EthernetMask", EthernetMask.ToString());
            writer.WriteElementString("EthernetGetway", EthernetGetway.ToString());
        }
    }
}
