/*
 * View models for the RS485 device table. Each Rs485DeviceConfigurationViewModel edits one
 * Rs485DeviceConfiguration in place and reports address, number and type errors through
 * IDataErrorInfo. Duplicate addresses are found through the static
 * Rs485IntegrationViewModel.RsAddressValues list, whose RsAddressValue entries each keep a usage
 * count. Constructing a device view model increments the count for its address, and changing the
 * address moves one count from the old entry to the new one.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MitanoKalancha.Configuration.Domain;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    public class Rs485DeviceConfigurationViewModel : ViewModelBase, IDataErrorInfo
    {
        private readonly Rs485DeviceConfiguration _configuration;
        private readonly Rs485IntegrationViewModel _parent;

        public Rs485DeviceConfigurationViewModel(Rs485DeviceConfiguration configuration,
            Rs485IntegrationViewModel parent)
        {
            _configuration = configuration;
            _parent = parent;
            // Registers this device's address; an address with no entry in the list is not
            // counted.
            Rs485IntegrationViewModel.RsAddressValues.FirstOrDefault(x => x.Address == _configuration.AddressRs485)?.IncrementUsage();
        }

        public byte AddressRs485
        {
            get { return _configuration.AddressRs485; }
            set
            {
                // First throws if the value has no entry in RsAddressValues. The check runs before
                // the equality test and before any count moves, so it sees the count for the new
                // address as it stands now.
                if (Rs485IntegrationViewModel.RsAddressValues.First(x => x.Address == value).IsUsing)
                    SetError(nameof(AddressRs485), "Одинаковые адреса сети RS485 недопустимы");
                else
                    SetError(nameof(AddressRs485), null);

                if (_configuration.AddressRs485 == value) return;

                // Must run before the address is overwritten, because the old value is needed to
                // find the entry to release.
                Rs485IntegrationViewModel.RsAddressValues.First(x => x.Address == _configuration.AddressRs485)
                    .DecrementUsage();

                // The new address is stored even when the duplicate error was just set.
                _configuration.AddressRs485 = value;

                Rs485IntegrationViewModel.RsAddressValues.FirstOrDefault(x => x.Address == _configuration.AddressRs485)?.IncrementUsage();
                IsDirty = true;
                OnPropertyChanged(nameof(AddressRs485));
            }
        }

        public bool IsUsing
        {
            get { return _configuration.IsUsing; }
            set
            {
                if (_configuration.IsUsing == value) return;
                // Enabling a device whose type is still Unknown flags the type field; Type is
                // raised so its error is re-read.
                if (value && Type == DevicesTypes.Unknown)
                {
                    SetError(nameof(Type), "Не выбран тип прибора");
                    OnPropertyChanged(nameof(Type));
                }
                else
                {
                    SetError(nameof(Type), null);
                    OnPropertyChanged(nameof(Type));
                }

                _configuration.IsUsing = value;
                IsDirty = true;
                OnPropertyChanged(nameof(IsUsing));
                OnPropertyChanged(nameof(IsEnable));
            }
        }

        public DevicesTypes Type
        {
            get { return _configuration.Type; }
            set
            {
                if (_configuration.Type == value) return;
                // The type error depends on IsUsing as well, so this setter and the IsUsing setter
                // both apply the same rule.
                if (_configuration.IsUsing && value == DevicesTypes.Unknown)
                {
                    SetError(nameof(Type), "Не выбран тип прибора");
                }
                else
                {
                    SetError(nameof(Type), null);
                }

                _configuration.Type = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Type));
            }
        }

        public string DeviceNumber
        {
            get { return _configuration.DeviceNumber.ToString(); }
            set
            {
                ushort number;
                // Parses as an unsigned 16-bit value, so "70000" or "-1" fail. On failure the
                // stored number is unchanged, and the notification makes the editor re-read the
                // error.
                if (!ushort.TryParse(value, out number))
                {
                    SetError(nameof(DeviceNumber), "Неверное значение номера объекта");
                    OnPropertyChanged(nameof(DeviceNumber));
                    return;
                }
                SetError(nameof(DeviceNumber), null);
                if (_configuration.DeviceNumber == number) return;
                _configuration.DeviceNumber = number;
                IsDirty = true;
                OnPropertyChanged(nameof(DeviceNumber));
            }
        }

        /// <summary>
        /// Editable only for a device in use that is not this device itself.
        /// </summary>
        public bool IsEnable => !_configuration.IsThisDevice && IsUsing;

        public bool IsThisDevice => _configuration.IsThisDevice;
        public bool NotThisDevice => !_configuration.IsThisDevice;

        public string this[string propertyName] => GetError(propertyName);

        /// <summary>
        /// Reports the first error in order address, number, type.
        /// </summary>
        public string Error => GetError(nameof(AddressRs485)) ??
                               GetError(nameof(DeviceNumber)) ??
                               GetError(nameof(Type));

        public static explicit operator Rs485DeviceConfiguration(Rs485DeviceConfigurationViewModel viewModel)
        {
            return viewModel?._configuration;
        }
    }

    public class RsAddressValue : ViewModelBase
    {
        /// <summary>
        /// How many device view models currently hold this address.
        /// </summary>
        private int _usingCount;

        public RsAddressValue(byte address, string display)
        {
            Address = address;
            Display = display;
        }

        public byte Address { get; }
        public string Display { get; }

        /// <summary>
        /// Address 0 never counts as in use, so several devices may share it without a duplicate
        /// error.
        /// </summary>
        public bool IsUsing => Address > 0 && _usingCount > 0;

        public int UsingCount => _usingCount;

        public void IncrementUsage()
        {
            _usingCount++;
            OnPropertyChanged(nameof(IsUsing));
        }

        public void DecrementUsage()
        {
            // Floors at zero, so an unmatched decrement cannot make the count negative.
            if (_usingCount > 0)
                _usingCount--;
            OnPropertyChanged(nameof(IsUsing));
        }
    }
}
