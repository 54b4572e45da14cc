/*
 * Backs a WPF configuration screen for one device. It wraps a domain device object and exposes its
 * settings page by page through child view models, and it forwards device operations such as
 * saving, key scanning, time sync and output tests to the presenter. Setters write straight into
 * the domain object and raise a base dirty flag, while IsDirty, HasErrors and GetError combine
 * that flag with the child view models. The page chosen by SetCurrentPage decides what the
 * per-page save command checks and sends. One shared EventCapabilities object is recomputed from
 * sensors, general settings and key functions, and is handed to the key and output view models. A
 * second part checks for, downloads, opens, saves and flashes firmware updates on background
 * tasks, posting log lines back through the dispatcher captured in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Mitano.Enums.Devices;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.Updates;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano850Rs.Configuration.Domain;
using Telmevio.Mitano850Rs.Configuration.View;

namespace Telmevio.Mitano850Rs.Configuration.ViewModel
{
    public class DeviceMITANO850RsViewModel : ViewModelBase
    {
        /// <summary>
        /// The domain object that every setter writes to and that the explicit conversion hands
        /// back; the child view models are built around its members.
        /// </summary>
        private readonly Domain.DeviceMITANO850Rs _device;
        /// <summary>
        /// Does the device I/O for this view model: full and per-page saves, key scan and delete,
        /// time sync, output tests, keep-alive control, the communication channel and the host log.
        /// </summary>
        private readonly IISTOK850RsPresenter _presenter;
        
        /// <summary>
        /// Page names are used both for validation paths ("Page.Property") and as change
        /// notifications; "Keys", "Archive", "PgmOut1" and "PgmOut2" equal property names of this
        /// class, so OnPropertyChanged(KeysPage) and similar calls refresh those bindings.
        /// </summary>
        public const string GeneralPage = "General";
        public const string SensorsPage = "Sensors";
        public const string KeysPage = "Keys";
        public const string ArchivePage = "Archive";
        public const string PgmOut1Page = "PgmOut1";
        public const string PgmOut2Page = "PgmOut2";
        public const string CheckForUpdatePage = "CheckForUpdate";


        /// <summary>
        /// Stays null until SetCurrentPage is first called; while it is null IsCurrPageDirty
        /// returns false, so the per-page save command cannot run.
        /// </summary>
        private string _currentPageName;

        /// <summary>
        /// Choices 1 through 10 as bytes for the tries count; RazdelCountValues below likewise
        /// holds 1 through 8.
        /// </summary>
        private static readonly byte[] _triesCountValues = Enumerable.Range(1, 10).Select(v => (byte)v).ToArray();
        public static readonly byte[] RazdelCountValues = Enumerable.Range(1, 8).Select(v => (byte)v).ToArray();
        /// <summary>
        /// Choices for the delay before switching back to the primary channel: the key is a number
        /// of minutes and the value is the label shown. The steps are 5 minutes up to 20, then 10
        /// minutes up to 180, 30 up to 420, 60 up to 600 and 120 up to 1440, one day.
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
            new KeyValuePair<ushort, string> (80, "1 час 20 мин"),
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
        /// Both arguments are required. The order of the body matters: the dispatcher is captured
        /// before any log call can need it, and general info is wrapped before commands or
        /// capability updates read GeneralInfo. SetKeysOut can already use _eventCapabilities
        /// because field initializers run before the constructor body.
        /// </summary>
        public DeviceMITANO850RsViewModel(Domain.DeviceMITANO850Rs device, IISTOK850RsPresenter presenter)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (presenter == null)
                throw new ArgumentNullException(nameof(presenter));

            _device = device;
            _presenter = presenter;
            _dispatcher = Dispatcher.CurrentDispatcher;

            SetCurrentState(_device.CurrentState);
            SetGeneralInfo(_device.GeneralInfo);
            SensorConfigurationsViewModel = new SensorsConfigurationsViewModel(_device.SensorsInfo);
            SetSensorConfigurations(_device.SensorsInfo);
            SetKeysOut();
            Archive = new ArchiveItemViewModel[0];

            // The full save is enabled whenever anything is dirty. The page save asks
            // IsCurrPageDirty, so it depends on the page last given to SetCurrentPage.
            SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, arg => IsDirty);
            SavePageToDeviceCommand = new RelayCommand(SavePageToDeviceProc, arg => IsCurrPageDirty);
            SynchronizeCommand = new RelayCommand(arg => _presenter.SynchronizeTime());
            // The test commands are created before the SetPgmOut calls below because each
            // PgmOutViewModel receives its slot's test command; calling SetPgmOut earlier would
            // hand it null.
            TestPgm1Command = new RelayCommand(arg => _presenter.TestPgm(true));
            TestPgm2Command = new RelayCommand(arg => _presenter.TestPgm(false));
            SetPgmOut(_device.PgmOut1, true);
            SetPgmOut(_device.PgmOut2, false);

            //Обновление ПО
            CheckFwUpdates = 
                new RelayCommand(
                    arg =>
                    {
                        CheckFirmwareUpdate();
                    }
                );

            ShowViewChanges = 
                new RelayCommand(
                    arg =>
                    {
                        ShowViewChangesWindow();
                    }
                );

            OpenFwUpdate =
                new RelayCommand(
                    arg =>
                    {
                        OpenFwUpdatesFunc();
                    }
                );

            // The same command starts flashing and, while a load is running, requests its
            // cancellation; see UpdateDeviceFunc.
            UpdateDevice =
                new RelayCommand(
                    arg =>
                    {
                        UpdateDeviceFunc();
                    }
                );

            SaveDownloadedUpdate =
                new RelayCommand(arg =>
                {
                    SaveDownloadedUpdateFunc();
                });
        }

        #region Properties

        public GeneralInfoViewModel GeneralInfo { get; private set; }

        public CurrentStateViewModel CurrentState { get; private set; }

        public SensorsConfigurationsViewModel SensorConfigurationsViewModel { get; private set; }
        
        public ObservableCollection<KeyViewModel> Keys { get; private set; }
        
        public ArchiveItemViewModel[] Archive { get; private set; }
        
        public PgmOutViewModel PgmOut1 { get; private set; }
        
        public PgmOutViewModel PgmOut2 { get; private set; }

        public ICommand SaveToDeviceCommand { get; private set; }

        public ICommand SavePageToDeviceCommand { get; private set; }

        public ICommand SynchronizeCommand { get; private set; }
        public ICommand TestPgm1Command { get; private set; }
        public ICommand TestPgm2Command { get; private set; }

        public string Type => DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type);

        /// <summary>
        /// Exposed as a string for a text binding. The check compares text with the decimal form of
        /// the current byte. byte.Parse throws FormatException for non-digits and OverflowException
        /// outside 0–255 (for example "256"), and in either case the domain value and the dirty
        /// flag stay unchanged.
        /// </summary>
        public string NewAddress
        {
            get => _device.NewAddress.ToString();
            set
            {
                if (value == _device.NewAddress.ToString())
                    return;
                _device.NewAddress = byte.Parse(value);
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public string SoftwareRevision => _device.DeviceInfo.SoftwareVersion.ToString(2);

        public byte[] TriesCountOptions => _triesCountValues;
        public byte[] RazdelCountOptions => RazdelCountValues;
        public KeyValuePair<ushort, string>[] MinutesToSwitchToPrimaryChannelOptions => _minutesToSwitchToPrimaryChannelValues;

        /// <summary>
        /// Any child with errors makes the whole device invalid. The two outputs are null-checked
        /// and count as error-free when missing, whereas GeneralInfo, the sensor list and Keys must
        /// already exist.
        /// </summary>
        public override bool HasErrors =>
            GeneralInfo.HasErrors ||
            SensorConfigurationsViewModel.SensorConfigurations.Any(cc => cc.HasErrors) ||
            Keys.Any(key => key.HasErrors) ||
            PgmOut1?.HasErrors == true ||
            PgmOut2?.HasErrors == true;

        #endregion

        /// <summary>
        /// Returns the very domain instance this view model edits, not a new object, and null for a
        /// null view model.
        /// </summary>
        public static explicit operator Domain.DeviceMITANO850Rs(DeviceMITANO850RsViewModel deviceMITANO850RsViewModel)
        {
            if (deviceMITANO850RsViewModel == null)
                return null;
            return deviceMITANO850RsViewModel._device;
        }
        public void Clean()
        {
        }

        #region General page
        /// <summary>
        /// The top-level General settings share one pattern: ignore an unchanged value, write into
        /// the domain object, set the base dirty flag (which IsCurrPageDirty counts for the General
        /// page) and notify.
        /// </summary>
        public ushort UnblockTime
        {
            get => _device.UnblockTime;
            set
            {
                if (value == _device.UnblockTime)
                    return;
                _device.UnblockTime = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public ushort BlockTime
        {
            get => _device.BlockTime;
            set
            {
                if (value == _device.BlockTime)
                    return;
                _device.BlockTime = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public ushort AlarmCount
        {
            get => _device.AlarmCount;
            set
            {
                if (value == _device.AlarmCount)
                    return;
                _device.AlarmCount = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Replaces the domain general info and wraps it in a new view model that gets this
        /// instance as its parent. The reference check against the object behind the current
        /// wrapper skips both the rebuild and the notification when the same instance is passed
        /// again.
        /// </summary>
        public void SetGeneralInfo(GeneralInfo generalInfo)
        {
            if (generalInfo == null)
                throw new ArgumentNullException(nameof(generalInfo));
            if ((object)generalInfo == (object)(Domain.GeneralInfo)GeneralInfo)
                return;

            _device.GeneralInfo = generalInfo;
            GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);
            OnPropertyChanged(nameof(GeneralInfo));
        }

        /// <summary>
        /// Same replace-and-wrap pattern as SetGeneralInfo. The state wrapper also receives the
        /// domain general info object current at this moment, and a later SetGeneralInfo does not
        /// rebuild this wrapper.
        /// </summary>
        public void SetCurrentState(CurrentState currentState)
        {

            if (currentState == null)
                throw new ArgumentNullException(nameof(currentState));
            if ((object)currentState == (object)(Domain.CurrentState)CurrentState)
                return;

            _device.CurrentState = currentState;
            CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);
            OnPropertyChanged(nameof(CurrentState));
        }
        #endregion
        
        #region Sensors page

        /// <summary>
        /// Unlike SetGeneralInfo, there is no identity check here, so every call replaces the
        /// sensor wrapper and raises the notification.
        /// </summary>
        public void SetSensorConfigurations(SensorsGeneralInfo sensorConfigurations)
        {
            if (sensorConfigurations == null)
                throw new ArgumentNullException(nameof(sensorConfigurations));
            _device.SensorsInfo = sensorConfigurations;
            SensorConfigurationsViewModel = new SensorsConfigurationsViewModel(sensorConfigurations);
            OnPropertyChanged(nameof(SensorConfigurationsViewModel));
        }

        /// <summary>
        /// Takes exactly eight live readings and writes values[i] to sensor i; for example,
        /// values[3] = 512 sets the fourth sensor's Value to 512. It relies on SensorConfigurations
        /// holding at least eight entries.
        /// </summary>
        public void SetSensorValues(ushort[] values)
        {
            if (values == null)
                throw new ArgumentNullException(nameof(values));
            if (values.Length != 8)
                throw new ArgumentOutOfRangeException(nameof(values));

            foreach (var p in values.Select((v, i) => new {Value = v, Index = i}))
                SensorConfigurationsViewModel.SensorConfigurations[p.Index].Value = p.Value;
        }

        #endregion

        #region Keys page

        /// <summary>
        /// Copies field by field into the existing Domain.Key objects, so the instances handed to
        /// each KeyViewModel stay the ones being edited. Only the first Key.Count entries are read:
        /// a shorter array throws IndexOutOfRangeException, and extra entries are ignored.
        /// Afterwards the wrappers refresh, and the partition capabilities are recomputed, which
        /// also reapplies the SetKeysOut rules.
        /// </summary>
        public void SetKeys(Domain.Key[] keys)
        {
            if (keys == null)
                throw new ArgumentNullException(nameof(keys));
            
            for (var i = 0; i < Domain.Key.Count; i++)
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
        /// Asks every key wrapper to re-raise change notifications for all its properties, for
        /// cases where the domain keys changed underneath them.
        /// </summary>
        public void NotifyKeysChanged()
        {
            foreach (var k in Keys)
                k.NotifyAllChanged();
        }

        #endregion

        #region Archive page

        /// <summary>
        /// items is enumerated once into an array, so a lazy sequence is evaluated only here.
        /// </summary>
        public void SetArchiveAndNotify(IEnumerable<ArchiveItem> items)
        {
            var itemsArr = items.ToArray();

            // Переставляем элементы, чтобы упорядочить по убыванию даты и времени (сначала более новые элементы, потом более старые).
            // Элементы с индексом _device.LastRecordIndex и меньше считаются новыми.
            // Элементы с индексом больше _device.LastRecordIndex считаются старыми, т.к. прибор их записал раньше чем остальные (новые).

            var newItems = itemsArr.Where(i => i.Index > _device.LastRecordIndex);
            var oldItems = itemsArr.Where(i => i.Index <= _device.LastRecordIndex);
            // Union joins the two groups and drops entries that the default equality comparer
            // treats as equal. Trace with LastRecordIndex 2 and input indices 0..4: newItems gives
            // 3,4 and oldItems gives 0,1,2, so the union is 3,4,0,1,2.
            var result = newItems.Union(oldItems);

            // Continuing the trace, Reverse yields 2,1,0,4,3, and these are numbered 1 to 5 in
            // that order, since the row number is ix + 1.
            Archive = result.Reverse().Select((item, ix) => new ArchiveItemViewModel(item,ix+1)).ToArray();

            // Потому что при GoTo экран еще не создан, обновляем Binding сами.
            OnPropertyChanged(ArchivePage);
        }

        #endregion

        #region Tempory appointed methods
        /// <summary>
        /// Forwards to the presenter; the key data comes back later through SetKeys.
        /// </summary>
        public void ScanKey(int index)
        {
            _presenter.ScanKey(index);
        }

        /// <summary>
        /// After the presenter deletes the key, the partition capabilities and key rules are
        /// recomputed. UpdateEventCapsRazdels already calls SetKeysOut, so the key rules are
        /// applied twice here.
        /// </summary>
        public void DeleteKey(int index)
        {
            _presenter.DeleteKey(index);
            UpdateEventCapsRazdels();
            SetKeysOut();
        }

        /// <summary>
        /// Creates wrappers only while Keys holds fewer than Key.Count entries. The first call
        /// fills the collection, and later calls reuse the existing wrappers and only reapply the
        /// partition rules for each key's function.
        /// </summary>
        public void SetKeysOut()
        {
            if (Keys == null)
                Keys = new ObservableCollection<KeyViewModel>();
            for (var i = 0; i < Domain.Key.Count; i++)
            {
                if (Keys.Count < Domain.Key.Count)
                    Keys.Add(new KeyViewModel(_device.Keys[i], i, this, _presenter, _eventCapabilities));
                // A key with no function cannot pick partitions. Its partitions are cleared only
                // when its identifier is blank, so a registered key keeps its earlier partition
                // choices.
                if (_device.Keys[i].Functions == KeyFunctions.NoFunctions)
                {
                    Keys[i].RazdelsEnabled = false;
                    // Max() == 0 means no element of Id is above 0, and Min() == 255 means none is
                    // below 255, that is an all-zero or all-255 identifier. An empty Id makes Max
                    // throw InvalidOperationException.
                    if (_device.Keys[i].Id.Max() == 0 || _device.Keys[i].Id.Min() == 255)
                    {
                        Keys[i].Razdel1= false;
                        Keys[i].Razdel2 = false;
                        Keys[i].Razdel3 = false;
                        Keys[i].Razdel4 = false;
                        Keys[i].Razdel5 = false;
                        Keys[i].Razdel6 = false;
                        Keys[i].Razdel7 = false;
                        Keys[i].Razdel8 = false;
                    }
                }
                else if (_device.Keys[i].Functions == KeyFunctions.RapidResponseTeamComing)
                {
                    Keys[i].RazdelsEnabled = false;
                    Keys[i].Razdel1 = false;
                    Keys[i].Razdel2 = false;
                    Keys[i].Razdel3 = false;
                    Keys[i].Razdel4 = false;
                    Keys[i].Razdel5 = false;
                    Keys[i].Razdel6 = false;
                    Keys[i].Razdel7 = false;
                    Keys[i].Razdel8 = false;
                }
                else
                {
                    // Every other function allows partition selection and keeps whatever
                    // partitions are already set.
                    Keys[i].RazdelsEnabled = true;
                }
            }
            OnPropertyChanged(KeysPage);
            NotifyKeysChanged();
        }

        /// <summary>
        /// first selects output slot 1, otherwise slot 2. The identity check works as in
        /// SetGeneralInfo. The new wrapper shares _eventCapabilities and gets the slot's test
        /// command, and it is announced under the page name, which equals the property name.
        /// </summary>
        public void SetPgmOut(PgmOut pgmOut, bool first)
        {
            if (pgmOut == null)
                throw new ArgumentNullException(nameof(pgmOut));
            if ((object)pgmOut == (object)(Domain.PgmOut)(first ? PgmOut1 : PgmOut2))
                return;

            if (first)
            {
                _device.PgmOut1 = pgmOut;
                PgmOut1 = new PgmOutViewModel(pgmOut, _eventCapabilities, TestPgm1Command);
                OnPropertyChanged(PgmOut1Page);
            }
            else
            {
                _device.PgmOut2 = pgmOut;
                PgmOut2 = new PgmOutViewModel(pgmOut, _eventCapabilities, TestPgm2Command);
                OnPropertyChanged(PgmOut2Page);
            }
        }

        /// <summary>
        /// Recomputes which events the outputs can react to. Zone N follows whether sensor N-1 is
        /// monitored, which needs eight sensor configurations. Tamper, mains and battery follow the
        /// three General controls. Key-driven events are on when any key has the matching function;
        /// for example, one OnOff key enables both Armed and Disarmed. Both outputs must exist,
        /// since their values are refreshed without null checks.
        /// </summary>
        public void UpdateEventCapsDependencies()
        {
            _eventCapabilities.Zone1Enabled = SensorConfigurationsViewModel.SensorConfigurations[0].IsMonitored;
            _eventCapabilities.Zone2Enabled = SensorConfigurationsViewModel.SensorConfigurations[1].IsMonitored;
            _eventCapabilities.Zone3Enabled = SensorConfigurationsViewModel.SensorConfigurations[2].IsMonitored;
            _eventCapabilities.Zone4Enabled = SensorConfigurationsViewModel.SensorConfigurations[3].IsMonitored;
            _eventCapabilities.Zone5Enabled = SensorConfigurationsViewModel.SensorConfigurations[4].IsMonitored;
            _eventCapabilities.Zone6Enabled = SensorConfigurationsViewModel.SensorConfigurations[5].IsMonitored;
            _eventCapabilities.Zone7Enabled = SensorConfigurationsViewModel.SensorConfigurations[6].IsMonitored;
            _eventCapabilities.Zone8Enabled = SensorConfigurationsViewModel.SensorConfigurations[7].IsMonitored;

            _eventCapabilities.TamperOpenedEnabled = GeneralInfo.IsCaseOpeningControled;
            _eventCapabilities.Power220FailedEnabled = GeneralInfo.IsSupplyPresenceControled;
            _eventCapabilities.BatteryDischargedEnabled = GeneralInfo.IsSupplyVoltageControled;

            _eventCapabilities.RrtArrivalEnabled = Keys.Any(k => k.Functions == KeyFunctions.RapidResponseTeamComing);
            _eventCapabilities.ForcedDisarmEnabled = Keys.Any(k => k.Functions == KeyFunctions.ForcedDisarm);
            _eventCapabilities.ArmedEnabled = Keys.Any(k => k.Functions == KeyFunctions.OnOff || k.Functions == KeyFunctions.OnOnly);
            _eventCapabilities.DisarmedEnabled = Keys.Any(k => k.Functions == KeyFunctions.OnOff || k.Functions == KeyFunctions.OffOnly);

            PgmOut1.UpdateValue();
            PgmOut2.UpdateValue();

            OnPropertyChanged(PgmOut1Page);
            OnPropertyChanged(PgmOut2Page);
        }

        /// <summary>
        /// Clears all eight partition flags and then sets flag N when any of sensors 0..7 is
        /// assigned to partition N. For example, sensors assigned only to First and RazdelName3
        /// leave just partitions 1 and 3 enabled.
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
                // Each sensor is checked in its own try, so a failing sensor shows a message box
                // with the exception text and the loop continues, keeping the flags already set.
                try
                {
                    if (SensorConfigurationsViewModel.SensorConfigurations[i].Razdel == RazdelType.First)
                        _eventCapabilities.Razdel1Enabled = true;
                    if (SensorConfigurationsViewModel.SensorConfigurations[i].Razdel == RazdelType.RazdelName2)
                        _eventCapabilities.Razdel2Enabled = true;
                    if (SensorConfigurationsViewModel.SensorConfigurations[i].Razdel == RazdelType.RazdelName3)
                        _eventCapabilities.Razdel3Enabled = true;
                    if (SensorConfigurationsViewModel.SensorConfigurations[i].Razdel == RazdelType.RazdelName4)
                        _eventCapabilities.Razdel4Enabled = true;
                    if (SensorConfigurationsViewModel.SensorConfigurations[i].Razdel == RazdelType.RazdelName5)
                        _eventCapabilities.Razdel5Enabled = true;
                    if (SensorConfigurationsViewModel.SensorConfigurations[i].Razdel == RazdelType.RazdelName6)
                        _eventCapabilities.Razdel6Enabled = true;
                    if (SensorConfigurationsViewModel.SensorConfigurations[i].Razdel == RazdelType.RazdelName7)
                        _eventCapabilities.Razdel7Enabled = true;
                    if (SensorConfigurationsViewModel.SensorConfigurations[i].Razdel == RazdelType.RazdelName8)
                        _eventCapabilities.Razdel8Enabled = true;
                }
                catch (Exception e)
                {
                    MessageBox.Show(("Ошибка" + e.ToString()));
                }
                 
            }
                
            // The key rules are reapplied after the capabilities change. SetKeysOut itself already
            // raises KeysPage, so the notification is raised twice.
            SetKeysOut();
            OnPropertyChanged(KeysPage);
        }

        /// <summary>
        /// Records a state reported by the device and refreshes the wrapper's display. Unlike
        /// SetPgmOut, there is no null check and no dirty flag, because this is not a user edit.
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
        #endregion

        #region IDataErrorInfo
        /// <summary>
        /// Property paths take the form "Page.Property", and a bare page name asks for the whole
        /// page's error. The four page prefixes are tested in this order, and the rest after the
        /// page is extracted by GetPropertyAfterPage. An empty or null name throws
        /// ArgumentNullException.
        /// </summary>
        public override string GetError(string propertyName)
        {
            string page = null;

            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException(nameof(propertyName));
            if (propertyName.StartsWith(GeneralPage))
            {
                page = GeneralPage;
                propertyName = GetPropertyAfterPage(propertyName, GeneralPage);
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
                throw new ArgumentException("Не найдена указанная страница.", nameof(propertyName));


            if (page == null)
                return base.GetError(propertyName);

            string[] errors;
            
            switch (page)
            {
                case GeneralPage:
                    return propertyName == null ? GeneralInfo.Error : GeneralInfo.GetError(propertyName);
                case KeysPage:
                    // For keys, one entry per key is collected and the first entry is returned, so
                    // the result is the first key's error. It is null when there are no keys.
                    errors = propertyName == null
                        ? Keys.Select(key => key.Error).ToArray()
                        : Keys.Select(key => key.GetError(propertyName)).ToArray();
                    break;
                case PgmOut1Page:
                    return propertyName == null ? PgmOut1.Error : PgmOut1.GetError(propertyName);
                case PgmOut2Page:
                    return propertyName == null ? PgmOut2.Error : PgmOut2.GetError(propertyName);
                case CheckForUpdatePage:
                default:
                    throw new ArgumentException("Неизвестная страница.", nameof(propertyName));
            }

            return errors.Length == 0 ? null : errors[0];
        }

        /// <summary>
        /// Dirty when the base flag or any child is dirty. The setter writes only the base flag, so
        /// clearing everything requires resetting each child, which both save procedures do.
        /// </summary>
        public override bool IsDirty
        {
            get => base.IsDirty || GeneralInfo.IsDirty ||
                   SensorConfigurationsViewModel.IsDirty ||
                   Keys.Any(key => key.IsDirty) ||
                   PgmOut1?.IsDirty == true || PgmOut2?.IsDirty == true;
            set => base.IsDirty = value;
        }

        /// <summary>
        /// Accepts only the seven page constants; anything else, including null, throws. The
        /// command's availability depends on the page through IsCurrPageDirty, so the change
        /// notification lets the view pick up the switch.
        /// </summary>
        public void SetCurrentPage(string pageName)
        {
            if (pageName != GeneralPage && pageName != SensorsPage && pageName != KeysPage && pageName != ArchivePage &&
                pageName != PgmOut1Page && pageName != PgmOut2Page && pageName != CheckForUpdatePage)
                throw new ArgumentException("Неверное значение.", nameof(pageName));

            _currentPageName = pageName;
            OnPropertyChanged(nameof(SavePageToDeviceCommand));
        }

        #region IsCurrPageDirty
        /// <summary>
        /// Maps the current page to its dirty state. General includes the base flag because
        /// NewAddress, the time and count settings and RazdelsEnabledToUse set that flag. Archive
        /// and CheckForUpdate are never dirty.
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
                    case SensorsPage:
                        return SensorConfigurationsViewModel.IsDirty;
                    case KeysPage:
                        return Keys.Any(key => key.IsDirty);
                    case ArchivePage:
                        return false;
                    case PgmOut1Page:
                        return PgmOut1?.IsDirty == true;
                    case PgmOut2Page:
                        return PgmOut2?.IsDirty == true;
                    case CheckForUpdatePage:
                        return false;
                    default:
                        throw new InvalidOperationException("Неизвестная страница");
                }
            }
        }
        #endregion

        #region GetPropertyAfterPage
        // Делает: propertyName == "General.Address" ? "Address" : etc.
        private static string GetPropertyAfterPage(string propertyName, string page)
        {
            // A name equal to the page returns null, meaning the whole page. Otherwise the
            // character right after the page must be a dot: "General.Address" gives "Address",
            // while "GeneralX" throws.
            if (propertyName == page)
                return null;
            if (propertyName[page.Length] != '.')
                throw new ArgumentException("После имени страницы должна стоять точка.", nameof(propertyName));
            return propertyName.Substring(page.Length + 1);
        }

        #endregion

        /// <summary>
        /// When the presenter reports failure, nothing is cleared and unsaved edits stay dirty. On
        /// success every level is reset one by one, because the IsDirty setter clears only the base
        /// flag.
        /// </summary>
        private void SaveToDeviceProc(object arg)
        {
            if (!_presenter.SaveToDevice())
                return;

            IsDirty = false;
            GeneralInfo.IsDirty = false;
            SensorConfigurationsViewModel.IsDirty = false;
            foreach (var cc in SensorConfigurationsViewModel.SensorConfigurations)
                cc.IsDirty = false;
            foreach (var key in Keys)
                key.IsDirty = false;
            if (PgmOut1 != null)
                PgmOut1.IsDirty = false;
            if (PgmOut2 != null)
                PgmOut2.IsDirty = false;
        }

        /// <summary>
        /// Sends only the current page and clears only that page's flags, leaving other pages
        /// dirty. Archive and CheckForUpdate have no case and fall to default, but the command is
        /// disabled on those pages because IsCurrPageDirty returns false there.
        /// </summary>
        private void SavePageToDeviceProc(object arg)
        {

            switch (_currentPageName)
            {
                case GeneralPage:
                    if (!_presenter.SaveGeneralInfoToDevice())
                        return;
                    // Clearing the base flag here also clears the top-level settings such as the
                    // address and times, which belong to the General page.
                    IsDirty = false;
                    GeneralInfo.IsDirty = false;
                    break;
                case SensorsPage:
                    if (!_presenter.SaveSensorsToDevice())
                        return;
                    foreach (var cc in SensorConfigurationsViewModel.SensorConfigurations)
                        cc.IsDirty = false;
                    SensorConfigurationsViewModel.IsDirty = false;
                    break;
                case KeysPage:
                    if (!_presenter.SaveKeysToDevice())
                        return;
                    foreach (var key in Keys)
                        key.IsDirty = false;
                    break;
                case PgmOut1Page:
                    // The output pages additionally need their wrapper to exist; when it is
                    // missing, the save is skipped and nothing is cleared.
                    if (PgmOut1 == null || !_presenter.SavePgmOutToDevice(true))
                        return;
                    PgmOut1.IsDirty = false;
                    break;
                case PgmOut2Page:
                    if (PgmOut2 == null || !_presenter.SavePgmOutToDevice(false))
                        return;
                    PgmOut2.IsDirty = false;
                    break;
                default:
                    throw new InvalidOperationException("Неизвестная страница");
            }
        }
        #endregion

        #region События измененные в текущем состоянии

        /// <summary>
        /// These forward setting changes to the current-state wrapper so that values it derives
        /// from general info refresh.
        /// </summary>
        public void IsSupplyPresenceControledChanged()
        {
            CurrentState.IsSupplyPresenceControlledChanged();
        }

        public void DischargeVoltageChanged()
        {
            CurrentState.DischargeVoltageChanged();
        }

        public void IsCaseOpeningControledChanged()
        {
            CurrentState.IsCaseOpeningControledChanged();
        }
        #endregion

        #region Обновление ПО

        /// <summary>
        /// The getter counts the set bits of the stored mask; for example, mask 11 (binary 1011)
        /// reads as 3. The setter stores the lowest n bits, so 3 stores 7 and 8 stores 255. Values
        /// outside 1..8 are ignored without marking dirty. A mask with gaps does not round-trip: 5
        /// (binary 101) reads 2, and writing 2 stores 3.
        /// </summary>
        public byte RazdelsEnabledToUse
        {
            get
            {
                byte mask = _device.RazdelsEnabledToUse;
                byte count = 0;
                while (mask != 0)
                {
                    count += (byte)(mask & 1);
                    mask >>= 1;
                }
                return count;
            }
            set
            {
                switch (value)
                {
                    case 8: _device.RazdelsEnabledToUse = 255;
                        break;
                    case 7: _device.RazdelsEnabledToUse = 127;
                        break;
                    case 6: _device.RazdelsEnabledToUse = 63;
                        break;
                    case 5: _device.RazdelsEnabledToUse = 31;
                        break;
                    case 4: _device.RazdelsEnabledToUse = 15;
                        break;
                    case 3: _device.RazdelsEnabledToUse = 7;
                        break;
                    case 2: _device.RazdelsEnabledToUse = 3;
                        break;
                    case 1: _device.RazdelsEnabledToUse = 1;
                        break;
                    default : return;
                }
                IsDirty = true;
            }
        }

        #region Commands

        public ICommand CheckFwUpdates { get; private set; }

        public ICommand ShowViewChanges { get; private set; }

        public ICommand OpenFwUpdate { get; private set; }

        public ICommand UpdateDevice { get; private set; }

        public ICommand SaveDownloadedUpdate { get; private set; }

        #endregion Commands

        #region Fields

        /// <summary>
        /// True while an online check or a file open is in progress.
        /// </summary>
        private bool _fwUpdatesChecking;
        private bool _updateAvailable;

        /// <summary>
        /// An empty status hides the status line, see CheckUpdateStatusVisible.
        /// </summary>
        private string _checkUpdateStatus = "";
        private bool _checkUpdateError;
        private bool _fwLoading;
        private bool _loadFwBtnEnable;

        /// <summary>
        /// Progress is kept as a percentage of TaskProgressMax, which starts at 100 and is replaced
        /// by the loader during flashing.
        /// </summary>
        private double _currTaskProgress;
        private double _taskProgressMax = 100;

        /// <summary>
        /// Captured in the constructor. Worker tasks use it to post log lines and device
        /// disconnects back to the thread that created this view model.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// The three flashing steps handed to the loader; RestartTasks resets them before each
        /// check, file open or flash.
        /// </summary>
        private TasksViewModel _tasks =
            new TasksViewModel(new[]
            {
                new TaskObject("Буферизация прошивки"),
                new TaskObject("Проверка целостности прошивки"),
                new TaskObject("Копирование страниц во Flash память контроллера")
            });

        /// <summary>
        /// The update found online or opened from a file; flashing, the change list and saving all
        /// read from it.
        /// </summary>
        private FirmwareUpdate _availableUpdate;
        private List<FwChange> _changes;
        /// <summary>
        /// One instance shared with the key and output wrappers. The Update methods mutate it in
        /// place, so every wrapper sees the new flags without being rebuilt.
        /// </summary>
        private readonly EventCapabilities _eventCapabilities = new EventCapabilities();

        #endregion Fields

        #region Properties

        public bool FwUpdatesChecking
        {
            get => _fwUpdatesChecking;
            set
            {
                if (_fwUpdatesChecking == value)
                    return;
                _fwUpdatesChecking = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The load button is enabled exactly when an update becomes available and disabled when it
        /// is cleared. Flashing later toggles the button on its own.
        /// </summary>
        public bool UpdateAvailable
        {
            get => _updateAvailable;
            set
            {
                if (_updateAvailable == value)
                    return;
                _updateAvailable = value;
                LoadFwBtnEnable = value;
                OnPropertyChanged();
            }
        }

        public string CheckUpdateStatus
        {
            get => _checkUpdateStatus;
            set
            {
                if (_checkUpdateStatus == value)
                    return;
                _checkUpdateStatus = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CheckUpdateStatusVisible));
            }
        }

        /// <summary>
        /// Relies on the status never being null: it starts as "" and SetUpdateStatus passes "" to
        /// hide it.
        /// </summary>
        public bool CheckUpdateStatusVisible => CheckUpdateStatus.Length > 0;
        public bool CheckUpdateError
        {
            get => _checkUpdateError;
            set
            {
                _checkUpdateError = value;
                OnPropertyChanged();
            }
        }
        public bool FwLoading
        {
            get => _fwLoading;
            set
            {
                _fwLoading = value;
                OnPropertyChanged();
            }
        }

        public bool LoadFwBtnEnable
        {
            get => _loadFwBtnEnable;
            set
            {
                _loadFwBtnEnable = value;
                OnPropertyChanged();
            }
        }

        public double CurrentTaskProgress
        {
            get => _currTaskProgress;
            set
            {
                _currTaskProgress = value;
                OnPropertyChanged();
            }
        }

        public double TaskProgressMax
        {
            get => _taskProgressMax;
            set
            {
                _taskProgressMax = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set only while a flash runs. UpdateDeviceFunc uses it to request cancellation and nulls
        /// it when loading ends.
        /// </summary>
        private FirmwareLoader CurrentLoader { get; set; }
        public FirmwareUpdate AvailableUpdate
        {
            get => _availableUpdate;
            private set
            {
                _availableUpdate = value;
                OnPropertyChanged();
            }
        }

        public List<FwChange> Changes
        {
            get => _changes;
            private set
            {
                _changes = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Replacing the task list raises no change notification.
        /// </summary>
        public TasksViewModel Tasks
        {
            get => _tasks;
            set => _tasks = value;
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Resets the update state on the calling thread, then does the network work on a
        /// background task. It downloads an index of updates, picks the highest version, downloads
        /// that file when it is newer than the device's firmware, decrypts and reads it, and builds
        /// the change list. Every outcome is reported through the log and the status line.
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

                //Получение типа устройства
                var deviceType = ((int)_device.DeviceInfo.Type).ToString();

                //Получение новой прошивки
                var uri = Telmevio.Mitano.Configuration.Updates.UpdateServer.Address("http://updates.example/index.php?device_type=") + deviceType;

                // One client serves both the index download and the firmware file download below.
                var wc = new WebClient();

                byte[] data;

                try
                {
                    data = wc.DownloadData(uri);

                }
                catch (Exception)
                {
                    LogMessage("Ошибка при проверке обновлений. Проверьте подключение к интернету. ", Colors.Red);

                    SetUpdateStatus("Ошибка при проверке обновлений. Проверьте подключение к интернету.", true);
                    FwUpdatesChecking = false;
                    return;
                }

                //Чтение обновлений
                var updates = new List<FirmwareUpdate>();
                try
                {
                var xr = XmlReader.Create(new MemoryStream(data), new XmlReaderSettings { IgnoreWhitespace = true });

                
                // Walks the XML node by node. A "device" element supplies a name, and the "update"
                // elements that directly follow it each become one FirmwareUpdate. Any other node
                // is just skipped.
                while (!xr.EOF)
                {
                    if (xr.Name == "device")
                    {
                        string deviceName;
                        try
                        {
                            deviceName = xr.GetAttribute("name");
                        }
                        catch (Exception)
                        {
                            xr.Read();
                            continue;
                        }
                        xr.Read();
                        // Only consecutive "update" siblings are read; reading stops at the first
                        // node with another name, which the outer loop then handles.
                        while (xr.Name == "update")
                        {
                            var upd = new FirmwareUpdate();
                            upd.DeviceName = deviceName;

                            try
                            {
                                upd.Version = Version.Parse(xr.GetAttribute("version"));
                                upd.Path = xr.GetAttribute("path");

                                updates.Add(upd);
                            }
                            catch (Exception)
                            {
                                // The finally block still runs on continue, so an update whose
                                // version fails to parse is skipped and the reader advances.
                                // Without the Read there, the loop would revisit the same node
                                // forever.
                                continue;
                            }
                            finally
                            {
                                xr.Read();
                            }
                        }
                    }
                    else
                        xr.Read();
                }
                }
                catch (Exception ex)
                {
                    LogMessage("Ошибка при проверке обновлений. " + ex.Message, Colors.Red);
                    SetUpdateStatus("Ошибка при проверке обновлений.", true);
                    FwUpdatesChecking = false;
                    return;
                }
                try
                {
                    //Сортировка по возрастанию номера прошивки
                    updates.Sort();

                    var available = updates.LastOrDefault();

                    // An update is taken only when strictly newer than the device's firmware; an
                    // equal or older version counts as no update.
                    if (available != null && available.FwVersion > _device.DeviceInfo.SoftwareVersion)
                    {
                        UpdateAvailable = false;
                        var foundMessage = "Найдено обновление " + DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type) + " v." + available.Version;
                        LogMessage(foundMessage); 
                        SetUpdateStatus(foundMessage, false);
                        
                        //Каталог для файлов обновлений
                        var fwUpdatesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmaweUpdates", DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type));
                        Directory.CreateDirectory(fwUpdatesDir);

                        var filePath = Path.Combine(fwUpdatesDir, available.GetFileName());

                        LogMessage("Загрузка....");
                        //Загрузка файла обновлений
                        try
                        {
                            // DownloadFile replaces a previous file with the same name.
                            wc.DownloadFile(available.Path, filePath);
                        }
                        catch (Exception exception)
                        {
                            LogMessage("Ошибка при загрузке обновлений. " + exception.Message, Colors.Red);
                            FwUpdatesChecking = false;
                            return;
                        }

                        AvailableUpdate = new FirmwareUpdate();

                        available.LocalPath = filePath;
                        available.Downloaded = true;

                        AvailableUpdate = available;

                        //Чтение файла обновлений
                        var fileData = File.ReadAllBytes(filePath);
                        // The downloaded file is decrypted into an XML string and loaded into the
                        // update's document; ReadOptions then reads its settings from that
                        // document.
                        var decryptedString = AesCrypt.DecryptStringFromBytes(fileData);
                        AvailableUpdate.XmlData.LoadXml(decryptedString);

                        AvailableUpdate.ReadOptions();

                        Changes = new List<FwChange>();
                        var cNodes = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                        // num advances only after both Name and the text were read, so skipped
                        // nodes use no number. For example, with three Change nodes where the
                        // second lacks Name, the changes are numbered 1 and 2.
                        var num = 1;
                        try
                        {
                            foreach (XmlNode cNode in cNodes)
                            {
                                var ch = new FwChange();
                                try
                                {
                                    ch.Name = cNode.Attributes.GetNamedItem("Name").Value;
                                    ch.Description = cNode.FirstChild.InnerText;
                                    ch.Num = num++;
                                    Changes.Add(ch);
                                }
                                catch (Exception)
                                {
                                    //ignored
                                }
                            }
                        }
                        catch (Exception)
                        {
                            //ignored
                        }

                        OnPropertyChanged(nameof(Changes));

                        LogMessage("Загрузка успешно завершена");
                        UpdateAvailable = true;
                    }
                    else
                    {
                        LogMessage("Обновлений не найдено", Colors.Blue);
                        SetUpdateStatus("Обновлений не найдено", false);
                    }
                    
                }
                catch (Exception e)
                {
                    LogMessage("Произошла ошибка. " + e.Message);
                    throw;
                }
                finally
                {
                    // Runs on every exit of the outer try, including the early return after a
                    // failed file download, so the busy flag is always cleared.
                    FwUpdatesChecking = false;
                    OnPropertyChanged(nameof(AvailableUpdate));
                }
            });
        }

        /// <summary>
        /// Opens an update file chosen by the user and reads it synchronously on the calling
        /// thread. Cancelling the dialog changes nothing but the cleared status. When reading or
        /// decryption fails, the error is only logged: AvailableUpdate may stay a partly filled
        /// object while UpdateAvailable remains false.
        /// </summary>
        private void OpenFwUpdatesFunc()
        {
            SetUpdateStatus("", false);;
            OpenFileDialog ofd = new OpenFileDialog() {Filter = "Файлы обновлений прошивки|*.ifw"};

            if (ofd.ShowDialog() == true)
            {
                UpdateAvailable = false;
                FwUpdatesChecking = true;
                AvailableUpdate = null;
                Tasks.RestartTasks();
                CurrentTaskProgress = 0;

                LogMessage("Чтение файла обновлений " + ofd.FileName);

                try
                {
                    AvailableUpdate = new FirmwareUpdate();

                    AvailableUpdate.LocalPath = ofd.FileName;
                    
                    var fileData = File.ReadAllBytes(AvailableUpdate.LocalPath);
                    var decryptedString = AesCrypt.DecryptStringFromBytes(fileData);
                    AvailableUpdate.XmlData.LoadXml(decryptedString);



                    AvailableUpdate.ReadOptions();

                    Changes = new List<FwChange>();
                    var changesNode = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                    var num = 1;

                    foreach (XmlNode cNode in changesNode)
                    {
                        var ch = new FwChange();
                        try
                        {
                            ch.Name = cNode.Attributes.GetNamedItem("Name").Value;
                            ch.Description = cNode.FirstChild.InnerText;
                            ch.Num = num++;
                            Changes.Add(ch);
                        }
                        catch (Exception)
                        {
                            //ignored
                        }
                    }

                    OnPropertyChanged(nameof(Changes));

                    LogMessage("Чтение файла обновлений успешно завершено");
                    UpdateAvailable = true;
                }
                catch (Exception e)
                {
                    LogMessage("Произошла ошибка. " + e.Message);
                }
                finally
                {
                    FwUpdatesChecking = false;
                    OnPropertyChanged(nameof(AvailableUpdate));
                }
            }
        }

        /// <summary>
        /// Builds its own change list from the update's XML, independent of the Changes property,
        /// and shows it in a window. It expects AvailableUpdate to be set.
        /// </summary>
        private void ShowViewChangesWindow()
        {
            var changes = new List<FwChange>();
            var changesNode = AvailableUpdate.XmlData.GetElementsByTagName("Change");
            var num = 1;
            foreach (XmlNode cNode in changesNode)
            {
                var ch = new FwChange();
                try
                {
                    ch.Name = cNode.Attributes.GetNamedItem("Name").Value;
                    ch.Description = cNode.FirstChild.InnerText;
                    ch.Num = num++;
                    changes.Add(ch);
                }
                catch (Exception)
                {
                    //ignored
                }
            }

            ChangesAddWindow.Show(changes);
        }

        private void UpdateDeviceFunc()
        {

            // While a load runs, the same command acts as cancel: it sets the loader's cancel flag
            // and returns without starting anything.
            if (FwLoading)
            {
                CurrentLoader.CancelFillFirmware = true;
                return;
            }

            // The channel and address are read before the task starts, so the loader and any later
            // disconnect use the values from the moment of the click.
            var channel = _presenter.Channel;
            var savedAdress = _device.DeviceInfo.Address;

            Tasks.RestartTasks();

            // Keep-alive traffic is stopped for the whole flash. It is resumed after an exception
            // or when the loader returns false, but not when the device is disconnected.
            _presenter.StopSendKeepAlive();

            Task.Factory.StartNew(() =>
            {
                FwLoading = true;

                CurrentLoader = new FirmwareLoader(savedAdress);
                // A new loader is made per flash with its own handlers. Progress and maximum feed
                // CurrentTaskProgress, and LoadedToDevice disables the load button.
                CurrentLoader.LoadedToDevice += Loader_LoadedToDevice;
                CurrentLoader.ShowTaskProgress += CurrentLoader_ShowTaskProgress;
                CurrentLoader.SetMaxTaskProgress += CurrentLoader_SetMaxTaskProgress;

                bool? restart = false;

                try
                {
                    // The loader receives the update, channel, task list and log callback, plus an
                    // error callback that logs in red and shows a message box. Its bool? result
                    // decides what happens next.
                    restart = CurrentLoader.FillFirmware(AvailableUpdate, channel, Tasks, LogMessage, (str) =>
                    {
                        LogMessage(str, Colors.Red);
                        MessageBox.Show(str, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
                catch (Exception e)
                {
                    LogMessage($"Произошла неустранимая ошибка. {e.Message}", Colors.Red);
                    CurrentLoader = null;
                    FwLoading = false;
                    LoadFwBtnEnable = true;
                    _presenter.StartSendKeepAlive();
                    return;
                }

                CurrentLoader = null;
                FwLoading = false;
                LoadFwBtnEnable = true;
                
                // true disconnects with RestartDeviceException and null disconnects with
                // CloseViewException; both are posted to the captured dispatcher. false keeps the
                // connection and resumes keep-alive.
                if (restart == true)
                {
                    _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        _presenter.DeviceHost.Disconnect(_device.DeviceInfo, channel, new RestartDeviceException());
                    }));
                }
                else if (restart == null)
                {
                    _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        _presenter.DeviceHost.Disconnect(_device.DeviceInfo, channel, new CloseViewException());
                    }));
                }
                else
                {
                    _presenter.StartSendKeepAlive();
                }
            });
        }

        /// <summary>
        /// Lets the user save the current update under its default file name with the .ifw
        /// extension, asking before overwriting. The work runs on a background task: an existing
        /// local copy is copied with overwrite, otherwise the file is downloaded again from the
        /// update's Path.
        /// </summary>
        private void SaveDownloadedUpdateFunc()
        {
            var saveDlg = new System.Windows.Forms.SaveFileDialog()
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

                    if (File.Exists(AvailableUpdate.LocalPath))
                    {
                        File.Copy(AvailableUpdate.LocalPath, saveDlg.FileName, true);
                    }
                    else
                    {
                        var wc = new WebClient();
                        try
                        {
                            wc.DownloadFile(AvailableUpdate.Path, saveDlg.FileName);
                        }
                        catch (Exception exception)
                        {
                            LogMessage("Ошибка при загрузке файла. " + exception.Message, Colors.Red);
                            return;
                        }
                    }

                    LogMessage("Сохранение успешно завершено");

                });
            }
        }

        /// <summary>
        /// Wherever it is called from, the message is posted asynchronously to the captured
        /// dispatcher, because the thread's own dispatcher is replaced whenever it differs. The
        /// text ends up in the host's log.
        /// </summary>
        private void LogMessage(string message)
        {
            var d = Dispatcher.CurrentDispatcher;
            if (d != _dispatcher)
                d = _dispatcher;
            d.BeginInvoke(DispatcherPriority.Normal, new Action(() => _presenter.DeviceHost.Host.LogMessage(message)));
        }
        /// <summary>
        /// Same marshalling as the plain overload, with a text color for the host log.
        /// </summary>
        private void LogMessage(string message, Color color)
        {
            var d = Dispatcher.CurrentDispatcher;
            if (d != _dispatcher)
                d = _dispatcher;
            d.BeginInvoke(DispatcherPriority.Normal, new Action(() => _presenter.DeviceHost.Host.LogMessage(message, color)));
        }

        /// <summary>
        /// An empty status hides the status line, and error selects the error styling in the view.
        /// </summary>
        private void SetUpdateStatus(string status, bool error)
        {
            CheckUpdateStatus = status;
            CheckUpdateError = error;
        }

        #region Event handlers

        /// <summary>
        /// The loader reports the maximum for the current step; later progress values are scaled
        /// against it.
        /// </summary>
        void CurrentLoader_SetMaxTaskProgress(int maxValue)
        {
            TaskProgressMax = maxValue;
        }

        /// <summary>
        /// Converts raw progress to a percentage; for example, a maximum of 400 and progress 100
        /// give 25. A maximum of 0 yields infinity or NaN through double division rather than an
        /// exception.
        /// </summary>
        void CurrentLoader_ShowTaskProgress(int progress)
        {
            CurrentTaskProgress = ((double)progress / TaskProgressMax) * 100;
        }


        /// <summary>
        /// Disables the load button once the loader reports that the firmware reached the device;
        /// it is enabled again after FillFirmware returns.
        /// </summary>
        private void Loader_LoadedToDevice()
        {
            LoadFwBtnEnable = false;
        }

        #endregion Event handlers

        #endregion Methods

        #endregion Обновление ПО
    }
}
