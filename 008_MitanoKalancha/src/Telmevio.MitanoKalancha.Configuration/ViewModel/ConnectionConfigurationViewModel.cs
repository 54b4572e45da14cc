using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MitanoKalancha.Configuration.Domain;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    /// <summary>
    /// ViewModel конфигурации канала связи.
    /// </summary>
    public class ConnectionConfigurationViewModel : ViewModelBase, IDataErrorInfo
    {
        private static readonly KeyValuePair<ConnectionType, string>[] AllConnectionTypeOptions =
        {
            new KeyValuePair<ConnectionType, string>(ConnectionType.NotUsed, "Не используется"),
            new KeyValuePair<ConnectionType, string>(ConnectionType.Sim1PrimaryServer, "SIM1 GPRS основной сервер"),
            new KeyValuePair<ConnectionType, string>(ConnectionType.Sim1BackupServer, "SIM1 GPRS резервный сервер"),
            new KeyValuePair<ConnectionType, string>(ConnectionType.Sim2PrimaryServer, "SIM2 GPRS основной сервер"),
            new KeyValuePair<ConnectionType, string>(ConnectionType.Sim2BackupServer, "SIM2 GPRS резервный сервер"),
            new KeyValuePair<ConnectionType, string>(ConnectionType.LanPrimaryServer, "Ethernet/Lan основной сервер"),
            new KeyValuePair<ConnectionType, string>(ConnectionType.LanBackupServer, "Ethernet/Lan резервный сервер")
        };

        private readonly ConnectionConfiguration _connectionConfiguration;
        private readonly int _index;
        private readonly DeviceMitanoKalanchaViewModel _parent;

        /// <summary>
        /// Конструктор, инициализирующий конфигурацию канала связи, его номер, а также родительский объект,
        /// описывающий прибор.
        /// </summary>
        /// <param name="connectionConfiguration">Конфигурация канала связи.</param>
        /// <param name="index">Номер канала связи.</param>
        /// <param name="parent">Конфигурация прибора.</param>
        public ConnectionConfigurationViewModel(ConnectionConfiguration connectionConfiguration, int index, DeviceMitanoKalanchaViewModel parent)
        {
            if (connectionConfiguration == null)
            {
                throw new System.ArgumentNullException("connectionConfiguration");
            }
            if (parent == null)
            {
                throw new System.ArgumentNullException("parent");
            }
            _connectionConfiguration = connectionConfiguration;
            _index = index;
            _parent = parent;
        }

        /// <summary>
        /// Получает или задает тип канала связи.
        /// </summary>
        public ConnectionType ConnectionType
        {
            get
            {
                return _connectionConfiguration.ConnectionType;
            }
            set
            {
                ValidateConnectionType(value);
                if (_connectionConfiguration.ConnectionType != value)
                {
                    _connectionConfiguration.ConnectionType = value;
                    IsDirty = true;

                    OnPropertyChanged("ConnectionType");
                    OnPropertyChanged("IsConfigured");

                    _parent.UpdateConnectionTypeOptionsBindTarget();
                }
            }
        }

        /// <summary>
        /// Возвращает значение, показывающее, что указанный тип канала связи настроен.
        /// </summary>
        public bool IsConfigured => IsConnectionConfigured(ConnectionType);

        /// <summary>
        /// Возвращает варианты типов канала связи.
        /// </summary>
        public Triplex[] ConnectionTypeOptions
        {
            get
            {
                var exclude = _parent.ConnectionConfigurations
                    .Where(connectionConfiguration => connectionConfiguration.ConnectionType != ConnectionType.NotUsed && connectionConfiguration.ConnectionType != ConnectionType)
                    .Select(connectionConfiguration => connectionConfiguration.ConnectionType);

                return AllConnectionTypeOptions
                    .Where(kv => !exclude.Contains(kv.Key))
                    .Select(kv => new Triplex { Key = kv.Key, Value = GetConnectionTypeOptionString(kv.Key, kv.Value), IsConfigured = IsConnectionConfigured(kv.Key) })
                    .ToArray();
            }
        }

        /// <summary>
        /// Возвращает или задает количество попыток связи при неудачной связи.
        /// </summary>
        public byte TriesCount
        {
            get
            {
                return _connectionConfiguration.TriesCount;
            }
            set
            {
                if (_connectionConfiguration.TriesCount != value)
                {
                    _connectionConfiguration.TriesCount = value;
                    IsDirty = true;

                    OnPropertyChanged("TriesCount");
                }
            }
        }

        /// <summary>
        /// Возвращает или задает время в минутах для перехода на основные каналы связи.
        /// </summary>
        public ushort MinutesToSwitchToPrimaryChannel
        {
            get
            {
                return _connectionConfiguration.MinutesToSwitchToPrimaryChannel;
            }
            set
            {
                if (_connectionConfiguration.MinutesToSwitchToPrimaryChannel != value)
                {
                    _connectionConfiguration.MinutesToSwitchToPrimaryChannel = value;
                    IsDirty = true;

                    OnPropertyChanged("MinutesToSwitchToPrimaryChannel");
                }
            }
        }

        /// <summary>
        /// Выполняет явное преобразование из <see cref="ConnectionConfigurationViewModel"/> в <see cref="ConnectionConfiguration"/>.
        /// </summary>
        /// <param name="connectionConfigurationViewModel">Объект для преобразования.</param>
        /// <returns>Ссылка на объект, в который преобразован тип <see cref="ConnectionConfigurationViewModel"/></returns>
        public static explicit operator ConnectionConfiguration(ConnectionConfigurationViewModel connectionConfigurationViewModel)
        {
            if (connectionConfigurationViewModel == null)
            {
                return null;
            }

            return connectionConfigurationViewModel._connectionConfiguration;
        }

        /// <summary>
        /// Обновляет в контроллере привязку для цели типа соединения.
        /// </summary>
        public void UpdateConnectionTypeBindingTarget()
        {
            OnPropertyChanged("ConnectionTypeOptions");
            OnPropertyChanged("ConnectionTypeBrush");
            ValidateConnectionType(ConnectionType);
            OnPropertyChanged("ConnectionType");
        }

        /// <summary>
        /// Обновляет в контроллере привязку для цели вариантов типов соединения.
        /// </summary>
        public void UpdateConnectionTypeOptionsBindingTarget()
        {
            OnPropertyChanged("ConnectionTypeOptions");
        }

        private string GetConnectionTypeOptionString(ConnectionType connectionType, string text)
        {
            if (IsConnectionConfigured(connectionType))
            {
                return text;
            }
            return "НЕ НАСТРОЕННО " + text;
        }

        private bool IsConnectionConfigured(ConnectionType connectionType)
        {
            var connectionProperties = _parent.ConnectionProperties;
            switch (connectionType)
            {
                case ConnectionType.NotUsed:
                    return true;
                case ConnectionType.Sim1PrimaryServer:
                    return connectionProperties.UseSim1 && connectionProperties.UsePrimaryServer;
                case ConnectionType.Sim1BackupServer:
                    return connectionProperties.UseSim1 && connectionProperties.UseBackupServer;
                case ConnectionType.Sim2PrimaryServer:
                    return connectionProperties.UseSim2 && connectionProperties.UsePrimaryServer;
                case ConnectionType.Sim2BackupServer:
                    return connectionProperties.UseSim2 && connectionProperties.UseBackupServer;
                case ConnectionType.LanPrimaryServer:
                    return connectionProperties.UseEthernet && connectionProperties.UsePrimaryServer;
                case ConnectionType.LanBackupServer:
                    return connectionProperties.UseEthernet && connectionProperties.UseBackupServer;
                default:
                    throw new System.ArgumentException("Неизвестный тип соединения.", "connectionType");
            }
        }

        private void ValidateConnectionType(ConnectionType connectionType)
        {
            if (_index == 0)
            {
                if (connectionType == ConnectionType.NotUsed)
                {
                    SetError("ConnectionType", "Укажите тип соединения для первого канала.");
                    return;
                }
                if (!IsConnectionConfigured(connectionType))
                {
                    SetError("ConnectionType", "Необходимо настроить указанный тип соединения.");
                    return;
                }

                SetError("ConnectionType", null);
            }
        }

        /// <summary>
        /// Получает сообщение об ошибке для свойства, имя которого задано.
        /// </summary>
        /// <param name="propertyName">Имя свойства, сообщение об ошибке которого является запроса.</param>
        /// <returns>Сообщение об ошибке для свойства, имя которого задано.</returns>
        public string this[string propertyName]
        {
            get
            {
                if (propertyName != "ConnectionType")
                {
                    throw new System.InvalidOperationException("Незвстное имя свойства.");
                }

                return GetError(propertyName);
            }
        }

        public string Error => GetError("ConnectionType");

        /// <summary>
        /// Описывает объект: ключ, значение и отметка о состоянии.
        /// </summary>
        public struct Triplex
        {
            // Propertys
            public ConnectionType Key { get; set; }

            public string Value { get; set; }
            public bool IsConfigured { get; set; }
        }
    }
}
