using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Service;

namespace Telmevio.Mitano.Configuration.Domain
{
    public enum DeviceStatus
    {
        Offline,
        Online,
        DownloadConfig,
        UploadConfig,
        InConfigMode,
        Connected,
        UserSelected,
        RkYellowPit,
        RkRedPit,
        RkGreenPit,
        RkOtherPit
    }

    public static class DeviceStatusHelper
    {
        public static string GetDescription(DeviceStatus status)
        {
            switch (status)
            {
                case DeviceStatus.Offline:
                    return "Не в сети";
                case DeviceStatus.Online:
                    return "В сети";
                case DeviceStatus.DownloadConfig:
                    return "Чтение конфигурации";
                case DeviceStatus.UploadConfig:
                    return "Запись конфигурации";
                case DeviceStatus.InConfigMode:
                    return "В режиме конфигурирования";
                case DeviceStatus.Connected:
                    return "Подключено";
                case DeviceStatus.UserSelected:
                    return "Выбрано пользователем";
                case DeviceStatus.RkYellowPit:
                    return "Жёлтый колодец";
                case DeviceStatus.RkRedPit:
                    return "Красный колодец";
                case DeviceStatus.RkGreenPit:
                    return "Зелёный колодец";
                default:
                    return "Другой колодец";
            }
        }
    }

    public class DeviceDisconnectedEventArgs : EventArgs
    {
        public DeviceDisconnectedEventArgs(IChannel channel, Exception exception)
        {
            Channel = channel;
            Exception = exception;
        }

        public IChannel Channel { get; }

        public Exception Exception { get; }
    }

    /// <summary>
    /// Найденное устройство: тип, адрес, версия прошивки и канал, через который открыта его конфигурация
    /// </summary>
    public abstract class DeviceInfo : INotifyPropertyChanged, IXmlSerializable
    {
        private DeviceStatus _deviceStatus;
        private IChannel _connectedChannel;
        private Version _softwareVersion;

