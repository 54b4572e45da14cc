/*
 * Edits one device's configuration through a single domain object and exposes each section of it
 * as a child view model, bound to a page named by one of the page constants. Setters and Set*
 * methods write into that domain object and mark it dirty. IsDirty and HasErrors combine the
 * results of the children, and the save commands clear dirty flags only after the presenter
 * reports success. One EventCapabilities instance is filled from sensors, general info and keys,
 * and is shared with the key view models and the PgmOut1 view model. The firmware part checks a
 * server or reads a local file, decrypts the update into XML, lists its changes and runs a
 * FirmwareLoader on a background task. Its log messages are posted to the dispatcher captured in
 * the constructor.
 */
namespace Telmevio.Mitano432Pe126.Configuration.ViewModel
{
	using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using Domain;
    using global::Mitano.Enums.Devices;
    using Telmevio.Mitano.Configuration.Updates;

    using Telmevio.Mitano.Configuration.Domain;
    using Telmevio.Mitano.Configuration.ViewModel;
    using Telmevio.Mitano432Pe126.Configuration.View;
    using Key = Telmevio.Mitano432Pe126.Configuration.Domain.Key;
    using ConnectionType = Telmevio.Mitano852U4.Configuration.Domain.ConnectionType;
    using EventCapabilities = Telmevio.Mitano432Tm.Configuration.ViewModel.EventCapabilities;


    /// <summary>
    /// The domain object passed to the constructor is never replaced. Its sections are swapped
    /// through the Set* methods, and the explicit conversion at the end hands back that same object
    /// with all pending edits.
    /// </summary>
    public class DeviceMITANO432PEBefore126ViewModel : ViewModelBase
    {
        /// <summary>
        /// The page constants serve three purposes: prefixes of the property paths routed by
        /// GetError (such as "Keys.Id"), the values accepted by SetCurrentPage and switched on by
        /// IsCurrPageDirty and SavePageToDeviceProc, and names passed to OnPropertyChanged. Apart
        /// from GeneralPage, each string equals the name of the property it refreshes, so raising
        /// it re-reads that property.
        /// </summary>
        public const string GeneralPage = "General";
        public const string ConnectionPropertiesPage = "ConnectionProperties";
        public const string ConnectionConfigurationPage = "ConnectionConfigurations";
        public const string SensorsPage = "Sensors";
        public const string KeysPage = "Keys";
        public const string ArchivePage = "Archive";
        public const string PgmOut1Page = "PgmOut1";
        /// <summary>
        /// SetCurrentPage accepts this page, but it has no dirty state of its own; IsCurrPageDirty
        /// reports false for it, so the save-page command stays disabled there.
        /// </summary>
        public const string CheckForUpdatePage = "CheckForUpdate";

        /// <summary>
        /// This is the single source of truth that every child view model wraps; all setters below
        /// write into it directly.
        /// </summary>
        private readonly Domain.DeviceMITANO432PEBefore126 _device;

        private readonly MITANO432PEBefore126Presenter _presenter;
        /// <summary>
        /// One instance is shared by every KeyViewModel and by PgmOut1. UpdateEventCapsDependencies
        /// and UpdateEventCapsRazdels change its flags in place rather than replacing it, so those
        /// consumers see the new values.
        /// </summary>
        private readonly EventCapabilities _eventCapabilities = new EventCapabilities();
        /// <summary>
        /// Stays null until SetCurrentPage is first called; IsCurrPageDirty returns false in that
        /// state.
        /// </summary>
        private string _currentPageName;
        /// <summary>
        /// Holds the selectable values 1 through 10 as bytes, built once for all instances.
        /// </summary>
        private static readonly byte[] _triesCountValues = Enumerable.Range(1, 10).Select(v => (byte)v).ToArray();
        /// <summary>
        /// Holds the values 1 through 8, which is the same range the RazdelsEnabledToUse setter
        /// accepts.
        /// </summary>
        private static readonly byte[] _razdelCountValues = Enumerable.Range(1, 8).Select(v => (byte)v).ToArray();


        /// <summary>
        /// The key is the stored value in minutes and the string is the label shown. Steps are 5
        /// minutes up to 20, then 10 minutes up to 180, then 30 minutes up to 420, then 60 up to
        /// 600, then 120 up to 1440 (one day). Every key fits in a ushort.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _minutesToSwitchToPrimaryChannelValues =
            new KeyValuePair<ushort, string>[]
            {
                new KeyValuePair<ushort, string>(5, "5 мин"),
                new KeyValuePair<ushort, string>(10, "10 мин"),
                new KeyValuePair<ushort, string>(15, "15 мин"),
                new KeyValuePair<ushort, string>(20, "20 мин"),
                new KeyValuePair<ushort, string>(30, "30 мин"),
                new KeyValuePair<ushort, string>(40, "40 мин"),
                new KeyValuePair<ushort, string>(50, "50 мин"),
                new KeyValuePair<ushort, string>(60, "1 час"),
                new KeyValuePair<ushort, string>(70, "1 час 10 мин"),
                new KeyValuePair<ushort, string>(80, "1 час 20 мин"),
                new KeyValuePair<ushort, string>(90, "1 час 30 мин"),
                new KeyValuePair<ushort, string>(100, "1 час 40 мин"),
                new KeyValuePair<ushort, string>(110, "1 час 50 мин"),
                new KeyValuePair<ushort, string>(120, "2 часа "),
                new KeyValuePair<ushort, string>(130, "2 часа 10 мин"),
                new KeyValuePair<ushort, string>(140, "2 часа 20 мин"),
                new KeyValuePair<ushort, string>(150, "2 часа 30мин"),
                new KeyValuePair<ushort, string>(160, "2 часа 40 мин"),
                new KeyValuePair<ushort, string>(170, "2 часа 50 мин"),
                new KeyValuePair<ushort, string>(180, "3 часа"),
                new KeyValuePair<ushort, string>(210, "3 часа 30 мин"),
                new KeyValuePair<ushort, string>(240, "4 часа"),
                new KeyValuePair<ushort, string>(270, "4 часа 30 мин"),
                new KeyValuePair<ushort, string>(300, "5 часов"),
                new KeyValuePair<ushort, string>(330, "5 часов 30 мин"),
                new KeyValuePair<ushort, string>(360, "6 часо "),
                new KeyValuePair<ushort, string>(390, "6 часов 30 мин"),
                new KeyValuePair<ushort, string>(420, "7 часов"),
                new KeyValuePair<ushort, string>(480, "8 часов "),
                new KeyValuePair<ushort, string>(540, "9 часов"),
                new KeyValuePair<ushort, string>(600, "10 часов"),
                new KeyValuePair<ushort, string>(720, "12 часов"),
                new KeyValuePair<ushort, string>(840, "14 часов"),
                new KeyValuePair<ushort, string>(960, "16 часов"),
                new KeyValuePair<ushort, string>(1080, "18 часов"),
                new KeyValuePair<ushort, string>(1200, "20 часов"),
                new KeyValuePair<ushort, string>(1320, "22 часа"),
                new KeyValuePair<ushort, string>(1440, "24 часа (сутки)")
            };

        /// <summary>
        /// Lists the block-time choices in minutes, from 1 to 1440. The BlockTime setter does not
        /// check its value against this list, so the view is what limits the choice.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _blockTimeValues =
            new KeyValuePair<ushort, string>[]
            {
                new KeyValuePair<ushort, string>(1, "1 мин"),
                new KeyValuePair<ushort, string>(5, "5 мин"),
                new KeyValuePair<ushort, string>(15, "15 мин"),
                new KeyValuePair<ushort, string>(20, "20 мин"),
                new KeyValuePair<ushort, string>(30, "30 мин"),
                new KeyValuePair<ushort, string>(60, "1 час"),
                new KeyValuePair<ushort, string>(120, "2 часа "),
                new KeyValuePair<ushort, string>(240, "4 часа"),
                new KeyValuePair<ushort, string>(480, "8 часов "),
                new KeyValuePair<ushort, string>(720, "12 часов"),
                new KeyValuePair<ushort, string>(1440, "24 часа (сутки)"),
            };

