/*
 * Edits the RS-485 master configuration: a numbered list of request devices kept in step with the
 * domain config's RequestDevices. Each device view model gets a 1-based IndexNum, which is
 * renumbered after deletions. Child IsDirty notifications are re-raised here. Adding or removing a
 * device sets a separate private flag, so the overall dirty state is that flag OR any device's
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SkzLoraBridge.Configuration.Domain.Rs485;

namespace Telmevio.SkzLoraBridge.Configuration.ViewModel.Rs485Master
{
    internal class Rs485MasterConfigViewModel : Rs485ConfigBaseViewModel
    {
        private readonly Rs485MasterConfig _config;

        private Rs485RequestDeviceViewModel _selectedRequestDevice;

        /// <summary>
        /// Records that devices were added or removed; edits inside a device are tracked by the
        /// device itself.
        /// </summary>
        private bool _requestDevicesChanged;

        public Rs485MasterConfigViewModel(Rs485MasterConfig config)
        {
            _config = config;
            // Select's zero-based index plus one gives each device its position number, so for
            // example the third device gets IndexNum 3.
            RequestDevices = new ObservableCollection<Rs485RequestDeviceViewModel>(_config.RequestDevices.Select((x, i) => new Rs485RequestDeviceViewModel(i+1, x)));
            for (var i = 0; i < RequestDevices.Count; i++)
            {
                RequestDevices[i].PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(IsDirty))
                    {
                        OnPropertyChanged(nameof(IsDirty));
                    }
                };
            }
            // Enabled only while fewer than MaxRequestDevicesCount devices exist; both exec
            // methods raise this check again.
            AddRequestDeviceCommand = new RelayCommand(AddRequestDeviceExec, x => _config.RequestDevices.Count < Rs485MasterConfig.MaxRequestDevicesCount);
            DeleteSelectedRequestDeviceCommand = new RelayCommand(DeleteSelectedRequestDeviceExec, x => _selectedRequestDevice != null);
        }
        
        private void DeleteSelectedRequestDeviceExec(object obj)
        {
            if (_selectedRequestDevice == null)
            {
                return;
            }

            // Take the model before removing the row, then remove both so the config and the list
            // stay aligned.
            var modelDevice = _selectedRequestDevice.Device;
            RequestDevices.Remove(_selectedRequestDevice);
            _config.RequestDevices.Remove(modelDevice);
            _requestDevicesChanged = true;
            // The flag is set directly rather than through the IsDirty setter, which would also
            // clear every device's own flag.
            OnPropertyChanged(nameof(IsDirty));
            
            // Renumber from 1; for example, deleting device 2 of 3 turns the former device 3 into
            // device 2.
            for (var i = 0; i < RequestDevices.Count; i++)
            {
                RequestDevices[i].IndexNum = i + 1;
            }

            SelectedRequestDevice = null;
            
            AddRequestDeviceCommand.RaiseCanExecuteChanged();
        }

        private void AddRequestDeviceExec(object obj)
        {
            if (_config.RequestDevices.Count >= Rs485MasterConfig.MaxRequestDevicesCount)
            {
                return;
            }

            var device = new Rs485RequestDevice(1, 1, 60, 5, null);
            _config.RequestDevices.Add(device);
            // The count after appending is the new device's 1-based position number.
            var deviceViewModel = new Rs485RequestDeviceViewModel(_config.RequestDevices.Count, device);
            deviceViewModel.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(IsDirty))
                {
                    OnPropertyChanged(nameof(IsDirty));
                }
            };
            RequestDevices.Add(deviceViewModel);
            _requestDevicesChanged = true;
            OnPropertyChanged(nameof(IsDirty));
                
            AddRequestDeviceCommand.RaiseCanExecuteChanged();
        }

        public RelayCommand AddRequestDeviceCommand { get; }
        public RelayCommand DeleteSelectedRequestDeviceCommand { get; }

        public ObservableCollection<Rs485RequestDeviceViewModel> RequestDevices { get; }

        public override bool IsDirty
        {
            get => _requestDevicesChanged || RequestDevices.Any(x => x.IsDirty);
            // Writes the given value to the list flag but clears every device's flag whether the
            // value is true or false.
            set
            {
                _requestDevicesChanged = value;
                for (var i = 0; i < RequestDevices.Count; i++)
                {
                    RequestDevices[i].IsDirty = false;
                }
            }
        }

        public Rs485RequestDeviceViewModel SelectedRequestDevice
        {
            get => _selectedRequestDevice;
            set
            {
                _selectedRequestDevice = value;
                OnPropertyChanged(nameof(SelectedRequestDevice));
            }
        }
    }
}
