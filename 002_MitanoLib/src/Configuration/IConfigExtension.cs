using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;

namespace Telmevio.Mitano.Configuration
{
    /// <summary>
    /// Расширение (плагин) конфигуратора: настраивает устройства своих типов на своих каналах
    /// </summary>
    public interface IConfigExtension
    {
        void Init(IHost host);

        IHost Host { get; }

        IEnumerable<DevicesTypes> SupportedDevices { get; }

        IDictionary<DevicesTypes, ChannelType[]> SupportedChannels { get; }

        Version SupportedVersionBegin { get; }

        Version SupportedVersionEnd { get; }

        UIElement Connect(Window owner, DeviceInfo deviceInfo, IChannel channel);

        void Disconnect(DeviceInfo deviceInfo, IChannel channel, Exception exception);
    }

    /// <summary>
    /// Услуги программы, доступные расширениям
    /// </summary>
    public interface IHost
    {
        void LogMessage(string message);

        void LogMessage(string message, Color color);

        IMyLog GetLogger(Type type);

        ISettings Settings { get; }

        event EventHandler OnSettingsChanged;
    }

    public interface IMyLog
    {
        void Debug(object message);
        void DebugFormat(string format, params object[] args);
        void InfoFormat(string format, params object[] args);
        void Error(object message);
        void ErrorFormat(string format, params object[] args);
    }

    /// <summary>
    /// Пользовательские настройки расширений
    /// </summary>
    public interface ISettings
    {
        string Get(string plugin, string name);
        void Set(string plugin, string name, string value);
        string GetApp(string plugin, string name);
    }
}
