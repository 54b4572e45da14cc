/*
 * Drives the main window by linking the view, the config service and the application controller.
 * Searches start here, and the service's events turn found devices into nodes under the matching
 * channel node. ToggleDevice connects at most one device at a time through the configurator
 * extension that matches its device type, channel type and software version, and _connection holds
 * that state. When the device info raises OnDisconnect, OnDeviceDisconnected clears the state and
 * hides the config control. An error message is shown only when the drop happened outside
 * DisconnectDevice. Window placement is restored from and saved to application settings.
 */
using System;
using System.Linq;
using System.Windows;
using log4net;
using Telmevio.Mitano.Configuration.DataAccess;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Properties;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.Mitano.Configuration.View
{
    public class MainPresenter
    {
        private readonly IMainView _view;
        private readonly IApplicationController _appController;
        private readonly WindowPlacement _windowPlacement;
        private readonly IConfigService _service;
        /// <summary>
        /// Current device and channel, or null. It is set only after a successful Connect in
        /// ToggleDevice and cleared only in OnDeviceDisconnected.
        /// </summary>
        private DeviceConnection _connection;
        /// <summary>
        /// True only while DisconnectDevice runs. A disconnect event raised in that span counts as
        /// requested and shows no error message.
        /// </summary>
        private bool _disconnecting;
        private readonly ILog _log = LogManager.GetLogger(typeof(MainPresenter));

        /// <summary>
        /// The view receives the presenter before the other arguments are checked. The three
        /// service subscriptions feed search results and progress into the tree and the view.
        /// </summary>
        public MainPresenter(IMainView view, IConfigService service, IApplicationController appController, WindowPlacement windowPlacement)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _view.SetPresenter(this);
            _appController = appController ?? throw new ArgumentNullException(nameof(appController));
            _windowPlacement = windowPlacement;

            _service = service ?? throw new ArgumentNullException(nameof(service));
            _service.OnDeviceFound += ServiceOnDeviceFound;
            _service.OnSearchProgress += ServiceOnSearchProgress;
            _service.OnSearchComplete += ServiceOnSearchComplete;
        }

        /// <summary>
        /// Channels come from the repository, not from the tree nodes. Found devices are matched
        /// back to nodes by Equals in ServiceOnDeviceFound, after any connection is closed and
        /// every node is emptied.
        /// </summary>
        public void FindDevicesOnAllChannels()
        {
            var channels = ChannelsRepository.GetChannels();

            // disconnect device
            if (_connection != null)
                DisconnectDevice();

            // clear channels
            foreach (var channel in _appController.ChannelTreeViewModel.Channels)
                channel.Children.Clear();

            // find devices
            _service.FindDevices(channels);
        }

        /// <summary>
        /// The connection is closed only when it runs over this same channel object, found by
        /// reference comparison. Connections on other channels survive the rescan.
        /// </summary>
        public void FindDevices(ChannelViewModel channelViewModel)
        {
            var channel = channelViewModel.Channel;

            // device is currently connected?
            if (_connection != null && ReferenceEquals(_connection.Channel, channel))
                DisconnectDevice();

            // clear channel
            channelViewModel.Children.Clear();

            // find devices
            _service.FindDevices(new[] { channel });
        }

        /// <summary>
        /// Uses the same disconnect rule as FindDevices but keeps the channel's existing children.
        /// The result is passed to onDeviceFound.
        /// </summary>
        public void FindDevice(ChannelViewModel channelViewModel, DeviceInfo device, Action<DeviceFoundArgs> onDeviceFound)
        {
            var channel = channelViewModel.Channel;

            // device is currently connected?
            if (_connection != null && ReferenceEquals(_connection.Channel, channel))
                DisconnectDevice();

            _service.FindDevice(new[] { channelViewModel.Channel }, device, onDeviceFound);
        }

        public void EditOptions()
        {
            _appController.EditOptions();
        }

        /// <summary>
        /// Works as a toggle. Choosing the connected device disconnects it and stops there;
        /// choosing another device disconnects the current one and then connects the new one.
        /// Devices typed ERROR are ignored.
        /// </summary>
        public void ToggleDevice(DeviceViewModel deviceViewModel)
        {
            if (deviceViewModel == null)
                throw new ArgumentNullException(nameof(deviceViewModel));

            // Ошибка связи - не подключаемся
            if (deviceViewModel.DeviceInfo.Type == global::Mitano.Enums.Devices.DevicesTypes.ERROR)
                return;

            var deviceToConnect = deviceViewModel.DeviceInfo;

            // device is currently connected?
            var connectionToThisDevice = _connection != null && ReferenceEquals(_connection.DeviceInfo, deviceToConnect);

            // stop previously connected
            if (_connection != null)
            {
                DisconnectDevice();
            }

            // do nothing else
            if (connectionToThisDevice)
                return;

            // get channel
            IChannel channel = null;
            // A device under a transmitter takes its channel from the transmitter's parent node;
            // otherwise its own parent is the channel node. Either cast throws if the parent is of
            // another type.
            var transmitterViewModel = deviceViewModel.Parent as TransmitterViewModel;
            if (transmitterViewModel != null)
                channel = ((ChannelViewModel)transmitterViewModel.Parent).Channel;
            else
                channel = ((ChannelViewModel)deviceViewModel.Parent).Channel;

            // An IP Modbus master channel that has lost its link is reconnected before the
            // configurator uses it.
            var c = channel as ModBusMasterIpChannel;
            if (c != null && !c.IsConnected)
                c.ReConnect();

            // Throws from Single if no configurator, or more than one, matches the device.
            var configurator = FindConfigurator(deviceToConnect.Type, channel.ChannelType, deviceToConnect.SoftwareVersion);

            _log.DebugFormat("Connecting to \"{0}\" via channel \"{1}\".", deviceToConnect.Name, channel.ChannelType.GetName());
            // Subscribed before Connect. If Connect throws, the subscription is removed and the
            // exception is rethrown, so _connection stays null.
            deviceToConnect.OnDisconnect += OnDeviceDisconnected;

            UIElement control;
            try
            {
                // On remote channels the device is reached through its transmitter: the device Id
                // becomes TransmitterId and its Address becomes UnitAddress.
                if (channel.ChannelType == ChannelType.Remote)
                {
                    if (channel is IRemoteChannelBase remoteChannel)
                    {
                        remoteChannel.TransmitterId = deviceToConnect.Id;
                        remoteChannel.UnitAddress = deviceToConnect.Address; 
                    }
                }
                control = configurator.Connect(_view.GetWindow(), deviceToConnect, channel);
                // Only RS-485 device info gets a Connected status; TCP device info is left as is.
                switch (deviceToConnect)
                {
                    case TcpDeviceInfo _:
                        break;
                    case Rs485DeviceInfo dev:
                        dev.DeviceStatus = DeviceStatus.Connected;
                        break;
                }
            }
            catch (Exception)
            {
                deviceToConnect.OnDisconnect -= OnDeviceDisconnected;
                throw;
            }

            // A null control means the configurator did not connect. The attempt is logged, and
            // neither _connection nor the view is changed.
            if (control == null)
            {
                _log.DebugFormat("Connection to \"{0}\" through channel \"{1}\" failed.", deviceToConnect.Name, channel.ChannelType.GetName());
                
                return;
            }

            _log.DebugFormat("Sucessfully connected to \"{0}\" through channel \"{1}\".", deviceToConnect.Name, channel.ChannelType.GetName());
            _connection = new DeviceConnection(deviceToConnect, channel);
            deviceToConnect.ConnectedChannel = channel;
            _view.ShowConfigControl(control, deviceViewModel);
        }

        /// <summary>
        /// Callers ensure _connection is non-null. The configurator for the connection is found
        /// again by the same rules, and a TCP channel is closed after the configurator disconnects.
        /// Any error while closing is swallowed. _connection itself is cleared only by
        /// OnDeviceDisconnected.
        /// </summary>
        private void DisconnectDevice()
        {
            var deviceBeingDisconnected = _connection.DeviceInfo;
            var channel = _connection.Channel;
            var configurator = FindConfigurator(deviceBeingDisconnected.Type, channel.ChannelType, deviceBeingDisconnected.SoftwareVersion);
            _disconnecting = true;
            configurator.Disconnect(deviceBeingDisconnected, channel, null);
            if (channel is IModbusTcpConnectionChannel tcpChannel)
            {
                try
                {
                    tcpChannel.Disconnect();
                }
                catch (Exception)
                {

                }
            }
            _disconnecting = false;
        }

        public void TryDisconnectDevice()
        {
            if (_connection != null)
                DisconnectDevice();
        }

        public void CancelSearch()
        {
            _service.CancelSearch();
        }

        private IConfigExtension FindConfigurator(global::Mitano.Enums.Devices.DevicesTypes deviceType, ChannelType channelType, Version version)
        {
            // && short-circuits, so SupportedChannels is indexed only for a supported device type.
            // The version range is inclusive: begin 1.0 and end 2.0 accept 2.0.
            return _appController.Configurators.Single(c =>
                c.SupportedDevices.Contains(deviceType) &&
                c.SupportedChannels[deviceType].Contains(channelType) &&
                version >= c.SupportedVersionBegin &&
                version <= c.SupportedVersionEnd);
        }

        private void ServiceOnDeviceFound(object sender, DeviceFoundArgs e)
        {
            // Single throws if the event's channel has no node in the tree.
            var channelViewModel = _appController.ChannelTreeViewModel.Channels.Single(c => c.Equals(e.Channel));
            var dev = DeviceViewModel.Create(e.DeviceInfo, channelViewModel);
            channelViewModel.Children.Add(dev);
            channelViewModel.IsExpanded = true;
        }

        public DeviceViewModel AddDevice(DeviceFoundArgs e)
        {
            var channelViewModel = _appController.ChannelTreeViewModel.Channels.Single(c => c.Equals(e.Channel));
            // A device with the same Id and Address as an existing node updates that node's
            // DeviceInfo and reuses it. The new node is then dropped, so selection applies to the
            // node already in the tree.
            var dev = DeviceViewModel.Create(e.DeviceInfo, channelViewModel);

            // обновление уже добавленного устройства
            var existDevice = channelViewModel.Children
                .Cast<DeviceViewModel>()
                .FirstOrDefault(x => x.DeviceInfo.Id == dev.DeviceInfo.Id && x.DeviceInfo.Address == dev.DeviceInfo.Address);
            if (existDevice != null)
            {
                existDevice.DeviceInfo = dev.DeviceInfo;
                dev = existDevice;
            }
            // новое устройство
            else
            {
                channelViewModel.Children.Add(dev);
            }

            dev.IsExpanded = true;
            dev.IsSelected = true;

            return dev;
        }

        /// <summary>
        /// Добавляет передатчик в дерево конфигурации.
        /// Если передатчик уже есть, обновляет его информацию.
        /// </summary>
        /// <param name="e">Информация об устройстве.</param>
        /// <returns>Добавленный передатчик.</returns>
        public DeviceViewModel AddTransmitter(DeviceFoundArgs e)
        {
            var channelViewModel = _appController.ChannelTreeViewModel.Channels.Single(c => c.Equals(e.Channel));
            // Uses the same Id-plus-Address matching as AddDevice; the freshly created node is
            // used only when no match exists.
            var trans = DeviceViewModel.Create(e.DeviceInfo, channelViewModel);

            // обновление уже добавленного передатчика
            var existTransmitter = channelViewModel.Children
                .Cast<DeviceViewModel>()
                .FirstOrDefault(x => x.DeviceInfo.Id == trans.DeviceInfo.Id && x.DeviceInfo.Address == trans.DeviceInfo.Address);
            if (existTransmitter != null)
            {
                existTransmitter.DeviceInfo = trans.DeviceInfo;
                trans = existTransmitter;
            }
            // новый передатчик
            else
            {
                channelViewModel.Children.Add(trans);
            }

            trans.IsExpanded = true;
            trans.IsSelected = true;

            return trans;
        }

        public DeviceViewModel[] GetDevices(IModbusChannel channel)
        {
            // Cast throws if any child of the channel node is not a DeviceViewModel.
            return _appController.ChannelTreeViewModel.Channels
                .Single(c => c.Equals(channel)).Children
                .Cast<DeviceViewModel>()
                .ToArray();
        }

        public TransmitterViewModel[] GetTransmitters(IRemoteChannel channel)
        {
            // Children that are not transmitters are skipped rather than causing an error.
            return _appController.ChannelTreeViewModel.Channels
                .Single(c => c.Equals(channel)).Children
                .Where(x => x is TransmitterViewModel)
                .Cast<TransmitterViewModel>()
                .ToArray();
        }

        private void ServiceOnSearchProgress(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // The service passes the searched channel in UserState.
            var channel = (IChannel)e.UserState;
            var channelViewModel = _appController.ChannelTreeViewModel.Channels.Single(c => c.Equals(channel));
            _view.ShowProgress(e.ProgressPercentage, channelViewModel);
        }

        private void ServiceOnSearchComplete(object sender, SearchResultArgs e)
        {
            _view.HandleSearchComplete(e.SearchResult, e.Message);
        }

        /// <summary>
        /// The sender is the DeviceInfo that raised OnDisconnect.
        /// </summary>
        private void OnDeviceDisconnected(object sender, DeviceDisconnectedEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));

            if (e.Exception != null)
                _log.ErrorFormat("Device closed: {0}.", e.Exception);
            else
                _log.DebugFormat("Device closed.");

            var deviceInfo = (DeviceInfo)sender;

            switch (deviceInfo)
            {
                case TcpDeviceInfo _:
                    break;
                case Rs485DeviceInfo dev:
                    dev.RevertDeviceStatus();
                    break;
            }

            // The channel node is found by channel type, not by instance, so Single throws if two
            // nodes share a type.
            var channelViewModel = _appController.ChannelTreeViewModel.Channels.Single(c => c.ChannelType == e.Channel.ChannelType);
            DeviceViewModel viewModel = null;

            // On remote channels the transmitter owning the device is found first, then the device
            // node among that transmitter's children. On cable channels the device node is a
            // direct child.
            if (channelViewModel.ChannelType == ChannelType.Remote)
            {
                // конфигурируемый объект повешен на удалённый канал передатчика
                viewModel = channelViewModel.Children.Cast<TransmitterViewModel>().First(x =>
                    x.Children.Cast<TreeViewItemViewModel>().Where(c => c is DeviceViewModel).Cast<DeviceViewModel>()
                        .Any(d => d.Equals(deviceInfo)));
                // находим объекты дочерние для передатчика
                viewModel = viewModel.Children.Cast<TreeViewItemViewModel>().Where(c => c is DeviceViewModel)
                    .Cast<DeviceViewModel>().Single(d => d.Equals(deviceInfo));
            }
            else
            {
                // конфигурируемый объект повешен на кабельный канал
                viewModel = channelViewModel.Children.Cast<DeviceViewModel>().Single(d => d.Equals(deviceInfo));
            }

            // Clears the device's channel, refreshes the node, and unsubscribes, so the next
            // ToggleDevice starts with no connection and a fresh subscription.
            deviceInfo.ConnectedChannel = null;
            viewModel.NotifyConnectedChanged();
            deviceInfo.OnDisconnect -= OnDeviceDisconnected;

            _view.HideConfigControl();
            _connection = null;

            // Skipped for disconnects requested through DisconnectDevice and for clean closes
            // without an exception.
            if (!_disconnecting && e.Exception != null)
            {
                _view.ShowDeviceDisconnectedMessage(viewModel, e.Exception);
            }
        }

        public void RestoreWindowPlacement()
        {
            // A stored placement of length 0 means none was saved, so the window keeps its default
            // placement.
            if (Settings.Default.WindowPlacement.length != 0)
                _windowPlacement.SetWindowPlacement(Settings.Default.WindowPlacement);
        }

        public void SaveWindowPlacement()
        {
            Settings.Default.WindowPlacement = _windowPlacement.GetWindowPlacement();
            Settings.Default.Save();
        }

        public void ReloadConfigFromDevice(IChannel channel, DeviceViewModel dev)
        {
            // The cast throws InvalidCastException unless the device info is TCP.
            _service.ReloadConfigFromDevice(channel, (TcpDeviceInfo)dev.DeviceInfo);
        }

        public void SendCommandOnDevice(IChannel channel, DeviceViewModel dev, global::Mitano.Enums.GuardV2CommandsParams.GuardCommands command, ushort attribute = 0)
        {
            // Same TCP-only cast as ReloadConfigFromDevice; attribute defaults to 0.
            _service.SendCommandOnDevice(channel, (TcpDeviceInfo)dev.DeviceInfo, command, attribute);
        }

        /// <summary>
        /// Сведения о подключении к устройству.
        /// </summary>
        private class DeviceConnection
        {
            /// <summary>
            /// Both values are required, because DisconnectDevice reads both to find the
            /// configurator and close the channel.
            /// </summary>
            public DeviceConnection(DeviceInfo deviceInfo, IChannel channel)
            {
                DeviceInfo = deviceInfo ?? throw new ArgumentNullException(nameof(deviceInfo));
                Channel = channel ?? throw new ArgumentNullException(nameof(channel));
            }

            public DeviceInfo DeviceInfo { get; }

            public IChannel Channel { get; }
        }
    }
}
