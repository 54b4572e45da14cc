/*
 * Holds the editable list of RS-485 device configuration view models. Each child wraps one
 * Rs485DeviceConfiguration and receives this object as its parent. Dirty and error state are read
 * from the children, and setting IsDirty pushes the flag down to every child. Adds and deletes are
 * queued on the WPF dispatcher. The static RsAddressValues table is shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano852U.Configuration.Domain;

namespace Telmevio.Mitano852U.Configuration.ViewModel
{
    public class Rs485IntegrationViewModel : ViewModelBase, IDataErrorInfo
    {
        public Rs485IntegrationViewModel()
        {
            RsDevicesConfigurations = new ObservableCollection<Rs485DeviceConfigurationViewModel>();
        }

        /// <summary>
        /// Every shared address entry is counted down to zero before any child is built, so usage
        /// counts from an earlier list do not carry over.
        /// </summary>
        public Rs485IntegrationViewModel(IEnumerable<Rs485DeviceConfiguration> rsDevicesConfigurations)
        {
            foreach (var value in RsAddressValues)
                while (value.UsingCount > 0)
                    value.DecrementUsage();
            RsDevicesConfigurations =
                new ObservableCollection<Rs485DeviceConfigurationViewModel>(
                    rsDevicesConfigurations.Select((c, i) => new Rs485DeviceConfigurationViewModel(c, this)));
        }

        public ObservableCollection<Rs485DeviceConfigurationViewModel> RsDevicesConfigurations { get; private set; }

        private Rs485DeviceConfigurationViewModel[] _selectedConfig;

        public Rs485DeviceConfigurationViewModel[] SelectedConfig
        { 
            get
            {
                return _selectedConfig;
            }

            set
            {
                _selectedConfig = value;
                 OnPropertyChanged("SelectedConfig");
            }
        }

        public override bool IsDirty
        {
            // True when any child is dirty. An empty list always reads false, and setting the flag
            // on it has no effect.
            get => RsDevicesConfigurations.Any(c => c.IsDirty);

            set
            {
                for (int i = 0; i < RsDevicesConfigurations.Count; i++)
                    RsDevicesConfigurations[i].IsDirty = value;
            }
        }

        public override bool HasErrors =>
            base.HasErrors || RsDevicesConfigurations.Any(d => d.HasErrors);

        public void Order()
        {
            // ToList fixes the sorted order before Clear, because OrderBy is lazy and would
            // otherwise read the emptied collection. The sort is stable, so devices with equal
            // addresses keep their relative order.
            var list = RsDevicesConfigurations.OrderBy(x => x.AddressRs485).ToList();

            RsDevicesConfigurations.Clear();
            foreach (var s in list) RsDevicesConfigurations.Add(s);
        }

        public void SetConfig(IEnumerable<Rs485DeviceConfiguration> deviceConfig)
        {
            RsDevicesConfigurations.Clear();
            foreach (var cnf in deviceConfig)
            {
                RsDevicesConfigurations.Add(new Rs485DeviceConfigurationViewModel(cnf, this));
            }
        }

        // adds the new config
        public void AddNewConfig(Rs485DeviceConfiguration config)
        {
            // BeginInvoke only queues the work, so the new item is not yet in the collection when
            // this method returns. Setting IsDirty after Add marks every child dirty, including
            // the new one.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                RsDevicesConfigurations.Add(new Rs485DeviceConfigurationViewModel(config, this));
                IsDirty = true;
                OnPropertyChanged("RsDevicesConfigurations");
            }), Array.Empty<object>());
        }

        public void DeleteConfig(Rs485DeviceConfigurationViewModel delete)
        {
            // Null is rejected at once. The removal, dirty flag and usage decrement all run later
            // on the dispatcher.
            if (delete == null) return;  
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    RsDevicesConfigurations.Remove(delete);
                    IsDirty = true;
                    OnPropertyChanged("RsDevicesConfigurations");
                    // If no shared entry has the deleted device's address, value is null and no
                    // count changes.
                    RsAddressValue value = RsAddressValues.FirstOrDefault(x => x.Address == delete.AddressRs485);
                    value?.DecrementUsage();
                }), Array.Empty<object>());
        }

        #region IDataErrorInfo

        public string this[string propertyName] => GetError(propertyName);
        /// <summary>
        /// Null when every child is valid or the list is empty.
        /// </summary>
        public string Error => RsDevicesConfigurations.Select(c => c.Error).Where(err => err != null).FirstOrDefault();

        /// <summary>
        /// 127 entries: a labelled entry for address 0, then addresses 1 through 126 (0x7E), each
        /// labelled with its decimal number.
        /// </summary>
        public static RsAddressValue[] RsAddressValues { get; } = new[] { 
            new RsAddressValue(0, "Не используется")
        }.Concat(Enumerable.Range(1, 0x7E).Select((r) => new RsAddressValue((byte)r, r.ToString()))).ToArray();

        #endregion
    }
}
