using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MitanoKalancha.Configuration.Domain;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    /// <summary>View-модель свойств подключения контроллера.</summary>
    public class ConnectionPropertiesViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>Свойства подключения контроллера.</summary>
        private readonly ConnectionProperties _connectionProperties;

        /// <summary>Инициализирует экземпляр класса <see cref="ConnectionPropertiesViewModel" />.</summary>
        /// <param name="connectionProperties">Свойства подключения контроллера.</param>
        /// <exception cref="ArgumentNullException"><paramref name="connectionProperties" /> равен <c>null</c>.</exception>
        public ConnectionPropertiesViewModel(ConnectionProperties connectionProperties)
        {
            if (connectionProperties == null)
                throw new ArgumentNullException("connectionProperties");

            _connectionProperties = connectionProperties;
        }

        /// <summary>Получает или задает значение, указывающее необходимо ли использовать SIM №1 для доступа к сети GSM.</summary>
        /// <value><c>true</c>, если необходимо использовать SIM №1; <c>false</c> в противном случае.</value>
        public bool UseSim1
        {
            get
            {
                return _connectionProperties.UseSim1;
            }
            set
            {
                if (_connectionProperties.UseSim1 == value)
                    return;

                _connectionProperties.UseSim1 = value;
                IsDirty = true;

                OnPropertyChanged("UseSim1");

                Sim1Apn = _connectionProperties.Sim1Apn;
                OnPropertyChanged("Sim1Apn");
            }
        }

        /// <summary>Получает или задает текст APN для SIM №1.</summary>
        /// <value>APN для SIM №1.</value>
        public string Sim1Apn
        {
            get
            {
                return _connectionProperties.Sim1Apn;
            }
            set
            {
                var text = value.Trim();
                ValidateApnString(text, "Sim1Apn");

                if (_connectionProperties.Sim1Apn == text)
                    return;

                _connectionProperties.Sim1Apn = text;
                IsDirty = true;

                OnPropertyChanged("Sim1Apn");
            }
        }

        /// <summary>Получает или задает имя пользователя для учетной записи SIM №1.</summary>
        /// <value>Имя пользователя учетной записи SIM №1.</value>
        public string Sim1UserName
        {
            get
            {
                return _connectionProperties.Sim1UserName;
            }
            set
            {
                value = value.Trim();

                if (_connectionProperties.Sim1UserName == value)
                    return;

                _connectionProperties.Sim1UserName = value;
                IsDirty = true;

                OnPropertyChanged("Sim1UserName");
            }
        }

        /// <summary>Получает или задает пароль учетной записи SIM №1.</summary>
        /// <value>Пароль SIM №1.</value>
        public string Sim1Password
        {
            get
            {
                return _connectionProperties.Sim1Password;
            }
            set
            {
                value = value.Trim();

                if (_connectionProperties.Sim1Password == value)
                    return;

                _connectionProperties.Sim1Password = value;
                IsDirty = true;

                OnPropertyChanged("Sim1Password");
            }
        }

        /// <summary>Получает или задает значение, указывающее необходимо ли использовать SIM №2 для доступа к сети GSM.</summary>
        /// <value><c>true</c>, если необходимо использовать SIM №2; <c>false</c> в противном случае.</value>
        public bool UseSim2
        {
            get
            {
                return _connectionProperties.UseSim2;
            }
            set
            {
                if (_connectionProperties.UseSim2 == value)
                    return;

                _connectionProperties.UseSim2 = value;
                IsDirty = true;

                OnPropertyChanged("UseSim2");

                Sim2Apn = _connectionProperties.Sim2Apn;
                OnPropertyChanged("Sim2Apn");
            }
        }

        /// <summary>Получает или задает текст APN для SIM №2.</summary>
        /// <value>APN для SIM №2.</value>
        public string Sim2Apn
        {
            get
            {
                return _connectionProperties.Sim2Apn;
            }
            set
            {
                var text = value.Trim(' ', '.');
                ValidateApnString(text, "Sim2Apn");

                if (_connectionProperties.Sim2Apn == text)
                    return;

                _connectionProperties.Sim2Apn = text;

                IsDirty = true;

                OnPropertyChanged("Sim2Apn");
            }
        }
        
        /// <summary>Получает или задает имя пользователя для учетной записи SIM №2.</summary>
        /// <value>Имя пользователя учетной записи SIM №2.</value>
        public string Sim2UserName
        {
            get
            {
                return _connectionProperties.Sim2UserName;
            }
            set
            {
                value = value.Trim();

                if (_connectionProperties.Sim2UserName == value)
                    return;

                _connectionProperties.Sim2UserName = value;
                IsDirty = true;

                OnPropertyChanged("Sim2UserName");
            }
        }

        /// <summary>Получает или задает пароль учетной записи SIM №2.</summary>
        /// <value>Пароль SIM №2.</value>
        public string Sim2Password
        {
            get
            {
                return _connectionProperties.Sim2Password;
            }
            set
            {
                value = value.Trim();

                if (_connectionProperties.Sim2Password == value)
                    return;

                _connectionProperties.Sim2Password = value;
                IsDirty = true;

                OnPropertyChanged("Sim2Password");
            }
        }

        /// <summary>Получает или задает значение, указывающее необходимо ли использовать первичный сервер в случае передачи по сети GSM.</summary>
        /// <value><c>true</c>, если необходимо использовать первичный сервер в случае передачи по сети GSM; <c>false</c> в противном случае.</value>
        public bool UsePrimaryServer
        {
            get
            {
                return _connectionProperties.UsePrimaryServer;
            }
            set
            {
                if (_connectionProperties.UsePrimaryServer == value)
                    return;

                _connectionProperties.UsePrimaryServer = value;
                IsDirty = true;

                OnPropertyChanged("UsePrimaryServer");
            }
        }
        
        /// <summary>Получает или задает IP-адрес первичного сервера.</summary>
        /// <value>IP-адрес первичного сервера.</value>
        public IPAddress PrimaryServerIp
        {
            get
            {
                return _connectionProperties.PrimaryServerIp;
            }
            set
            {
                if (value == null)
                {
                    
                    SetError("PrimaryServerIp", "Необходимо указать IP-адрес. Пример: \"127.40.117.3\".");
                    return;
                }
                SetError("PrimaryServerIp", null);

                if (_connectionProperties.PrimaryServerIp.Equals(value))
                    return;

                _connectionProperties.PrimaryServerIp = value;
                IsDirty = true;

                OnPropertyChanged("PrimaryServerIp");
            }
        }

        /// <summary>Получает или задает значение порта первичного сервера.</summary>
        /// <value>Порт первичного сервера.</value>
        public string PrimaryServerPort
        {
            get
            {
                return _connectionProperties.PrimaryServerPort.ToString();
            }
            set
            {
                var portNumber = ParsePortString(value.Trim(), "PrimaryServerPort");
                if (portNumber == null)
                    return;

                if (_connectionProperties.PrimaryServerPort == portNumber.Value)
                    return;

                _connectionProperties.PrimaryServerPort = portNumber.Value;
                IsDirty = true;

                OnPropertyChanged("PrimaryServerPort");
            }
        }
        
        /// <summary>Получает или задает значение, указывающее необходимо ли использовать резервный сервер в случае передачи по сети GSM.</summary>
        /// <value><c>true</c>, если необходимо использовать резервный сервер в случае передачи по сети GSM; <c>false</c> в противном случае.</value>
        public bool UseBackupServer
        {
            get
            {
                return _connectionProperties.UseBackupServer;
            }
            set
            {
                if (_connectionProperties.UseBackupServer == value)
                    return;

                _connectionProperties.UseBackupServer = value;
                IsDirty = true;

                OnPropertyChanged("UseBackupServer");
            }
        }

        /// <summary>Получает или задает IP-адрес резервного сервера.</summary>
        /// <value>IP-адрес резервного сервера.</value>
        public IPAddress BackupServerIp
        {
            get
            {
                return _connectionProperties.BackupServerIp;
            }
            set
            {
                if (value == null)
                {
                    
                    SetError("BackupServerIp", "Необходимо указать IP-адрес. Пример: \"127.40.117.3\".");
                    return;
                }
                SetError("BackupServerIp", null);

                if (_connectionProperties.BackupServerIp.Equals(value))
                    return;

                _connectionProperties.BackupServerIp = value;
                IsDirty = true;

                OnPropertyChanged("BackupServerIp");
            }
        }
        
        /// <summary>Получает или задает значение порта резервного сервера.</summary>
        /// <value>Порт резервного сервера.</value>
        public string BackupServerPort
        {
            get
            {
                return _connectionProperties.BackupServerPort.ToString();
            }
            set
            {
                var portNumber = ParsePortString(value.Trim(), "BackupServerPort");
                if (portNumber == null)
                    return;

                if (_connectionProperties.BackupServerPort == portNumber.Value)
                    return;

                _connectionProperties.BackupServerPort = portNumber.Value;
                IsDirty = true;

                OnPropertyChanged("BackupServerPort");
            }
        }

        /// <summary>Получает или задает значение, указывающее необходимо ли использовать Ethernet.</summary>
        /// <value><c>true</c>, если необходимо использовать Ethernet; <c>false</c> в противном случае.</value>
        public bool UseEthernet
        {
            get
            {
                return _connectionProperties.UseEthernet;
            }
            set
            {
                if (value == _connectionProperties.UseEthernet)
                    return;

                _connectionProperties.UseEthernet = value;
                IsDirty = true;

                OnPropertyChanged("UseEthernet");
                OnPropertyChanged("UseEthernetDhcp");
                OnPropertyChanged("IsDhcpDisabled");
            }
        }
        
        /// <summary>Получает или задает значение, указывающее необходимо ли использовать DHCP (automatic allocation of IP addresses to client nodes).</summary>
        /// <value><c>true</c>, если необходимо использовать DHCP; <c>false</c> в противном случае.</value>
        public bool UseEthernetDhcp
        {
            get
            {
                return _connectionProperties.UseEthernetDhcp;
            }
            set
            {
                if (value == _connectionProperties.UseEthernetDhcp)
                    return;

                _connectionProperties.UseEthernetDhcp = value;
                IsDirty = true;

                OnPropertyChanged("UseEthernetDhcp");
                OnPropertyChanged("IsDhcpDisabled");
            }
        }
        
        /// <summary>Получает значение, указывающее необходимо ли задать IP-указанных на форме.</summary>
        /// <value><c>true</c>, если IP-указанных на форме необходимо задать; <c>false</c> в противном случае.</value>
        public bool IsDhcpDisabled
        {
            get
            {
                return _connectionProperties.UseEthernet && !_connectionProperties.UseEthernetDhcp;
            }
            set { }
        }

        /// <summary>Получает или задает MAC-адрес модуля Ethernet.</summary>
        /// <value>MAC-адрес модуля Ethernet.</value>
        public byte[] MacAddr
        {
            get
            {
                return _connectionProperties.MacAddr;
            }
            set
            {
                if (value == _connectionProperties.MacAddr)
                    return;

                _connectionProperties.MacAddr = value;
                IsDirty = true;

                OnPropertyChanged("MacAddr");
            }
        }
        
        /// <summary>Получает или задает IP-адрес контроллера в случае передачи по Ethernet.</summary>
        /// <value>IP-адрес контроллера в случае передачи по Ethernet.</value>
        public IPAddress EthernetIp
        {
            get
            {
                return _connectionProperties.EthernetIp;
            }
            set
            {
                if (value == null)
                {
                    SetError("EthernetIp", "Необходимо указать IP-адрес. Пример: \"192.168.0.100\".");
                    return;
                }
                SetError("EthernetIp", null);

                _connectionProperties.EthernetIp = value;
                IsDirty = true;

                OnPropertyChanged("EthernetIp");
            }
        }
        
        /// <summary>Получает или задает IP-адрес маски подсети сети, к которой подключен контроллер в случае передачи по Ethernet.</summary>
        /// <value>IP-адрес маски подсети сети, к которой подключен контроллер в случае передачи по Ethernet.</value>
        public IPAddress EthernetMask
        {
            get
            {
                return _connectionProperties.EthernetMask;
            }
            set
            {
                if (value == null)
                {
                    SetError("EthernetMask", "Необходимо указать маску подсети. Пример: \"255.255.255.0\".");
                    return;
                }
                SetError("EthernetMask", null);

                _connectionProperties.EthernetMask = value;
                IsDirty = true;

                OnPropertyChanged("EthernetMask");
            }
        }
        
        /// <summary>Получает или задает IP-адрес шлюза в случае передачи по Ethernet.</summary>
        /// <value>IP-адрес шлюза в случае передачи по Ethernet.</value>
        public IPAddress EthernetGetway
        {
            get
            {
                return _connectionProperties.EthernetGetway;
            }
            set
            {
                if (value == null)
                {
                    SetError("EthernetGetway", "Необходимо указать IP-адрес шлюза. Пример: \"192.168.0.1\".");
                    return;
                }
                SetError("EthernetGetway", null);

                _connectionProperties.EthernetGetway = value;
                IsDirty = true;

                OnPropertyChanged("EthernetGetway");
            }
        }

        /// <summary>Выполняет явное преобразование значения типа <see cref="ConnectionPropertiesViewModel" /> в значение типа <see cref="ConnectionProperties" />.</summary>
        /// <param name="connectionPropertiesViewModel">View-модель свойств подключения контроллера, которая будет явно преобразована в значение типа <see cref="ConnectionProperties" />.</param>
        /// <returns>Результат выполнения явного преобразования значения типа <see cref="ConnectionPropertiesViewModel" /> в значение типа <see cref="ConnectionProperties" />.</returns>
        public static explicit operator ConnectionProperties(ConnectionPropertiesViewModel connectionPropertiesViewModel)
        {
            return connectionPropertiesViewModel == null
                       ? null
                       : connectionPropertiesViewModel._connectionProperties;
        }

        /// <summary>Checks the APN for correctness.</summary>
        /// <param name="text">Apn string for checking</param>
        /// <param name="propertyName">Name of string property ("Sim1Apn" or "Sim2Apn")</param>
        private void ValidateApnString(string text, string propertyName)
        {
            switch (propertyName)
            {
                case "Sim1Apn":
                    if (String.IsNullOrEmpty(text) && UseSim1)
                    {
                        SetError(propertyName,
                                 "Необходимо указать APN.");
                        return;
                    }
                    break;

                case "Sim2Apn":
                    if (String.IsNullOrEmpty(text) && UseSim2)
                    {
                        SetError(propertyName,
                                 "Необходимо указать APN.");
                        return;
                    }
                    break;

                default:
                    throw new ArgumentException("Неизвестное значение.", "propertyName");
            }

            SetError(propertyName, null);
        }

        /// <summary>Преобразовываит строку порта в число</summary>
        /// <param name="text">Port string value</param>
        /// <param name="propertyName">Name of port property ("BackupServerPort" or "PrimaryServerPort")</param>
        /// <returns>Parced port value or null if port input value is incorrect</returns>
        private ushort? ParsePortString(string text, string propertyName)
        {
            ushort result;
            switch (propertyName)
            {
                case "PrimaryServerPort":
                case "BackupServerPort":
                    if (!UInt16.TryParse(text, out result) || result < 1 || result > 65535)
                    {
                        SetError(propertyName, "Необходимо указать число в диапазоне 1-65535.");
                        return null;
                    }
                    break;

                default:
                    throw new ArgumentException("Неизвестное значение.", "propertyName");
            }

            SetError(propertyName, null);
            return result;
        }

        #region Реализация интерфейса IDataErrorInfo

        /// <summary>Gets the error message for the property with the given name.</summary>
        /// <value>The error message for the property. The default is an empty string ("").</value>
        /// <exception cref="System.ArgumentException">Название свойства неизвестно.</exception>
        public string this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case "Sim1Apn":
                    case "Sim2Apn":
                    case "PrimaryServerIp":
                    case "BackupServerIp":
                    case "PrimaryServerPort":
                    case "BackupServerPort":
                    case "UseEthernet":
                    case "UseEthernetDhcp":
                    case "MacAddr":
                    case "EthernetIp":
                    case "EthernetMask":
                    case "EthernetGetway":
                    case "IsDhcpDisabled":
                        return GetError(propertyName);
                    default:
                        throw new ArgumentException("Неизвестное значение.", "propertyName");
                }
            }
        }

        /// <summary>Gets an error message indicating what is wrong with this object.</summary>
        /// <value>An error message indicating what is wrong with this object. The default is an empty string ("").</value>
        public string Error
        {
            get
            {
                return GetError("Sim1Apn") ??
                       GetError("Sim2Apn") ??
                       GetError("PrimaryServerIp") ??
                       GetError("BackupServerIp") ??
                       GetError("PrimaryServerPort") ??
                       GetError("BackupServerPort") ??
                       GetError("UseEthernet") ??
                       GetError("UseEthernetDhcp") ??
                       GetError("IsDhcpDisabled") ??
                       GetError("MacAddr") ??
                       GetError("EthernetIp") ??
                       GetError("EthernetMask") ??
                       GetError("EthernetGetway");
            }
        }

        #endregion
    }
}