        /// <summary>
        /// Hands out the shared static array itself; changing an element would affect every
        /// instance.
        /// </summary>
        public KeyValuePair<ushort, string>[] BlockTimeOptions
        {
            get { return _blockTimeValues; }
        }

        /// <summary>
        /// The order matters. The dispatcher must be captured on the UI thread before any
        /// background work. ConnectionConfigurations must be allocated before
        /// SetConnectionConfiguration fills it by index. Keys must exist before commands that look
        /// at IsDirty run. PgmOut1 is not created here and stays null until SetPgmOut, which is why
        /// every aggregate checks it for null.
        /// </summary>
        public DeviceMITANO432PEBefore126ViewModel(Domain.DeviceMITANO432PEBefore126 device, MITANO432PEBefore126Presenter presenter)
        {
            if (device == null) { throw new ArgumentNullException("device"); }
            if (presenter == null) { throw new ArgumentNullException("presenter"); }

            _device = device;
            _presenter = presenter;

            // Every later LogMessage and Disconnect call is posted to this dispatcher, so the
            // constructor has to run on the thread that owns the view.
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // CurrentStateViewModel is built with whatever GeneralInfo the device holds at this
            // moment; SetGeneralInfo below passes that same object, so both refer to one instance.
            SetCurrentState(_device.CurrentState);
            SetGeneralInfo(_device.GeneralInfo);
            SetConnectionProperties(_device.ConnectionProperties);
            // The array length is fixed by ConnectionConfiguration.Count;
            // SetConnectionConfiguration only overwrites its slots and never resizes it.
            ConnectionConfigurations = new ConnectionConfigurationViewModel[ConnectionConfiguration.Count];
            SetConnectionConfiguration(_device.ConnectionConfigurations);
            // SetSensorConfigurations on the next line replaces this instance with a new one over
            // the same domain sensors.
            Sensors = new SensorsViewModel(device.Sensors);
            SetSensorConfigurations(_device.Sensors);
            SetKeysOut();
            // Stays empty until SetArchiveAndNotify supplies records read from the device.
            Archive = new ArchiveItemViewModel[] { };

            // The whole-device save is enabled only while the combined IsDirty is true; the page
            // save depends on the dirty state of the page last passed to SetCurrentPage.
            SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, arg => IsDirty);
            SavePageToDeviceCommand = new RelayCommand(SavePageToDeviceProc, arg => IsCurrPageDirty);
            SynchronizeCommand = new RelayCommand(arg => _presenter.SynchronizeTime());
            TestPgm1Command = new RelayCommand(arg => _presenter.TestPgm());
            CheckFwUpdates = new RelayCommand(_ => CheckFirmwareUpdate());
            ShowViewChanges = new RelayCommand(_ => ShowViewChangesWindow());
            OpenFwUpdate = new RelayCommand(_ => OpenFwUpdatesFunc());
            UpdateDevice = new RelayCommand(_ => UpdateDeviceFunc());
            SaveDownloadedUpdate = new RelayCommand(_ => SaveDownloadedUpdateFunc());
        }

        /// <summary>
        /// Reads from whatever ConnectionProperties object the domain currently holds, so after
        /// SetConnectionProperties it reflects the new object.
        /// </summary>
        public byte[] OldMacAddr
        {
            get { return this._device.ConnectionProperties.MacAddr; }
        }

        public GeneralInfoViewModel GeneralInfo { get; private set; }
        public CurrentStateViewModel CurrentState { get; private set; }
        public ConnectionPropertiesViewModel ConnectionProperties { get; private set; }
        public ConnectionConfigurationViewModel[] ConnectionConfigurations { get; private set; }
        public SensorsViewModel Sensors { get; private set; }
        public ObservableCollection<KeyViewModel> Keys { get; private set; }
        public ArchiveItemViewModel[] Archive { get; private set; }

        public PgmOutViewModel PgmOut1 { get; private set; }

        public ICommand SaveToDeviceCommand { get; private set; }
        public ICommand SavePageToDeviceCommand { get; private set; }
        public ICommand SynchronizeCommand { get; private set; }
        public ICommand TestPgm1Command { get; private set; }

