/*
 * Holds the editable list of RS-485 device configurations, each wrapped in an
 * Rs485DeviceConfigurationViewModel that is handed this parent. Dirty and error state are combined
 * from the children. The static RsAddressValues table carries per-address usage counts, which
 * SetConfig zeroes before rebuilding the list. Adding and deleting go through the WPF dispatcher,
 * so their effects appear only after the queued action runs on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Telmevio.MitanoKalancha.Configuration.Domain;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    public class Rs485IntegrationViewModel : ViewModelBase, IDataErrorInfo
    {
        private Rs485DeviceConfigurationViewModel[] _selectedConfig;
        private bool _isDirty;

        public Rs485IntegrationViewModel()
        {
            // Starts with an empty collection that SetConfig or AddNewConfig fill later.
            RsDevicesConfigurations = new ObservableCollection<Rs485DeviceConfigurationViewModel>();
        }

        public Rs485IntegrationViewModel(IEnumerable<Rs485DeviceConfiguration> rsDevicesConfigurations)
        {
            RsDevicesConfigurations = new ObservableCollection<Rs485DeviceConfigurationViewModel>(
                rsDevicesConfigurations.Select((c, i) => new Rs485DeviceConfigurationViewModel(c, this)));
        }

        public ObservableCollection<Rs485DeviceConfigurationViewModel> RsDevicesConfigurations { get; private set; }

        
        public Rs485DeviceConfigurationViewModel[] SelectedConfig 
        {
            get => _selectedConfig;
            set
            {
                _selectedConfig = value;
                OnPropertyChanged(nameof(SelectedConfig));
            }
        }

        public override bool IsDirty
        {
            // Reads as dirty when the own flag is set or any child is dirty. Setting pushes the
            // same value to every child, so assigning false clears the whole list.
            get { return _isDirty || RsDevicesConfigurations.Any(c => c.IsDirty); }
            set
            {
                _isDirty = value;
                for (int i = 0; i < RsDevicesConfigurations.Count; i++)
                {
                    RsDevicesConfigurations[i].IsDirty = value;
                }
            }
        }

        #region Rs485

        /// <summary>
        /// Static and shared by every instance. Entry 0 is the unused choice with address 0,
        /// followed by addresses 1 through 126, for 127 entries in all.
        /// </summary>
        public static RsAddressValue[] RsAddressValues { get; }
            = new [] {new RsAddressValue(0, "Не используется")}.Concat(
                Enumerable.Range(1, 126).Select(r => new RsAddressValue((byte)r, r.ToString()))).ToArray();

        #endregion

        public override bool HasErrors
        {
            get
            {
                return
                    base.HasErrors ||
                    RsDevicesConfigurations.Any(d => d.HasErrors);
            }
        }

        public void Order()
        {
            // ToList materializes the sorted order before Clear, since the query reads the
            // collection being emptied. Clearing and re-adding keeps the same collection instance
            // that bindings hold.
            var orderedConfig = RsDevicesConfigurations.OrderBy(x => x.AddressRs485).ToList();
            RsDevicesConfigurations.Clear();
            foreach (var config in orderedConfig)
            {
                RsDevicesConfigurations.Add(config);
            }
        }

        public void SetConfig(IEnumerable<Rs485DeviceConfiguration> devConfig)
        {
            // Drives every address's usage count down to zero before rebuilding, since the counts
            // live in the static table and would otherwise carry over from the previous list.
            foreach (var value in RsAddressValues)
                while (value.UsingCount > 0)
                    value.DecrementUsage();
            RsDevicesConfigurations.Clear();

            foreach (var c in devConfig)
            {
                RsDevicesConfigurations.Add(new Rs485DeviceConfigurationViewModel(c, this));
            }
        }

        public void AddNewConfig(Rs485DeviceConfiguration config)
        {
            // BeginInvoke queues the work asynchronously, so callers cannot rely on the new item
            // being in the list when this method returns.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                RsDevicesConfigurations.Add(new Rs485DeviceConfigurationViewModel(config, this));
                // Setting IsDirty also pushes true to every child through the setter above.
                IsDirty = true;
                OnPropertyChanged(nameof(RsDevicesConfigurations));
            }));
        }

        public void DeleteConfig(Rs485DeviceConfigurationViewModel delete)
        {
            if (delete == null)
                return;

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
               
                RsDevicesConfigurations.Remove(delete);
                IsDirty = true;
                OnPropertyChanged(nameof(RsDevicesConfigurations));

                // Releases the deleted device's address in the shared table. An address with no
                // table entry yields null, and nothing is decremented.
                var rsAddress = RsAddressValues.FirstOrDefault(x => x.Address == delete.AddressRs485);
                rsAddress?.DecrementUsage();
            }));
        }

        #region Implementation of IDataErrorInfo

        public string this[string propertyName]
        {
            get { return GetError(propertyName); }
        }

        public string Error
        {
            // Gives the first non-null child error in list order, or null when no child reports
            // one.
            get { return RsDevicesConfigurations.Select(c => c.Error).Where(err => err != null).Take(1).FirstOrDefault(); }
        }

        #endregion
    }
}
