/*
 * Backs the configuration screen for one Kip device. It wraps a DeviceKip model and a
 * KipPresenter, exposes editable values and ICommand objects to the view, and passes most device
 * actions to the presenter. Whether there are unsaved changes is read from this object's own flag
 * and from GeneralInfo's flag. The page set through SetCurrentPage decides whether the per-page
 * save is enabled and what it writes. The firmware part gets an update either from a server check
 * or from a local file, decrypts its XML into AvailableUpdate and Changes, and runs a
 * FirmwareLoader on a worker task. Log output and disconnects reach the UI thread through
 * Dispatcher.BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Mitano.Enums.Devices;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.Updates;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Kip.Configuration.Domain;
using Telmevio.Kip.Configuration.View;
using Path = System.IO.Path;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Xml;

namespace Telmevio.Kip.Configuration.ViewModel
{
    using System.Windows.Threading;

    /// <summary>
    /// Keeps one model and one presenter for its whole life. Both are required and readonly, and
    /// the explicit conversion at the end returns that same model instance.
    /// </summary>
    public class DeviceKipViewModel : ViewModelBase
    {
        /// <summary>
        /// Page keys accepted by SetCurrentPage. GetError only understands the GeneralPage prefix,
        /// and only GeneralPage and ConnectionsPage can be saved page by page.
        /// </summary>
        public const string GeneralPage = "General";
        public const string MeasurementsPage = "Measurements";
        public const string PolLinePage = "PolLinePage";
        public const string FWUpdatePage = "FWUpdate";
        public const string ArchivePage = "tiArchive";
        public const string ConnectionsPage = "Connections";

        private readonly DeviceKip _device;
        private readonly KipPresenter _presenter;
        /// <summary>
        /// Stays null until SetCurrentPage is called. IsCurrPageDirty treats null as clean, so the
        /// page save command is disabled before the first page switch.
        /// </summary>
        private string _currentPageName;
        /// <summary>
        /// Calibration inputs bound from the view. The command lambdas in the constructor read
        /// these fields when the command runs, not when it is created, so the last typed value is
        /// the one sent.
        /// </summary>
        private ushort _msteSetCurrentValue;
        private ushort _msteCalibrateCurrentVal;
        private short _mippCalibrSummPotential1;
        private short _mippCalibrSummPotential2;
        private short _mippCalibrCurrentDc2ma;
        private short _mippCalibrCurrentDc5ma;
        private bool _isDebugMode;
        
        #region FWUpdates
        /// <summary>
        /// Starts as an empty string because CheckUpdateStatusVisible reads Length. An empty status
        /// hides the status text.
        /// </summary>
        private string _checkUpdateStatus = "";
        private bool _fwUpdatesChecking, _updateAvailable, _checkUpdateError, _fwLoading, _loadFwBtnEnable;
        /// <summary>
        /// The maximum starts at 100, so CurrentLoader_ShowTaskProgress passes progress through
        /// unchanged until the loader reports its own maximum. For example, progress 37 becomes
        /// 37.0.
        /// </summary>
        private double _currTaskProgress, _taskProgressMax = 100.0;
        private FirmwareUpdate _availableUpdate;
        private List<FwChange> _changes;

        /// <summary>
        /// Holds the three fixed stages that FillFirmware reports against. RestartTasks is called
        /// before each server check, file open and device load, so stage states from the previous
        /// run are reset.
        /// </summary>
        private TasksViewModel _tasks = new TasksViewModel(
            new[]
            {
                new TaskObject("Буферизация прошивки"),
                new TaskObject("Проверка целостности прошивки"),
                new TaskObject("Копирование страниц во Flash память контроллера"),
            });
        #endregion

        /// <summary>
        /// Both setters get the device's own objects, so here they only build the wrapper view
        /// models. Their null checks mean a device without CurrentState or GeneralInfo cannot be
        /// shown. SetCurrentState runs first and reads _device.GeneralInfo directly.
        /// </summary>
        public DeviceKipViewModel(DeviceKip device, KipPresenter presenter)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));

            SetCurrentState(_device.CurrentState);
            SetGeneralInfo(_device.GeneralInfo);

            // CanExecute re-reads IsDirty or IsCurrPageDirty each time it is queried. The save
            // buttons therefore follow both this object's flag and GeneralInfo's flag.
            SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, o => IsDirty);
            SavePageToDeviceCommand = new RelayCommand(SavePageToDeviceProc, o => IsCurrPageDirty);
            SetDebugMode = new RelayCommand(_ => IsDebugMode = !IsDebugMode);

            RestartDeviceCommand = new RelayCommand(_ => RestartDevice());
            SetServiceModeCommand = new RelayCommand(_ => SetServiceMode());
            SynchronizeDateTimeCommand = new RelayCommand(_ => SynchronizeDateTime());
            
            CheckFwUpdates      = new RelayCommand(_ => CheckFirmwareUpdate());
            ShowViewChanges     = new RelayCommand(_ => ShowViewChangesWindow());
            OpenFwUpdate        = new RelayCommand(_ => OpenFwUpdatesFunc());
            UpdateDevice        = new RelayCommand(_ => UpdateDeviceFunc());
            SaveDownloadedUpdate= new RelayCommand(_ => SaveDownloadedUpdateFunc());

            // The Mste and Mipp commands pass straight through to the presenter. Only the values
            // stored in the backing fields are added.
            MsteCalibrateGnd    = new RelayCommand(_ => _presenter.MsteSendCalibrateGndCommand());
            MsteRelayOn         = new RelayCommand(_ => _presenter.MsteSendChangeRelayOnCommand());
            MsteRelayOff        = new RelayCommand(_ => _presenter.MsteSendChangeRelayOffCommand());
            MsteCalibrateCurrent= new RelayCommand(_ => _presenter.MsteSendCalibrateCurrentCommand(_msteCalibrateCurrentVal));
            MsteSetCurrent      = new RelayCommand(_ => _presenter.MsteSetCurrentValueCommand(_msteSetCurrentValue));
            MsteSaveConfigCommand = new RelayCommand(_ => _presenter.MsteSaveConfigCommand());

            MippReadVirtualGndCommand  = new RelayCommand(_ => _presenter.MippReadVirtualGndCommand());
            // Each command pairs a fixed channel number (1, 2, 13, 3) with its own backing field.
            // Changing a number here changes which channel the presenter is told to calibrate.
            MippCalibrateSummPot1      = new RelayCommand(_ => _presenter.MippCalibrateChannelCommand(1, _mippCalibrSummPotential1));
            MippCalibrateSummPot2      = new RelayCommand(_ => _presenter.MippCalibrateChannelCommand(2, _mippCalibrSummPotential2));
            MippCalibrateCurrentDc2    = new RelayCommand(_ => _presenter.MippCalibrateChannelCommand(13, _mippCalibrCurrentDc2ma));
            MippCalibrateCurrentDc5    = new RelayCommand(_ => _presenter.MippCalibrateChannelCommand(3, _mippCalibrCurrentDc5ma));
            MippWriteKeyPotentialDelayCommand = new RelayCommand(_ => _presenter.WriteMippKeyPotentialDelayCommand(_mippPotentialDelay));
            MippSaveConfigCommand = new RelayCommand(_ => _presenter.MippSaveConfigCommand());

            SendMeasurementsCommand = new RelayCommand(_ => _presenter.WriteCommandSendMeasurements());

            UpdateSerialNumberCommand = new RelayCommand(_ => UpdateSerialNumber());
        }

      

        public GeneralInfoViewModel GeneralInfo { get; private set; }

        public CurrentStateViewModel CurrentState { get; private set; }

        public ArchiveItemViewModel[] Archive { get; private set; }

        public ICommand SaveToDeviceCommand { get; private set; }

        public ICommand SavePageToDeviceCommand { get; private set; }

        public bool IsDebugMode
        {
            get => _isDebugMode;
            set
            {
                if (_isDebugMode == value)
                    return;

                _isDebugMode = value;
                OnPropertyChanged();
            }
        }

        public ICommand SetDebugMode { get; }

        public ICommand RestartDeviceCommand { get; }

        public ICommand SetServiceModeCommand { get; }

        public ICommand SynchronizeDateTimeCommand { get; }

        public ICommand SendMeasurementsCommand { get; }
        public ICommand UpdateSerialNumberCommand { get; }
        public ICommand MsteCalibrateGnd { get; }
        public ICommand MsteCalibrateCurrent { get; }
        public ICommand MsteRelayOn { get; }
        public ICommand MsteRelayOff { get; }
        public ICommand MsteSetCurrent { get; }
        public ICommand MsteSaveConfigCommand { get; }

        /// <summary>
        /// Like IsDebugMode, this setter skips the notification when the value is unchanged. The
        /// Mipp properties below notify on every assignment.
        /// </summary>
        public ushort MsteSetCurrentValue
        {
            get => _msteSetCurrentValue;
            set
            {
                if (_msteSetCurrentValue == value)
                    return;
                _msteSetCurrentValue = value;
                OnPropertyChanged();
            }
        }

        public ushort MsteCalibrateCurrentVal
        {
            get => _msteCalibrateCurrentVal;
            set
            {
                if (_msteCalibrateCurrentVal == value)
                    return;
                _msteCalibrateCurrentVal = value;
                OnPropertyChanged();
            }
        }

        public ICommand MippReadVirtualGndCommand { get; }
        public ICommand MippCalibrateSummPot1 { get; }
        public ICommand MippCalibrateSummPot2 { get; }
        public ICommand MippCalibrateCurrentDc2 { get; }
        public ICommand MippCalibrateCurrentDc5 { get; }
        public ICommand MippWriteKeyPotentialDelayCommand { get; }
        public ICommand MippSaveConfigCommand { get; }

        /// <summary>
        /// No equality check here, so PropertyChanged is raised even when the same value is
        /// assigned again.
        /// </summary>
        public short MippCalibrSummPot1
        {
            get => _mippCalibrSummPotential1;
            set
            {
                _mippCalibrSummPotential1 = value;
                OnPropertyChanged();
            }
        }

        public short MippCalibrSummPot2
        {
            get => _mippCalibrSummPotential2;
            set
            {
                _mippCalibrSummPotential2 = value;
                OnPropertyChanged();
            }
        }

        public short MippCalibrCurrentDc2ma
        {
            get => _mippCalibrCurrentDc2ma;
            set
            {
                _mippCalibrCurrentDc2ma = value;
                OnPropertyChanged();
            }
        }

        public short MippCalibrCurrentDc5ma
        {
            get => _mippCalibrCurrentDc5ma;
            set
            {
                _mippCalibrCurrentDc5ma = value;
                OnPropertyChanged();
            }
        }

        private ushort _mippPotentialDelay;

        public ushort MippPotentialDelay
        {
            get => _mippPotentialDelay;
            set
            {
                _mippPotentialDelay = value;
                OnPropertyChanged();
            }
        }

        public string Type => _device.DeviceInfo.Type.GetDescription();

        /// <summary>
        /// ToString(2) keeps only the major and minor parts. For example, version 1.4.7 is shown as
        /// 1.4.
        /// </summary>
        public string SoftwareRevision => _device.DeviceInfo.SoftwareVersion.ToString(2);

        /// <summary>
        /// Only GeneralInfo's validation counts, so the other pages never block on errors.
        /// </summary>
        public override bool HasErrors => GeneralInfo.HasErrors;

        /// <summary>
        /// A null view model converts to null instead of throwing.
        /// </summary>
        public static explicit operator DeviceKip(DeviceKipViewModel deviceKipViewModel)
        {
            return deviceKipViewModel?._device;
        }

        /// <summary>
        /// Stores the new model on the device first and then wraps that same object, so DeviceKip
        /// and GeneralInfoViewModel share one GeneralInfo instance. When the argument is the
        /// reference the current wrapper converts to, the method returns early and the wrapper
        /// keeps its dirty state.
        /// </summary>
        public void SetGeneralInfo(GeneralInfo generalInfo)
        {
            if (generalInfo == null)
                throw new ArgumentNullException(nameof(generalInfo));
            if (ReferenceEquals(generalInfo, (GeneralInfo)GeneralInfo))
                return;

            _device.GeneralInfo = generalInfo;
            GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);
            OnPropertyChanged(nameof(GeneralInfo));
        }

        /// <summary>
        /// Works the same way as SetGeneralInfo. The new CurrentStateViewModel also receives the
        /// device's GeneralInfo as it is at the moment of the call.
        /// </summary>
        public void SetCurrentState(CurrentState currentState)
        {
            if (currentState == null)
                throw new ArgumentNullException(nameof(currentState));
            if (ReferenceEquals(currentState, (CurrentState)CurrentState))
                return;

            _device.CurrentState = currentState;
            CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);
            OnPropertyChanged(nameof(CurrentState));
        }

        /// <summary>
        /// Sets the bit with value 4 in the control register and keeps the other bits; for example,
        /// 0x0001 becomes 0x0005. The presenter then writes the register to the device.
        /// </summary>
        public void RestartDevice()
        {
            ((GeneralInfo)GeneralInfo).ControlRegister |= 4;
            _presenter.WriteControlRegister();
        }

        /// <summary>
        /// Toggles the mode using the reported CurrentState, not GeneralInfo. When the device
        /// reports the mode on, 0 is stored in GeneralInfo, otherwise 1, and then the presenter
        /// writes that register.
        /// </summary>
        public void SetServiceMode()
        {
            ((GeneralInfo)GeneralInfo).ServiceModeEnable = (ushort) (CurrentState.ServiceModeEnable ? 0 : 1);
            _presenter.WriteServiceModeRegister();
        }

        public void SynchronizeDateTime()
        {
            _presenter.WriteCurrentDateTime();
        }

        /// <summary>
        /// After the presenter call, GeneralInfo is announced as changed through the base
        /// implementation, so bindings re-read the view model's values.
        /// </summary>
        public void UpdateSerialNumber()
        {
            _presenter.UpdateSerialNumber();
            base.OnPropertyChanged(nameof(GeneralInfo));
        }

        /// <summary>
        /// Resolves "Page.Property" names. "General.Address" goes to
        /// GeneralInfo.GetError("Address"), and plain "General" returns GeneralInfo.Error. A dotted
        /// name with any other page throws, and a name without a dot goes to the base class.
        /// "GeneralX" also throws, in GetPropertyAfterPage.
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
            else
            if (propertyName.IndexOf('.') != -1)
                throw new ArgumentException("Не найдена указанная страница.", nameof(propertyName));

            if (page == null)
                return base.GetError(propertyName);

            if (page == GeneralPage)
            {
                if (propertyName != null)
                    return GeneralInfo.GetError(propertyName);
                return GeneralInfo.Error;
            }
           
            throw new ArgumentException("Неизвестная страница.", nameof(propertyName));
        }

        /// <summary>
        /// The getter combines both flags, but the setter only touches the base flag. This is why
        /// the save procedures clear GeneralInfo.IsDirty separately.
        /// </summary>
        public override bool IsDirty
        {
            get => base.IsDirty || GeneralInfo.IsDirty;
            set => base.IsDirty = value;
        }

        /// <summary>
        /// Unknown names are rejected before they are stored, and this is the only place
        /// _currentPageName is set, so IsCurrPageDirty's throwing branch is not reached. The
        /// notification for the command name makes bindings fetch the command again after the page
        /// changes.
        /// </summary>
        public void SetCurrentPage(string pageName)
        {
            switch (pageName)
            {
                case GeneralPage:
                case FWUpdatePage:
                case ConnectionsPage:
                case ArchivePage:
                case MeasurementsPage:
                case PolLinePage:
                    break;
                default:
                    throw new ArgumentException("Неверное значение.", nameof(pageName));
            }

            _currentPageName = pageName;
            OnPropertyChanged(nameof(SavePageToDeviceCommand));
        }

        /// <summary>
        /// ConnectionsPage uses the same dirty state as GeneralPage because both are saved through
        /// SaveGeneralInfoToDevice. The archive, firmware, measurement and line pages are never
        /// dirty, which keeps the page save disabled on them.
        /// </summary>
        private bool IsCurrPageDirty
        {
            get
            {
                switch (_currentPageName)
                {
                    case null:
                    case ArchivePage:
                    case FWUpdatePage:
                    case MeasurementsPage:
                    case PolLinePage:
                        return false;
                    case GeneralPage:
                    case ConnectionsPage:
                        return base.IsDirty || GeneralInfo.IsDirty;
                    default:
                        throw new InvalidOperationException("Неизвестная страница");
                }
            }
        }

        /// <summary>
        /// Assumes propertyName starts with page. An exact match returns null, meaning the whole
        /// page. Otherwise the character right after the page name must be a dot, and the rest is
        /// returned; for example, "General.Address" gives "Address".
        /// </summary>
        private static string GetPropertyAfterPage(string propertyName, string page)
        {
            if (propertyName == page)
                return null;

            var index = page.Length;
            if (propertyName[index] != '.')
                throw new ArgumentException("После имени страницы должна стоять точка.", nameof(propertyName));
            return propertyName.Substring(index + 1);
        }

        /// <summary>
        /// The flags are cleared only when the presenter reports success, so a failed write leaves
        /// the save commands enabled and the edits marked as unsaved.
        /// </summary>
        private void SaveToDeviceProc(object arg)
        {
            if (!_presenter.SaveToDevice())
                return;

            IsDirty = false;
            GeneralInfo.IsDirty = false;
        }

        /// <summary>
        /// Besides the two dirty flags, the page save also clears the AlarmsMask flag, which the
        /// full save in SaveToDeviceProc does not touch.
        /// </summary>
        private void SavePageToDeviceProc(object arg)
        {
            switch (_currentPageName)
            {
                case GeneralPage:
                case ConnectionsPage:
                    if (!_presenter.SaveGeneralInfoToDevice())
                        return;
                    base.IsDirty = false;
                    GeneralInfo.IsDirty = false;
                    GeneralInfo.AlarmsMask.IsDirty = false;
                    break;

                default:
                    throw new InvalidOperationException("Неизвестная страница");
            }
        }

        /// <summary>
        /// Puts records with an index above the device's LastRecordIndex first, then the rest,
        /// reverses the whole sequence and numbers it from 1. With LastRecordIndex 3 and indexes 1
        /// to 5, the order 4,5,1,2,3 becomes 3,2,1,5,4, numbered 1 to 5. Union also drops items
        /// that compare equal. The filters are lazy, so LastRecordIndex is read during the final
        /// ToArray.
        /// </summary>
        public void SetArchiveAndNotify(IEnumerable<ArchiveItem> items)
        {
            var arr = items.ToArray();
            var lastReadedByDevice = arr.Where(i => i.Index > _device.LastRecordIndex);
            var newReadedRecords = arr.Where(i => i.Index <= _device.LastRecordIndex);
            var union = lastReadedByDevice.Union(newReadedRecords);
            union = union.Reverse();
            Archive = union.Select((item, ix) => new ArchiveItemViewModel(item, ix + 1)).ToArray();
            OnPropertyChanged(nameof(Archive));
        }

        #region FWUpdates

        public ICommand CheckFwUpdates { get; private set; }
        public ICommand ShowViewChanges { get; private set; }
        public ICommand OpenFwUpdate { get; private set; }
        public ICommand UpdateDevice { get; private set; }
        public ICommand SaveDownloadedUpdate { get; private set; }

        public bool FwUpdatesChecking
        {
            get => _fwUpdatesChecking;
            set
            {
                if (_fwUpdatesChecking == value) return;
                _fwUpdatesChecking = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Also sets LoadFwBtnEnable to the same value. Finding or opening an update enables the
        /// load button, and resetting the flag disables it.
        /// </summary>
        public bool UpdateAvailable
        {
            get => _updateAvailable;
            set
            {
                if (_updateAvailable == value) return;
                _updateAvailable = value;
                LoadFwBtnEnable = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Also notifies CheckUpdateStatusVisible, because that property is derived from this text
        /// and has no setter of its own.
        /// </summary>
        public string CheckUpdateStatus
        {
            get => _checkUpdateStatus;
            set
            {
                if (_checkUpdateStatus == value) return;
                _checkUpdateStatus = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CheckUpdateStatusVisible));
            }
        }

        /// <summary>
        /// Needs a non-null status. SetUpdateStatus passes an empty string to hide the text.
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
        /// Non-null only while a load is running. UpdateDeviceFunc uses it to request cancellation,
        /// and the worker clears it when FillFirmware returns or throws.
        /// </summary>
        FirmwareLoader CurrentLoader { get; set; }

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

        public TasksViewModel Tasks
        {
            get => _tasks;
            set => _tasks = value;
        }

        /// <summary>
        /// Resets flags, progress and stages on the calling thread, then does the network work and
        /// parsing on a thread-pool task. It fetches the update index for the device type and
        /// collects every device/update entry. It takes the last one after sorting, and if that
        /// version is newer than the device's, downloads and decrypts it and builds Changes. Each
        /// early failure logs, sets an error status where shown, and clears FwUpdatesChecking
        /// before returning.
        /// </summary>
        void CheckFirmwareUpdate()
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
                // The integer value of the type enum is used, not its description, and fills the
                // {0} placeholder of the address template.
                string type = ((int)_device.DeviceInfo.Type).ToString();
                string url = string.Format(Telmevio.Mitano.Configuration.Updates.UpdateServer.Address("http://updates.telmevio.example/index.php?device_type={0}"), type);
                WebClient cl = new WebClient();
                byte[] data;

                try
                {
                    // Any download failure, including having no network, ends the check with the
                    // error status and without parsing.
                    data = cl.DownloadData(url);
                }
                catch (Exception)
                {
                    LogMessage("Ошибка при проверке обновлений. Проверьте подключение к интернету. ", Colors.Red);
                    SetUpdateStatus("Ошибка при проверке обновлений. Проверьте подключение к интернету.",
                        true);
                    FwUpdatesChecking = false;
                    return;
                }

                List<FirmwareUpdate> updates = new List<FirmwareUpdate>();
                try
                {
                // Walks the reader by hand. At each device element it reads the name, advances,
                // and collects the update elements that follow directly. The finally block always
                // advances, so a bad version or path drops only that one entry. For example,
                // <update version="1.2" path="p"/> under device "A" becomes an entry for A with
                // version 1.2.
                XmlReader stream = XmlReader.Create(new MemoryStream(data));

                while (!stream.EOF)
                {
                    if (stream.Name == "device")
                    {
                        string devName;
                        try
                        {
                            devName = stream.GetAttribute("name");
                        }
                        catch (Exception)
                        {
                            stream.Read();
                            continue;
                        }

                        stream.Read();

                        while (stream.Name == "update")
                        {
                            FirmwareUpdate firmware = new FirmwareUpdate();
                            firmware.DeviceName = devName;

                            try
                            {
                                // Version.Parse throws on a null or malformed value. The empty
                                // catch then drops the entry and parsing goes on.
                                firmware.Version = Version.Parse(stream.GetAttribute("version"));
                                firmware.Path = stream.GetAttribute("path");
                                updates.Add(firmware);
                            }
                            catch (Exception)
                            {
                            }
                            finally
                            {
                                stream.Read();
                            }
                        }
                    }
                    else
                    {
                        stream.Read();
                    }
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
                    // Uses FirmwareUpdate's own ordering, so the last element is treated as the
                    // newest. That element is then compared with the device's current software
                    // version.
                    updates.Sort();
                    var update = updates.LastOrDefault();

                    if (update != null && update.FwVersion > _device.DeviceInfo.SoftwareVersion)
                    {
                        UpdateAvailable = false;
                        string msg = "Найдено обновление " + _device.DeviceInfo.Type.GetDescription() + " v." +
                                     update.Version;
                        LogMessage(msg);
                        SetUpdateStatus(msg, false);
                        // Downloads are kept under the application's base folder, in one subfolder
                        // per device type description. CreateDirectory does nothing when the
                        // folder already exists.
                        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmaweUpdates",
                            _device.DeviceInfo.Type.GetDescription());
                        Directory.CreateDirectory(dir);
                        string file = Path.Combine(dir, update.GetFileName());
                        LogMessage("Загрузка....");

                        try
                        {
                            // Reuses the WebClient from the index request. A failure logs and
                            // returns, and the finally block still clears the busy flag.
                            cl.DownloadFile(update.Path, file);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Ошибка при загрузке обновлений. " + ex.Message, Colors.Red);
                            FwUpdatesChecking = false;
                            return;
                        }
                        AvailableUpdate = new FirmwareUpdate();
                        update.LocalPath = file;
                        update.Downloaded = true;
                        AvailableUpdate = update;
                        // The downloaded bytes are decrypted by AesCrypt into an XML string,
                        // loaded into XmlData, and ReadOptions then reads that XML. Decryption or
                        // XML errors reach the outer catch, which logs and rethrows.
                        var data1 = File.ReadAllBytes(file);
                        AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(data1));
                        AvailableUpdate.ReadOptions();
                        Changes = new List<FwChange>();

                        try
                        {
                            // Each Change element gives one entry: its Name attribute, the text of
                            // its first child, and a number that counts only accepted entries. An
                            // element missing either part is skipped, so the elements A, broken, B
                            // are numbered 1 and 2.
                            var nodeList =
                                AvailableUpdate.XmlData.GetElementsByTagName("Change");
                            int num = 1;

                            foreach (XmlNode node in nodeList)
                            {
                                FwChange chg = new FwChange();

                                try
                                {
                                    chg.Name = node.Attributes.GetNamedItem("Name").Value;
                                    chg.Description = node.FirstChild.InnerText;
                                    chg.Num = num++;
                                    Changes.Add(chg);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // Raised by hand because adding to a List does not notify bindings that
                        // are already bound to the same instance.
                        OnPropertyChanged(nameof(Changes));
                        LogMessage("Загрузка успешно завершена");
                        // Set only after Changes is filled. This also enables the load button
                        // through the UpdateAvailable setter.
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
                    LogMessage("Произошла ошибка. " + ex.Message);
                    throw;
                }
                finally
                {
                    // Runs on success and on the rethrow path. It clears the busy flag and
                    // refreshes AvailableUpdate bindings, since the object was changed in place
                    // after it was assigned.
                    FwUpdatesChecking = false;
                    OnPropertyChanged(nameof(AvailableUpdate));
                }
            });
        }

        /// <summary>
        /// Opens a local .ifw file instead of checking the server. It uses the same
        /// decrypt-and-parse steps, but on the UI thread and without rethrowing. Cancelling the
        /// dialog only clears the status. On failure UpdateAvailable stays false, so the load
        /// button stays disabled.
        /// </summary>
        void OpenFwUpdatesFunc()
        {
            SetUpdateStatus("", false);
            var dialog = new OpenFileDialog { Filter = "Файлы обновлений прошивки|*.ifw" };

            if (dialog.ShowDialog() == true)
            {
                UpdateAvailable = false;
                FwUpdatesChecking = true;
                AvailableUpdate = null;
                Tasks.RestartTasks();
                CurrentTaskProgress = 0;
                LogMessage("Чтение файла обновлений " + dialog.FileName);

                try
                {
                    AvailableUpdate = new FirmwareUpdate();
                    AvailableUpdate.LocalPath = dialog.FileName;
                    var data = File.ReadAllBytes(AvailableUpdate.LocalPath);
                    AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(data));
                    AvailableUpdate.ReadOptions();
                    Changes = new List<FwChange>();
                    var nodeList =
                        AvailableUpdate.XmlData.GetElementsByTagName("Change");
                    int num = 1;

                    foreach (XmlNode node in nodeList)
                    {
                        FwChange chg = new FwChange();

                        try
                        {
                            chg.Name = node.Attributes.GetNamedItem("Name").Value;
                            chg.Description = node.FirstChild.InnerText;
                            chg.Num = num++;
                            Changes.Add(chg);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    OnPropertyChanged(nameof(Changes));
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
                    OnPropertyChanged(nameof(AvailableUpdate));
                }
            }
        }

        /// <summary>
        /// Builds the list again from XmlData with the same rules instead of reusing Changes, so it
        /// needs a non-null AvailableUpdate with loaded XML.
        /// </summary>
        void ShowViewChangesWindow()
        {
            List<FwChange> changes = new List<FwChange>();
            var nodeList = AvailableUpdate.XmlData.GetElementsByTagName("Change");
            int num = 1;

            foreach (XmlNode node in nodeList)
            {
                FwChange chg = new FwChange();

                try
                {
                    chg.Name = node.Attributes.GetNamedItem("Name").Value;
                    chg.Description = node.FirstChild.InnerText;
                    chg.Num = num++;
                    changes.Add(chg);
                }
                catch (Exception)
                {
                }
            }

            ChangesAddWindow.Show(changes);
        }


        /// <summary>
        /// One command both starts and cancels. While FwLoading is true it only sets the running
        /// loader's cancel flag and returns. Otherwise it captures the channel and address on the
        /// UI thread, resets the stages, wires the loader's progress and completion events, and
        /// runs FillFirmware on a worker task.
        /// </summary>
        void UpdateDeviceFunc()
        {
            if (FwLoading)
            {
                var loader = CurrentLoader;
                if (loader != null)
                    loader.CancelFillFirmware = true;
                return;
            }

            IModbusChannel channel = _presenter.Channel;
            byte address = _device.DeviceInfo.Address;
            Tasks.RestartTasks();
            FwLoading = true;
            CurrentLoader = new FirmwareLoader(address);
            CurrentLoader.LoadedToDevice += Loader_LoadedToDevice;
            CurrentLoader.ShowTaskProgress += CurrentLoader_ShowTaskProgress;
            CurrentLoader.SetMaxTaskProgress += CurrentLoader_SetMaxTaskProgress;

            Task.Factory.StartNew(() =>
            {
                bool? ret = false;
                try
                {
                    // The error callback logs in red and also shows a modal message box. The
                    // normal log callback is the plain LogMessage overload.
                    ret = CurrentLoader.FillFirmware(AvailableUpdate, channel, Tasks,
                        LogMessage,
                        (str) =>
                        {
                            LogMessage(str, Colors.Red);
                            MessageBox.Show(str, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                        });
                }

                catch (Exception e)
                {
                    // An exception leaves ret as false, so it is handled like a failed load: there
                    // is no disconnect, and the button becomes usable again.
                    LogMessage("Произошла неустранимая ошибка. " + e.Message, Colors.Red);
                }

                // These resets happen after every outcome, so the command starts a new load next
                // time instead of cancelling.
                CurrentLoader = null;
                FwLoading = false;
                LoadFwBtnEnable = true;

                // true disconnects with RestartDeviceException, null disconnects with
                // CloseViewException, and false keeps the connection. Both disconnects are queued
                // on the UI thread through the dispatcher.
                if (ret != null)
                {
                    if (ret == true)
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            _presenter.DeviceHost.Disconnect(_device.DeviceInfo, channel, new RestartDeviceException());
                        }));
                }
                else
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        _presenter.DeviceHost.Disconnect(_device.DeviceInfo, channel, new CloseViewException());
                    }));

            });
        }

        /// <summary>
        /// Saves the update under a name the user chooses. If the local copy exists it is copied
        /// over the target, since the dialog already asked about overwriting. Otherwise the file is
        /// downloaded again from the update's Path, and the work runs on a worker task.
        /// </summary>
        void SaveDownloadedUpdateFunc()
        {
            // AddExtension with DefaultExt adds the ifw extension when the user types a name
            // without one.
            var saveDlg = new System.Windows.Forms.SaveFileDialog();
            saveDlg.FileName = AvailableUpdate.GetFileName();
            saveDlg.AddExtension = true;
            saveDlg.DefaultExt = ".ifw";
            saveDlg.Filter = "|*.ifw";
            saveDlg.OverwritePrompt = true;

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
                        WebClient cl = new WebClient();

                        try
                        {
                            cl.DownloadFile(AvailableUpdate.Path, saveDlg.FileName);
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
        /// Queues the message on the UI thread with BeginInvoke, so worker tasks do not wait for
        /// the host log, and messages are posted in call order at the same priority.
        /// </summary>
        void LogMessage(string message)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _presenter.DeviceHost.Host.LogMessage(message);
            }));
        }

        void LogMessage(string message, Color color)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _presenter.DeviceHost.Host.LogMessage(message, color);
            }));
        }

        /// <summary>
        /// Sets the status text and the error flag together, so the view shows the text and its
        /// error styling as a pair.
        /// </summary>
        void SetUpdateStatus(string status, bool error)
        {
            CheckUpdateStatus = status;
            CheckUpdateError = error;
        }

        /// <summary>
        /// Stores the loader's reported maximum, which ShowTaskProgress uses as its divisor.
        /// </summary>
        void CurrentLoader_SetMaxTaskProgress(int maxValue)
        {
            TaskProgressMax = maxValue;
        }

        /// <summary>
        /// Turns raw progress into a percent. With a maximum of 512 and progress 128, the bar shows
        /// 25.0.
        /// </summary>
        void CurrentLoader_ShowTaskProgress(int progress)
        {
            CurrentTaskProgress = 100.0 * progress / TaskProgressMax;
        }

        /// <summary>
        /// Disables the load button once the loader reports the firmware is in the device. The
        /// worker enables it again after FillFirmware returns.
        /// </summary>
        void Loader_LoadedToDevice()
        {
            LoadFwBtnEnable = false;
        }

        #endregion FWUpdates
    }
}
