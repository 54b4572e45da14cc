using System.Configuration;
using Telmevio.Mitano.Configuration.DataAccess;

namespace Telmevio.Mitano.Configuration.Properties
{
    /// <summary>
    /// Пользовательские настройки программы (user.config), значения по умолчанию - при первом запуске
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool SerialEnable
        {
            get => (bool)this["SerialEnable"];
            set => this["SerialEnable"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("COM0")]
        public string SerialPortName
        {
            get => (string)this["SerialPortName"];
            set => this["SerialPortName"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("9600")]
        public int SerialPortBaudRate
        {
            get => (int)this["SerialPortBaudRate"];
            set => this["SerialPortBaudRate"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("8,n,1")]
        public string SerialPortSettings
        {
            get => (string)this["SerialPortSettings"];
            set => this["SerialPortSettings"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1000")]
        public int ReadTimeoutMilliseconds
        {
            get => (int)this["ReadTimeoutMilliseconds"];
            set => this["ReadTimeoutMilliseconds"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ConnectToServer
        {
            get => (bool)this["ConnectToServer"];
            set => this["ConnectToServer"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("127.0.0.1")]
        public string ServerAddress
        {
            get => (string)this["ServerAddress"];
            set => this["ServerAddress"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("6566")]
        public ushort ServerPort
        {
            get => (ushort)this["ServerPort"];
            set => this["ServerPort"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("user")]
        public string ServerLogin
        {
            get => (string)this["ServerLogin"];
            set => this["ServerLogin"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("user")]
        public string ServerPassword
        {
            get => (string)this["ServerPassword"];
            set => this["ServerPassword"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool WifiEnable
        {
            get => (bool)this["WifiEnable"];
            set => this["WifiEnable"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("127.0.0.1")]
        public string WifiIpAddress
        {
            get => (string)this["WifiIpAddress"];
            set => this["WifiIpAddress"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("502")]
        public ushort WifiPort
        {
            get => (ushort)this["WifiPort"];
            set => this["WifiPort"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1000")]
        public int WifiReadTimeoutMilliseconds
        {
            get => (int)this["WifiReadTimeoutMilliseconds"];
            set => this["WifiReadTimeoutMilliseconds"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseDirectConnection
        {
            get => (bool)this["UseDirectConnection"];
            set => this["UseDirectConnection"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("127.0.0.1")]
        public string DirectConnectHost
        {
            get => (string)this["DirectConnectHost"];
            set => this["DirectConnectHost"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("502")]
        public int DirectConnectPort
        {
            get => (int)this["DirectConnectPort"];
            set => this["DirectConnectPort"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1000")]
        public int DirectConnectMsgTimeout
        {
            get => (int)this["DirectConnectMsgTimeout"];
            set => this["DirectConnectMsgTimeout"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1-32")]
        public string RsFindAddress
        {
            get => (string)this["RsFindAddress"];
            set => this["RsFindAddress"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get => (bool)this["UpgradeRequired"];
            set => this["UpgradeRequired"] = value;
        }

        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public WINDOWPLACEMENT WindowPlacement
        {
            get => (WINDOWPLACEMENT)this["WindowPlacement"];
            set => this["WindowPlacement"] = value;
        }

        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public SerializableStringDictionary PluginSettings
        {
            get => (SerializableStringDictionary)this["PluginSettings"];
            set => this["PluginSettings"] = value;
        }

        [ApplicationScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        [DefaultSettingValue("<SerializableStringDictionary />")]
        public SerializableStringDictionary PluginAppSettings => (SerializableStringDictionary)this["PluginAppSettings"];
    }
}
