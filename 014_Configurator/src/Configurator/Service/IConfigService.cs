using System;
using System.Collections.Generic;
using System.ComponentModel;
using Mitano.Enums;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.Mitano.Configuration.Service
{
    /// <summary>
    /// Поиск устройств на каналах и команды удалённому серверу
    /// </summary>
    public interface IConfigService
    {
        void FindDevices(IEnumerable<IChannel> channels);

        void FindDevice(IEnumerable<IChannel> channels, DeviceInfo device, Action<DeviceFoundArgs> onDeviceFound);

        void CancelSearch();

        void ReloadConfigFromDevice(IChannel channel, TcpDeviceInfo dev);

        void SendCommandOnDevice(IChannel channel, TcpDeviceInfo dev, GuardV2CommandsParams.GuardCommands command, ushort attribute);

        event EventHandler<DeviceFoundArgs> OnDeviceFound;

        event EventHandler<SearchResultArgs> OnSearchComplete;

        event ProgressChangedEventHandler OnSearchProgress;
    }
}
