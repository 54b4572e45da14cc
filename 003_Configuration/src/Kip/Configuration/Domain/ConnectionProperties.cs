namespace Telmevio.Kip.Configuration.Domain
{
    using System.Globalization;
    using System.Net;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using System.Windows;

    /// <summary>
    /// Настройки соединения КИП
    /// </summary>
    public class ConnectionProperties : IXmlSerializable
    {
        #region Confuguration

        #region Настройки GSM

        /// <summary>
        /// Используется первая симка
        /// </summary>
        public bool UseSim1 { get; set; }

        /// <summary>
        /// APN function  [a-z][0-9] max 16
        /// Ведётся со строчной буквы
        /// </summary>
        public string Sim1Apn { get; set; }

        /// <summary>
        /// Username for APN, or GPRS 
        /// max 16
        /// </summary>
        public string Sim1UserName { get; set; }

        /// <summary>
        /// Password for APN, or GPRS
        /// max 16
        /// </summary>
        public string Sim1Password { get; set; }

        /// <summary>
        ///  Используется вторая симка
        /// </summary>
        public bool UseSim2 { get; set; }

        /// <summary>
        /// APN function  [a-z][0-9] max 16
        /// Ведётся со строчной буквы
        /// </summary>
        public string Sim2Apn { get; set; }

        /// <summary>
        /// Username for APN, or GPRS 
        /// max 16
        /// </summary>
        public string Sim2UserName { get; set; }

        /// <summary>
        /// Password for APN, or GPRS
        /// max 16
        /// </summary>
        public string Sim2Password { get; set; }

        #endregion Настройки GSM

        #region Параметры подклюения к серверу TCP/IP

        /// <summary>
        /// Использовать соединение через TCP/IP на основной сервер
        /// </summary>
        public bool UsePrimaryServer { get; set; }

        /// <summary>
        /// IP основного сервера
        /// </summary>
        public IPAddress PrimaryServerIp { get; set; }

        /// <summary>
        /// Порт основного сервера
        /// </summary>
        public ushort PrimaryServerPort { get; set; }

        /// <summary>
        /// Использовать соединение через TCP/IP на резервный сервер
        /// </summary>
        public bool UseBackupServer { get; set; }

        /// <summary>
        /// IP резервного сервера
        /// </summary>
        public IPAddress BackupServerIp { get; set; }

        /// <summary>
        /// Порт резервного сервера
        /// </summary>
        public ushort BackupServerPort { get; set; }

        #endregion

        #region Параметры подклюения к серверу CSD

        /// <summary>
        /// Включено использование соединения через CSD на основной сервер
        /// </summary>
        public bool UsePrimaryCsd { get; set; }

        /// <summary>
        /// Номер GSM, по которому доступен основной сервер
        /// Если вместо номера 7 нулей - категорически запрещается набирать
        /// </summary>
        public string PrimaryCsdNumber { get; set; }

        /// <summary>
        /// Включено использование соединения через CSD на резервный сервер
        /// </summary>
        public bool UseBackupCsd { get; set; }

        /// <summary>
        /// Номер GSM, по которому доступен резервный сервер
        /// Если вместо номера 7 нулей - категорически запрещается набирать
        /// </summary>
        public string BackupCsdNumber { get; set; }

        #endregion
        #region Конфигурация Ethernet

        /// <summary>
        /// Ethernet используется для передачи данных на сервер
        /// </summary>
        public bool UseEthernet { get; set; }

        /// <summary>
        /// Получать в автоматическом режиме настройки сети
        /// </summary>
        public bool UseEthernetDhcp { get; set; }

        /// <summary>
        /// DHCP disable
        /// </summary>
        public bool IsDhcpDisabled { get; set; }

        /// <summary>
        /// Если при автоматическом определении MAC адреса контроллера установить старший
        /// бит равный 1, то будет использоваться MAC-адрес, указанный в настройках. Старший бит у 
        /// MAC-адресов, назначаемых производителями сетевых устройств, всегда равен 0.
        /// </summary>
        public byte[] MacAddr { get; set; }

        /// <summary>
        /// IP-адрес контроллера
        /// </summary>
        public IPAddress EthernetIp { get; set; }

        /// <summary>
        /// Маска сети
        /// </summary>
        public IPAddress EthernetMask { get; set; }

        /// <summary>
        /// Шлюз
        /// </summary>
        public IPAddress EthernetGetway { get; set; }

        #endregion

        #endregion Configuration

        #region Serialization

        /// <summary>
        /// This method is reserved and should not be used. When implementing the IXmlSerializable interface, you should return null (Nothing in Visual Basic) from this method, and instead, if specifying a custom schema is required, apply the <see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute" /> to the class.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Xml.Schema.XmlSchema" /> that describes the XML representation of the object that is produced by the <see cref="M:System.Xml.Serialization.IXmlSerializable.WriteXml(System.Xml.XmlWriter)" /> method and consumed by the <see cref="M:System.Xml.Serialization.IXmlSerializable.ReadXml(System.Xml.XmlReader)" /> method.
        ///   </returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Generates an object from its XML representation.
        /// </summary>
        /// <param name="reader">
        /// The <see cref="T:System.Xml.XmlReader" /> stream from which the object is deserialized.
        /// </param>
        public void ReadXml(XmlReader reader)
        {
            // The SIM elements are read outside any try, so a missing or malformed element here
            // reaches the caller. The TCP/IP and CSD sections below fall back to defaults instead.
            UseSim1 = bool.Parse(reader.ReadElementString("UseSim1"));
            Sim1Apn = reader.ReadElementString("Sim1Apn");
            Sim1UserName = reader.ReadElementString("Sim1UserName");
            Sim1Password = reader.ReadElementString("Sim1Password");
            UseSim2 = bool.Parse(reader.ReadElementString("UseSim2"));
            Sim2Apn = reader.ReadElementString("Sim2Apn");
            Sim2UserName = reader.ReadElementString("Sim2UserName");
            Sim2Password = reader.ReadElementString("Sim2Password");

            // If any TCP/IP element fails, all six TCP/IP values are reset, including those
            // already parsed, and a message box is shown; the exception is not rethrown.
            try
            {
                UsePrimaryServer = bool.Parse(reader.ReadElementString("UsePrimaryServer"));
                // IPAddress.Parse accepts the text IPAddress.ToString writes, IPv4 or IPv6.
                PrimaryServerIp = IPAddress.Parse(reader.ReadElementString("PrimaryServerIp"));
                PrimaryServerPort = ushort.Parse(reader.ReadElementString("PrimaryServerPort"));
                UseBackupServer = bool.Parse(reader.ReadElementString("UseBackupServer"));
                BackupServerIp = IPAddress.Parse(reader.ReadElementString("BackupServerIp"));
                BackupServerPort = ushort.Parse(reader.ReadElementString("BackupServerPort"));
            }
            catch
            {
                UsePrimaryServer = false;
                PrimaryServerIp = IPAddress.None;
                PrimaryServerPort = 0;
                UseBackupServer = false;
                BackupServerIp = IPAddress.None;
                BackupServerPort = 0;
                MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: Параметры подклюения к серверу TCP/IP'", "Ошибка при чтении параметров конфигурации");
            }

            // The CSD section follows the same rule: any failure turns both channels off, sets
            // both numbers to empty strings and shows a message.
            try
            {
                UsePrimaryCsd = bool.Parse(reader.ReadElementString("UsePrimaryCsd"));
                PrimaryCsdNumber = reader.ReadElementString("PrimaryCsdNumber");
                UseBackupCsd = bool.Parse(reader.ReadElementString("UseBackupCsd"));
                BackupCsdNumber = reader.ReadElementString("BackupCsdNumber");
            }
            catch
            {
                UsePrimaryCsd = false;
                PrimaryCsdNumber = "";
                UseBackupCsd = false;
                BackupCsdNumber = "";
                MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: Параметры подклюения к серверу CSD'", "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// Generates an object from its XML representation.
        /// </summary>
        /// <param name="reader">
        /// The <see cref="T:System.Xml.XmlReader" /> stream from which the object is deserialized.
        /// </param>
        public void ReadXml2(XmlReader reader)
        {
            // ReadXml stops after the CSD elements, so the Ethernet elements are read only here.
            // The same reader must be positioned right after them, where WriteXml places these
            // elements.
            try
            {
                UseEthernet = bool.Parse(reader.ReadElementString("UseEthernet"));
                UseEthernetDhcp = bool.Parse(reader.ReadElementString("UseEthernetDhcp"));
                // MacAddr is expected in BitConverter.ToString form, such as "0A-1B-2C-3D-4E-5F".
                // Fewer than six parts throw and reset the whole section, and parts after the
                // sixth are ignored.
                var strMac = reader.ReadElementString("MacAddr").Split('-');
                var bMac = new byte[6];
                // TryParse does not throw; a part that is not hex leaves its byte as 0 and the
                // read goes on.
                byte.TryParse(strMac[0], NumberStyles.HexNumber, null, out bMac[0]);
                byte.TryParse(strMac[1], NumberStyles.HexNumber, null, out bMac[1]);
                byte.TryParse(strMac[2], NumberStyles.HexNumber, null, out bMac[2]);
                byte.TryParse(strMac[3], NumberStyles.HexNumber, null, out bMac[3]);
                byte.TryParse(strMac[4], NumberStyles.HexNumber, null, out bMac[4]);
                byte.TryParse(strMac[5], NumberStyles.HexNumber, null, out bMac[5]);
                MacAddr = bMac;
                EthernetIp = IPAddress.Parse(reader.ReadElementString("EthernetIp"));
                EthernetMask = IPAddress.Parse(reader.ReadElementString("EthernetMask"));
                EthernetGetway = IPAddress.Parse(reader.ReadElementString("EthernetGetway"));
            }
            catch
            {
                // The fallback parses a six-zero string, giving a six-byte array of zeros, the
                // same as new byte[6].
                UseEthernet = false;
                UseEthernetDhcp = false;
                var strMac = "00-00-00-00-00-00".Split('-');
                var bMac = new byte[6];
                byte.TryParse(strMac[0], NumberStyles.HexNumber, null, out bMac[0]);
                byte.TryParse(strMac[1], NumberStyles.HexNumber, null, out bMac[1]);
                byte.TryParse(strMac[2], NumberStyles.HexNumber, null, out bMac[2]);
                byte.TryParse(strMac[3], NumberStyles.HexNumber, null, out bMac[3]);
                byte.TryParse(strMac[4], NumberStyles.HexNumber, null, out bMac[4]);
                byte.TryParse(strMac[5], NumberStyles.HexNumber, null, out bMac[5]);
                MacAddr = bMac;
                EthernetIp = IPAddress.None;
                EthernetMask = IPAddress.None;
                EthernetGetway = IPAddress.None;
                MessageBox.Show("Отсуствуют параметры в закладке 'Сетевые настройки: Сетевые настройки адаптера LAN'", "Ошибка при чтении параметров конфигурации");
            }
        }

        /// <summary>
        /// Converts an object into its XML representation.
        /// </summary>
        /// <param name="writer">The <see cref="T:System.Xml.XmlWriter" /> stream to which the object is serialized.</param>
        public void WriteXml(XmlWriter writer)
        {
            // Every IPAddress property and MacAddr must be set before writing, because ToString
            // and BitConverter.ToString are called on them directly.
            writer.WriteElementString("UseSim1", UseSim1.ToString());
            writer.WriteElementString("Sim1Apn", Sim1Apn);
            writer.WriteElementString("Sim1UserName", Sim1UserName);
            writer.WriteElementString("Sim1Password", Sim1Password);
            writer.WriteElementString("UseSim2", UseSim2.ToString());
            writer.WriteElementString("Sim2Apn", Sim2Apn);
            writer.WriteElementString("Sim2UserName", Sim2UserName);
            writer.WriteElementString("Sim2Password", Sim2Password);
            // The elements must stay in the order that ReadXml and then ReadXml2 consume them:
            // SIM, TCP/IP, CSD, then Ethernet.
            writer.WriteElementString("UsePrimaryServer", UsePrimaryServer.ToString());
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
            // BitConverter.ToString writes uppercase hex pairs joined by '-', for example {0x0A,
            // 0x1B} becomes "0A-1B". ReadXml2 needs at least six pairs.
            writer.WriteElementString("MacAddr", System.BitConverter.ToString(MacAddr));
            writer.WriteElementString("EthernetIp", EthernetIp.ToString());
            writer.WriteElementString("EthernetMask", EthernetMask.ToString());
            writer.WriteElementString("EthernetGetway", EthernetGetway.ToString());
        }

        #endregion Serialization
    }
}