        protected DeviceInfo(uint id, byte address, DevicesTypes type, Version softwareVersion, DeviceStatus deviceStatus)
        {
            Id = id;
            Address = address;
            Type = type;
            _softwareVersion = softwareVersion;
            _deviceStatus = deviceStatus;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<DeviceDisconnectedEventArgs> OnDisconnect;

        public uint Id { get; protected set; }

        public byte Address { get; set; }

        public DevicesTypes Type { get; protected set; }

        public virtual string Name => $"{Type.GetDescription()} ({Address})";

        public Version SoftwareVersion
        {
            get => _softwareVersion;
            set { _softwareVersion = value; OnPropertyChanged(); }
        }

        public virtual DeviceStatus DeviceStatus
        {
            get => _deviceStatus;
            set { _deviceStatus = value; OnPropertyChanged(); }
        }

        public IChannel ConnectedChannel
        {
            get => _connectedChannel;
            set { _connectedChannel = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Сообщить программе, что конфигурация устройства закрыта (exception - причина)
        /// </summary>
        public void NotifyDisconnected(IChannel channel, Exception exception)
        {
            OnDisconnect?.Invoke(this, new DeviceDisconnectedEventArgs(channel, exception));
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override bool Equals(object obj)
        {
            return obj is DeviceInfo other && other.GetType() == GetType() && other.Id == Id && other.Address == Address && other.Type == Type;
        }

        public override int GetHashCode()
        {
            return (int)Id ^ (Address << 8) ^ ((int)Type << 16);
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public virtual void ReadXml(XmlReader reader)
        {
            Type = (DevicesTypes)Enum.Parse(typeof(DevicesTypes), reader.ReadElementString("Type"));
            Address = byte.Parse(reader.ReadElementString("Address"));
            SoftwareVersion = Version.Parse(reader.ReadElementString("SoftwareVersion"));
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("Type", Type.ToString());
            writer.WriteElementString("Address", Address.ToString());
            writer.WriteElementString("SoftwareVersion", SoftwareVersion.ToString());
        }
    }

    /// <summary>
    /// Устройство на линии RS-485 (и на прямом подключении Modbus TCP)
    /// </summary>
    public class Rs485DeviceInfo : DeviceInfo
    {
        private DeviceStatus _statusBeforeConnect;

        public Rs485DeviceInfo(byte address, DevicesTypes type, Version softwareVersion, DeviceSubclass subclass = DeviceSubclass.Unknown)
            : base(0, address, type, softwareVersion, DeviceStatus.Online)
        {
            Subclass = subclass;
        }

        public DeviceSubclass Subclass { get; set; }

        public override DeviceStatus DeviceStatus
        {
            get => base.DeviceStatus;
            set
            {
                if (value == DeviceStatus.Connected && base.DeviceStatus != DeviceStatus.Connected)
                    _statusBeforeConnect = base.DeviceStatus;
                base.DeviceStatus = value;
            }
        }

        /// <summary>
        /// Вернуть состояние, которое было до подключения
        /// </summary>
        public void RevertDeviceStatus()
        {
            if (DeviceStatus == DeviceStatus.Connected)
                DeviceStatus = _statusBeforeConnect;
        }
    }

    /// <summary>
    /// Устройство за передатчиком на удалённом сервере
    /// </summary>
    public class TcpDeviceInfo : DeviceInfo
    {
        private string _description;
        private uint _number;
        private List<SectionInfo> _sections;

        public TcpDeviceInfo(uint transmitterId, byte rsAddress, uint number, string description, DevicesTypes type, Version softwareVersion,
            DeviceStatus deviceStatus, List<SectionInfo> sections, DeviceSubclass subclass = default(DeviceSubclass))
            : base(transmitterId, rsAddress, type, softwareVersion, deviceStatus)
        {
            _number = number;
            _description = description;
            _sections = sections ?? new List<SectionInfo>();
            Subclass = subclass;
        }

        public DeviceSubclass Subclass { get; }

        public uint Number
        {
            get => _number;
            set { _number = value; OnPropertyChanged(); }
        }

        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(); }
        }

        public List<SectionInfo> Sections
        {
            get => _sections;
            set { _sections = value; OnPropertyChanged(); }
        }
    }

    /// <summary>
    /// Передатчик (объектовый прибор) на удалённом сервере со своими устройствами
    /// </summary>
    public class TransmitterInfo : DeviceInfo
    {
        private string _description;
        private uint _configModeUserId;
        private string _userFirstName;
        private string _userLastName;
        private string _userPatronymic;

        public TransmitterInfo(uint id, DevicesTypes type, string description, DeviceStatus deviceStatus, Version softwareVersion, uint configModeUserId,
            string userFirstName, string userLastName, string userPatronymic, IEnumerable<TcpDeviceInfo> devices)
            : base(id, 0, type, softwareVersion, deviceStatus)
        {
            _description = description;
            _configModeUserId = configModeUserId;
            _userFirstName = userFirstName;
            _userLastName = userLastName;
            _userPatronymic = userPatronymic;
            Devices = devices?.ToList() ?? new List<TcpDeviceInfo>();
        }

        public override string Name => string.IsNullOrEmpty(Description) ? $"{Type.GetDescription()} №{Id}" : Description;

        public List<TcpDeviceInfo> Devices { get; }

        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(); OnPropertyChanged(nameof(Name)); }
        }

        public uint ConfigModeUserId
        {
            get => _configModeUserId;
            set { _configModeUserId = value; OnPropertyChanged(); }
        }

        public string UserFirstName
        {
            get => _userFirstName;
            set { _userFirstName = value; OnPropertyChanged(); }
        }

        public string UserLastName
        {
            get => _userLastName;
            set { _userLastName = value; OnPropertyChanged(); }
        }

        public string UserPatronymic
        {
            get => _userPatronymic;
            set { _userPatronymic = value; OnPropertyChanged(); }
        }
    }

    /// <summary>
    /// Раздел охранного прибора: состояние охраны и тревоги
    /// </summary>
    public class SectionInfo
    {
        /// <summary>Номер раздела, означающий все разделы</summary>
        public const int AllSectionsNum = 0;

        public enum SectionArmingState : byte
        {
            Disarmed = 0,
            Snyat = Disarmed,
            Armed1 = 1,
            Postanovka = Armed1,
            Armed2 = 2,
            Napriklad1 = Armed2,
            Armed1And2 = 3,
            Napriklad2 = Armed1And2
        }

        public enum SectionAlarmState : byte
        {
            Normal = 0,
            НетТревоги = Normal,
            BreakAlarm = 1,
            КоротокоеЗамыкание = BreakAlarm,
            Пожар1 = 2,
            Пожар2 = 3
        }

        public SectionInfo(SectionArmingState armingState, SectionAlarmState alarmState, int sectionNum, string sectionName)
        {
            ArmingState = armingState;
            AlarmState = alarmState;
            SectionNum = sectionNum;
            SectionName = sectionName;
        }

        public SectionArmingState ArmingState { get; }

        public SectionAlarmState AlarmState { get; }

        public int SectionNum { get; }

        public string SectionName { get; }
    }
}
