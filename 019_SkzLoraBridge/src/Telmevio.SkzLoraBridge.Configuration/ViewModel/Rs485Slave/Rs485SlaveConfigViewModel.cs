/*
 * Edits the RS-485 slave configuration: its bus address plus two lists, LoRa devices and LoRa
 * message parameters. Each list is mirrored between the domain config and an observable collection
 * of child view models, and the add and delete commands change both sides together so the stored
 * config matches the grid. Every child's PropertyChanged is hooked so that a child's IsDirty
 * notification is re-raised as this view model's IsDirty. The overall dirty state is this object's
 * flag OR all the children's flags. The option arrays supply value/label pairs for the parameter
 * selection lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SkzLoraBridge.Configuration.Domain.Rs485;

namespace Telmevio.SkzLoraBridge.Configuration.ViewModel.Rs485Slave
{
    internal class Rs485SlaveConfigViewModel : Rs485ConfigBaseViewModel
    {
        /// <summary>
        /// The domain config whose lists and address are changed in place by the commands and
        /// setters below.
        /// </summary>
        private readonly Rs485SlaveConfig _config;
        private Rs485LoraDeviceViewModel _selectedDevice;
        private Rs485LoraMessageParamViewModel _selectedLoraMsgParam;

        public Rs485SlaveConfigViewModel(Rs485SlaveConfig config)
        {
            _config = config;
            LoraDevices = new ObservableCollection<Rs485LoraDeviceViewModel>(
                _config.LoraDevices.Select(x => new Rs485LoraDeviceViewModel(x))
            );

            // Hook every initial device so its IsDirty changes reach bindings on this view model.
            for (var i = 0; i < LoraDevices.Count; i++)
            {
                SubscribeToIsDirty(LoraDevices[i]);
            }

            // Enabled while the device count is at most MaxLoraDevices; AddLoraDeviceExec raises
            // CanExecuteChanged so the check runs again after each add.
            AddLoraDeviceCommand = new RelayCommand(
                AddLoraDeviceExec,
                _ => LoraDevices.Count <= Rs485SlaveConfig.MaxLoraDevices
            );

            // Enabled by the single SelectedDevice, although DeleteLoraDeviceExec removes every
            // device whose IsSelected flag is set.
            DeleteSelectedLoraDeviceCommand = new RelayCommand(
                DeleteLoraDeviceExec,
                _ => _selectedDevice != null
            );

            LoraMsgParams = new ObservableCollection<Rs485LoraMessageParamViewModel>(
                _config.MessagesParams.Select(x => new Rs485LoraMessageParamViewModel(x)));

            for (var i = 0; i < LoraMsgParams.Count; i++)
            {
                SubscribeToIsDirty(LoraMsgParams[i]);
            }

            // Same rule as for devices, checked against MaxMsgParameters.
            AddLoraMsgParamsCommand = new RelayCommand(
                AddLoraMsgParamsExec,
                _ => LoraMsgParams.Count <= Rs485SlaveConfig.MaxMsgParameters
            );

            DeleteSelectedLoraMsgParamsCommand = new RelayCommand(
                DeleteSelectedLoraMsgParamsCommandExec,
                _ => _selectedLoraMsgParam != null
            );

            // Enabled only while at least one parameter exists; AddLoraMsgParamsExec raises this
            // check again after adding.
            DeleteAllLoraMsgParamsCommand = new RelayCommand(
                DeleteAllLoraMsgParamsCommandExec,
                _ => LoraMsgParams.Count > 0
            );
        }

        public RelayCommand AddLoraDeviceCommand { get; }
        public RelayCommand DeleteSelectedLoraDeviceCommand { get; }

        public RelayCommand AddLoraMsgParamsCommand { get; }
        public RelayCommand DeleteSelectedLoraMsgParamsCommand { get; }
        public RelayCommand DeleteAllLoraMsgParamsCommand { get; }

        /// <summary>
        /// Признак наличия изменений (флаг).
        /// </summary>
        public override bool IsDirty
        {
            // Dirty if this object changed the address or a list, or if any device or parameter
            // row was edited; for example, one edited parameter row makes the whole config dirty.
            get => base.IsDirty ||
                   LoraDevices.Any(x => x.IsDirty) ||
                   LoraMsgParams.Any(x => x.IsDirty);
            set
            {
                // Clearing resets this flag and every child's flag so the getter returns false;
                // setting true only marks this object and leaves the children as they were.
                if (value == false)
                {
                    base.IsDirty = false;
                    foreach (var device in LoraDevices)
                    {
                        device.IsDirty = false;
                    }

                    foreach (var msgParam in LoraMsgParams)
                    {
                        msgParam.IsDirty = false;
                    }
                }
                else
                {
                    base.IsDirty = true;
                }
            }
        }
        
        #region Id
        public byte RsAddress
        {
            get => _config.RsAddress;
            set
            {
                // Same value: no dirty flag and no notification.
                if (_config.RsAddress == value)
                {
                    return;
                }

                _config.RsAddress = value;
                IsDirty = true;
                OnPropertyChanged(nameof(RsAddress));
            }
        }
        #endregion

        #region Rs I/F
        /// <summary>
        /// Pairs each Size value with its display label for a selection list.
        /// </summary>
        public KeyValuePair<Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamSize, string>[]
            LoraMessageParamSizeOptions { get; } =
            new KeyValuePair<Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamSize, string>[]
            {
                new KeyValuePair<Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamSize, string>(
                    Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamSize.OneByte, "1 байт"),

                new KeyValuePair<Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamSize, string>(
                    Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamSize.TwoBytes, "2 байта"),

                new KeyValuePair<Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamSize, string>(
                    Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamSize.ThreeBytes, "3 байта"),

                new KeyValuePair<Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamSize, string>(
                    Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamSize.FourBytes, "4 байта"),
            };

        /// <summary>
        /// Byte-order choices, Direct and Reverse, each with a display label.
        /// </summary>
        public KeyValuePair<Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamBytesOrder, string>[]
            LoraMessageParamBytesOrderOptions { get; } =
            new KeyValuePair<Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamBytesOrder, string>[]
            {
                new KeyValuePair<Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamBytesOrder, string>(
                    Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamBytesOrder.Direct, "Прямой"),
                new KeyValuePair<Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamBytesOrder, string>(
                    Domain.Rs485.Rs485LoraMessageParam.LoraMessageParamBytesOrder.Reverse, "Обратный"),
            };

        /// <summary>
        /// Message type choices: only the codes 4 and 7 are offered, each with a display label.
        /// </summary>
        public KeyValuePair<UInt16, string>[] LoraMessageTypeOptions { get; } =
            new KeyValuePair<ushort, string>[]
            {
                new KeyValuePair<UInt16, string>(4, "Данные измерений"),
                new KeyValuePair<UInt16, string>(7, "События"),
            };

        #endregion

        /// <summary>
        /// Mirrors _config.LoraDevices one-to-one in the same order; the commands keep both in
        /// step.
        /// </summary>
        public ObservableCollection<Rs485LoraDeviceViewModel> LoraDevices { get; }
        public ObservableCollection<Rs485LoraMessageParamViewModel> LoraMsgParams { get; }

        /// <summary>
        /// Setting the selection runs the delete command's CanExecute again, because that check
        /// depends on this value being non-null.
        /// </summary>
        public Rs485LoraDeviceViewModel SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                _selectedDevice = value;
                OnPropertyChanged(nameof(SelectedDevice));
                DeleteSelectedLoraDeviceCommand.RaiseCanExecuteChanged();
            }
        }

        public Rs485LoraMessageParamViewModel SelectedLoraMsgParam
        {
            get => _selectedLoraMsgParam;
            set
            {
                _selectedLoraMsgParam = value;
                OnPropertyChanged(nameof(SelectedLoraMsgParam));
                DeleteSelectedLoraMsgParamsCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Subscription and its removal are paired, so a deleted row no longer forwards IsDirty to
        /// this view model.
        /// </summary>
        private void SubscribeToIsDirty(ViewModelBase vm)
        {
            vm.PropertyChanged += VmOnPropertyChanged;
        }

        private void UnsubscribeToIsDirty(ViewModelBase vm)
        {
            vm.PropertyChanged -= VmOnPropertyChanged;
        }

        /// <summary>
        /// Only IsDirty changes are forwarded; a child's other property changes stay local to it.
        /// </summary>
        private void VmOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(IsDirty)))
            {
                OnPropertyChanged(nameof(IsDirty));
            }
        }

        #region DeviceFunctions

        private void DeleteLoraDeviceExec(object obj)
        {
            // Snapshot into a list first, because removing from LoraDevices while enumerating it
            // would invalidate the enumeration.
            var selectedDevices = LoraDevices.Where(x => x.IsSelected).ToList();

            // удалять можно только если что-то выделено
            if (selectedDevices.Count == 0)
            {
                return;
            }

            for (var i = 0; i < selectedDevices.Count; i++)
            {
                // Remove the model from the config and the row from the grid together, then drop
                // the event hook.
                _config.LoraDevices.Remove(selectedDevices[i].Device);
                LoraDevices.Remove(selectedDevices[i]);
                UnsubscribeToIsDirty(selectedDevices[i]);
            }

            // Set after the loop because removed rows no longer count in the getter; clearing the
            // selection also disables the delete command.
            IsDirty = true;
            SelectedDevice = null;
        }

        private void AddLoraDeviceExec(object obj)
        {
            // A new device starts with both constructor values zero and is appended to the model
            // and the grid together.
            var device = new Rs485LoraDevice(0, 0);
            _config.LoraDevices.Add(device);
            var vmDevice = new Rs485LoraDeviceViewModel(device);
            SubscribeToIsDirty(vmDevice);
            LoraDevices.Add(vmDevice);
            IsDirty = true;
            // Evaluates the device limit again so the add command disables once the count exceeds
            // MaxLoraDevices.
            AddLoraDeviceCommand.RaiseCanExecuteChanged();
        }

        #endregion

        #region LoraParamsFunctions

        private void AddLoraMsgParamsExec(object obj)
        {
            // A new parameter is built with fixed defaults, including two-byte size and direct
            // byte order.
            var param = new Rs485LoraMessageParam(
                1,
                Rs485LoraMessageParam.LoraMessageParamSize.TwoBytes,
                Rs485LoraMessageParam.LoraMessageParamBytesOrder.Direct,
                1, 4);
            _config.MessagesParams.Add(param);
            var vmParam = new Rs485LoraMessageParamViewModel(param);
            SubscribeToIsDirty(vmParam);
            LoraMsgParams.Add(vmParam);
            IsDirty = true;
            // Both the add limit and the delete-all command depend on the count, so both are
            // evaluated again.
            AddLoraMsgParamsCommand.RaiseCanExecuteChanged();
            DeleteAllLoraMsgParamsCommand.RaiseCanExecuteChanged();
        }

        private void DeleteSelectedLoraMsgParamsCommandExec(object obj)
        {
            // As with devices, deletion acts on every row flagged IsSelected, not only on
            // SelectedLoraMsgParam.
            var selectedMsgParams = LoraMsgParams.Where(x => x.IsSelected).ToList();

            // удалять можно только если что-то выделено
            if (selectedMsgParams.Count == 0)
            {
                return;
            }

            for (var i = 0; i < selectedMsgParams.Count; i++)
            {
                _config.MessagesParams.Remove(selectedMsgParams[i].Param);
                LoraMsgParams.Remove(selectedMsgParams[i]);
                UnsubscribeToIsDirty(selectedMsgParams[i]);
            }

            IsDirty = true;
            SelectedLoraMsgParam = null;
        }

        private void DeleteAllLoraMsgParamsCommandExec(object obj)
        {
            // Empties the model list and the grid together; the config becomes dirty through its
            // own flag even though no row remains to report it.
            _config.MessagesParams.Clear();
            LoraMsgParams.Clear();
            IsDirty = true;
            // Clearing the selection also runs the delete-selected command's check again.
            SelectedLoraMsgParam = null;
        }

        #endregion
    }
}
