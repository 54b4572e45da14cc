/*
 * Wraps one device model for a WPF configuration window and keeps the device's domain objects and
 * their child view models in step. The Set… methods rebuild the child view models for general
 * info, current state, connection settings, twelve connection configurations, eight sensors, keys,
 * archive and two PGM outputs. Bound setters write into the device object and mark it dirty, and
 * the save commands ask the presenter to write to the device, clearing dirty flags only when it
 * reports success. One event-capabilities object is recomputed from sensors, general info and keys
 * and is shared with every key and PGM view model. The firmware part fetches or opens an update
 * file, decrypts and parses it, and hands it to a loader on a background task, posting log output
 * and disconnects back to the dispatcher captured in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using Mitano.Enums.Devices;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano.Configuration.Updates;
using Telmevio.Mitano852U4.Configuration.Domain;
using Telmevio.Mitano852U4.Configuration.View;
using Key = Telmevio.Mitano852U4.Configuration.Domain.Key;

namespace Telmevio.Mitano852U4.Configuration.ViewModel
{
    public class DeviceMITANO852UBefore4ViewModel : Mitano.Configuration.ViewModel.ViewModelBase
    {
        /// <summary>
        /// Page names select the current page and also serve as prefixes in validation paths such
        /// as "Keys.Id". Several equal the names of the matching properties, so for example
        /// OnPropertyChanged(KeysPage) also notifies the Keys binding.
        /// </summary>
        public const string GeneralPage = "General";
        public const string ConnectionPropertiesPage = "ConnectionProperties";
        public const string ConnectionConfigurationPage = "ConnectionConfigurations";
        public const string SensorsPage = "Sensors";
        public const string KeysPage = "Keys";
        public const string ArchivePage = "Archive";
        public const string PgmOut1Page = "PgmOut1";
        public const string PgmOut2Page = "PgmOut2";
        public const string CheckForUpdatePage = "CheckForUpdate";

        /// <summary>
        /// Choices 1 to 10 for the TriesCountOptions binding, built once and shared by all
        /// instances.
        /// </summary>
        private static readonly byte[] _triesCountValues = Enumerable.Range(1, 10).Select(v => (byte) v).ToArray();

        /// <summary>
        /// Choices 1 to 8 for the number of enabled razdels, the same range the RazdelsEnabledToUse
        /// setter accepts.
        /// </summary>
        public static readonly byte[] RazdelCountValues = Enumerable.Range(1, 8).Select(v => (byte) v).ToArray();

        /// <summary>
        /// Keys are minutes and values are the labels shown. The steps run from 5 up to 1440, one
        /// day, and the gaps widen from 10 minutes to 30, then 60, then 120.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _minutesToSwitchToPrimaryChannelValues =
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
        /// Options for BlockTime in minutes, from 1 minute up to 1440, one day.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _blockTimeValues =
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
                new KeyValuePair<ushort, string>(1440, "24 часа (сутки)")
            };

        /// <summary>
        /// Exposed as an instance property so the view can bind to the shared static list.
        /// </summary>
        public KeyValuePair<ushort, string>[] BlockTimeOptions { get { return _blockTimeValues; } }
        /// <summary>
        /// One instance goes to every KeyViewModel and to both PgmOutViewModels. Recomputing its
        /// flags in UpdateEventCapsDependencies or UpdateEventCapsRazdels therefore changes what
        /// all of them offer without rebuilding them.
        /// </summary>
        private readonly EventCapabilities _eventCapabilities = new EventCapabilities();

        /// <summary>
        /// The domain object that every bound property reads and writes. It is also what the
        /// implicit conversion operator returns.
        /// </summary>
        private readonly DeviceMITANO852UBefore4 _device;
        /// <summary>
        /// Carries out every device operation this class starts: saving, key scanning and deletion,
        /// PGM tests, time sync. It also supplies the channel and host used for firmware loading
        /// and logging.
        /// </summary>
        private readonly MITANO852UBefore4Presenter _presenter;
        /// <summary>
        /// Null until SetCurrentPage is called. While it is null, IsCurrPageDirty reports false and
        /// the page save command stays disabled.
        /// </summary>
        private string _currentPageName;
        
	    #region CheckForUpdateData

	    /// <summary>
	    /// True while an online check or a local file read is in progress.
	    /// </summary>
	    private bool _fwUpdatesChecking;
	    private bool _updateAvailable;


        /// <summary>
        /// An empty string hides the status text through CheckUpdateStatusVisible.
        /// </summary>
        private string _checkUpdateStatus = "";
        private bool _checkUpdateError;

        /// <summary>
        /// The three steps shown during a firmware load. The loader receives this object, and
        /// RestartTasks resets it before each check, file open or load.
        /// </summary>
        public TasksViewModel Tasks { get; } =
           new TasksViewModel(new[]
           {
                new TaskObject("Буферизация прошивки"),
                new TaskObject("Проверка целостности прошивки"),
                new TaskObject("Копирование страниц во Flash память контроллера")
           });

        private bool _fwLoading;
        private bool _loadFwBtnEnable;
        private double _currTaskProgress;
        /// <summary>
        /// Divisor for CurrentTaskProgress. It starts at 100 and is replaced when the loader
        /// reports its own maximum.
        /// </summary>
        private double _taskProgressMax = 100;
        /// <summary>
        /// Captured on the constructing thread so that background tasks can post log messages and
        /// disconnects back to it. The constructor must therefore run on the UI thread.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        private FirmwareUpdate _availableUpdate;
        private List<FwChange> _changes;

        #endregion CheckForUpdateData

        /// <summary>
        /// Leaves _device, _presenter and every child view model null, so only members that touch
        /// none of them can be used on such an instance.
        /// </summary>
        public DeviceMITANO852UBefore4ViewModel()
        {
        }

        /// <summary>
        /// Builds the child view models from the device's current data in a fixed order. The arrays
        /// are allocated before their Set methods fill them by index, and the key and PGM view
        /// models come after the shared capabilities object exists.
        /// </summary>
        public DeviceMITANO852UBefore4ViewModel(DeviceMITANO852UBefore4 device, View.MITANO852UBefore4Presenter presenter)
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
	        // Dispatcher.CurrentDispatcher returns the dispatcher of the calling thread, which is
	        // why construction on the UI thread matters.
	        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

			// Runs before SetGeneralInfo and reads _device.GeneralInfo, which at this point is
			// still the device's own object, so the state view model and the general view model
			// see the same data.
			SetCurrentState(_device.CurrentState);
            SetGeneralInfo(_device.GeneralInfo);
            SetConnectionProperties(_device.ConnectionProperties);
            // Twelve slots, matching the fixed loop in SetConnectionConfiguration. The array is
            // reused and refilled on every later call.
            ConnectionConfigurations = new ConnectionConfigurationViewModel[12];
            SetConnectionConfiguration(_device.ConnectionConfigurations);
            // Eight slots, filled by SetSensorConfigurations and indexed 0 to 7 by SetSensorValues
            // and by both capability updates.
            SensorConfigurations = new SensorConfigurationViewModel[8];
            SetSensorConfigurations(_device.SensorConfigurations);
            // On this first call it creates Key.Count key view models. Later calls reuse them.
            SetKeysOut();
            // Starts empty. SetArchiveAndNotify replaces it once the archive has been read.
            Archive = new ArchiveItemViewModel[0];
            SetPgmOut(_device.PgmOut1, true);
            SetPgmOut(_device.PgmOut2, false);

            // The whole-device save is enabled while any part is dirty. The page save is enabled
            // only while the current page is dirty.
            SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, arg => IsDirty);
            SavePageToDeviceCommand = new RelayCommand(SavePageToDeviceProc, arg => IsCurrPageDirty);
            // These forward straight to the presenter; true selects the first PGM output and false
            // the second.
            SynchronizeCommand = new RelayCommand(arg => _presenter.SynchronizeTime());
            TestPgm1Command = new RelayCommand(arg => _presenter.TestPgm(true));
            TestPgm2Command = new RelayCommand(arg => _presenter.TestPgm(false));

            // Firmware commands: check online, show the change list, open a local file, load or
            // cancel a load, and save the update file under a chosen name.
            CheckFwUpdates = new RelayCommand(arg => CheckFirmwareUpdate());
            ShowViewChanges = new RelayCommand(arg => ShowViewChangesWindow());
            OpenFwUpdate = new RelayCommand(arg => OpenFwUpdatesFunc());
            UpdateDevice = new RelayCommand(arg => UpdateDeviceFunc());
            SaveDownloadedUpdate = new RelayCommand(arg => SaveDownloadedUpdateFunc());
        }


        /// <summary>
        /// Returns the MAC address as the device's current connection properties hold it.
        /// </summary>
        public byte[] oldMacAddr
        {
            get { return _device.ConnectionProperties.MacAddr; }
        }
        #region Properties

        public GeneralInfoViewModel GeneralInfo { get; private set; }
        public CurrentStateViewModel CurrentState { get; private set; }
        public ConnectionPropertiesViewModel ConnectionProperties { get; private set; }
        public ConnectionConfigurationViewModel[] ConnectionConfigurations { get; private set; }
        public SensorConfigurationViewModel[] SensorConfigurations { get; private set; }
        public ObservableCollection<KeyViewModel> Keys { get; private set; }
        public ArchiveItemViewModel[] Archive { get; private set; }
        public PgmOutViewModel PgmOut1 { get; private set; }
        public PgmOutViewModel PgmOut2 { get; private set; }
        public ICommand SaveToDeviceCommand { get; private set; }
        public ICommand SavePageToDeviceCommand { get; private set; }
        public ICommand SynchronizeCommand { get; private set; }
        public ICommand TestPgm1Command { get; private set; }
        public ICommand TestPgm2Command { get; private set; }

        /// <summary>
        /// Display text of the device type, read through a cast of DeviceInfo to the general device
        /// info type.
        /// </summary>
        public string Type
        {
            get { return ((Mitano.Configuration.Domain.DeviceInfo)_device.DeviceInfo).Type.GetDescription(); }
        }

        /// <summary>
        /// Edited as text, and a change is detected by comparing strings. Typing "05" while the
        /// address is 5 therefore still parses, stores 5, marks the model dirty and notifies. Text
        /// that is not a number from 0 to 255 makes byte.Parse throw and leaves the address
        /// unchanged.
        /// </summary>
        public string NewAddress
        {
            get { return _device.NewAddress.ToString(); }
            set
            {
                if (value == _device.NewAddress.ToString())
                {
                    return;
                }

                _device.NewAddress = byte.Parse(value);
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public string SoftwareRevision
        {
            // Version.ToString(2) keeps only the major and minor parts, so 3.1.5 shows as "3.1".
            get { return ((Mitano.Configuration.Domain.DeviceInfo)_device.DeviceInfo).SoftwareVersion.ToString(2); }
        }

        public Mitano.Configuration.Domain.Rs485DeviceInfo DeviceInfo { get { return _device.DeviceInfo; } }

        /// <summary>
        /// Pass-through to the device. SetArchiveAndNotify uses it to decide the record order.
        /// </summary>
        public int LastRecordIndex { get { return _device.LastRecordIndex; } set { _device.LastRecordIndex = value; } }

        public DateTime ArchiveReadTime { get { return _device.ArchiveReadTime; } set { _device.ArchiveReadTime = value; } }


        public byte[] TriesCountOptions { get { return _triesCountValues; } }
        public byte[] RazdelCountOptions { get { return RazdelCountValues; } }
        public KeyValuePair<ushort, string>[] MinutesToSwitchToPrimaryChannelOptions { get { return _minutesToSwitchToPrimaryChannelValues; } }

        /// <summary>
        /// True when any child view model reports errors. The PGM outputs are checked only when
        /// present.
        /// </summary>
        public override bool HasErrors
        {
            get
            {
                if (GeneralInfo.HasErrors ||
                    ConnectionProperties.HasErrors ||
                    ConnectionConfigurations.Any(cc => cc.HasErrors) ||
                    SensorConfigurations.Any(cc => cc.HasErrors) ||
                    Keys.Any(key => key.HasErrors) ||
                    (PgmOut1 != null && PgmOut1.HasErrors) ||
                    (PgmOut2 != null && PgmOut2.HasErrors))
                {
                    return true;
                }

                return false;
            }
        }
        #endregion // Properties

        /// <summary>
        /// Lets the view model be passed where the domain device is expected. A null view model
        /// converts to null; otherwise the wrapped device instance itself is returned.
        /// </summary>
        public static implicit operator DeviceMITANO852UBefore4(DeviceMITANO852UBefore4ViewModel deviceMITANO852UBefore4ViewModel)
        {
            if (deviceMITANO852UBefore4ViewModel == null)
            {
                return null;
            }

            return deviceMITANO852UBefore4ViewModel._device;
        }
		
		
        /// <summary>
        /// Marks all twelve connection configurations as not used, going through their view models
        /// rather than the domain objects.
        /// </summary>
        public void Clean()
        {
            foreach (ConnectionConfigurationViewModel cc in ConnectionConfigurations)
            {
                cc.ConnectionType = ConnectionType.NotUsed;
            }
        }

        #region FieldsAndProperties
        #region DeviceFields

        /// <summary>
        /// All three device fields share one pattern. An unchanged value is ignored; otherwise the
        /// value is stored on the device, the base dirty flag that IsCurrPageDirty counts under the
        /// General page is set, and the binding is notified.
        /// </summary>
        public ushort UnblockTime
        {
            get { return _device.UnblockTime; }
            set
            {
                if (value == _device.UnblockTime)
                {
                    return;
                }

                _device.UnblockTime = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public ushort BlockTime
        {
            get { return _device.BlockTime; }
            set
            {
                if (value == _device.BlockTime)
                {
                    return;
                }

                _device.BlockTime = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public ushort AlarmCount
        {
            get { return _device.AlarmCount; }
            set
            {
                if (value == _device.AlarmCount)
                {
                    return;
                }

                _device.AlarmCount = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        #endregion // DeviceFields
        #endregion // FieldsAndProperties

        #region DeviceAccess
        /// <summary>
        /// Replaces the device's general info and rebuilds its view model, handing it this
        /// instance. Passing the object that is already wrapped does nothing.
        /// </summary>
        public void SetGeneralInfo(GeneralInfo generalInfo)
        {
            if (generalInfo == null)
            {
                throw new ArgumentNullException("generalInfo");
            }

            // Compares against the domain object behind the current view model through its
            // conversion operator; equal means there is nothing to rebuild.
            if (generalInfo == (GeneralInfo) GeneralInfo)
            {
                return;

            } // if

            _device.GeneralInfo = generalInfo;
            GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);
            OnPropertyChanged("GeneralInfo");
        }

        /// <summary>
        /// Same pattern for the current state. Its view model also reads the device's general info,
        /// so it reflects whichever GeneralInfo the device holds when this runs.
        /// </summary>
        public void SetCurrentState(CurrentState currentState)
        {
            if (currentState == null)
            {
                throw new ArgumentNullException("currentState");
            }

            if (currentState == (CurrentState) CurrentState)
            {
                return;

            } // if

            _device.CurrentState = currentState;
            CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);
            OnPropertyChanged("CurrentState");
        }

        /// <summary>
        /// Replaces the connection properties and rebuilds their view model, with the same early
        /// return when the same object is passed again.
        /// </summary>
        public void SetConnectionProperties(ConnectionProperties connectionProperties)
        {
            if (connectionProperties == null)
            {
                throw new ArgumentNullException("connectionProperties");
            }

            if (connectionProperties == (ConnectionProperties) ConnectionProperties)
            {
                return;
            }

            _device.ConnectionProperties = connectionProperties;

            // Unsubscribes the old view model before replacing it, so only the current one drives
            // ConnectionPropertiesPropertyChanged.
            if (ConnectionProperties != null)
            {
                ConnectionProperties.PropertyChanged -= ConnectionPropertiesPropertyChanged;
            }

            ConnectionProperties = new ConnectionPropertiesViewModel(_device.ConnectionProperties);
            ConnectionProperties.PropertyChanged += ConnectionPropertiesPropertyChanged;
            // The page constant equals the property name, so this notifies the
            // ConnectionProperties binding.
            OnPropertyChanged(ConnectionPropertiesPage);
        }

        /// <summary>
        /// Stores the array on the device and wraps its first twelve entries, giving each wrapper
        /// its index and this instance. An array shorter than twelve throws
        /// IndexOutOfRangeException after the device has already been given it.
        /// </summary>
        public void SetConnectionConfiguration(ConnectionConfiguration[] connectionConfiguration)
        {
            if (connectionConfiguration == null)
            {
                throw new ArgumentNullException("connectionConfiguration");
            }

            _device.ConnectionConfigurations = connectionConfiguration;

            for (int i = 0; i < 12; ++i)
            {
                ConnectionConfigurations[i] = new ConnectionConfigurationViewModel(_device.ConnectionConfigurations[i], i, this);
            }

            OnPropertyChanged(ConnectionConfigurationPage);
        }

        /// <summary>
        /// Same for the sensors: the array is stored on the device and its first eight entries are
        /// wrapped, so a shorter array throws partway through.
        /// </summary>
        public void SetSensorConfigurations(SensorConfiguration[] sensorConfigurations)
        {
            if (sensorConfigurations == null)
            {
                throw new ArgumentNullException("sensorConfigurations");
            }

            _device.SensorConfigurations = sensorConfigurations;

            for (int i = 0; i < 8; ++i)
            {
                SensorConfigurations[i] = new SensorConfigurationViewModel(_device.SensorConfigurations[i]);
            }

            OnPropertyChanged("SensorConfigurations");
        }

        /// <summary>
        /// Pushes live readings into the sensor view models in order. Exactly eight values are
        /// required, and value i goes to sensor i.
        /// </summary>
        public void SetSensorValues(ushort[] values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            if (values.Length != 8)
            {
                throw new ArgumentOutOfRangeException("values");
            }

            // Pairs each value with its position so that it lands on the sensor with the same
            // index.
            foreach (var valueAndIndex in values.Select((v, i) => new {Value = v, Index = i}))
            {
                SensorConfigurations[valueAndIndex.Index].Value = valueAndIndex.Value;
            }
        }

        /// <summary>
        /// Copies every field of the first Key.Count incoming keys into the device's existing key
        /// objects rather than replacing them, so the KeyViewModels built around those objects stay
        /// valid. The keys are then refreshed and the razdel capabilities recomputed. An array with
        /// fewer than Key.Count keys throws IndexOutOfRangeException partway through.
        /// </summary>
        public void SetKeys(Key[] keys)
        {
            if (keys == null)
            {
                throw new ArgumentNullException("keys");
            }
            for(int i = 0;i<Key.Count ;i++)
            {
                _device.Keys[i].Id = keys[i].Id;
                _device.Keys[i].Functions = keys[i].Functions;
                _device.Keys[i].RazdelsEnabled = keys[i].RazdelsEnabled;
                _device.Keys[i].Razdel1 = keys[i].Razdel1;
                _device.Keys[i].Razdel2 = keys[i].Razdel2;
                _device.Keys[i].Razdel3 = keys[i].Razdel3;
                _device.Keys[i].Razdel4 = keys[i].Razdel4;
                _device.Keys[i].Razdel5 = keys[i].Razdel5;
                _device.Keys[i].Razdel6 = keys[i].Razdel6;
                _device.Keys[i].Razdel7 = keys[i].Razdel7;
                _device.Keys[i].Razdel8 = keys[i].Razdel8;                
            }

            NotifyKeysChanged();
            UpdateEventCapsRazdels();
        }

        /// <summary>
        /// Asks every connection configuration to refresh its bound list of connection type
        /// options.
        /// </summary>
        public void UpdateConnectionTypeOptionsBindTarget()
        {
            foreach (ConnectionConfigurationViewModel cc in ConnectionConfigurations)
            {
                cc.UpdateConnectionTypeOptionsBindingTarget();
            }
        }

        /// <summary>
        /// Raises change notifications for every property of every key view model.
        /// </summary>
        public void NotifyKeysChanged()
        {
            foreach (KeyViewModel key in Keys)
            {
                key.NotifyAllChanged();
            }
        }

        /// <summary>
        /// Puts the records written after LastRecordIndex first and the rest after them, then
        /// reverses the whole sequence and numbers it from 1. Example: indices 1 to 5 with
        /// LastRecordIndex 3 give 4,5,1,2,3, which reverses to 3,2,1,5,4, numbered 1 to 5. Union
        /// also drops repeated records.
        /// </summary>
        public void SetArchiveAndNotify(IEnumerable<ArchiveItem> items)
        {
            // Materialised once because the items are enumerated twice below.
            ArchiveItem[] itemsArray = items.ToArray();
            IEnumerable<ArchiveItem> fromPreviousPowers =
                itemsArray.Where(i => i.Index > _device.LastRecordIndex).Union(itemsArray.Where(i => i.Index <= _device.LastRecordIndex));

            Archive = fromPreviousPowers.Reverse().Select((item, ix) => new ArchiveItemViewModel(item, ix + 1)).ToArray();
            OnPropertyChanged(ArchivePage);
        }

        /// <summary>
        /// Scanning is done entirely by the presenter.
        /// </summary>
        public void ScanKey(int index)
        {
            _presenter.ScanKey(index);
        }

        /// <summary>
        /// After the presenter deletes the key, the razdel capabilities and the key view models'
        /// flags are recomputed.
        /// </summary>
        public void DeleteKey(int index)
        {
            _presenter.DeleteKey(index);
            UpdateEventCapsRazdels();
            SetKeysOut();
        }

        /// <summary>
        /// Creates the key view models on first use. On every call it sets each key's razdel flags
        /// from the function stored on the device key.
        /// </summary>
        public void SetKeysOut()
        {
            if (Keys == null)
            {
                Keys = new ObservableCollection<KeyViewModel>();
            }

            for (int number = 0; number < Key.Count; number++)
            {
                // Adds only while the collection is short. After the first call the existing view
                // models are reused, and Keys[number] below refers to the one just checked.
                if (Keys.Count < Key.Count)
                {
                    Keys.Add(new KeyViewModel(_device.Keys[number], number, this, _presenter, _eventCapabilities));
                }

                // An unused key gets its razdels disabled. Its razdel flags are cleared only when
                // every Id byte is 0 or every Id byte is 0xFF, so an unused key with any other Id
                // keeps its razdel choices.
                if (_device.Keys[number].Functions == KeyFunctions.NotUsed)
                {
                    Keys[number].RazdelsEnabled = false;
                    if (_device.Keys[number].Id.Max() == 0 || _device.Keys[number].Id.Min() == 0xFF)
                    {
                        Keys[number].Razdel1 = false;
                        Keys[number].Razdel2 = false;
                        Keys[number].Razdel3 = false;
                        Keys[number].Razdel4 = false;
                        Keys[number].Razdel5 = false;
                        Keys[number].Razdel6 = false;
                        Keys[number].Razdel7 = false;
                        Keys[number].Razdel8 = false;
                    } // end if
                }
                else if (_device.Keys[number].Functions == KeyFunctions.RapidResponseTeamComing)
                {
                    Keys[number].RazdelsEnabled = false;
                    Keys[number].Razdel1 = false;
                    Keys[number].Razdel2 = false;
                    Keys[number].Razdel3 = false;
                    Keys[number].Razdel4 = false;
                    Keys[number].Razdel5 = false;
                    Keys[number].Razdel6 = false;
                    Keys[number].Razdel7 = false;
                    Keys[number].Razdel8 = false;
                }
                else
                {
                    // Any other function enables the razdel choices and keeps their current
                    // values.
                    Keys[number].RazdelsEnabled = true;
                } // end if
            } // end for

            // Notifies the Keys binding, then every property of each key.
            OnPropertyChanged(KeysPage);
            NotifyKeysChanged();
        }


        /// <summary>
        /// Replaces one PGM output: first selects PgmOut1, otherwise PgmOut2. The new view model
        /// shares _eventCapabilities. Passing the object already wrapped for that output does
        /// nothing.
        /// </summary>
        public void SetPgmOut(PgmOut pgmOut, bool first)
        {
            if (pgmOut == null)
            {
                throw new ArgumentNullException("pgmOut");
            }

            if (pgmOut == (PgmOut)(first ? PgmOut1 : PgmOut2))
            {
                return;
            }

            if (first)
            {
                _device.PgmOut1 = pgmOut;
                PgmOut1 = new PgmOutViewModel(pgmOut, _eventCapabilities);
                OnPropertyChanged(PgmOut1Page);
            }
            else
            {
                _device.PgmOut2 = pgmOut;
                PgmOut2 = new PgmOutViewModel(pgmOut, _eventCapabilities);
                OnPropertyChanged(PgmOut2Page);
            }
        }

        /// <summary>
        /// Recomputes which events a PGM output can react to. Zones follow whether each sensor is
        /// monitored, and the tamper and power events follow the general info control flags. Arm,
        /// disarm, forced-disarm and response-team events follow whether any key has that function;
        /// for example, one key set to ArmAndDisarm enables both ArmedEnabled and DisarmedEnabled.
        /// </summary>
        public void UpdateEventCapsDependencies()
        {
            _eventCapabilities.Zone1Enabled = SensorConfigurations[0].IsMonitored;
            _eventCapabilities.Zone2Enabled = SensorConfigurations[1].IsMonitored;
            _eventCapabilities.Zone3Enabled = SensorConfigurations[2].IsMonitored;
            _eventCapabilities.Zone4Enabled = SensorConfigurations[3].IsMonitored;
            _eventCapabilities.Zone5Enabled = SensorConfigurations[4].IsMonitored;
            _eventCapabilities.Zone6Enabled = SensorConfigurations[5].IsMonitored;
            _eventCapabilities.Zone7Enabled = SensorConfigurations[6].IsMonitored;
            _eventCapabilities.Zone8Enabled = SensorConfigurations[7].IsMonitored;
            _eventCapabilities.TamperOpenedEnabled = GeneralInfo.IsCaseOpeningControled;
            _eventCapabilities.Power220FailedEnabled = GeneralInfo.IsSupplyPresenceControled;
            _eventCapabilities.BatteryDischargedEnabled = GeneralInfo.IsSupplyVoltageControled;
            _eventCapabilities.RrtArrivalEnabled = Keys.Any(k => k.Functions == (byte)KeyFunctions.RapidResponseTeamComing);
            _eventCapabilities.ForcedDisarmEnabled = Keys.Any(k => k.Functions == (byte)KeyFunctions.DisarmUnderPressure);
            _eventCapabilities.ArmedEnabled = Keys.Any(k => k.Functions == (byte)KeyFunctions.Arm || k.Functions == (byte)KeyFunctions.ArmAndDisarm);
            _eventCapabilities.DisarmedEnabled = Keys.Any(k => k.Functions == (byte)KeyFunctions.Disarm || k.Functions == (byte)KeyFunctions.ArmAndDisarm);
            // Both PGM pages are notified because their view models read the shared capabilities.
            OnPropertyChanged(PgmOut1Page);
            OnPropertyChanged(PgmOut2Page);
        }

        /// <summary>
        /// Rebuilds the eight razdel flags from scratch. All are cleared, then each razdel with at
        /// least one sensor assigned is enabled. Example: sensors on RazdelType.First and
        /// RazdelName3 leave only Razdel1Enabled and Razdel3Enabled true.
        /// </summary>
        public void UpdateEventCapsRazdels()
        {
            _eventCapabilities.Razdel1Enabled = false;
            _eventCapabilities.Razdel2Enabled = false;
            _eventCapabilities.Razdel3Enabled = false;
            _eventCapabilities.Razdel4Enabled = false;
            _eventCapabilities.Razdel5Enabled = false;
            _eventCapabilities.Razdel6Enabled = false;
            _eventCapabilities.Razdel7Enabled = false;
            _eventCapabilities.Razdel8Enabled = false;
            for (byte i = 0; i < 8; i++)
            {
                // If reading one sensor fails, the error is shown in a message box and the loop
                // continues with the next sensor.
                try
                {
                    if (SensorConfigurations[i].Razdel == RazdelType.First)
                    {
                        _eventCapabilities.Razdel1Enabled = true;
                    }
                    if (SensorConfigurations[i].Razdel == RazdelType.RazdelName2)
                    {
                        _eventCapabilities.Razdel2Enabled = true;
                    }
                    if (SensorConfigurations[i].Razdel == RazdelType.RazdelName3)
                    {
                        _eventCapabilities.Razdel3Enabled = true;
                    }
                    if (SensorConfigurations[i].Razdel == RazdelType.RazdelName4)
                    {
                        _eventCapabilities.Razdel4Enabled = true;
                    }
                    if (SensorConfigurations[i].Razdel == RazdelType.RazdelName5)
                    {
                        _eventCapabilities.Razdel5Enabled = true;
                    }
                    if (SensorConfigurations[i].Razdel == RazdelType.RazdelName6)
                    {
                        _eventCapabilities.Razdel6Enabled = true;
                    }
                    if (SensorConfigurations[i].Razdel == RazdelType.RazdelName7)
                    {
                        _eventCapabilities.Razdel7Enabled = true;
                    }
                    if (SensorConfigurations[i].Razdel == RazdelType.RazdelName8)
                    {
                        _eventCapabilities.Razdel8Enabled = true;
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Ошибка" + ex.ToString());
                }
            }
            // The keys are refreshed so that their razdel state matches the new capabilities.
            SetKeysOut();
            OnPropertyChanged(KeysPage);
        }


        /// <summary>
        /// Writes an output state into the device's PGM object and asks the matching view model to
        /// refresh its displayed value.
        /// </summary>
        public void SetPgmOutValue(bool closed, bool first)
        {
            if (first)
            {
                _device.PgmOut1.Value = closed;
                PgmOut1.UpdateValue();
            }
            else
            {
                _device.PgmOut2.Value = closed;
                PgmOut2.UpdateValue();
            }
        }
        #endregion // DeviceAccess

        #region DataValidation

        /// <summary>
        /// Validation entry point for paths of the form Page or Page.Property. A known prefix
        /// routes to that page's view model, and a bare page name returns the whole page's error. A
        /// name with no known prefix goes to the base class only when it contains no dot. Example:
        /// "PgmOut2.X" asks PgmOut2 for "X", while "Sensors.X" throws because Sensors is not routed
        /// here.
        /// </summary>
        public override string GetError(string propertyName)
        {
            string page = null;

            // An empty or null name throws, so every later branch has text to test.
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }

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
            else if (propertyName.StartsWith(PgmOut2Page))
            {
                page = PgmOut2Page;
                propertyName = GetPropertyAfterPage(propertyName, PgmOut2Page);
            }
            else if (propertyName.IndexOf('.') != -1)
            {
                throw new ArgumentException("Не найдена указанная страница.", "propertyName");
            }

            // No page prefix matched and there is no dot, so the name belongs to this view model's
            // own properties.
            if (page == null)
            {
                return base.GetError(propertyName);
            }

            switch (page)
            {
                case GeneralPage:
                    return propertyName != null ? GeneralInfo.GetError(propertyName) : GeneralInfo.Error;
                case ConnectionPropertiesPage:
                    return propertyName != null ? ConnectionProperties.GetError(propertyName) : ConnectionProperties.Error;
                // Returns the result for the first configuration only. The array is never empty,
                // because ConnectionConfigurations always has twelve slots.
                case ConnectionConfigurationPage:
                    {
                        string[] errors = propertyName == null ? ConnectionConfigurations.Select(cc => cc.Error).ToArray() : ConnectionConfigurations.Select(cc => cc.GetError(propertyName)).ToArray();

                        return errors.Length == 0 ? null : errors[0];
                    }
                // Same rule for keys: the first key's result is returned, and null only when there
                // are no keys.
                case KeysPage:
                    {
                        string[] errors = propertyName == null ? Keys.Select(key => key.Error).ToArray() : Keys.Select(key => key.GetError(propertyName)).ToArray();

                        return errors.Length == 0 ? null : errors[0];
                    }
                case PgmOut1Page:
                    return propertyName != null ? PgmOut1.GetError(propertyName) : PgmOut1.Error;
                case PgmOut2Page:
                    return propertyName != null ? PgmOut2.GetError(propertyName) : PgmOut2.Error;
                // The update page and any unrouted page end in the same exception. Nothing above
                // sets page to CheckForUpdatePage.
                case DeviceMITANO852UBefore4ViewModel.CheckForUpdatePage:
                default:
                    throw new ArgumentException("Неизвестная страница.", "propertyName");
            }
        }

        #endregion // DataValidation

        #region DirtyManagement

        /// <summary>
        /// Combines the base flag with every child view model's flag. The setter only touches the
        /// base flag, which is why the save procedures clear each child separately.
        /// </summary>
        public override bool IsDirty
        {
            get
            {
                if (base.IsDirty)
                {
                    return true;
                }

                if (GeneralInfo.IsDirty)
                {
                    return true;
                }

                if (ConnectionProperties.IsDirty)
                {
                    return true;
                }

                if (ConnectionConfigurations.Any(cc => cc.IsDirty))
                {
                    return true;
                }

                if (SensorConfigurations.Any(sc => sc.IsDirty))
                {
                    return true;
                }

                if (Keys.Any(key => key.IsDirty))
                {
                    return true;
                }

                if (PgmOut1 != null && PgmOut1.IsDirty)
                {
                    return true;
                }

                return PgmOut2 != null && PgmOut2.IsDirty;
            }
            set
            {
                base.IsDirty = value;
            }
        }

        #endregion // DirtyManagement

        #region PageManagement

        /// <summary>
        /// Accepts only the nine page constants; any other value, including null, throws. The
        /// notification is raised because the page save command's enabled state depends on the page
        /// just set.
        /// </summary>
        public void SetCurrentPage(string pageName)
        {
            if (pageName != GeneralPage && pageName != ConnectionPropertiesPage && pageName != ConnectionConfigurationPage && pageName != SensorsPage && pageName != KeysPage && pageName != ArchivePage && pageName != PgmOut1Page && pageName != PgmOut2Page && pageName != CheckForUpdatePage)
            {
                throw new ArgumentException("Неверное значение.", "pageName");
            }

            _currentPageName = pageName;
            OnPropertyChanged("SavePageToDeviceCommand");
        }

        /// <summary>
        /// The per-page dirty check behind the page save command. The General page also counts the
        /// base flag, which NewAddress, the block and alarm settings and RazdelsEnabledToUse set.
        /// The Archive and update pages have nothing to save, so the command stays disabled there.
        /// </summary>
        private bool IsCurrPageDirty
        {
            get
            {
                if (_currentPageName == null)
                {
                    return false;
                }

                switch (_currentPageName)
                {
                    case GeneralPage:
                        return base.IsDirty || GeneralInfo.IsDirty;
                    case ConnectionPropertiesPage:
                        return ConnectionProperties.IsDirty;
                    case ConnectionConfigurationPage:
                        return ConnectionConfigurations.Any(cc => cc.IsDirty);
                    case SensorsPage:
                        return SensorConfigurations.Any(sc => sc.IsDirty);
                    case KeysPage:
                        return Keys.Any(key => key.IsDirty);
                    case ArchivePage:
                        return false;
                    case PgmOut1Page:
                        return PgmOut1 != null && PgmOut1.IsDirty;
                    case PgmOut2Page:
                        return PgmOut2 != null && PgmOut2.IsDirty;
	                case CheckForUpdatePage:
		                return false;
                    default: throw new InvalidOperationException("Неизвестная страница");
                }
            }
        }

        #endregion // PageManagement

        /// <summary>
        /// Reacts only to the seven channel-usage flags. A change to any of them can alter which
        /// connection types apply, so every configuration refreshes its bound connection type.
        /// </summary>
        private void ConnectionPropertiesPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "UseSim1":
                case "UseSim2":
                case "UsePrimaryServer":
                case "UseBackupServer":
                case "UsePrimaryCsd":
                case "UseBackupCsd":
                case "UseEthernet":
                    foreach (ConnectionConfigurationViewModel cc in ConnectionConfigurations)
                    {
                        cc.UpdateConnectionTypeBindingTarget();
                    }
                    break;
            }
        }

        /// <summary>
        /// Splits a validation path after its page prefix. Example: with page "Keys", "Keys.Id"
        /// gives "Id", "Keys" alone gives null for the whole page, and "KeysX" throws because the
        /// character after the prefix is not a dot. The caller has already matched the prefix, so
        /// for a longer name the index page.Length exists.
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
        /// Saves everything through the presenter. On failure every dirty flag stays set so the
        /// save can be retried. On success the base flag and each child's flag are cleared, because
        /// the IsDirty setter alone clears only the base.
        /// </summary>
        private void SaveToDeviceProc(object arg)
        {

            if (!_presenter.SaveToDevice())
            {
                return;
            }

            // сбросить признак 'изменён'
            IsDirty = false;
            GeneralInfo.IsDirty = false;
            ConnectionProperties.IsDirty = false;

            foreach (ConnectionConfigurationViewModel cc in ConnectionConfigurations)
            {
                cc.IsDirty = false;
            }

            foreach (SensorConfigurationViewModel sc in SensorConfigurations)
            {
                sc.IsDirty = false;
            }

            foreach (KeyViewModel key in Keys)
            {
                key.IsDirty = false;
            }

            if (PgmOut1 != null)
            {
                PgmOut1.IsDirty = false;
            }

            if (PgmOut2 != null)
            {
                PgmOut2.IsDirty = false;
            }
        }

        /// <summary>
        /// Saves only the current page. On the connection configurations page, the connection
        /// properties are written and marked clean first, then the configurations are written. If
        /// that second write fails, the properties stay clean and the configurations stay dirty.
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

                    IsDirty = false;
                    GeneralInfo.IsDirty = false;
                    break;
                case ConnectionPropertiesPage:
                case ConnectionConfigurationPage:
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

                        foreach (ConnectionConfigurationViewModel cc in ConnectionConfigurations)
                        {
                            cc.IsDirty = false;
                        }
                    }
                    break;
                case SensorsPage:
                    if (!_presenter.SaveSensorsToDevice())
                    {
                        return;
                    }

                    foreach (SensorConfigurationViewModel sc in SensorConfigurations)
                    {
                        sc.IsDirty = false;
                    }
                    break;
                case KeysPage:
                    if (!_presenter.SaveKeysToDevice())
                    {
                        return;
                    }

                    foreach (KeyViewModel k in Keys)
                    {
                        k.IsDirty = false;
                    }
                    break;
                case PgmOut1Page:
                    // A missing PGM output is skipped without contacting the device.
                    if (PgmOut1 != null)
                    {
                        if (!_presenter.SavePgmOutToDevice(true))
                        {
                            return;
                        }

                        PgmOut1.IsDirty = false;
                    } // if
                    break;
                case PgmOut2Page:
                    if (PgmOut2 != null)
                    {
                        if (!_presenter.SavePgmOutToDevice(false))
                        {
                            return;
                        }

                        PgmOut2.IsDirty = false;
                    }
                    break;
                // Archive and CheckForUpdate have no case here, but the command cannot run on them
                // because IsCurrPageDirty returns false for both.
                default:
                    throw new InvalidOperationException("Неизвестная страница");
            }
        }

        /// <summary>
        /// These three forward changes in the general settings to the current state view model, so
        /// the displayed state follows them.
        /// </summary>
        public void IsSupplyPresenceControledChanged()
        {
            CurrentState.IsSupplyPresenceControlledChanged(GeneralInfo.IsSupplyPresenceControled);
        }

        public void IsCaseOpeningControledChanged()
        {
            CurrentState.CaseOpeningControledChanged();
        }

        public void DischargeVoltageChanged(float dischargeVoltage)
        {
            CurrentState.DischargeVoltageChanged(dischargeVoltage);
        }

	    /// <summary>
	    /// Shows the enabled-razdel bit mask as a count. The getter counts set bits, so mask 7
	    /// (binary 111) gives 3. The setter turns a count n from 1 to 8 into the n lowest bits, (1
	    /// &lt;&lt; n) - 1, so 4 becomes 15. Any other value is ignored and the model is not marked
	    /// dirty.
	    /// </summary>
	    public byte RazdelsEnabledToUse
	    {
		    get
		    {
			    byte mask = _device.RazdelsEnabledToUse;
			    byte count = 0;
			    while (mask != 0)
			    {
				    // Adds the lowest bit and shifts it out; the loop stops once no set bits
				    // remain.
				    count += (byte)(mask & 1);
				    mask >>= 1;
			    }
			    return count;
		    }
		    set
		    {
			    switch (value)
			    {
					case 1:
				        _device.RazdelsEnabledToUse = 1;
				        break;
					case 2:
						_device.RazdelsEnabledToUse = 3;
						break;
					case 3:
						_device.RazdelsEnabledToUse = 7;
						break;
					case 4:
						_device.RazdelsEnabledToUse = 15;
						break;
					case 5:
						_device.RazdelsEnabledToUse = 31;
						break;
					case 6:
						_device.RazdelsEnabledToUse = 63;
						break;
					case 7:
						_device.RazdelsEnabledToUse = 127;
						break;
					case 8:
						_device.RazdelsEnabledToUse = 255;
						break;
					default:
						return;
				}
			    IsDirty = true;
		    }
	    }

		#region CheckForUpdateVars
		public ICommand CheckFwUpdates { get; private set; }
        public ICommand ShowViewChanges { get; private set; }
        public ICommand OpenFwUpdate { get; private set; }
        public ICommand UpdateDevice { get; private set; }
        public ICommand SaveDownloadedUpdate { get; private set; }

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
	            OnPropertyChanged();
	        }
	    }

	    /// <summary>
	    /// Also sets LoadFwBtnEnable to the same value, so a found update enables loading and a
	    /// reset disables it.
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
		        OnPropertyChanged();
		    }
	    }

        /// <summary>
        /// Also notifies CheckUpdateStatusVisible, which is derived from the length of this text.
        /// </summary>
        public string CheckUpdateStatus
        {
            get { return _checkUpdateStatus; }
            set
            {
                if (_checkUpdateStatus == value)
                {
                    return;
                }

                _checkUpdateStatus = value;
                OnPropertyChanged();
                OnPropertyChanged("CheckUpdateStatusVisible");
            }
        }

        public bool CheckUpdateStatusVisible { get { return CheckUpdateStatus.Length > 0; } }

        /// <summary>
        /// Unlike the setters above, these notify even when the value is unchanged.
        /// </summary>
        public bool CheckUpdateError
        {
            get { return _checkUpdateError; }
            set
            {
                _checkUpdateError = value; 
                OnPropertyChanged();
            }
        }

	    public bool FwLoading
	    {
		    get { return _fwLoading; }
	        set
	        {
	            _fwLoading = value;
	            OnPropertyChanged();
	        }
	    }

        public bool LoadFwBtnEnable
        {
            get { return _loadFwBtnEnable; }
            set
            {
                _loadFwBtnEnable = value;
                OnPropertyChanged();
            }
        }

	    /// <summary>
	    /// The percentage shown to the user, computed in CurrentLoader_ShowTaskProgress.
	    /// </summary>
	    public double CurrentTaskProgress
	    {
		    get { return _currTaskProgress; }
	        set
	        {
	            _currTaskProgress = value;
	            OnPropertyChanged();
	        }
	    }

	    public double TaskProgressMax
	    {
		    get { return _taskProgressMax; }
	        set
	        {
	            _taskProgressMax = value;
	            OnPropertyChanged();
	        }
	    }

        /// <summary>
        /// Set only while a load runs. UpdateDeviceFunc reads it to cancel and clears it when the
        /// load ends.
        /// </summary>
        private FirmwareLoader CurrentLoader { get; set; }

        /// <summary>
        /// The setter is private, so only the check, file open and load code here replace the
        /// update.
        /// </summary>
        public FirmwareUpdate AvailableUpdate
        {
			get { return _availableUpdate; }
      		private set
		    {
		        _availableUpdate = value;
		        OnPropertyChanged();
		    }
	    }

        public List<FwChange> Changes
        {
			get { return _changes; }
        	private set
		    {
		        _changes = value;
		        OnPropertyChanged();
		    }
	    }

		/// <summary>
		/// Resets the update state on the calling thread. A background task then downloads the
		/// update index for this device type and collects every listed update. If the newest one is
		/// later than the device's software version, it is downloaded, decrypted into XML, and its
		/// options and change list are read. UpdateAvailable, which enables loading, turns true
		/// only after all of that succeeds.
		/// </summary>
		private void CheckFirmwareUpdate()
        {
            FwUpdatesChecking = true;
            UpdateAvailable = false;
            AvailableUpdate = null;
            CurrentTaskProgress = 0;
            Tasks.RestartTasks();
            SetUpdateStatus("", false);

            Task.Factory.StartNew(() =>
            {
                LogMessage("Проверка наличия обновлений...");

                // The server is queried with the numeric value of the device type, not its
                // description.
                string devType = ((int)((Mitano.Configuration.Domain.DeviceInfo)_device.DeviceInfo).Type).ToString();
                var urlString = Telmevio.Mitano.Configuration.Updates.UpdateServer.Address("http://updates.example/index.php?device_type=") + devType;

                // The client uses no proxy. Setting WebRequest.DefaultWebProxy affects every later
                // request in the process, not only this client.
                var wc = new WebClient { Proxy = null };
                WebRequest.DefaultWebProxy = null;
                byte[] buf;
                try
                {
                    // Any failure downloading the index ends the check with an error status;
                    // nothing has been written to disk yet.
                    buf = wc.DownloadData(urlString);
                }
                catch (Exception)
                {
                    LogMessage("Ошибка при проверке обновлений. Проверьте подключение к интернету. ", Colors.Red);
                    SetUpdateStatus("Ошибка при проверке обновлений. Проверьте подключение к интернету.", true);
                    FwUpdatesChecking = false;
                    return;
                }
                var updates = new List<FirmwareUpdate>();
                try
                {
                // Reads the index as a stream of nodes. Each element named device supplies a name,
                // and each update element directly after it becomes a FirmwareUpdate with that
                // name. An update whose version fails to parse is skipped, and the finally still
                // advances the reader so the loop moves past it.
                System.Xml.XmlReader r = System.Xml.XmlReader.Create(new System.IO.MemoryStream(buf));

                while (!r.EOF)
                {
                    if (r.Name == "device")
                    {
                        string deviceName;
                        try
                        {
                            deviceName = r.GetAttribute("name");
                        }
                        catch (Exception)
                        {
                            // A device element whose name cannot be read is stepped past.
                            r.Read();
                            continue;
                        }
                        r.Read();

                        while (r.Name == "update")
                        {
                            var update = new FirmwareUpdate { DeviceName = deviceName };
                            try
                            {
                                update.Version = Version.Parse(r.GetAttribute("version"));
                                update.Path = r.GetAttribute("path");
                                updates.Add(update);
                            }
                            catch (Exception)
                            {
                            }
                            finally
                            {
                                r.Read();
                            }
                        }
                    }
                    else
                    {
                        r.Read();
                    }
                }
                }
                catch (Exception ex)
                {
                    // Any other failure while reading the index ends the check with an error
                    // status.
                    LogMessage("Ошибка при проверке обновлений. " + ex.Message, Colors.Red);
                    SetUpdateStatus("Ошибка при проверке обновлений.", true);
                    FwUpdatesChecking = false;
                    return;
                }

                try
                {
                    // After sorting, the last entry is the newest. An empty list gives null, which
                    // is reported as no update found.
                    updates.Sort();

                    FirmwareUpdate lastUpdate = updates.LastOrDefault();

                    if (lastUpdate != null && lastUpdate.FwVersion > ((Mitano.Configuration.Domain.DeviceInfo)_device.DeviceInfo).SoftwareVersion)
                    {
                        UpdateAvailable = false;
                        var message = "Найдено обновление " + ((Mitano.Configuration.Domain.DeviceInfo)_device.DeviceInfo).Type.GetDescription()  + " v." + lastUpdate.Version;
                        LogMessage(message);
                        SetUpdateStatus(message, false);

                        // The file goes into a folder under the application directory named after
                        // the device type description, created if missing. DownloadFile overwrites
                        // a file of the same name.
                        var dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmaweUpdates", ((Mitano.Configuration.Domain.DeviceInfo)_device.DeviceInfo).Type.GetDescription());
                        System.IO.Directory.CreateDirectory(dir);
                        var savedFile = System.IO.Path.Combine(dir, lastUpdate.GetFileName());

                        LogMessage("Загрузка....");

                        try
                        {
                            wc.DownloadFile(lastUpdate.Path, savedFile);
                        }
                        catch (Exception ex)
                        {
                            // A failed file download is logged and the task returns without
                            // setting an error status; the finally below still clears the checking
                            // flag.
                            LogMessage("Ошибка при загрузке обновлений. " + ex.Message, Colors.Red);
                            FwUpdatesChecking = false;
                            return;
                        }


                        AvailableUpdate = new FirmwareUpdate();

                        // The downloaded entry becomes the available update and records where it
                        // was saved, so SaveDownloadedUpdateFunc can copy the file instead of
                        // downloading it again.
                        lastUpdate.LocalPath = savedFile;
                        lastUpdate.Downloaded = true;
                        AvailableUpdate = lastUpdate;
                        byte[] result = System.IO.File.ReadAllBytes(savedFile);
                        // The file is decrypted into an XML string and loaded into XmlData, then
                        // ReadOptions reads the update's settings from it.
                        AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(result, null, null));
                        AvailableUpdate.ReadOptions();

                        // Change entries are numbered from 1 in document order. An entry missing
                        // its Name attribute or its child is skipped and takes no number, so with
                        // three entries and the second malformed, the numbers are 1 and 2.
                        Changes = new List<FwChange>();
                        var xmlChanges = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                        int i = 1;
                        try
                        {
                            foreach (System.Xml.XmlNode item in xmlChanges)
                            {
                                FwChange ch = new FwChange();
                                try
                                {
                                    ch.Name = item.Attributes.GetNamedItem("Name").Value;
                                    ch.Description = item.FirstChild.InnerText;
                                    ch.Num = i++;
                                    Changes.Add(ch);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // Raised again because the items were added after the setter had already
                        // notified.
                        OnPropertyChanged("Changes");

                        LogMessage("Загрузка успешно завершена");
                        UpdateAvailable = true;
                    }
                    else
                    {
                        LogMessage("Обновлений не найдено", Colors.Blue);
                        SetUpdateStatus("Обновлений не найдено", false);
                    }
                }
                catch (Exception ex)
                {
                    // Failures at this stage are logged and rethrown into the background task,
                    // which nothing here waits on.
                    LogMessage("Произошла ошибка. " + ex.Message);
                    throw;
                }
                finally
                {
                    // Runs on every path through this block, including the early return after a
                    // failed download, so the checking flag clears.
                    FwUpdatesChecking = false;
                    OnPropertyChanged("AvailableUpdate");
                }
            });
        }

        /// <summary>
        /// Loads an update from a local file the user picks, on the UI thread. It runs the same
        /// decrypt, option and change-list steps as the online check but records no download path.
        /// Failures are only logged, and UpdateAvailable stays false.
        /// </summary>
        private void OpenFwUpdatesFunc()
        {
            SetUpdateStatus("", false);
            OpenFileDialog dlg = new OpenFileDialog { Filter = "Файлы обновлений прошивки|*.ifw" };

            if (dlg.ShowDialog() == true)
            {
                UpdateAvailable = false;
                FwUpdatesChecking = true;
                AvailableUpdate = null;
                Tasks.RestartTasks();
                CurrentTaskProgress = 0;

                LogMessage("Чтение файла обновлений " + dlg.FileName);

                try
                {
                    AvailableUpdate = new FirmwareUpdate();

                    AvailableUpdate.LocalPath = dlg.FileName;
                    byte[] result = System.IO.File.ReadAllBytes(AvailableUpdate.LocalPath);
                    AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(result, null, null));
                    AvailableUpdate.ReadOptions();


                    Changes = new List<FwChange>();
                    var xmlChanges = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                    int i = 1;
                    foreach (System.Xml.XmlNode item in xmlChanges)
                    {
                        FwChange ch = new FwChange();
                        try
                        {
                            ch.Name = item.Attributes.GetNamedItem("Name").Value;
                            ch.Description = item.FirstChild.InnerText;
                            ch.Num = i++;
                            Changes.Add(ch);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    OnPropertyChanged("Changes");

                    LogMessage("Чтение файла обновлений успешно завершено");
                    UpdateAvailable = true;
                }
                catch (Exception ex)
                {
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
        /// Rebuilds the change list from the loaded update's XML each time and shows it. The local
        /// list hides the Changes property of the same name.
        /// </summary>
        private void ShowViewChangesWindow()
        {
            List<FwChange> Changes = new List<FwChange>();
            var xmlChanges = AvailableUpdate.XmlData.GetElementsByTagName("Change");
            int i = 1;
            foreach (System.Xml.XmlNode item in xmlChanges)
            {
                FwChange ch = new FwChange();
                try
                {
                    ch.Name = item.Attributes.GetNamedItem("Name").Value;
                    ch.Description = item.FirstChild.InnerText;
                    ch.Num = i++;
                    Changes.Add(ch);
                }
                catch (Exception)
                {
                }
            }
            ChangesAddWindow.Show(Changes);
        }

        /// <summary>
        /// Works as both load and cancel: while a load runs, a second call asks the current loader
        /// to stop and returns. Otherwise the channel and address are read on the UI thread, and a
        /// new loader is wired to the progress handlers. The firmware is then written on a
        /// background task.
        /// </summary>
        private void UpdateDeviceFunc()
        {
            if (FwLoading)
            {
                var loader = CurrentLoader;
                if (loader != null)
                    loader.CancelFillFirmware = true;
                return;
            }

            var updateChannel = _presenter.Channel;
            byte updateAddrs = _device.DeviceInfo.Address;
            Tasks.RestartTasks();
            FwLoading = true;
            CurrentLoader = new FirmwareLoader(updateAddrs);
            CurrentLoader.LoadedToDevice += Loader_LoadedToDevice;
            CurrentLoader.ShowTaskProgress += CurrentLoader_ShowTaskProgress;
            CurrentLoader.SetMaxTaskProgress += CurrentLoader_SetMaxTaskProgress;

            Task.Factory.StartNew(() =>
            {
                // FillFirmware has three outcomes. True leads to a disconnect with
                // RestartDeviceException, and null leads to one with CloseViewException. False, or
                // an exception, leaves the connection as it is.
                bool? result = false;

                try
                {
                    result = CurrentLoader.FillFirmware(AvailableUpdate, updateChannel, Tasks, LogMessage,
                        str =>
                        {
                            // Errors reported by the loader are logged in red and also shown in a
                            // message box from this task.
                            LogMessage(str, Colors.Red);
                            System.Windows.MessageBox.Show(str, "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        }, false);

                }
                catch (Exception ex)
                {
                    LogMessage("Произошла неустранимая ошибка. " + ex.Message, Colors.Red);
                }

                // Clears the loader and re-enables the button whatever the outcome. This follows
                // any disable made earlier by Loader_LoadedToDevice.
                CurrentLoader = null;
                FwLoading = false;
                LoadFwBtnEnable = true;

                

                if (result.HasValue && result.Value == true)
                {
                    // The disconnect is posted to the UI dispatcher rather than run on this task's
                    // thread.
                    _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => _presenter.DeviceHost.Disconnect(_device.DeviceInfo, updateChannel, new RestartDeviceException())));
                }
                else if (!result.HasValue)
                {
                    _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => _presenter.DeviceHost.Disconnect(_device.DeviceInfo, updateChannel, new CloseViewException())));
                }
            });
        }

        /// <summary>
        /// Saves the current update under a name the user chooses. On a background task, the local
        /// copy is copied over the target if it still exists; otherwise the file is downloaded
        /// again from its server path.
        /// </summary>
        private void SaveDownloadedUpdateFunc()
        {
            var saveDlg = new System.Windows.Forms.SaveFileDialog
            {
                FileName = AvailableUpdate.GetFileName(),
                AddExtension = true,
                DefaultExt = ".ifw",
                Filter = "|*.ifw",
                OverwritePrompt = true

            };

            if (saveDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Task.Factory.StartNew(() =>
                {
                    LogMessage("Сохранение файла в " + saveDlg.FileName);
                    if (System.IO.File.Exists(AvailableUpdate.LocalPath))
                    {
                        System.IO.File.Copy(AvailableUpdate.LocalPath, saveDlg.FileName, true);
                    }
                    else
                    {
                        var wc = new WebClient();
                        try
                        {
                            wc.DownloadFile(AvailableUpdate.Path, saveDlg.FileName);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Ошибка при загрузке файла. " + ex.Message, Colors.Red);
                            return;
                        }
                    }
                    LogMessage("Сохранение успешно завершено");
                });
            }
        }

        /// <summary>
        /// Logs through the host on the dispatcher captured in the constructor. Whatever thread
        /// calls it, the message is posted there, and this method returns without waiting.
        /// </summary>
        private void LogMessage(string message)
        {
            var dsp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            if (dsp != _dispatcher)
                dsp = _dispatcher;

            dsp.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, 
                new Action(() => _presenter.DeviceHost.Host.LogMessage(message)));
        }

        /// <summary>
        /// Coloured variant of the same method, with the same posting to the constructor's
        /// dispatcher.
        /// </summary>
        private void LogMessage(string message, Color color)
        {
            var dsp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            if (dsp != _dispatcher)
                dsp = _dispatcher;

            dsp.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => _presenter.DeviceHost.Host.LogMessage(message, color))); 
        }

        /// <summary>
        /// Sets the text and the error flag together, so the view shows them as one status.
        /// </summary>
        private void SetUpdateStatus(string status, bool error)
        {
            CheckUpdateStatus = status;
            CheckUpdateError = error;
        }

	    /// <summary>
	    /// Updates the divisor that later progress reports are scaled against.
	    /// </summary>
	    private void CurrentLoader_SetMaxTaskProgress(int maxValue)
	    {
		    TaskProgressMax = maxValue;
	    }

	    private void CurrentLoader_ShowTaskProgress(int progress)
	    {
		    // Turns a raw loader count into a percentage of the last reported maximum. Example: a
		    // maximum of 200 and progress of 50 give 25.
		    CurrentTaskProgress = ((double) progress / TaskProgressMax)*100;
	    }

	    /// <summary>
	    /// Disables the load button once the loader signals the image has reached the device.
	    /// UpdateDeviceFunc re-enables it when its task finishes.
	    /// </summary>
	    private void Loader_LoadedToDevice()
	    {
		    LoadFwBtnEnable = false;
	    }
	    #endregion CheckForUpdateVars
	}
}
