/*
 * Wraps a DeviceBolidS2000pp and its presenter for the configuration screen. It builds child view
 * models for general info, current state, zones and sections, and holds an archive list. The Set*
 * methods write new domain data into the device object and rebuild the matching child view model.
 * The exception is zone and section updates of the same length, which only push new statuses into
 * the existing view models. Zone and section view models raise events when the user changes a
 * status; this class forwards them to the presenter and shows an error in its view if the call
 * fails. Validation and dirty state come from the general-info view model, which is addressed by
 * property paths that begin with "General".
 */
using Mitano.Enums.Devices;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Telmevio.BolidS2000pp.Configuration.Domain;
using Telmevio.BolidS2000pp.Configuration.View;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.BolidS2000pp.Configuration.ViewModel
{
    public class DeviceBolidS2000ppViewModel : ViewModelBase
    {
        /// <summary>
        /// Page names accepted by SetCurrentPage; GeneralPage is also the prefix that GetError
        /// looks for in property paths.
        /// </summary>
        public const string GeneralPage = "General";
        public const string ArchivePage = "Archive";
        public const string ZonesPage = "Zones";
        public const string SectionsPage = "Sections";

        private readonly DeviceBolidS2000pp                         _device;
        private readonly BolidS2000PpPresenter                      _presenter;
        
        private string                          _currentPageName;
        private bool                            _isDebugMode;

        public DeviceBolidS2000ppViewModel(DeviceBolidS2000pp device, BolidS2000PpPresenter presenter)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (presenter == null)
            {
                throw new ArgumentNullException("presenter");
            }

            _device = device;
            _presenter = presenter;
            // Archive starts empty and is filled only through SetArchiveAndNotify.
            Archive = new ObservableCollection<ArchiveItemViewModel>();

            // CurrentStateViewModel is built from _device.GeneralInfo, which is still the device's
            // own object at this point, and SetGeneralInfo then assigns that same object, so
            // calling SetCurrentState first sees the same data. Sections are not set here, so
            // SectionConfigurations stays null until SetSectionsConfigurations is called.
            SetCurrentState(_device.CurrentState);
            SetGeneralInfo(_device.GeneralInfo);
            SetZonesConfigurations(_device.ZonesConfigurations);

            SynchronizeDateTimeCommand = new RelayCommand(obj => SynchronizeDateTime());
        }

        public GeneralInfoViewModel GeneralInfo
        {
            get;
            private set;
        }

        public CurrentStateViewModel CurrentState
        {
            get;
            private set;
        }

        public ObservableCollection<ArchiveItemViewModel> Archive
        {
            get;
            private set;
        }

        public ZoneConfigurationViewModel[] ZonesConfigurations
        {
            get;
            private set;
        }

        public SectionConfigurationViewModel[] SectionConfigurations
        {
            get;
            private set;
        }

        public bool IsDebugMode
        {
            get => _isDebugMode;
            set
            {
                if (_isDebugMode == value)
                {
                    return;
                }
                _isDebugMode = value;
                OnPropertyChanged(nameof(IsDebugMode));
            }
        }

        public ICommand SynchronizeDateTimeCommand { get; }
        /// <summary>
        /// Type is the description of the device type; SoftwareRevision keeps the first two version
        /// components, e.g. 2.1 for 2.1.7.
        /// </summary>
        public string Type => DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type);
        public string SoftwareRevision => _device.DeviceInfo.SoftwareVersion.ToString(2);
        /// <summary>
        /// Only the general page contributes errors; the constructor always sets GeneralInfo, so it
        /// is non-null here.
        /// </summary>
        public override bool HasErrors
        {
            get
            {
                return GeneralInfo.HasErrors;
            }
        }

        /// <summary>
        /// Unwraps the device; a null view model yields null rather than throwing.
        /// </summary>
        public static explicit operator DeviceBolidS2000pp(DeviceBolidS2000ppViewModel deviceBolidS2000ppViewModel)
        {
            return deviceBolidS2000ppViewModel?._device;
        }

        public void SetGeneralInfo(GeneralInfo generalInfo)
        {
            if (generalInfo == null)
            {
                throw new ArgumentNullException("generalInfo");
            }
            // Reference comparison through the explicit cast: passing the object already wrapped
            // does nothing. On the first call, casting the still-null GeneralInfo gives null, so
            // the view model gets built.
            if ((object)generalInfo == (GeneralInfo)GeneralInfo)
            {
                return;
            }
            _device.GeneralInfo = generalInfo;
            GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);
            OnPropertyChanged(nameof(GeneralInfo));
        }

        public void SetCurrentState(CurrentState currentState)
        {
            if (currentState == null)
            {
                throw new ArgumentNullException("currentState");
            }
            // Same reference check as in SetGeneralInfo; the new state view model is paired with
            // the device's current general info.
            if ((object)currentState == (CurrentState)CurrentState)
            {
                return;
            }
            _device.CurrentState = currentState;
            CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);
            OnPropertyChanged(nameof(CurrentState));
        }
        
        public void SetZonesConfigurations(ZoneConfiguration[] zoneConfigurations)
        {
            if (zoneConfigurations == null)
            {
                throw new ArgumentNullException("zoneConfigurations");
            }
            // The in-place path is taken when view models and the device array already exist and
            // the new array has the same length. The device array itself is kept, and only
            // statuses are pushed into the existing view models.
            if (ZonesConfigurations != null && _device.ZonesConfigurations != null && (_device.ZonesConfigurations == null || _device.ZonesConfigurations.Length == zoneConfigurations.Length))
            {
                // Each position is tried first, then a search by Number; e.g. with old numbers
                // [0,1,2] and new [2,0,1], at i=0 the numbers differ, FindIndex finds 2, and view
                // model 2 gets new[0]'s status. Entries whose number is not found are ignored.
                for (var i = 0; i < zoneConfigurations.Length; i++)
                {
                    if (_device.ZonesConfigurations[i].Number == zoneConfigurations[i].Number)
                    {
                        ZonesConfigurations[i].SetStatus(zoneConfigurations[i].Status);
                    }
                    else
                    {
                        var idx = Array.FindIndex(_device.ZonesConfigurations, z1 => z1.Number == zoneConfigurations[i].Number);
                        if (idx >= 0) ZonesConfigurations[idx].SetStatus(zoneConfigurations[i].Status);
                    }
                }

                return;
            }

            // Full rebuild: a first array, or one of a different length, replaces the device data
            // and all zone view models.
            _device.ZonesConfigurations = zoneConfigurations;
            ZonesConfigurations = _device.ZonesConfigurations.Select(z => new ZoneConfigurationViewModel(z)).ToArray();
            foreach (var t in ZonesConfigurations)
            {
                // Removing before adding keeps a single OnSetZoneStatus subscription on each view
                // model.
                t.SetZoneStatus -= OnSetZoneStatus;
                t.SetZoneStatus += OnSetZoneStatus;
            }
            OnPropertyChanged(nameof(ZonesConfigurations));
        }

        public void SetSectionsConfigurations(SectionConfiguration[] sectionConfigurations)
        {
            if (sectionConfigurations == null)
            {
                throw new ArgumentNullException("sectionConfigurations");
            }
            // Same in-place status update and rebuild rules as SetZonesConfigurations, applied to
            // sections.
            if (SectionConfigurations != null && _device.SectionsConfigurations != null && (_device.SectionsConfigurations == null || _device.SectionsConfigurations.Length == sectionConfigurations.Length))
            {
                for (var i = 0; i < sectionConfigurations.Length; i++)
                {
                    if (_device.SectionsConfigurations[i].Number == sectionConfigurations[i].Number)
                    {
                        SectionConfigurations[i].SetStatus(sectionConfigurations[i].Status);
                    }
                    else
                    {
                        var idx = Array.FindIndex(_device.SectionsConfigurations, z1 => z1.Number == sectionConfigurations[i].Number);
                        if (idx >= 0) SectionConfigurations[idx].SetStatus(sectionConfigurations[i].Status);
                    }
                }
                
                return;
            }

            _device.SectionsConfigurations = sectionConfigurations;
            SectionConfigurations = _device.SectionsConfigurations.Select(z => new SectionConfigurationViewModel(z)).ToArray();
            foreach (var t in SectionConfigurations)
            {
                t.SetSectionStatus -= OnSetSectionStatus;
                t.SetSectionStatus += OnSetSectionStatus;
            }
            OnPropertyChanged(nameof(SectionConfigurations));
        }
        
        /// <summary>
        /// Forwards a zone status request to the presenter. A TimeoutException shows the timeout
        /// message and any other exception shows the unsupported-command message, so nothing
        /// propagates back to the view model that raised the event.
        /// </summary>
        private void OnSetZoneStatus(ZoneConfiguration configuration, ushort st)
        {
            try
            {
                _presenter.SetZoneState(configuration.Number, st);
            }
            catch (TimeoutException)
            {
                _presenter.View.ShowError("Превышено время ожидания ответа");
            }
            catch (Exception)
            {
                _presenter.View.ShowError("Неподдерживаемая команда");
            }
        }

        /// <summary>
        /// Same error mapping as OnSetZoneStatus, for sections.
        /// </summary>
        private void OnSetSectionStatus(SectionConfiguration configuration, ushort st)
        {
            try
            {
                _presenter.SetSectionState(configuration.Number, st);
            }
            catch (TimeoutException)
            {
                _presenter.View.ShowError("Превышено время ожидания ответа");
            }
            catch (Exception)
            {
                _presenter.View.ShowError("Неподдерживаемая команда");
            }
        }
        
        public void SynchronizeDateTime()
        {
            _presenter.WriteCurrentDateTime();
        }

        /// <summary>
        /// Resolves a page-qualified path: "General.Id" asks GeneralInfo for Id, "General" alone
        /// returns GeneralInfo's first error, a name without a dot goes to the base class, and a
        /// dotted name for any other page throws.
        /// </summary>
        public override string GetError(string propertyName)
        {
            string page = null;
            if (String.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }
            if (propertyName.StartsWith(GeneralPage))
            {
                page = GeneralPage;
                propertyName = GetPropertyAfterPage(propertyName, GeneralPage);
            }
            else if (propertyName.IndexOf('.') != -1)
            {
                throw new ArgumentException("Не найдена указанная страница.", "propertyName");
            }

            if (page == null)
            {
                return base.GetError(propertyName);
            }
            if (page == GeneralPage)
            {
                if (propertyName != null)
                {
                    return GeneralInfo.GetError(propertyName);
                }
                return GeneralInfo.Error;
            }
            throw new ArgumentException("Неизвестная страница.", "propertyName");
        }

        /// <summary>
        /// Dirty if either this view model or the general page is dirty. The setter changes only
        /// the base flag, so after setting false this still reads true while GeneralInfo is dirty.
        /// </summary>
        public override bool IsDirty
        {
            get
            {
                return base.IsDirty || GeneralInfo.IsDirty;
            }
            set => base.IsDirty = value;
        }

        public void SetCurrentPage(string pageName)
        {
            // Only the four page constants are accepted; anything else, including null, throws.
            if (pageName != GeneralPage && pageName != ArchivePage && pageName != ZonesPage && pageName != SectionsPage)
            {
                throw new ArgumentException("Неверное значение.", "pageName");
            }
            _currentPageName = pageName;
            // Raises change notification under the name SavePageToDeviceCommand so bindings to it
            // re-read after the page changes.
            OnPropertyChanged("SavePageToDeviceCommand");
        }
        
        /// <summary>
        /// Returns null for the bare page name; otherwise the page name must be followed by a dot,
        /// e.g. "General.Id" gives "Id" and "GeneralId" throws.
        /// </summary>
        private static string GetPropertyAfterPage(string propertyName, string page)
        {
            if (propertyName == page)
            {
                return null;
            }
            if (propertyName[page.Length] != '.')
            {
                throw new ArgumentException("После имени страницы должна стоять точка.", "propertyName");
            }
            return propertyName.Substring(page.Length + 1);
        }

        /// <summary>
        /// Sorts the batch by Number ascending and inserts each item at the front, so the highest
        /// number ends on top and a later batch sits above earlier ones; e.g. numbers 3,1,2 end as
        /// 3,2,1 ahead of existing items. An empty batch leaves the collection untouched.
        /// </summary>
        public void SetArchiveAndNotify(System.Collections.Generic.IEnumerable<ArchiveItem> items)
        {
            var arr = items.OrderBy(x => x.Number).ToArray();
            if (arr.Length == 0)
            {
                return;
            }

            foreach (var item in arr)
            {
                Archive.Insert(0, new ArchiveItemViewModel(item));
            }
        }
    }
}