        public string Type
        {
            // Converts the device type enum into its text description for display.
            get { return DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type); }
        }

        /// <summary>
        /// Exposed as a string for binding. A value equal to the current text returns early without
        /// dirtying. Otherwise Byte.Parse runs before the domain is touched, so "abc" throws
        /// FormatException and "300" throws OverflowException, leaving the address unchanged.
        /// </summary>
        public string NewAddress
        {
            get { return this._device.NewAddress.ToString(); }
            set
            {
                if (value == this._device.NewAddress.ToString())
                {
                    return;
                }

                this._device.NewAddress = Byte.Parse(value);
                IsDirty = true;
                OnPropertyChanged("NewAddress");
            }
        }

        public string SoftwareRevision
        {
            get { return _device.DeviceInfo.SoftwareVersion.ToString(2); }
        }

        public byte[] TriesCountOptions
        {
            get { return _triesCountValues; }
        }

        public byte[] RazdelCountOptions
        {
            get { return _razdelCountValues; }
        }

        public KeyValuePair<ushort, string>[] MinutesToSwitchToPrimaryChannelOptions
        {
            get { return _minutesToSwitchToPrimaryChannelValues; }
        }

        /// <summary>
        /// Short-circuit OR over the children. Sensors are checked through each sensor
        /// configuration, and PgmOut1 counts only once it exists.
        /// </summary>
        public override bool HasErrors
        {
            get
            {
                return
                GeneralInfo.HasErrors ||
                ConnectionProperties.HasErrors ||
                ConnectionConfigurations.Any(cc => cc.HasErrors) ||
                Sensors.SensorConfigurations.Any(cc => cc.HasErrors) ||
                Keys.Any(key => key.HasErrors) ||
                (PgmOut1 != null && PgmOut1.HasErrors);
            }
        }

        /// <summary>
        /// Returns the wrapped domain instance itself rather than building a new one, so the caller
        /// receives every edit made through this view model; a null view model maps to null.
        /// </summary>
        public static explicit operator Telmevio.Mitano432Pe126.Configuration.Domain.DeviceMITANO432PEBefore126(DeviceMITANO432PEBefore126ViewModel viewModel)
        {
            if (viewModel == null)
                return null;
            else
                return viewModel._device;
        }

        /// <summary>
        /// Goes through each configuration's view model rather than the domain array, so whatever
        /// change handling that view model's ConnectionType setter performs also applies here.
        /// </summary>
        public void Clean()
        {
            foreach (var ccvm in ConnectionConfigurations)
            {
                ccvm.ConnectionType = ConnectionType.NotUsed;
            }
        }

        // ReSharper disable once InconsistentNaming
        public ushort UnblockTime
        {
            get { return this._device.UnblockTime; }
            // Same pattern as the other device-level setters: an equal value returns early so it
            // doesn't count as an edit; otherwise the domain is written, the base dirty flag is
            // set and the change is raised. Because only the base flag is set, IsCurrPageDirty
            // counts these edits on the General page.
            set
            {
                if (value == this._device.UnblockTime)
                {
                    return;
                }

                this._device.UnblockTime = value;
                IsDirty = true;
                OnPropertyChanged("UnblockTime");
            }
        }

        public ushort BlockTime
        {
            get { return this._device.BlockTime; }
            // Values normally come from BlockTimeOptions, in minutes; any ushort is stored
            // unchecked.
            set
            {
                if (value == this._device.BlockTime)
                {
                    return;
                }

                this._device.BlockTime = value;
                IsDirty = true;
                OnPropertyChanged("BlockTime");
            }
        }

        public ushort AlarmCount
        {
            get { return this._device.AlarmCount; }
            // Any ushort is accepted here; the setter itself imposes no range.
            set
            {
                if (value == this._device.AlarmCount)
                {
                    return;
                }

                this._device.AlarmCount = value;
                IsDirty = true;
                OnPropertyChanged("AlarmCount");
            }
        }


        /// <summary>
        /// The cast turns the current child view model back into its domain object, and when the
        /// caller passes that same object, the rebuild is skipped. Otherwise a new view model
        /// replaces the old one, discarding its dirty flag and errors, and is given this view model
        /// as its parent.
        /// </summary>
        public void SetGeneralInfo(GeneralInfo generalInfo)
        {
            if (generalInfo == null) { throw new ArgumentNullException("generalInfo"); }
            if (generalInfo == (GeneralInfo)GeneralInfo) { return; }

            this._device.GeneralInfo = generalInfo;
            this.GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);
            OnPropertyChanged("GeneralInfo");
        }

        /// <summary>
        /// The new CurrentStateViewModel takes the GeneralInfo the device holds at call time. If
        /// general info is replaced later, this view model keeps the earlier object until
        /// SetCurrentState runs again.
        /// </summary>
        public void SetCurrentState(CurrentState currentState)
        {
            if (currentState == null) { throw new ArgumentNullException("currentState"); }
            if (currentState == (CurrentState)CurrentState) { return; }

            this._device.CurrentState = currentState;
            CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);
            OnPropertyChanged("CurrentState");
        }

        /// <summary>
        /// The handler is removed from the old view model before it is replaced; otherwise switch
        /// changes on a discarded view model would still refresh the connection configurations. The
        /// change is raised under ConnectionPropertiesPage, whose text equals the property name.
        /// </summary>
        public void SetConnectionProperties(ConnectionProperties connectionProperties)
        {
            if (connectionProperties == null) { throw new ArgumentNullException("connectionProperties"); }
            if (connectionProperties == (ConnectionProperties)ConnectionProperties) { return; }

            this._device.ConnectionProperties = connectionProperties;

            if (ConnectionProperties != null)
            {
                ConnectionProperties.PropertyChanged -= ConnectionPropertiesPropertyChanged;
            }
            ConnectionProperties = new ConnectionPropertiesViewModel(_device.ConnectionProperties);
            ConnectionProperties.PropertyChanged += ConnectionPropertiesPropertyChanged;

            OnPropertyChanged(ConnectionPropertiesPage);
        }

        /// <summary>
        /// There is no equality shortcut: every call rebuilds all configuration view models, each
        /// given its index and this parent. The array must hold at least
        /// ConnectionConfiguration.Count items; a shorter one throws IndexOutOfRangeException after
        /// the domain array has already been replaced.
        /// </summary>
        public void SetConnectionConfiguration(ConnectionConfiguration[] connectionConfiguration)
        {
            if (connectionConfiguration == null) { throw new ArgumentNullException("connectionConfiguration"); }

            this._device.ConnectionConfigurations = connectionConfiguration;

            for (int i = 0; i < ConnectionConfiguration.Count; i++)
            {
                ConnectionConfigurations[i] = new ConnectionConfigurationViewModel(
                    _device.ConnectionConfigurations[i], i, this);
            }
            OnPropertyChanged(ConnectionConfigurationPage);
        }

        /// <summary>
        /// Always rebuilds, even for the same object, so the dirty state of the sensor view models
        /// is reset with each call.
        /// </summary>
        public void SetSensorConfigurations(Sensors sensors)
        {
            if (sensors == null) { throw new ArgumentNullException("sensors"); }

            this.Sensors = new SensorsViewModel(sensors);
            this._device.Sensors = sensors;

            OnPropertyChanged(SensorsPage);
        }

        /// <summary>
        /// Exactly four readings are required, one for each sensor configuration in order; for
        /// example {10, 20, 30, 40} gives sensor 0 the value 10 and sensor 3 the value 40. Only the
        /// view models are written, not the domain sensors.
        /// </summary>
        public void SetSensorValues(ushort[] values)
        {
            if (values == null) { throw new ArgumentNullException("values"); }
            if (values.Length != 4) { throw new ArgumentOutOfRangeException("values"); }

            foreach (var v in values.Select((v, i) => new { Value = v, Index = i }))
            {
                Sensors.SensorConfigurations[v.Index].Value = v.Value;
            }
        }

        /// <summary>
        /// Copies each field into the existing domain key objects instead of replacing the array,
        /// so the KeyViewModels that wrap those objects stay bound to them. The input must hold at
        /// least Key.Count entries. Afterwards the key view models are notified and the razdel
        /// capabilities are recomputed, which also runs SetKeysOut.
        /// </summary>
        public void SetKeys(Key[] keys)
        {
            if (keys == null)
                throw new ArgumentNullException("keys");

            for (int i = 0; i < Key.Count; i++)
            {
                _device.Keys[i].Id = keys[i].Id;
                _device.Keys[i].Functions = keys[i].Functions;
                _device.Keys[i].RazdelsEnabled = keys[i].RazdelsEnabled;
                _device.Keys[i].Razdel1 = keys[i].Razdel1;
                _device.Keys[i].Razdel2 = keys[i].Razdel2;
                _device.Keys[i].Razdel3 = keys[i].Razdel3;
                _device.Keys[i].Razdel4 = keys[i].Razdel4;
            }

            NotifyKeysChanged();
            UpdateEventCapsRazdels();
        }


        /// <summary>
        /// Forwards to every configuration so that each re-reads its list of connection types.
        /// </summary>
        public void UpdateConnectionTypeOptionsBindTarget()
        {
            foreach (ConnectionConfigurationViewModel cvm in ConnectionConfigurations)
            {
                cvm.UpdateConnectionTypeOptionsBindingTarget();
            }
        }

        /// <summary>
        /// Makes every key view model raise change notifications for all of its properties, so the
        /// view re-reads keys whose domain objects were changed directly.
        /// </summary>
        public void NotifyKeysChanged()
        {
            foreach (KeyViewModel key in Keys)
            {
                key.NotifyAllChanged();
            }
        }

        /// <summary>
        /// The archive is a ring buffer, and LastRecordIndex is the newest slot. With
        /// LastRecordIndex 2 and input indices 0–4, the Union gives 3,4,0,1,2, Reverse gives
        /// 2,1,0,4,3, and these are numbered 1–5, so the newest record is shown first. Union also
        /// drops items that ArchiveItem's equality counts as duplicates.
        /// </summary>
        public void SetArchiveAndNotify(IEnumerable<ArchiveItem> items)
        {
            // Materialised once, because the source is enumerated twice by the two Where filters.
            var itemsArray = items.ToArray();
            var unsortedItems = itemsArray.Where(i => i.Index > _device.LastRecordIndex).Union(
                                    itemsArray.Where(i => i.Index <= _device.LastRecordIndex));
            Archive = unsortedItems.Reverse().Select((item, ix) => new ArchiveItemViewModel(item, ix + 1)).ToArray();
            OnPropertyChanged(ArchivePage);
        }

        public void ScanKey(int index)
        {
            // Only delegates to the presenter; the scanned key reaches this view model through
            // whatever presenter path calls SetKeys.
            _presenter.ScanKey(index);
        }

        public void DeleteKey(int index)
        {
            _presenter.DeleteKey(index);
            // Deleting a key can change the key functions and razdels, so the capabilities are
            // recomputed, and that also re-runs SetKeysOut.
            UpdateEventCapsRazdels();
        }

        /// <summary>
        /// Creates the collection lazily and adds view models only while it is shorter than
        /// Key.Count, so the first call fills slot i at step i and later calls reuse the existing
        /// view models. It then normalises razdel flags from each key's function, and it leaves a
        /// key clean if it was clean before.
        /// </summary>
        public void SetKeysOut()
        {
            if (Keys == null)
            {
                Keys = new ObservableCollection<KeyViewModel>();
            }
            for (int i = 0; i < Key.Count; i++)
            {
                // The count check makes this a no-op on every call after the first, so a repeated
                // call never duplicates key view models.
                if (Keys.Count < Key.Count)

                    Keys.Add(new KeyViewModel(_device.Keys[i], i, this, _presenter, _eventCapabilities));
                // Records whether the user had edited this key, so that the normalisation below
                // can be kept from looking like a user edit.
                bool lastKeyState = Keys[i].IsDirty;

                // A deactivated key has its razdels disabled. If its identifier is blank (largest
                // element 0, i.e. all zeros for unsigned bytes, or smallest element 255, i.e. all
                // 255), its razdel selections are cleared as well; otherwise they are kept.
                if (_device.Keys[i].Functions == KeyFunctions.Deactivated)
                {
                    Keys[i].RazdelsEnabled = false;

                    if (_device.Keys[i].Id.Max() == 0 || _device.Keys[i].Id.Min() == 255)
                    {
                        Keys[i].Razdel1 = false;
                        Keys[i].Razdel2 = false;
                        Keys[i].Razdel3 = false;
                        Keys[i].Razdel4 = false;
                    }
                }
                else if (_device.Keys[i].Functions == KeyFunctions.RapidResponseTeamComing)
                {
                    Keys[i].RazdelsEnabled = false;
                    Keys[i].Razdel1 = false;
                    Keys[i].Razdel2 = false;
                    Keys[i].Razdel3 = false;
                    Keys[i].Razdel4 = false;
                }
                else
                {
                    // Every other function enables razdel selection and leaves the existing
                    // choices untouched.
                    Keys[i].RazdelsEnabled = true;
                }

                // If the key was clean and only the adjustments above dirtied it, it is reset to
                // clean. A key that was already dirty stays dirty.
                if (lastKeyState == false && Keys[i].IsDirty)
                {
                    Keys[i].IsDirty = false;
                }

            }
            OnPropertyChanged(KeysPage);
            NotifyKeysChanged();
        }


        /// <summary>
        /// PgmOut1 shares the same capabilities instance as the keys, so later capability updates
        /// reach it. The early return skips a rebuild when the same domain object is passed again.
        /// </summary>
        public void SetPgmOut(PgmOut pgmOut)
        {
            if (pgmOut == null) { throw new ArgumentNullException("pgmOut"); }
            if (pgmOut == (PgmOut)PgmOut1) { return; }

            this._device.PgmOut1 = pgmOut;
            PgmOut1 = new PgmOutViewModel(pgmOut, _eventCapabilities);
            OnPropertyChanged(PgmOut1Page);
        }

        /// <summary>
        /// Sensors 0–3 map to zones 1–4, and three general-info control flags map to tamper, mains
        /// power and battery events. Key functions enable the remaining events: for example a
        /// single key with SetRemove turns on both Armed and Disarmed. At least four sensor
        /// configurations are required. PgmOut1Page is raised so the output page re-reads the
        /// capabilities.
        /// </summary>
        public void UpdateEventCapsDependencies()
        {
            _eventCapabilities.Zone1Enabled = Sensors.SensorConfigurations[0].IsMonitored;
            _eventCapabilities.Zone2Enabled = Sensors.SensorConfigurations[1].IsMonitored;
            _eventCapabilities.Zone3Enabled = Sensors.SensorConfigurations[2].IsMonitored;
            _eventCapabilities.Zone4Enabled = Sensors.SensorConfigurations[3].IsMonitored;
            _eventCapabilities.TamperOpenedEnabled = GeneralInfo.IsCaseOpeningControled;
            _eventCapabilities.Power220FailedEnabled = GeneralInfo.IsSupplyPresenceControled;
            _eventCapabilities.BatteryDischargedEnabled = GeneralInfo.IsSupplyVoltageControled;
            _eventCapabilities.RrtArrivalEnabled = Keys.Any(k => k.Functions == KeyFunctions.RapidResponseTeamComing);
            _eventCapabilities.ForcedDisarmEnabled = Keys.Any(k => k.Functions == KeyFunctions.ForcedRemove);
            _eventCapabilities.ArmedEnabled = Keys.Any(k => k.Functions == KeyFunctions.Set || k.Functions == KeyFunctions.SetRemove);
            _eventCapabilities.DisarmedEnabled = Keys.Any(k => k.Functions == KeyFunctions.Remove || k.Functions == KeyFunctions.SetRemove);
            OnPropertyChanged(PgmOut1Page);
        }

        /// <summary>
        /// All four flags are cleared first, so a razdel no longer used by any sensor becomes
        /// disabled. For example, sensors 0 and 3 both in razdel 2 leave only Razdel2Enabled set.
        /// An exception for one sensor is shown in a message box and the loop continues with the
        /// next sensor.
        /// </summary>
        public void UpdateEventCapsRazdels()
        {
            _eventCapabilities.Razdel1Enabled = false;
            _eventCapabilities.Razdel2Enabled = false;
            _eventCapabilities.Razdel3Enabled = false;
            _eventCapabilities.Razdel4Enabled = false;

            for (byte i = 0; i < 4; i++)
            {
                try
                {
                    if (Sensors.SensorConfigurations[i].Razdel == RazdelType.RazdelName1)
                    {
                        _eventCapabilities.Razdel1Enabled = true;
                    }
                    if (Sensors.SensorConfigurations[i].Razdel == RazdelType.RazdelName2)
                    {
                        _eventCapabilities.Razdel2Enabled = true;
                    }
                    if (Sensors.SensorConfigurations[i].Razdel == RazdelType.RazdelName3)
                    {
                        _eventCapabilities.Razdel3Enabled = true;
                    }
                    if (Sensors.SensorConfigurations[i].Razdel == RazdelType.RazdelName4)
                    {
                        _eventCapabilities.Razdel4Enabled = true;
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Ошибка" + ex);
                }
            }

            // Re-normalises the key view models now that the razdel capabilities have changed.
            SetKeysOut();
            OnPropertyChanged(KeysPage);
            NotifyKeysChanged();
        }

        /// <summary>
        /// The domain value is written first, because UpdateValue refreshes the view model from it.
        /// PgmOut1 must already exist, which means SetPgmOut has run.
        /// </summary>
        public void SetPgmOutValue(bool closed)
        {
            this._device.PgmOut1.Value = closed;
            PgmOut1.UpdateValue();
        }

        #region Проверка ошибок
        /// <summary>
        /// Routes a "Page.Property" path to a child view model. "Keys.Id" asks every key for "Id",
        /// while "Keys" alone asks for each key's Error. A name with no dot and no page prefix goes
        /// to the base class, and a dotted name with an unknown page throws. "GeneralInfo" matches
        /// the prefix "General" but throws in GetPropertyAfterPage, because "I" is not a dot.
        /// Sensors and Archive have no route.
        /// </summary>
        public override string GetError(string propertyName)
        {
            string page = null;

            if (string.IsNullOrEmpty(propertyName)) { throw new ArgumentNullException("propertyName"); }

            if (propertyName.StartsWith(GeneralPage))
            {
                page = GeneralPage;
                propertyName = GetPropertyAfterPage(propertyName, GeneralPage);
            }
            else if (propertyName.StartsWith(ConnectionPropertiesPage))
            {
                page = ConnectionPropertiesPage;
                propertyName = GetPropertyAfterPage(propertyName, ConnectionPropertiesPage);
            }
            else if (propertyName.StartsWith(ConnectionConfigurationPage))
            {
                page = ConnectionConfigurationPage;
                propertyName = GetPropertyAfterPage(propertyName, ConnectionConfigurationPage);
            }
            else if (propertyName.StartsWith(KeysPage))
            {
                page = KeysPage;
                propertyName = GetPropertyAfterPage(propertyName, KeysPage);
            }
            else if (propertyName.StartsWith(PgmOut1Page))
            {
                page = PgmOut1Page;
                propertyName = GetPropertyAfterPage(propertyName, PgmOut1Page);
            }
            else if (propertyName.IndexOf('.') != -1)
            {
                // ReSharper disable once NotResolvedInText
                throw new ArgumentException("Не найдена указанная страница.", "propertyName");
            }

            // Reached only for a plain name without a dot that matches no page prefix, and the
            // base class answers it.
            if (page == null)
            {
                return base.GetError(propertyName);
            }

            switch (page)
            {
                case GeneralPage:
                    if (propertyName != null)
                    {
                        return GeneralInfo.GetError(propertyName);
                    }
                    return GeneralInfo.Error;

                case ConnectionPropertiesPage:
                    if (propertyName != null)
                    {
                        return ConnectionProperties.GetError(propertyName);
                    }
                    return ConnectionProperties.Error;

                case ConnectionConfigurationPage:
                    {
                        String[] errors;

                        if (propertyName != null)
                        {
                            errors = ConnectionConfigurations.Select(cc => cc.GetError(propertyName)).ToArray();
                        }
                        else
                        {
                            errors = ConnectionConfigurations.Select(cc => cc.Error).ToArray();
                        }
                        // Empty only when there are no configurations; otherwise the result is the
                        // first configuration's answer, even if that is null.
                        if (errors.Length == 0)
                        {
                            return null;
                        }
                        return errors[0];
                    }

                case KeysPage:
                    {
                        String[] errors;

                        if (propertyName != null)
                        {
                            errors = Keys.Select(key => key.GetError(propertyName)).ToArray();
                        }
                        else
                        {
                            errors = Keys.Select(key => key.Error).ToArray();
                        }
                        // Likewise returns the answer of the key at index 0 when the collection is
                        // non-empty.
                        if (errors.Length == 0)
                        {
                            return null;
                        }
                        return errors[0];
                    }


                case PgmOut1Page:
                    if (propertyName != null)
                    {
                        // PgmOut1 must exist here, because a "PgmOut1" path is only valid after
                        // SetPgmOut.
                        return PgmOut1.GetError(propertyName);
                    }
                    return PgmOut1.Error;

                default:
                    // ReSharper disable once NotResolvedInText
                    throw new ArgumentException("Неизвестная страница.", "propertyName");
            }
        }
        #endregion

        /// <summary>
        /// The getter ORs the base flag with every child; &amp;&amp; binds tighter than ||, so the
        /// PgmOut1 null check applies only to its own term. The setter touches only the base flag,
        /// so setting false does not clear the children; SaveToDeviceProc therefore clears each
        /// child itself.
        /// </summary>
        public override bool IsDirty
        {
            get
            {
                return
                    base.IsDirty ||
                    GeneralInfo.IsDirty ||
                    ConnectionProperties.IsDirty ||
                    ConnectionConfigurations.Any(cc => cc.IsDirty) ||
                    Sensors.IsDirty ||
                    Keys.Any(key => key.IsDirty) ||
                    PgmOut1 != null && PgmOut1.IsDirty;
            }
            set
            {
                base.IsDirty = value;
            }
        }

        /// <summary>
        /// Only the known page names are accepted, and any other value, null included, throws. A
        /// change is raised under the command's property name so the view re-queries the save-page
        /// command after the page changes.
        /// </summary>
        public void SetCurrentPage(string pageName)
        {
            if (pageName != GeneralPage &&
                pageName != ConnectionPropertiesPage &&
                pageName != ConnectionConfigurationPage &&
                pageName != SensorsPage &&
                pageName != KeysPage &&
                pageName != ArchivePage &&
                pageName != PgmOut1Page &&
                pageName != CheckForUpdatePage)
            {
                // ReSharper disable once NotResolvedInText
                throw new ArgumentException("Неверное значение.", "pageName");
            }

            _currentPageName = pageName;
            OnPropertyChanged("SavePageToDeviceCommand");
        }

        /// <summary>
        /// The General page also includes the base flag, because the device-level setters
        /// (NewAddress, UnblockTime, BlockTime, AlarmCount, RazdelsEnabledToUse) set only that
        /// flag. The Archive and update pages never have unsaved edits.
        /// </summary>
        private bool IsCurrPageDirty
        {
            get
            {
                switch (_currentPageName)
                {
                    case null:
                        return false;
                    case GeneralPage:
                        return base.IsDirty || GeneralInfo.IsDirty;
                    case ConnectionPropertiesPage:
                        return ConnectionProperties.IsDirty;
                    case ConnectionConfigurationPage:
                        return ConnectionConfigurations.Any(cc => cc.IsDirty);
                    case SensorsPage:
                        return Sensors.IsDirty;
                    case KeysPage:
                        return Keys.Any(key => key.IsDirty);
                    case ArchivePage:
                        return false;
                    case PgmOut1Page:
                        return PgmOut1 != null && PgmOut1.IsDirty;
                    case CheckForUpdatePage:
                        return false;
                    default:
                        throw new InvalidOperationException("Неизвестная страница");
                }
            }
        }

        /// <summary>
        /// Each configuration refreshes its connection-type binding when any of these channel
        /// switches changes; other property names are ignored.
        /// </summary>
        private void ConnectionPropertiesPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "UseSim1":
                case "UseSim2":
                case "UsePrimaryServer":
                case "UseBackupServer":
                case "UseEthernet":
                    foreach (ConnectionConfigurationViewModel item in ConnectionConfigurations)
                    {
                        item.UpdateConnectionTypeBindingTarget();
                    }
                    break;
            }
        }

        /// <summary>
        /// The caller has already checked the prefix, so the name is at least as long as the page.
        /// The exact-length case returns null before the character index is read, keeping
        /// page.Length in range. For example "ConnectionProperties.Apn" gives "Apn", and "Keys."
        /// gives an empty string rather than null.
        /// </summary>
        private static string GetPropertyAfterPage(string propertyName, string page)
        {
            if (propertyName == page)
            {
                return null;
            }

            if (propertyName[page.Length] != '.')
            {
                // ReSharper disable once NotResolvedInText
                throw new ArgumentException("После имени страницы должна стоять точка.", "propertyName");
            }

            return propertyName.Substring(page.Length + 1);
        }

        /// <summary>
        /// When the presenter reports failure, the method returns before any flag is cleared, so
        /// the data still counts as unsaved. Otherwise the base flag and every child are cleared
        /// one by one, because the IsDirty setter reaches only the base flag.
        /// </summary>
        private void SaveToDeviceProc(object arg)
        {
            if (!_presenter.SaveToDevice())
            {
                return;
            }
            IsDirty = false;
            GeneralInfo.IsDirty = false;
            ConnectionProperties.IsDirty = false;
            Sensors.IsDirty = false;

            foreach (ConnectionConfigurationViewModel item in ConnectionConfigurations)
            {
                item.IsDirty = false;
            }

            foreach (SensorConfigurationViewModel sensor in Sensors.SensorConfigurations)
            {
                sensor.IsDirty = false;
            }

            foreach (KeyViewModel key in Keys)
            {
                key.IsDirty = false;
            }

            if (PgmOut1 != null)
            {
                PgmOut1.IsDirty = false;
            }
        }

        /// <summary>
        /// Saves only the current page, and each case clears its flags only after the presenter
        /// succeeds. Pages without a case throw, but IsCurrPageDirty reports false for them, which
        /// keeps the command disabled.
        /// </summary>
        private void SavePageToDeviceProc(object arg)
        {
            switch (_currentPageName)
            {
                case GeneralPage:
                    if (!_presenter.SaveGeneralInfoToDevice())
                    {
                        return;
                    }
                    // Clears the base flag too, because device-level fields such as NewAddress
                    // count towards the General page.
                    IsDirty = false;
                    GeneralInfo.IsDirty = false;
                    break;

                case ConnectionPropertiesPage:
                case ConnectionConfigurationPage:
                    // Connection properties are saved first on both connection pages. On the
                    // configuration page the configurations are saved afterwards, so if that
                    // second save fails, the properties stay marked clean while the configurations
                    // stay dirty.
                    if (!_presenter.SaveConnectionPropertiesToDevice())
                    {
                        return;
                    }
                    ConnectionProperties.IsDirty = false;

                    if (_currentPageName == ConnectionConfigurationPage)
                    {
                        if (!_presenter.SaveConnectionConfigurationToDevice())
                        {
                            return;
                        }

                        foreach (ConnectionConfigurationViewModel item in ConnectionConfigurations)
                        {
                            item.IsDirty = false;
                        }
                    }

                    break;

                case SensorsPage:
                    if (!_presenter.SaveSensorsToDevice())
                    {
                        return;
                    }
                    Sensors.IsDirty = false;
                    foreach (SensorConfigurationViewModel sensor in Sensors.SensorConfigurations)
                    {
                        sensor.IsDirty = false;
                    }
                    break;

                case KeysPage:
                    if (!_presenter.SaveKeysToDevice())
                    {
                        return;
                    }
                    foreach (var item in Keys)
                    {
                        item.IsDirty = false;
                    }
                    break;

                case PgmOut1Page:
                    // The null check comes first so that no save is attempted before SetPgmOut has
                    // created the output.
                    if (PgmOut1 == null || !_presenter.SavePgmOutToDevice(true))
                    {
                        return;
                    }
                    PgmOut1.IsDirty = false;
                    break;

                default:
                    throw new InvalidOperationException("Неизвестная страница");
            }
        }


        /// <summary>
        /// These three methods forward a change to CurrentState so that the state view re-evaluates
        /// what it shows for that control setting.
        /// </summary>
        public void IsSupplyPresenceControledChanged()
        {
            CurrentState.IsSupplyPresenceControlledChanged();
        }

        public void IsCaseOpeningControledChanged()
        {
            CurrentState.CaseOpeningControledChanged();
        }

        public void DischargeVoltageChanged(float dischargeVoltage)
        {
            CurrentState.DischargeVoltageChanged();
        }
        /// <summary>
        /// The domain holds a one-hot mask, and the view uses the 1-based bit position. The getter
        /// counts right shifts until the mask is 0: mask 8 (0b1000) gives 4, mask 0 gives 0, and a
        /// mask with several bits set gives the highest one, e.g. 0b0101 gives 3.
        /// </summary>
        public byte RazdelsEnabledToUse
        {
            get
            {
                byte mask = _device.RazdelsEnabledToUse;
                byte index = 0;
                while (mask != 0)
                {
                    index++;
                    mask >>= 1;
                }
                return index;
            }
            set
            {
                // Maps 1–8 to 1 << (value - 1), so 3 becomes 4 and 8 becomes 128. Any other value
                // returns without writing or setting the dirty flag.
                switch (value)
                {
                    case 1:
                        _device.RazdelsEnabledToUse = 1;
                        break;
                    case 2:
                        _device.RazdelsEnabledToUse = 2;
                        break;
                    case 3:
                        _device.RazdelsEnabledToUse = 4;
                        break;
                    case 4:
                        _device.RazdelsEnabledToUse = 8;
                        break;
                    case 5:
                        _device.RazdelsEnabledToUse = 16;
                        break;
                    case 6:
                        _device.RazdelsEnabledToUse = 32;
                        break;
                    case 7:
                        _device.RazdelsEnabledToUse = 64;
                        break;
                    case 8:
                        _device.RazdelsEnabledToUse = 128;
                        break;
                    default:
                        return;
                }
                IsDirty = true;
            }
        }

        #region Обновление прошивки

        #region Команды

        public ICommand CheckFwUpdates { get; private set; }
        public ICommand ShowViewChanges { get; private set; }
        public ICommand OpenFwUpdate { get; private set; }
        public ICommand UpdateDevice { get; private set; }
        public ICommand SaveDownloadedUpdate { get; private set; }

        #endregion

        #region Свойства

        /// <summary>
        /// True while an update check or a local file read is in progress; the check sets it from
        /// its background task.
        /// </summary>
        public bool FwUpdatesChecking
        {
            get { return _fwUpdatesChecking; }
            set
            {
                if (_fwUpdatesChecking == value)
                {
                    return;
                }

                _fwUpdatesChecking = value;
                OnPropertyChanged("FwUpdatesChecking");
            }
        }

        /// <summary>
        /// Copies the value into LoadFwBtnEnable, so finding or opening an update enables the load
        /// button. Both properties change only when the value differs.
        /// </summary>
        public bool UpdateAvailable
        {
            get { return _updateAvailable; }
            set
            {
                if (_updateAvailable == value)
                {
                    return;
                }
                _updateAvailable = value;
                LoadFwBtnEnable = value;
                OnPropertyChanged("UpdateAvailable");
            }
        }

        public string CheckUpdateStatus
        {
            get { return _checkUpdateStatus; }
            // Also raises CheckUpdateStatusVisible, because that property is derived from this
            // text. The text must stay non-null, because the visibility getter reads its Length.
            set
            {
                if (_checkUpdateStatus == value)
                {
                    return;
                }

                _checkUpdateStatus = value;
                OnPropertyChanged("CheckUpdateStatus");
                OnPropertyChanged("CheckUpdateStatusVisible");
            }
        }


        /// <summary>
        /// True when the status text is non-empty; SetUpdateStatus("", false) hides the status.
        /// </summary>
        public bool CheckUpdateStatusVisible
        {
            get { return CheckUpdateStatus.Length > 0; }
        }

        public bool CheckUpdateError
        {
            get { return _checkUpdateError; }
            set
            {
                _checkUpdateError = value;
                OnPropertyChanged("CheckUpdateError");
            }
        }

        public bool FwLoading
        {
            get { return _fwLoading; }
            set
            {
                _fwLoading = value;
                OnPropertyChanged("FwLoading");
            }
        }

        public bool LoadFwBtnEnable
        {
            get { return _loadFwBtnEnable; }
            set
            {
                _loadFwBtnEnable = value;
                OnPropertyChanged("LoadFwBtnEnable");
            }
        }

        /// <summary>
        /// Holds a percentage, 0 to 100, computed by CurrentLoader_ShowTaskProgress from raw steps
        /// and TaskProgressMax.
        /// </summary>
        public double CurrentTaskProgress
        {
            get { return _currTaskProgress; }
            set
            {
                _currTaskProgress = value;
                OnPropertyChanged("CurrentTaskProgress");
            }
        }

        /// <summary>
        /// Holds the raw step count reported by the loader, not a percentage; it is the divisor of
        /// the progress calculation.
        /// </summary>
        public double TaskProgressMax
        {
            get { return _taskProgressMax; }
            set
            {
                _taskProgressMax = value;
                OnPropertyChanged("TaskProgressMax");
            }
        }

        /// <summary>
        /// Three stage descriptors passed to FirmwareLoader.FillFirmware; RestartTasks resets them
        /// before each check, file open and load.
        /// </summary>
        private TasksViewModel _tasks = new TasksViewModel(new[]
		{
			new TaskObject("Буферизация прошивки"),
			new TaskObject("Проверка целостности прошивки"),
			new TaskObject("Копирование страниц во Flash память контроллера"),
		});


        #endregion

        #region Методы

        /// <summary>
        /// The state is reset on the calling thread, then the work moves to a background task. That
        /// task downloads the index for this device type and parses its update entries, then takes
        /// the newest. If that entry is newer than the device firmware, it downloads the file,
        /// decrypts it into XmlData, reads options and builds Changes. Every exit path clears
        /// FwUpdatesChecking.
        /// </summary>
        private void CheckFirmwareUpdate()
        {
            FwUpdatesChecking = true;
            UpdateAvailable = false;
            AvailableUpdate = null;

            CurrentTaskProgress = 0;
            Tasks.RestartTasks();
            SetUpdateStatus("", false);

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                LogMessage("Проверка наличия обновлений...");
                // The numeric value of the device type enum is the query value appended to the
                // server address.
                string type = ((int)_device.DeviceInfo.Type).ToString();
                string filename = Telmevio.Mitano.Configuration.Updates.UpdateServer.Address("http://updates.vendor.example/index.php?device_type=") + type;
                // The same client is reused later for the firmware file download.
                var w = new System.Net.WebClient();
                byte[] data;
                try
                {
                    data = w.DownloadData(filename);
                }
                catch (Exception)
                {
                    LogMessage("Ошибка при проверке обновлений. Проверьте подключение к интернету. ", System.Windows.Media.Colors.Red);
                    SetUpdateStatus("Ошибка при проверке обновлений. Проверьте подключение к интернету.", true);
                    FwUpdatesChecking = false;
                    return;
                }

                var list = new List<FirmwareUpdate>();
                try
                {
                // Walks the index node by node. At each "device" element it reads the name, then
                // turns each directly following "update" element into an entry carrying that name,
                // version and path. An entry whose version is missing or unparsable makes
                // Version.Parse throw and is skipped.
                var reader = System.Xml.XmlReader.Create(new System.IO.MemoryStream(data));

                while (!reader.EOF)
                {
                    if (reader.Name == "device")
                    {
                        string devName;
                        try
                        {
                            devName = reader.GetAttribute("name");
                        }
                        catch (Exception)
                        {
                            reader.Read();
                            continue;
                        }

                        reader.Read();
                        while ((reader.Name == "update"))
                        {
                            var item = new FirmwareUpdate();
                            item.DeviceName = devName;

                            try
                            {
                                item.Version = Version.Parse(reader.GetAttribute("version"));
                                item.Path = reader.GetAttribute("path");
                                list.Add(item);
                            }
                            catch (Exception)
                            {
                                // ignored
                            }
                            finally
                            {
                                // Advancing in finally moves the reader past a bad entry as well
                                // as a good one; without it, a failing entry would be read again
                                // forever.
                                reader.Read();
                            }
                        }
                    }
                    else
                    {
                        reader.Read();
                    }
                }
                }
                catch (Exception ex)
                {
                    LogMessage("Ошибка при проверке обновлений. " + ex.Message, System.Windows.Media.Colors.Red);
                    SetUpdateStatus("Ошибка при проверке обновлений.", true);
                    FwUpdatesChecking = false;
                    return;
                }

                try
                {
                    // The sort uses FirmwareUpdate's own ordering, and the last element is taken
                    // as the newest. An empty list gives null and the "no updates" branch.
                    list.Sort();
                    var firmwareUpdate = list.LastOrDefault();
                    // Only a version strictly greater than the device's counts; an equal version
                    // is reported as no update.
                    if (firmwareUpdate != null && firmwareUpdate.FwVersion > _device.DeviceInfo.SoftwareVersion)
                    {
                        // Kept false while the file downloads, so the load button stays off until
                        // the file is on disk and parsed; it is set true only at the end of this
                        // branch.
                        UpdateAvailable = false;

                        var message = "Найдено обновление " + DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type) +
                                      " v." + firmwareUpdate.Version;
                        LogMessage(message);
                        SetUpdateStatus(message, false);

                        // Files are stored under the application base directory, in a subfolder
                        // named by the device type description. CreateDirectory does nothing when
                        // the folder already exists.
                        string localfolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmaweUpdates", DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type));
                        System.IO.Directory.CreateDirectory(localfolder);
                        string file = System.IO.Path.Combine(localfolder, firmwareUpdate.GetFileName());
                        LogMessage("Загрузка....");
                        try
                        {
                            w.DownloadFile(firmwareUpdate.Path, file);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Ошибка при загрузке обновлений. " + ex.Message, System.Windows.Media.Colors.Red);
                            FwUpdatesChecking = false;
                            return;
                        }

                        // AvailableUpdate ends up as the list entry itself, with LocalPath and
                        // Downloaded set; each assignment raises a change.
                        AvailableUpdate = new FirmwareUpdate();
                        firmwareUpdate.LocalPath = file;
                        firmwareUpdate.Downloaded = true;
                        AvailableUpdate = firmwareUpdate;

                        var udata = System.IO.File.ReadAllBytes(file);
                        // The file holds encrypted text, and the decrypted string is loaded as XML
                        // into the update's document.
                        AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(udata, null, null));

                        AvailableUpdate.ReadOptions();
                        Changes = new List<FwChange>();

                        // Each "Change" element becomes an FwChange taking its "Name" attribute
                        // and its first child's text. Numbers run from 1 in document order. An
                        // element without the attribute throws before num++ and is skipped without
                        // using a number: A ok, B missing Name, C ok gives 1 and 2.
                        System.Xml.XmlNodeList xnList = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                        int num = 1;
                        try
                        {
                            foreach (System.Xml.XmlNode xn in xnList)
                            {
                                var change = new FwChange();
                                try
                                {
                                    change.Name = (xn.Attributes.GetNamedItem("Name").Value);
                                    change.Description = (xn.FirstChild.InnerText);
                                    change.Num = num++;
                                    Changes.Add(change);
                                }
                                catch (Exception)
                                {
                                    // ignored
                                }

                            }
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                        OnPropertyChanged("Changes");
                        LogMessage("Загрузка успешно завершена");
                        UpdateAvailable = true;
                    }
                    else
                    {
                        LogMessage("Обновлений не найдено", System.Windows.Media.Colors.Blue);
                        SetUpdateStatus("Обновлений не найдено", false);
                    }
                }
                catch (Exception e)
                {
                    LogMessage("Произошла ошибка. " + e.Message);
                    // Rethrows after logging, so the exception ends the task; the finally still
                    // clears the checking flag and refreshes AvailableUpdate.
                    throw;
                }
                finally
                {
                    FwUpdatesChecking = false;
                    OnPropertyChanged("AvailableUpdate");
                }
            });
        }

        /// <summary>
        /// Does the same as the download path, but synchronously on the UI thread and from a local
        /// .ifw file chosen by the user. The file is not compared against the device's version. A
        /// cancelled dialog changes nothing beyond clearing the status text.
        /// </summary>
        private void OpenFwUpdatesFunc()
        {
            SetUpdateStatus("", false);
            var fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = "Файлы обновлений прошивки|*.ifw";
            if (fileDialog.ShowDialog() == true)
            {
                UpdateAvailable = false;
                FwUpdatesChecking = true;
                AvailableUpdate = null;
                Tasks.RestartTasks();
                CurrentTaskProgress = 0;

                LogMessage("Чтение файла обновлений " + fileDialog.FileName);
                try
                {
                    // Path is not set for a file opened locally, so SaveDownloadedUpdateFunc
                    // copies from LocalPath for it.
                    AvailableUpdate = new FirmwareUpdate();
                    AvailableUpdate.LocalPath = fileDialog.FileName;

                    var data = System.IO.File.ReadAllBytes(AvailableUpdate.LocalPath);
                    AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(data, null, null));

                    AvailableUpdate.ReadOptions();
                    Changes = new List<FwChange>();

                    System.Xml.XmlNodeList xnList = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                    int num = 1;
                    foreach (System.Xml.XmlNode xn in xnList)
                    {
                        var change = new FwChange();
                        try
                        {
                            change.Name = (xn.Attributes.GetNamedItem("Name").Value);
                            change.Description = (xn.FirstChild.InnerText);
                            change.Num = num++;
                            Changes.Add(change);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }

                    }

                    OnPropertyChanged("Changes");

                    LogMessage("Чтение файла обновлений успешно завершено");
                    UpdateAvailable = true;
                }
                catch (Exception ex)
                {
                    // On failure AvailableUpdate keeps the partly filled object and
                    // UpdateAvailable stays false, so the load button remains disabled.
                    LogMessage("Произошла ошибка. " + ex.Message);
                }
                finally
                {
                    FwUpdatesChecking = false;
                    OnPropertyChanged("AvailableUpdate");
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from XmlData on each call instead of reusing Changes, with the same
        /// numbering and skipping rules. AvailableUpdate must already be set.
        /// </summary>
        private void ShowViewChangesWindow()
        {
            var changesList = new List<FwChange>();

            System.Xml.XmlNodeList xnList = AvailableUpdate.XmlData.GetElementsByTagName("Change");
            int num = 1;
            foreach (System.Xml.XmlNode xn in xnList)
            {
                var change = new FwChange();
                try
                {
                    change.Name = (xn.Attributes.GetNamedItem("Name").Value);
                    change.Description = (xn.FirstChild.InnerText);
                    change.Num = num++;
                    changesList.Add(change);
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            ChangesAddWindow.Show(changesList);
        }

        /// <summary>
        /// Works as a toggle. While a load is running, a call sets the current loader's cancel flag
        /// and returns. Otherwise the channel and address are captured on the calling thread, and
        /// FillFirmware runs on a background task.
        /// </summary>
        private void UpdateDeviceFunc()
        {
            if (FwLoading == true)
            {
                CurrentLoader.CancelFillFirmware = true;
                return;
            }

            var mb = _presenter.Channel;
            byte deviceAddress = _device.DeviceInfo.Address;
            Tasks.RestartTasks();
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                FwLoading = true;

                CurrentLoader = new FirmwareLoader(deviceAddress);
                CurrentLoader.LoadedToDevice += Loader_LoadedToDevice;
                CurrentLoader.ShowTaskProgress += CurrentLoader_ShowTaskProgress;
                CurrentLoader.SetMaxTaskProgress += CurrentLoader_SetMaxTaskProgress;

                // FillFirmware returns three states: true disconnects with a restart reason, null
                // disconnects with a close-view reason, and false stays connected. An exception is
                // logged and leaves this false, so no disconnect follows.
                bool? restart = false;
                try
                {
                    restart = CurrentLoader.FillFirmware(AvailableUpdate, mb, Tasks, LogMessage,
                        str =>
                        {
                            LogMessage(str, System.Windows.Media.Colors.Red);
                            System.Windows.MessageBox.Show(str, "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        });
                }
                catch (Exception e)
                {
                    LogMessage($"Произошла неустранимая ошибка. {e.Message}", System.Windows.Media.Colors.Red);
                }

                // The loader reference is dropped once the load ends, so a later call starts a new
                // load instead of cancelling; the load button is enabled again.
                CurrentLoader = null;
                FwLoading = false;
                LoadFwBtnEnable = true;
                if (restart == true)
                {
                    // The disconnect is posted to the UI dispatcher because this code runs on the
                    // background task.
                    _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                     {
                         _presenter.DeviceHost.Disconnect(_device.DeviceInfo, mb, new Telmevio.Mitano.Configuration.Exceptions.RestartDeviceException());
                     }));
                }
                else if (restart == null)
                {
                    _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                     {
                         _presenter.DeviceHost.Disconnect(_device.DeviceInfo, mb, new Telmevio.Mitano.Configuration.Exceptions.CloseViewException());
                     }));
                }
            });
        }

        /// <summary>
        /// The default file name comes from the update. If the local copy exists, it is copied over
        /// the chosen file; otherwise the file is downloaded from Path. The work runs on a
        /// background task, and its log messages are marshalled back.
        /// </summary>
        private void SaveDownloadedUpdateFunc()
        {
            var saveDlg = new System.Windows.Forms.SaveFileDialog();
            saveDlg.FileName = AvailableUpdate.GetFileName();
            saveDlg.AddExtension = true;
            saveDlg.DefaultExt = ".ifw";
            saveDlg.Filter = "|*.ifw";
            saveDlg.OverwritePrompt = true;

            if (saveDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    LogMessage("Сохранение файла в " + saveDlg.FileName);

                    if (System.IO.File.Exists(AvailableUpdate.LocalPath))
                    {
                        System.IO.File.Copy(AvailableUpdate.LocalPath, saveDlg.FileName, true);
                    }
                    else
                    {
                        var w = new System.Net.WebClient();
                        try
                        {
                            w.DownloadFile(AvailableUpdate.Path, saveDlg.FileName);
                        }
                        catch (Exception e)
                        {
                            LogMessage("Ошибка при загрузке файла. " + e.Message, System.Windows.Media.Colors.Red);
                            return;
                        }
                    }

                    LogMessage("Сохранение успешно завершено");
                });
            }
        }

        /// <summary>
        /// Posts the message to the dispatcher captured in the constructor, whatever thread calls.
        /// Calls at Normal priority run in posting order, so messages from worker tasks appear in
        /// sequence in the host log.
        /// </summary>
        private void LogMessage(string message)
        {
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            if (dispatcher != _dispatcher)
            {
                dispatcher = _dispatcher;
            }
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => _presenter.DeviceHost.Host.LogMessage(message)));
        }

        /// <summary>
        /// Does the same as the plain overload, passing the colour through to the host log.
        /// </summary>
        private void LogMessage(string message, System.Windows.Media.Color color)
        {
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            if (!Equals(dispatcher, _dispatcher))
            {
                dispatcher = _dispatcher;
            }
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => _presenter.DeviceHost.Host.LogMessage(message, color)));
        }

        /// <summary>
        /// Sets the text first, then the error flag, so CheckUpdateStatusVisible is refreshed
        /// before the error styling changes.
        /// </summary>
        private void SetUpdateStatus(string status, bool error)
        {
            CheckUpdateStatus = status;
            CheckUpdateError = error;
        }

        /// <summary>
        /// Receives the loader's total step count and stores it as the divisor for progress.
        /// </summary>
        private void CurrentLoader_SetMaxTaskProgress(int maxValue)
        {
            TaskProgressMax = maxValue;
        }

        /// <summary>
        /// TaskProgressMax is a double, so the division is not integer division: progress 50 with a
        /// maximum of 200 gives 25 percent.
        /// </summary>
        private void CurrentLoader_ShowTaskProgress(int progress)
        {
            CurrentTaskProgress = ((progress / TaskProgressMax) * 100);
        }

        /// <summary>
        /// Once the loader reports the firmware is on the device, the load button is disabled until
        /// the load ends.
        /// </summary>
        private void Loader_LoadedToDevice()
        {
            LoadFwBtnEnable = false;
        }

        #endregion

        #region Fields

        private bool _fwUpdatesChecking;
        private bool _updateAvailable;
        /// <summary>
        /// Starts as an empty string rather than null, so CheckUpdateStatusVisible can be read
        /// before any status is set.
        /// </summary>
        private string _checkUpdateStatus = "";
        private bool _checkUpdateError;
        private bool _fwLoading;
        private bool _loadFwBtnEnable;
        private double _currTaskProgress;
        /// <summary>
        /// Defaults to 100, so progress reported before SetMaxTaskProgress is treated as a
        /// percentage directly.
        /// </summary>
        private double _taskProgressMax = 100;
        private FirmwareUpdate _availableUpdate;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        private List<FwChange> _changes;
        #endregion

        #region Properties

        /// <summary>
        /// Non-null only while a load runs; UpdateDeviceFunc uses it to request cancellation.
        /// </summary>
        private FirmwareLoader CurrentLoader { get; set; }

        /// <summary>
        /// Null until an update is found or a file is opened. The setter is private, so only the
        /// update methods replace it.
        /// </summary>
        public FirmwareUpdate AvailableUpdate
        {
            get { return _availableUpdate; }
            private set
            {
                _availableUpdate = value;
                OnPropertyChanged("AvailableUpdate");
            }
        }

        /// <summary>
        /// Rebuilt on each check or file open; the private setter raises the change itself.
        /// </summary>
        public List<FwChange> Changes
        {
            get { return _changes; }
            private set
            {
                _changes = value;
                OnPropertyChanged("Changes");
            }
        }

        /// <summary>
        /// The loader receives the instance current when a load starts, so replacing it mid-load
        /// does not affect that load.
        /// </summary>
        public TasksViewModel Tasks
        {
            get { return _tasks; }
            set { _tasks = value; }
        }
        #endregion

        #endregion
    }
}
