/*
 * Edits one polled RS-485 device of the master configuration: bus address, device id, polling
 * interval, answer timeout and a list of register ranges. The ranges are mirrored between the
 * domain device and RegistersRangeViewModel rows. Each setter writes through to the domain object
 * and marks the device dirty. Range rows forward their IsDirty notifications, so the device's
 * dirty state is its own flag OR any range's flag. IndexNum is only a display position kept up by
 * the parent list, and the add and delete commands keep the range list and RequestRegisters in
 * step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SkzLoraBridge.Configuration.Domain.Rs485;

namespace Telmevio.SkzLoraBridge.Configuration.ViewModel.Rs485Master
{
    public class Rs485RequestDeviceViewModel : ViewModelBase
    {
        private readonly Rs485RequestDevice _device;
        private RegistersRangeViewModel _selectedRegistersRange;
        /// <summary>
        /// 1-based position in the parent's device list; it is not stored in the model.
        /// </summary>
        private int _indexNum;

        public Rs485RequestDeviceViewModel(int indexNum, Rs485RequestDevice device)
        {
            _indexNum = indexNum;
            _device = device;
            
            Registers = new ObservableCollection<RegistersRangeViewModel>(
                device.RequestRegisters.Select(x => new RegistersRangeViewModel(x)));
            for (var i = 0; i < Registers.Count; i++)
            {
                // Re-raise a range's IsDirty change as this device's own, so the parent, which
                // listens to the device, receives it too.
                Registers[i].PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(IsDirty))
                    {
                        OnPropertyChanged(nameof(IsDirty));
                    }
                };
            }
            // Enabled only while fewer than MaxRegistersRangesCount ranges exist.
            AddRegistersRangeCommand = new RelayCommand(AddRegistersRangeExec, x => _device.RequestRegisters.Count < Rs485RequestDevice.MaxRegistersRangesCount);
            DeleteSelectedRegistersRangeCommand = new RelayCommand(DeleteSelectedRegistersRangeExec, x => _selectedRegistersRange != null);
        }

        public Rs485RequestDevice Device => _device;
        public int IndexNum
        {
            get => _indexNum;
            set
            {
                _indexNum = value;
                OnPropertyChanged(nameof(IndexNum));
            }
        }

        public RelayCommand AddRegistersRangeCommand { get; }
        public RelayCommand DeleteSelectedRegistersRangeCommand { get; }

        public override bool IsDirty
        {
            // For example, an unchanged device with one edited range still reports dirty.
            get => base.IsDirty || Registers.Any(x => x.IsDirty);
            set
            {
                base.IsDirty = value;
                // Clearing also resets every range; setting true leaves the ranges untouched.
                if (!value)
                {
                    for (var i = 0; i < Registers.Count; i++)
                    {
                        Registers[i].IsDirty = false;
                    }
                }
            }
        }

        public bool IsEnabled
        {
            // Enabled is derived from the address: zero means disabled, and any positive address
            // means enabled.
            get => _device.RsAddress > 0;
            set
            {
                // Enabling always sets the address to 1, so a device at address 5 that is enabled
                // again moves to address 1. There is no equality check, so every assignment marks
                // the device dirty.
                _device.RsAddress = value ? (ushort)1 : (ushort)0;
                IsDirty = true;
                OnPropertyChanged(nameof(IsEnabled));
                OnPropertyChanged(nameof(RsAddress));
            }
        }

        public UInt16 RsAddress
        {
            get => _device.RsAddress;
            set
            {
                if (_device.RsAddress == value)
                {
                    return;
                }
                IsDirty = true;
                _device.RsAddress = value;
                OnPropertyChanged(nameof(RsAddress));
                // IsEnabled depends on the address, so its binding is refreshed too.
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public UInt32 DeviceId
        {
            get => _device.DeviceId;
            set
            {
                if (_device.DeviceId == value)
                {
                    return;
                }
                IsDirty = true;
                _device.DeviceId = value;
                OnPropertyChanged(nameof(DeviceId));
            }
        }
        public UInt16 RequestIntervalSeconds
        {
            get => _device.RequestIntervalSeconds;
            set
            {
                if (_device.RequestIntervalSeconds == value)
                {
                    return;
                }
                IsDirty = true;
                _device.RequestIntervalSeconds = value;
                OnPropertyChanged(nameof(RequestIntervalSeconds));
            }
        }
        public UInt16 RequestAnswerTimeoutSeconds
        {
            get => _device.RequestAnswerTimeoutSeconds;
            set
            {
                if (_device.RequestAnswerTimeoutSeconds == value)
                {
                    return;
                }
                IsDirty = true;
                _device.RequestAnswerTimeoutSeconds = value;
                OnPropertyChanged(nameof(RequestAnswerTimeoutSeconds));
            }
        }

        public ObservableCollection<RegistersRangeViewModel> Registers { get; }

        public RegistersRangeViewModel SelectedRegistersRange
        {
            get => _selectedRegistersRange;
            set
            {
                _selectedRegistersRange = value; 
                OnPropertyChanged(nameof(SelectedRegistersRange));
                DeleteSelectedRegistersRangeCommand.RaiseCanExecuteChanged();
            }
        }

        private void AddRegistersRangeExec(object obj)
        {
            if (_device.RequestRegisters.Count >= Rs485RequestDevice.MaxRegistersRangesCount)
            {
                return;
            }

            // A new range starts from fixed defaults and is added to the model and the row list
            // together.
            var range = new RegistersRange(1, 1, 3);
            _device.RequestRegisters.Add(range);
            Registers.Add(new RegistersRangeViewModel(range));
            IsDirty = true;
                
            // Evaluates the range limit again so adding disables once MaxRegistersRangesCount is
            // reached.
            AddRegistersRangeCommand.RaiseCanExecuteChanged();
        }
            
        private void DeleteSelectedRegistersRangeExec(object obj)
        {
            if (_selectedRegistersRange == null)
            {
                return;
            }

            // Keep the model reference before the row is removed, then drop both.
            var range = _selectedRegistersRange.Range;
            Registers.Remove(_selectedRegistersRange);
            _device.RequestRegisters.Remove(range);
            IsDirty = true;
            // Clearing the selection also runs the delete command's check again, which disables
            // it.
            SelectedRegistersRange = null;
                
            AddRegistersRangeCommand.RaiseCanExecuteChanged();
        }
    }
}
