/*
 * Serves as the base for device nodes in the tree. A factory picks the subclass for each kind of
 * device info, and the base subscribes to that device info so its property changes are re-raised
 * under the same names. A change of ConnectedChannel is reported as IsConnected instead. Swapping
 * the device info moves the subscription to the new object and re-announces the name and
 * connection state.
 */
using System;
using Telmevio.Mitano.Configuration.Domain;

namespace Telmevio.Mitano.Configuration.ViewModel
{
    public class DeviceViewModel : TreeViewItemViewModel, IEquatable<DeviceInfo>
    {
        public static DeviceViewModel Create(DeviceInfo deviceInfo, TreeViewItemViewModel parent)
        {
            // The first matching case wins, and any other kind of device info throws
            // NotSupportedException.
            switch (deviceInfo)
            {
                case TransmitterInfo transmitter:
                    return new TransmitterViewModel(transmitter, transmitter.Devices, parent);
                case TcpDeviceInfo tcp:
                    return new TcpDeviceViewModel(tcp, parent);
                case Rs485DeviceInfo rs485:
                    return new RsDeviceViewModel(rs485, parent);
                default:
                    throw new NotSupportedException();
            }
        }

        private DeviceInfo _deviceInfo;

        public DeviceInfo DeviceInfo
        {
            get => _deviceInfo;
            set
            {
                // Unsubscribing first stops the old object from still raising changes on this view
                // model. A null value throws at the subscribe that follows.
                _deviceInfo.PropertyChanged -= DeviceInfoPropertyChanged;
                _deviceInfo = value;
                _deviceInfo.PropertyChanged += DeviceInfoPropertyChanged;
                OnPropertyChanged(nameof(DeviceInfo));
                OnPropertyChanged(nameof(Name));
                NotifyConnectedChanged();
            }
        }

        protected DeviceViewModel(DeviceInfo deviceInfo, TreeViewItemViewModel parent) : base(parent)
        {
            _deviceInfo = deviceInfo ?? throw new ArgumentNullException(nameof(deviceInfo));
            _deviceInfo.PropertyChanged += DeviceInfoPropertyChanged;
        }

        private void DeviceInfoPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ConnectedChannel")
            {
                OnPropertyChanged(nameof(IsConnected));
                return;
            }
            // Other names are passed on unchanged, so a binding to Name updates whenever the
            // device info raises Name.
            OnPropertyChanged(e.PropertyName);
        }

        public string Name => _deviceInfo.Name;

        /// <summary>
        /// The device counts as connected whenever any connected channel is set.
        /// </summary>
        public bool IsConnected => _deviceInfo.ConnectedChannel != null;

        public DeviceStatus DeviceStatus
        {
            get => _deviceInfo.DeviceStatus;
            set
            {
                _deviceInfo.DeviceStatus = value;
                OnPropertyChanged(nameof(DeviceStatus));
            }
        }

        public void NotifyConnectedChanged()
        {
            OnPropertyChanged(nameof(IsConnected));
        }

        public bool Equals(DeviceInfo other)
        {
            return _deviceInfo.Equals(other);
        }
    }
}
