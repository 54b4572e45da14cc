/*
 * Wraps a ConnectionProperties object for data binding. Each property reads and writes the wrapped
 * instance directly, trims text input, and only when the stored value really changes does it set
 * IsDirty and raise PropertyChanged. Fields that need checking go through ValidateApnString,
 * ParsePortString or ValidateCsdNumberString, which record a message per property with SetError;
 * the IDataErrorInfo indexer and Error read those messages back through GetError. APN and
 * dial-number checks depend on the matching Use flag, so each flag setter stores the new flag and
 * then pushes its field's current value back through that field's setter. The explicit conversion
 * hands back the same wrapped object once editing is done.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano852U4.Configuration.Domain;

namespace Telmevio.Mitano852Pe.Configuration.ViewModel
{
    public class ConnectionPropertiesViewModel : ViewModelBase, IDataErrorInfo
    {
        #region Вспомогательные поля.

        /// <summary>
        /// Параметры соединения.
        /// </summary>
        private readonly ConnectionProperties _connectionProperties;

        #endregion

        #region Конструкторы.

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ConnectionPropertiesViewModel"/>.
        /// </summary>
        /// <param name="connectionProperties">Параметры соединения</param>
        public ConnectionPropertiesViewModel(ConnectionProperties connectionProperties)
        {
            // A null source is refused at once, so every accessor below can dereference
            // _connectionProperties without further checks.
            if (connectionProperties == null)
            {
                throw new ArgumentNullException("connectionProperties");
            }

            _connectionProperties = connectionProperties;
        }

        #endregion

        #region Свойства.

        /// <summary>
        /// Обеспечивает загрузку через SIM1.
        /// </summary>
        public bool UseSim1
        {
            get { return _connectionProperties.UseSim1; }

            set
            {
                // An unchanged value returns early with no IsDirty and no events, so rebinding a
                // checkbox to its current state leaves the model clean.
                if (_connectionProperties.UseSim1 == value)
                {
                    return;
                }
                // The flag is stored before re-validating because ValidateApnString reads UseSim1
                // to decide whether an empty APN is an error.
                _connectionProperties.UseSim1 = value;
                IsDirty = true;
                OnPropertyChanged("UseSim1");

                // Для сброса фабричной ошибки.
                Sim1Apn = _connectionProperties.Sim1Apn;
                // Assigning the stored APN back through its setter re-runs validation against the
                // new flag: with UseSim1 false an empty APN records no error, with UseSim1 true it
                // records the APN-required message. That setter returns before raising its event
                // because the value is unchanged, so this notification is what makes the UI
                // re-read the error.
                OnPropertyChanged("Sim1Apn");
            }
        }

        /// <summary>
        /// Access Point Name (APN) SIM1.
        /// </summary>
        public string Sim1Apn
        {
            get { return _connectionProperties.Sim1Apn; }

            set
            {
                // Trim() with no arguments removes surrounding whitespace only, so "  apn  "
                // becomes "apn" while dots are kept.
                string newValue = value.Trim();

                // Validation runs before the equality check and does not stop the assignment: an
                // empty APN with UseSim1 on is still stored, with the error recorded beside it.
                ValidateApnString(newValue, "Sim1Apn");

                if (_connectionProperties.Sim1Apn == newValue)
                {
                    return;
                }
                _connectionProperties.Sim1Apn = newValue;
                IsDirty = true;
                OnPropertyChanged("Sim1Apn");
            }
        }

        /// <summary>
        /// Идентификатор пользователя SIM1 на GPRS-сервере.
        /// </summary>
        public string Sim1UserName
        {
            get { return _connectionProperties.Sim1UserName; }

            set
            {
                // Username and password are trimmed but never validated, and they have no entry in
                // the IDataErrorInfo indexer, so asking it for these names throws.
                value = value.Trim();
                if (_connectionProperties.Sim1UserName == value)
                {
                    return;
                }
                _connectionProperties.Sim1UserName = value;
                IsDirty = true;
                OnPropertyChanged("Sim1UserName");
            }
        }

        /// <summary>
        /// Пароль пользователя SIM1 на GPRS-сервере.
        /// </summary>
        public string Sim1Password
        {
            get { return _connectionProperties.Sim1Password; }

            set
            {
                // Leading and trailing spaces in a password are removed before it is compared and
                // stored.
                value = value.Trim();
                if (_connectionProperties.Sim1Password == value)
                {
                    return;
                }
                _connectionProperties.Sim1Password = value;
                IsDirty = true;
                OnPropertyChanged("Sim1Password");
            }
        }

        /// <summary>
        /// Обеспечивает загрузку через SIM2.
        /// </summary>
        public bool UseSim2
        {
            get { return _connectionProperties.UseSim2; }

            set
            {
                if (_connectionProperties.UseSim2 == value)
                {
                    return;
                }
                // Same order as UseSim1: the flag is stored first, then Sim2Apn is pushed through
                // its setter so its error matches the new flag, and the event is raised here
                // because that setter returns early on an unchanged value.
                _connectionProperties.UseSim2 = value;
                IsDirty = true;
                OnPropertyChanged("UseSim2");

                // Для сброса фабричной ошибки.
                Sim2Apn = _connectionProperties.Sim2Apn;
                OnPropertyChanged("Sim2Apn");
            }
        }

        /// <summary>
        /// Access Point Name (APN) SIM2.
        /// </summary>
        public string Sim2Apn
        {
            get { return _connectionProperties.Sim2Apn; }

            set
            {
                // Unlike Sim1Apn, both dots and spaces are cut from both ends, e.g. " internet. "
                // becomes "internet"; other whitespace such as tabs stays.
                string newValue = value.Trim(' ', '.');

                ValidateApnString(newValue, "Sim2Apn");

                if (_connectionProperties.Sim2Apn == newValue)
                {
                    return;
                }
                _connectionProperties.Sim2Apn = newValue;
                IsDirty = true;
                OnPropertyChanged("Sim2Apn");
            }
        }

        /// <summary>
        /// Идентификатор пользователя SIM2 на GPRS-сервере.
        /// </summary>
        public string Sim2UserName
        {
            get { return _connectionProperties.Sim2UserName; }

            set
            {
                value = value.Trim();
                if (_connectionProperties.Sim2UserName == value)
                {
                    return;
                }
                _connectionProperties.Sim2UserName = value;
                IsDirty = true;
                OnPropertyChanged("Sim2UserName");
            }
        }

        /// <summary>
        /// Пароль пользователя SIM2 на GPRS-сервере.
        /// </summary>
        public string Sim2Password
        {
            get { return _connectionProperties.Sim2Password; }

            set
            {
                value = value.Trim();
                if (_connectionProperties.Sim2Password == value)
                {
                    return;
                }
                _connectionProperties.Sim2Password = value;
                IsDirty = true;
                OnPropertyChanged("Sim2Password");
            }
        }

        /// <summary>
        /// Обеспечивает подключение к основному серверу.
        /// </summary>
        public bool UsePrimaryServer
        {
            get { return _connectionProperties.UsePrimaryServer; }

            set
            {
                if (_connectionProperties.UsePrimaryServer == value)
                {
                    return;
                }
                // The flag only changes the stored setting; no address or port is re-validated
                // when it flips.
                _connectionProperties.UsePrimaryServer = value;
                IsDirty = true;
                OnPropertyChanged("UsePrimaryServer");
            }
        }

        /// <summary>
        /// IP-адрес основного сервера.
        /// </summary>
        public IPAddress PrimaryServerIp
        {
            get { return _connectionProperties.PrimaryServerIp; }

            set
            {
                // A null address is rejected: the error is recorded and the previous address stays
                // in the model.
                if (value == null)
                {
                    SetError("PrimaryServerIp", "Необходимо указать IP-адрес. Пример: \"127.40.117.3\".");

                    return;
                }
                // Any non-null address counts as valid, so the error is reset to null before the
                // change check runs.
                SetError("PrimaryServerIp", null);

                // IPAddress.Equals compares the address value, so a new instance for the same
                // address does not set IsDirty.
                if (_connectionProperties.PrimaryServerIp.Equals(value))
                {
                    return;
                }
                _connectionProperties.PrimaryServerIp = value;
                IsDirty = true;
                OnPropertyChanged("PrimaryServerIp");
            }
        }

        /// <summary>
        /// TCP-порт сервера.
        /// </summary>
        public string PrimaryServerPort
        {
            get { return _connectionProperties.PrimaryServerPort.ToString(); }

            set
            {
                // The text is trimmed and parsed. A null result means the input was invalid and
                // its error is already set; the stored port stays as it was, so the getter keeps
                // returning the old number.
                ushort? port = ParsePortString(value.Trim(), "PrimaryServerPort");

                if (port == null)
                {
                    return;
                }

                // The port is compared as a number, so "0502" and "502" both parse to 502 and
                // count as no change.
                if (_connectionProperties.PrimaryServerPort == port.Value)
                {
                    return;
                }
                _connectionProperties.PrimaryServerPort = port.Value;
                IsDirty = true;
                OnPropertyChanged("PrimaryServerPort");
            }
        }

        /// <summary>
        /// Обеспечивает подключение к резервному серверу.
        /// </summary>
        public bool UseBackupServer
        {
            get { return _connectionProperties.UseBackupServer; }

            set
            {
                if (_connectionProperties.UseBackupServer == value)
                {
                    return;
                }
                _connectionProperties.UseBackupServer = value;
                IsDirty = true;
                OnPropertyChanged("UseBackupServer");
            }
        }

        /// <summary>
        /// IP-адрес резервного сервера.
        /// </summary>
        public IPAddress BackupServerIp
        {
            get { return _connectionProperties.BackupServerIp; }

            set
            {
                // Same handling as PrimaryServerIp, with the error filed under BackupServerIp.
                if (value == null)
                {
                    SetError("BackupServerIp", "Необходимо указать IP-адрес. Пример: \"127.40.117.3\".");

                    return;
                }
                SetError("BackupServerIp", null);

                if (_connectionProperties.BackupServerIp.Equals(value))
                {
                    return;
                }
                _connectionProperties.BackupServerIp = value;
                IsDirty = true;
                OnPropertyChanged("BackupServerIp");
            }
        }

        /// <summary>
        /// TCP-порт резервного сервера.
        /// </summary>
        public string BackupServerPort
        {
            get { return _connectionProperties.BackupServerPort.ToString(); }

            set
            {
                // Same flow as PrimaryServerPort, with errors filed under BackupServerPort.
                ushort? port = ParsePortString(value.Trim(), "BackupServerPort");

                if (port == null)
                {
                    return;
                }

                if (_connectionProperties.BackupServerPort == port.Value)
                {
                    return;
                }
                _connectionProperties.BackupServerPort = port.Value;
                IsDirty = true;
                OnPropertyChanged("BackupServerPort");
            }
        }

        /// <summary>
        /// Обеспечивает использование основного номера дозвона.
        /// </summary>
        public bool UsePrimaryCsd
        {
            get { return _connectionProperties.UsePrimaryCsd; }

            set
            {
                if (_connectionProperties.UsePrimaryCsd == value)
                {
                    return;
                }
                // The flag is stored before PrimaryCsdNumber is re-run, because
                // ValidateCsdNumberString reads UsePrimaryCsd. Switching it off resets any format
                // error; switching it on flags a stored number that does not start with "+".
                _connectionProperties.UsePrimaryCsd = value;
                IsDirty = true;
                OnPropertyChanged("UsePrimaryCsd");

                // Для сброса фабричной ошибки.
                PrimaryCsdNumber = _connectionProperties.PrimaryCsdNumber;
                OnPropertyChanged("PrimaryCsdNumber");
            }
        }

        /// <summary>
        /// Основной номер дозвона.
        /// </summary>
        public string PrimaryCsdNumber
        {
            get { return _connectionProperties.PrimaryCsdNumber; }

            set
            {
                string newValue = value.Trim();

                // The check works on a copy without brackets, dashes and spaces, but the stored
                // value keeps them: "+7 (912) 345-67-89" is stored as typed (after trimming) and
                // checked as "+79123456789".
                ValidateCsdNumberString(newValue, "PrimaryCsdNumber");

                if (_connectionProperties.PrimaryCsdNumber == newValue)
                {
                    return;
                }
                _connectionProperties.PrimaryCsdNumber = newValue;
                IsDirty = true;
                OnPropertyChanged("PrimaryCsdNumber");
            }
        }

        /// <summary>
        /// Обеспечивает использование резервного номера дозвона.
        /// </summary>
        public bool UseBackupCsd
        {
            get { return _connectionProperties.UseBackupCsd; }

            set
            {
                if (_connectionProperties.UseBackupCsd == value)
                {
                    return;
                }
                // The flag is stored before BackupCsdNumber is pushed through its setter, so the
                // number's error follows UseBackupCsd in the same way as for the primary number.
                _connectionProperties.UseBackupCsd = value;
                IsDirty = true;
                OnPropertyChanged("UseBackupCsd");

                // Для сброса фабричной ошибки.
                BackupCsdNumber = _connectionProperties.BackupCsdNumber;
                OnPropertyChanged("BackupCsdNumber");
            }
        }

        /// <summary>
        /// Резервный номер дозвона.
        /// </summary>
        public string BackupCsdNumber
        {
            get { return _connectionProperties.BackupCsdNumber; }

            set
            {
                string newValue = value.Trim();

                ValidateCsdNumberString(newValue, "BackupCsdNumber");

                if (_connectionProperties.BackupCsdNumber == newValue)
                {
                    return;
                }
                _connectionProperties.BackupCsdNumber = newValue;
                IsDirty = true;
                OnPropertyChanged("BackupCsdNumber");
            }
        }

        /// <summary>
        /// Обеспечивает загрузку через Ethernet.
        /// </summary>
        public bool UseEthernet
        {
            get { return _connectionProperties.UseEthernet; }

            set
            {
                if (value == _connectionProperties.UseEthernet)
                {
                    return;
                }
                _connectionProperties.UseEthernet = value;
                IsDirty = true;
                OnPropertyChanged("UseEthernet");

                // IsDhcpDisabled is computed from UseEthernet, so it and the DHCP binding are
                // notified as well.
                OnPropertyChanged("UseEthernetDhcp");
                OnPropertyChanged("IsDhcpDisabled");
            }
        }

        /// <summary>
        /// Обеспечивает использование DHCP.
        /// </summary>
        public bool UseEthernetDhcp
        {
            get { return _connectionProperties.UseEthernetDhcp; }

            set
            {
                if (value == _connectionProperties.UseEthernetDhcp)
                {
                    return;
                }
                _connectionProperties.UseEthernetDhcp = value;
                IsDirty = true;
                OnPropertyChanged("UseEthernetDhcp");
                // IsDhcpDisabled also depends on this flag.
                OnPropertyChanged("IsDhcpDisabled");
            }
        }

        /// <summary>
        /// Обеспечивает значение отключенности DHCP.
        /// </summary>
        public bool IsDhcpDisabled
        {
            // True only when Ethernet is on and DHCP is off; e.g. UseEthernet=true with
            // UseEthernetDhcp=false gives true, and every other pair gives false.
            get { return _connectionProperties.UseEthernet && !_connectionProperties.UseEthernetDhcp; }

            set { }
        }

        /// <summary>
        /// MAC-адрес Ethernet-контроллера.
        /// </summary>
        public byte[] MacAddr
        {
            get { return _connectionProperties.MacAddr; }

            set
            {
                // Arrays are compared by reference. Assigning a new array with the same bytes
                // still marks IsDirty and raises the event, while bytes changed inside the current
                // array go unnoticed here.
                if (value == _connectionProperties.MacAddr)
                {
                    return;
                }
                _connectionProperties.MacAddr = value;
                IsDirty = true;
                OnPropertyChanged("MacAddr");
            }
        }

        /// <summary>
        /// Статический IP-адрес Ethernet-контроллера.
        /// </summary>
        public IPAddress EthernetIp
        {
            get { return _connectionProperties.EthernetIp; }

            set
            {
                if (value == null)
                {
                    SetError("EthernetIp", "Необходимо указать IP-адрес. Пример: \"192.168.0.100\".");

                    return;
                }
                SetError("EthernetIp", null);

                // Unlike the server addresses, there is no equality check, so every non-null
                // assignment marks IsDirty and raises PropertyChanged, even for the same address.
                _connectionProperties.EthernetIp = value;
                IsDirty = true;
                OnPropertyChanged("EthernetIp");
            }
        }

        /// <summary>
        /// Маска сети.
        /// </summary>
        public IPAddress EthernetMask
        {
            get { return _connectionProperties.EthernetMask; }

            set
            {
                if (value == null)
                {
                    SetError("EthernetMask", "Необходимо указать маску подсети. Пример: \"255.255.255.0\".");

                    return;
                }
                SetError("EthernetMask", null);

                // Same handling as EthernetIp: a null mask is rejected with an error, and any
                // non-null mask is stored and marks IsDirty.
                _connectionProperties.EthernetMask = value;
                IsDirty = true;
                OnPropertyChanged("EthernetMask");
            }
        }

        /// <summary>
        /// IP-адрес шлюза.
        /// </summary>
        public IPAddress EthernetGetway
        {
            get { return _connectionProperties.EthernetGetway; }

            set
            {
                if (value == null)
                {
                    SetError("EthernetGetway", "Необходимо указать IP-адрес шлюза. Пример: \"192.168.0.1\".");

                    return;
                }
                SetError("EthernetGetway", null);

                // Same handling as EthernetIp for the gateway address.
                _connectionProperties.EthernetGetway = value;
                IsDirty = true;
                OnPropertyChanged("EthernetGetway");
            }
        }

        #endregion

        #region Явные операторы.

        /// <summary>
        /// Выполняет явное преобразование в параметры соединения.
        /// </summary>
        /// <param name="connectionPropertiesViewModel">Переменная типа <see cref="ConnectionPropertiesViewModel"/></param>
        /// <returns>Экземпляр типа <see cref="ConnectionProperties"/>.</returns>
        public static explicit operator ConnectionProperties(ConnectionPropertiesViewModel connectionPropertiesViewModel)
        {
            // Returns the wrapped instance itself, so every edit made through the setters is
            // already in it, including an APN or dial number that carries an error; a null view
            // model gives null.
            return connectionPropertiesViewModel == null ? null : connectionPropertiesViewModel._connectionProperties;
        }

        #endregion

        #region Вспомогательные методы.

        /// <summary>
        /// Проверяет APN.
        /// </summary>
        /// <param name="text">Строка с APN.</param>
        /// <param name="propertyName">Имя свойства.</param>
        private void ValidateApnString(string text, string propertyName)
        {
            // Only the two APN property names are accepted; any other name throws
            // ArgumentException.
            switch (propertyName)
            {
                case "Sim1Apn":
                    // An APN is required only while its SIM is enabled. Empty text with the flag
                    // on is an error; any non-empty text, or a disabled SIM, records no error.
                    // Whitespace-only input arrives here already trimmed to empty.
                    if (String.IsNullOrEmpty(text) && UseSim1)
                    {
                        SetError(propertyName, "Необходимо указать APN.");
                    }
                    else
                    {
                        SetError(propertyName, null);
                    }
                    break;
                case "Sim2Apn":
                    if (String.IsNullOrEmpty(text) && UseSim2)
                    {
                        SetError(propertyName, "Необходимо указать APN.");
                    }
                    else
                    {
                        SetError(propertyName, null);
                    }
                    break;
                default:
                    throw new ArgumentException("Неизвестное значение.", "propertyName");
            }
        }

        /// <summary>
        /// Проверяет порт.
        /// </summary>
        /// <param name="text">Строка с портом.</param>
        /// <param name="propertyName">Имя свойства.</param>
        /// <returns>Номер порта.</returns>
        private ushort? ParsePortString(string text, string propertyName)
        {
            ushort port;
            switch (propertyName)
            {
                case "PrimaryServerPort":
                case "BackupServerPort":
                    // ushort.TryParse rejects non-numbers, negatives and anything above 65535,
                    // e.g. "abc" or "70000"; "0" parses but fails the lower bound. Each of these
                    // sets the same message and returns null.
                    if (!ushort.TryParse(text, out port) || (port < 1) || (port > 65535))
                    {
                        SetError(propertyName, "Необходимо указать число в диапазоне 1-65535.");

                        return null;
                    }
                    break;
                default:
                    throw new ArgumentException("Неизвестное значение.", "propertyName");
            }

            // Reached only for a valid port, so the property's error is reset before the number is
            // returned.
            SetError(propertyName, null);

            return port;
        }

        /// <summary>
        /// Проверяет номер дозвона.
        /// </summary>
        /// <param name="text">Строка с номером дозвона.</param>
        /// <param name="propertyName">Имя свойства.</param>
        private void ValidateCsdNumberString(string text, string propertyName)
        {
            var isInvalid = false;

            // Formatting characters are removed from the local copy only; the caller stores its
            // own trimmed string.
            text = text.Replace("(", "")
                .Replace(")", "")
                .Replace("-", "")
                .Replace(" ", "");

            switch (propertyName)
            {
                case "PrimaryCsdNumber":
                    // When the number is not in use, isInvalid stays false and the error is reset
                    // whatever the text holds.
                    if (!UsePrimaryCsd)
                    {
                        break;
                    }

                    // The rule is a leading "+" followed only by digits. "89123456789" fails the
                    // "+" test; "+7912abc" fails the digit test; an empty string fails because it
                    // has no "+"; a lone "+" passes because All over an empty remainder returns
                    // true.
                    if (!text.StartsWith("+"))
                    {
                        isInvalid = true;
                    }

                    // Если первый символ -- "+" и допускается использование основного номера.
                    if (!isInvalid && !text.Substring(1).All(Char.IsDigit))
                    {
                        isInvalid = true;
                    }

                    break;
                case "BackupCsdNumber":
                    // The backup number follows the same rules, checked only while UseBackupCsd is
                    // on.
                    if (!UseBackupCsd)
                    {
                        break;
                    }

                    if (!text.StartsWith("+"))
                    {
                        isInvalid = true;
                    }

                    // Если первый символ -- "+" и допускается использование резервного номера.
                    if (!isInvalid && !text.Substring(1).All(Char.IsDigit))
                    {
                        isInvalid = true;
                    }

                    break;
                default:
                    throw new ArgumentException("Неизвестное значение.", "propertyName");
            }

            // One message covers both failures, a missing "+" and non-digit characters.
            if (isInvalid)
            {
                SetError(propertyName, "Номер должен быть в международном формате и начинаться со знака \"+\", за которым должны следовать код страны и далее остальные цифры номера.");
            }
            else
            {
                SetError(propertyName, null);
            }
        }

        #endregion

        #region Реализация интерфейса IDataErrorInfo.

        /// <summary>
        /// Получает сообщения об ошибках для свойств данного объекта бизнес-логики с заданными именами.
        /// Значение, передаваемое этому индексатору, — это имя свойства (например, SenderPropertyName), и обработчик события должен вернуть текст сообщения об ошибке, соответствующий этому свойству.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                // Only these names are accepted; any other name, e.g. Sim1UserName or UseSim1,
                // throws ArgumentException instead of returning null.
                switch (propertyName)
                {
                    case "Sim1Apn":
                    case "Sim2Apn":
                    case "PrimaryServerIp":
                    case "PrimaryServerPort":
                    case "BackupServerIp":
                    case "BackupServerPort":
                    case "PrimaryCsdNumber":
                    case "BackupCsdNumber":
                    case "UseEthernet":
                    case "UseEthernetDhcp":
                    case "IsDhcpDisabled":
                    case "MacAddr":
                    case "EthernetIp":
                    case "EthernetMask":
                    case "EthernetGetway":
                        return GetError(propertyName);
                    default:
                        throw new ArgumentException("Неизвестное значение.", "propertyName");
                }
            }
        }

        /// <summary>
        /// Получает сообщение об ошибке для данного объекта бизнес-логики.
        /// Свойство Error должно возвращать сообщение об ошибке, указывающее, что этот объект бизнес-логики был изменен таким образом, что это сделало бы его недопустимым.
        /// </summary>
        public string Error
        {
            get
            {
                // Returns the first recorded message in this fixed order, so with both a bad APN
                // and a bad port the APN message wins. Here IP addresses are checked before ports,
                // unlike the indexer's list. The result is null only when every GetError call
                // returns null.
                return GetError("Sim1Apn") ??
                       GetError("Sim2Apn") ??
                       GetError("PrimaryServerIp") ??
                       GetError("BackupServerIp") ??
                       GetError("PrimaryServerPort") ??
                       GetError("BackupServerPort") ??
                       GetError("PrimaryCsdNumber") ??
                       GetError("BackupCsdNumber") ??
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
