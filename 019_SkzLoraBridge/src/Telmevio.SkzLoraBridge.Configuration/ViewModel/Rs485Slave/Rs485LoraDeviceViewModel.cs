/*
 * Wraps an Rs485LoraDevice for data binding. Edits to RsAddress and DeviceId write straight into
 * the wrapped device object, mark the view model dirty and raise change notifications. IsSelected
 * is selection state kept only here.
 */
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SkzLoraBridge.Configuration.Domain.Rs485;

namespace Telmevio.SkzLoraBridge.Configuration.ViewModel.Rs485Slave
{
    internal class Rs485LoraDeviceViewModel : ViewModelBase
    {
        private readonly Rs485LoraDevice _device;
        private bool _isSelected;

        public Rs485LoraDeviceViewModel(Rs485LoraDevice device)
        {
            _device = device;
        }

        public Rs485LoraDevice Device
        {
            get { return _device; }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Selection never sets IsDirty and has no equality check, so every assignment
                // raises a notification.
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public ushort RsAddress
        {
            get { return _device.RsAddress; }
            set
            {
                // Assigning the current value returns early, so neither IsDirty nor a notification
                // is triggered.
                if (_device.RsAddress == value)
                    return;

                _device.RsAddress = value;
                IsDirty = true;
                OnPropertyChanged("RsAddress");
            }
        }

        public uint DeviceId
        {
            get { return _device.DeviceId; }
            set
            {
                if (_device.DeviceId == value)
                    return;

                // The write goes to the shared device instance, so other holders of the object see
                // the new value at once.
                _device.DeviceId = value;
                IsDirty = true;
                OnPropertyChanged("DeviceId");
            }
        }
    }
}
