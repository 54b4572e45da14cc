/*
 * Wraps one bridge device model for a WPF configuration view, exposing its general info, current
 * state and archive as child view models and passing save, service-mode, clock and serial-number
 * actions to the presenter. The page name set through SetCurrentPage decides what the per-page
 * save command checks, and GetError resolves property paths prefixed with the general page name
 * into the general-info view model. The firmware region checks for updates, downloads them, reads
 * update files and flashes the device on background tasks. It reports through bindable flags, a
 * progress value, a three-step task list and log messages sent to the UI dispatcher.
 * CheckFirmwareUpdate or OpenFwUpdatesFunc must fill AvailableUpdate before the update,
 * change-list and save commands can use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Mitano.Enums.Devices;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.Updates;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SkzLoraBridge.Configuration.Domain;
using Telmevio.SkzLoraBridge.Configuration.View;
using ArchiveItem = Telmevio.SkzLoraBridge.Configuration.Domain.ArchiveItem;
using CurrentState = Telmevio.SkzLoraBridge.Configuration.Domain.CurrentState;
using Task = System.Threading.Tasks.Task;

namespace Telmevio.SkzLoraBridge.Configuration.ViewModel
{
    public class DeviceSkzLoraBridgeViewModel : ViewModelBase
    {
        /// <summary>
        /// Page identifiers are the only values SetCurrentPage accepts. GeneralPage is also the
        /// prefix GetError looks for in property paths.
        /// </summary>
        public const string GeneralPage = "General";
        public const string Rs1 = "Rs1";
        public const string Rs2 = "Rs2";
        public const string FWUpdatePage = "FWUpdate";
        public const string ArchivePage = "tiArchive";
        public const string ConnectionsPage = "Connections";

        private readonly DeviceSkzLoraBridge _device;
        private readonly SkzLoraBridgePresenter _presenter;
        /// <summary>
        /// Stays null until SetCurrentPage is first called. While it is null the per-page save
        /// command reports nothing to save.
        /// </summary>
        private string _currentPageName;

        /// <summary>
        /// Both arguments are required. SetCurrentState runs first and builds its view model with
        /// the device's existing general info. SetGeneralInfo then wraps that same general info.
        /// </summary>
        public DeviceSkzLoraBridgeViewModel(DeviceSkzLoraBridge device, SkzLoraBridgePresenter presenter)
        {
            _device = device ?? throw new System.ArgumentNullException("device");
            _presenter = presenter ?? throw new System.ArgumentNullException("presenter");
            SetCurrentState(_device.CurrentState);
            SetGeneralInfo(_device.GeneralInfo);
            // The save commands can execute only while their dirty checks are true. The other
            // commands just forward to the methods below.
            SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, _ => IsDirty);
            SavePageToDeviceCommand = new RelayCommand(SavePageToDeviceProc, _ => IsCurrPageDirty);
            SetDebugMode = new RelayCommand(_ => IsDebugMode = !IsDebugMode);
            SetServiceModeCommand = new RelayCommand(_ => SetServiceMode());
            SynchronizeDateTimeCommand = new RelayCommand(_ => SynchronizeDateTime());
            CheckFwUpdates = new RelayCommand(_ => CheckFirmwareUpdate());
            ShowViewChanges = new RelayCommand(_ => ShowViewChangesWindow());
            OpenFwUpdate = new RelayCommand(_ => OpenFwUpdatesFunc());
            UpdateDevice = new RelayCommand(_ => UpdateDeviceFunc());
            SaveDownloadedUpdate = new RelayCommand(_ => SaveDownloadedUpdateFunc());
        }

        public GeneralInfoViewModel GeneralInfo { get; private set; }
        public CurrentStateViewModel CurrentState { get; private set; }
        public ArchiveItemViewModel[] Archive { get; private set; }
        public ICommand SaveToDeviceCommand { get; private set; }
        public ICommand SavePageToDeviceCommand { get; private set; }
        private bool _isDebugMode;
        public bool IsDebugMode
        {
            get { return _isDebugMode; }
            set
            {
                if (_isDebugMode == value) return;
                _isDebugMode = value;
                OnPropertyChanged("IsDebugMode");
            }
        }
        public ICommand SetDebugMode { get; }
        public ICommand SetServiceModeCommand { get; }
        public ICommand SynchronizeDateTimeCommand { get; }

        public string Type
        {
            get { return DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type); }
        }

        public string SoftwareRevision
        {
            get { return _device.DeviceInfo.SoftwareVersion.ToString(2); }
        }

        public override bool HasErrors
        {
            // Only general-info validation counts toward errors. Current state and archive never
            // block a save.
            get { return GeneralInfo.HasErrors; }
        }

        /// <summary>
        /// Returns the wrapped device model itself, not a copy, and returns null for a null view
        /// model.
        /// </summary>
        public static explicit operator DeviceSkzLoraBridge(DeviceSkzLoraBridgeViewModel deviceSkzLoraBridgeViewModel)
        {
            if(deviceSkzLoraBridgeViewModel == null) return null;

            return deviceSkzLoraBridgeViewModel._device;
        }

        public void SetGeneralInfo(GeneralInfo generalInfo)
        {
            if(generalInfo == null)
                throw new System.ArgumentNullException("generalInfo");

            // Comparing against the model behind the current view model makes passing the same
            // instance again a no-op, so no new view model and no notification.
            if (ReferenceEquals(generalInfo, (GeneralInfo)GeneralInfo)) return;

            _device.GeneralInfo = generalInfo;
            // The new view model receives this instance, so it can report back to this view model.
            GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);

            OnPropertyChanged("GeneralInfo");
        }

        public void SetCurrentState(CurrentState currentState)
        {
            if (currentState == null)
                throw new System.ArgumentNullException("currentState");

            if (ReferenceEquals(currentState, (CurrentState)CurrentState)) return;

            _device.CurrentState = currentState;
            // The state view model is built with the device's current general info. A later
            // SetGeneralInfo does not rebuild it.
            CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);

            OnPropertyChanged("CurrentState");
        }

        public void SetServiceMode()
        {
            // Toggles the mode. If the current state reports it enabled, 0 is stored, otherwise 1.
            // The presenter then writes the register from the general info.
            _device.GeneralInfo.ServiceModeEnable = (ushort)(CurrentState.ServiceModeEnable ? 0 : 1);
            _presenter.WriteServiceModeRegister();
        }

        public void SynchronizeDateTime()
        {
            _presenter.WriteCurrentDateTime();
        }

        public void UpdateSerialNumber()
        {
            _presenter.UpdateSerialNumber();
            // Raised so bindings re-read the general info after the presenter changes the serial
            // number.
            OnPropertyChanged("GeneralInfo");
        }

        public override string GetError(string propertyName)
        {
            string page = null;
            if (string.IsNullOrEmpty(propertyName)) 
                throw new ArgumentNullException("propertyName");


            // Example: "General.Address" resolves to page General and property "Address". Plain
            // "General" yields a null property, which returns the page-level Error. Anything else
            // containing a dot throws. A name without a dot falls through to the base class.
            if(propertyName.StartsWith(GeneralPage))
            {
                page = GeneralPage;
                propertyName = GetPropertyAfterPage(propertyName, GeneralPage);
            }
            else if(propertyName.IndexOf('.') != -1)
            {
                throw new System.ArgumentException(@"Не найдена указанная страница.", "propertyName");
            }

            if(page == null) 
                return base.GetError(propertyName);

            if (page == GeneralPage) 
                return propertyName == null ? GeneralInfo.Error : GeneralInfo.GetError(propertyName);

            throw new System.ArgumentException(@"Неизвестная страница.", "propertyName");
        }
        /// <summary>
        /// The getter combines this view model's flag with the general info's flag. The setter only
        /// touches the base flag, so the save procedures also clear GeneralInfo.IsDirty explicitly.
        /// </summary>
        public override bool IsDirty
        {
            get { return base.IsDirty || GeneralInfo.IsDirty; }
            set { base.IsDirty = value; }
        }

        public void SetCurrentPage(string pageName)
        {
            // Only the six page constants are accepted. Because of this, IsCurrPageDirty sees only
            // these names or the initial null.
            if (pageName != GeneralPage && pageName != FWUpdatePage && pageName != ConnectionsPage && pageName != ArchivePage && pageName != Rs1 && pageName != Rs2)
                throw new ArgumentException(@"Неверное значение.", "pageName");

            _currentPageName = pageName;
            // Notifies on the command property so views bound to it pick up the changed page.
            OnPropertyChanged("SavePageToDeviceCommand");
        }

        private bool IsCurrPageDirty
        {
            get
            {
                // Archive and firmware pages have nothing editable to save. All configuration
                // pages share the same general-info model, so they share one dirty check.
                switch (_currentPageName)
                {
                    case null:
                    case ArchivePage:
                    case FWUpdatePage:
                        return false;
                    case GeneralPage: 
                    case ConnectionsPage:
                    case Rs1:
                    case Rs2:
                        return IsDirty || GeneralInfo.IsDirty;
                    default:
                        throw new InvalidOperationException("Неизвестная страница");
                }
            }
        }

        /// <summary>
        /// Example: "General.Name" with page "General" checks the character at index 7, which is
        /// the dot, and returns "Name". "GeneralX" throws because index 7 is not a dot.
        /// </summary>
        private static string GetPropertyAfterPage(string propertyName, string page)
        {
            if(propertyName == page) return null;
            if(propertyName[page.Length] != '.')
                throw new ArgumentException(@"После имени страницы должна стоять точка.", "propertyName");

            return propertyName.Substring(page.Length + 1);
        }

        private void SaveToDeviceProc(object arg)
        {
            // Dirty flags are cleared only when the presenter reports success, so a failed save
            // keeps the pending changes visible.
            if(!_presenter.SaveToDevice()) return;

            IsDirty = false;
            GeneralInfo.IsDirty = false;
        }

        private void SavePageToDeviceProc(object arg)
        {
            switch (_currentPageName)
            {
                case GeneralPage:
                case ConnectionsPage:
                case Rs1:
                case Rs2:
                    // Every configuration page saves the whole general info. After a successful
                    // save, the flags of the general info and its nested alarm mask and optional
                    // RS-485 configs are all cleared.
                    if(!_presenter.SaveGeneralInfoToDevice()) return;

                    IsDirty = false;
                    GeneralInfo.IsDirty = false;
                    GeneralInfo.AlarmsMask.IsDirty = false;
                    if (GeneralInfo.Rs485Config2 != null) GeneralInfo.Rs485Config2.IsDirty = false;
                    if (GeneralInfo.Rs485Config3 != null) GeneralInfo.Rs485Config3.IsDirty = false;
                    break;
                default:
                    // Reached only if the command executes on a page it should not save, including
                    // the initial null page.
                    throw new InvalidOperationException("Неизвестная страница");
            }
        }

        /// <summary>
        /// Reorders a ring-style archive. Records after LastRecordIndex come first, then the rest,
        /// and the whole sequence is reversed and numbered from 1. Example with indices 1–5 in
        /// ascending order and LastRecordIndex 3: [4,5] then [1,2,3] gives [4,5,1,2,3], reversed to
        /// [3,2,1,5,4]. Record 3 becomes number 1 and record 4 becomes number 5.
        /// </summary>
        public void SetArchiveAndNotify(IEnumerable<ArchiveItem> items)
        {
            var data = items.ToArray();
            var union = data.Where(i => i.Index > _device.LastRecordIndex)
                .Union(data.Where(i => i.Index <= _device.LastRecordIndex));
            Archive = union.Reverse().Select((item, ix) => new ArchiveItemViewModel(item, ix + 1)).ToArray();
            OnPropertyChanged("Archive");
        }

        #region Обновление прошивки

        public ICommand CheckFwUpdates { get; private set; }
        public ICommand ShowViewChanges { get; private set; }
        public ICommand OpenFwUpdate { get; private set; }
        public ICommand UpdateDevice { get; private set; }
        public ICommand SaveDownloadedUpdate { get; private set; }

        private bool _fwUpdatesChecking;
        public bool FwUpdatesChecking
        {
            get
            {
                return _fwUpdatesChecking;
            }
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

        private bool _updateAvailable;
        public bool UpdateAvailable
        {
            get
            {
                return _updateAvailable;
            }
            set
            {
                if (_updateAvailable == value)
                {
                    return;
                }

                _updateAvailable = value;
                // An available update also enables the load button. Loader_LoadedToDevice and
                // UpdateDeviceFunc later change the button on their own.
                LoadFwBtnEnable = value;
                OnPropertyChanged("UpdateAvailable");
            }
        }

        /// <summary>
        /// Starts as an empty string so CheckUpdateStatusVisible can read Length before any status
        /// is set.
        /// </summary>
        private string _checkUpdateStatus = "";
        public string CheckUpdateStatus
        {
            get
            {
                return _checkUpdateStatus;
            }
            set
            {
                if (_checkUpdateStatus == value)
                {
                    return;
                }

                _checkUpdateStatus = value;
                OnPropertyChanged("CheckUpdateStatus");
                // Raised together with the status because visibility is derived from the status
                // length.
                OnPropertyChanged("CheckUpdateStatusVisible");
            }
        }

        public bool CheckUpdateStatusVisible
        {
            get
            {
                return CheckUpdateStatus.Length > 0;
            }
        }

        private bool _checkUpdateError = false;
        public bool CheckUpdateError
        {
            get { return _checkUpdateError; }
            set
            {
                _checkUpdateError = value;
                OnPropertyChanged("CheckUpdateError");
            }
        }

        private bool _fwLoading = false;
        public bool FwLoading
        {
            get
            {
                return _fwLoading;
            }
            set
            {
                _fwLoading = value;
                OnPropertyChanged("FwLoading");
            }
        }

        private bool _loadFwBtnEnable;
        public bool LoadFwBtnEnable
        {
            get
            {
                return _loadFwBtnEnable;
            }
            set
            {
                _loadFwBtnEnable = value;
                OnPropertyChanged("LoadFwBtnEnable");
            }
        }

        //текущая выполняемая задача
        private double _currTaskProgress = 0;
        /// <summary>
        /// Holds a percentage computed by CurrentLoader_ShowTaskProgress, not the loader's raw
        /// count.
        /// </summary>
        public double CurrentTaskProgress
        {
            get
            {
                return _currTaskProgress;
            }
            set
            {
                _currTaskProgress = value;
                OnPropertyChanged("CurrentTaskProgress");
            }
        }

        double _taskProgressMax = 100;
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
        /// Set only while a flash task runs. UpdateDeviceFunc reads it on a second call to request
        /// cancellation.
        /// </summary>
        FirmwareLoader CurrentLoader { get; set; }

        FirmwareUpdate _availableUpdate;
        public FirmwareUpdate AvailableUpdate
        {
            get
            {
                return _availableUpdate;
            }
            private set
            {
                _availableUpdate = value;
                OnPropertyChanged("AvailableUpdate");
            }
        }

        List<FwChange> _changes;
        public List<FwChange> Changes
        {
            get
            {
                return _changes;
            }
            private set
            {
                _changes = value;
                OnPropertyChanged("Changes");
            }
        }

        /// <summary>
        /// Three loader stages: buffering, integrity check, and copying pages to flash. Every
        /// check, file open and device update resets them with RestartTasks.
        /// </summary>
        TasksViewModel _tasks = new TasksViewModel(new TaskObject[]
        {
            new TaskObject("Буферизация прошивки"),
            new TaskObject("Проверка целостности прошивки"),
            new TaskObject("Копирование страниц во Flash память контроллера")
        });
        public TasksViewModel Tasks
        {
            get { return _tasks; }
            set { _tasks = value; }
        }

        /// <summary>
        /// Resets the update state on the calling thread, then does the download and parsing on a
        /// background task. The flags and status are changed from that task.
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
                var devType = ((int)_device.DeviceInfo.Type).ToString();
                // The query address comes from UpdateServer.Address with the integer value of the
                // device type appended.
                string path = Telmevio.Mitano.Configuration.Updates.UpdateServer.Address("http://updates.telmevio.ru/index.php?device_type=") + devType;
                var client = new WebClient();
                byte[] buffer;
                try
                {
                    buffer = client.DownloadData(path);
                }
                catch(Exception)
                {
                    LogMessage("Ошибка при проверке обновлений. Проверьте подключение к интернету. ", Colors.Red);
                    SetUpdateStatus("Ошибка при проверке обновлений. Проверьте подключение к интернету.", true);
                    FwUpdatesChecking = false;
                    return;
                }
                List<FirmwareUpdate> updates = new List<FirmwareUpdate>();
                try
                {
                XmlReader reader = XmlReader.Create(new MemoryStream(buffer));
                // Walks the whole document. Each "device" element contributes its name to the
                // consecutive "update" elements that follow it. Any other node is just skipped.
                while (!reader.EOF)
                {
                    if (reader.Name == "device")
                    {
                        string dt;
                        try
                        {
                            dt = reader.GetAttribute("name");
                        }
                        catch (Exception e)
                        {
                            // A device whose name cannot be read is skipped, and its updates are
                            // then passed over by the outer loop.
                            reader.Read();
                            continue;
                        }
                        reader.Read();
                        while (reader.Name == "update")
                        {
                            FirmwareUpdate update = new FirmwareUpdate();
                            update.DeviceName = dt;
                            try
                            {
                                update.Version = Version.Parse(reader.GetAttribute("version"));
                                update.Path = reader.GetAttribute("path");
                                updates.Add(update);
                            }
                            catch (Exception ex)
                            {

                            }
                            finally
                            {
                                // Advancing in finally means an update with an unparsable version
                                // is dropped while the loop still moves forward.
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
                    LogMessage("Ошибка при проверке обновлений. " + ex.Message, Colors.Red);
                    SetUpdateStatus("Ошибка при проверке обновлений.", true);
                    FwUpdatesChecking = false;
                    return;
                }
                try
                {
                    // Sorting uses the ordering FirmwareUpdate defines, and the last entry is
                    // taken as the newest. An empty list gives null, which is reported as no
                    // update found.
                    updates.Sort();
                    var fup = updates.LastOrDefault();
                    if (fup != null && fup.FwVersion > _device.DeviceInfo.SoftwareVersion)
                    {
                        UpdateAvailable = false;
                        string s = "Найдено обновление " + DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type) + " v." + fup.Version;
                        LogMessage(s);
                        SetUpdateStatus(s, false);

                        // Downloads go into a folder per device description under the application
                        // directory. CreateDirectory does nothing if the folder already exists.
                        var folderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmaweUpdates", DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type));
                        Directory.CreateDirectory(folderPath);
                        string filePath = Path.Combine(folderPath, fup.GetFileName());
                        LogMessage("Загрузка....");
                        try
                        {
                            client.DownloadFile(fup.Path, filePath);
                        }
                        catch(Exception ex)
                        {
                            LogMessage("Ошибка при загрузке обновлений. " + ex.Message, Colors.Red);
                            FwUpdatesChecking = false;
                            return;
                        }
                        AvailableUpdate = new FirmwareUpdate();
                        fup.LocalPath = filePath;
                        fup.Downloaded = true;
                        AvailableUpdate = fup;
                        var bytes = File.ReadAllBytes(filePath);
                        // The downloaded file is decrypted into XML text, which is loaded into the
                        // update's document before its options are read.
                        AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(bytes, null, null));
                        AvailableUpdate.ReadOptions();
                        Changes = new List<FwChange>();
                        var changesNodes = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                        int num = 1;
                        try
                        {
                            // Numbers are assigned only to changes that parse. Example: three
                            // Change nodes where the second lacks a Name attribute get numbers 1
                            // and 2, because the exception occurs before num is incremented.
                            foreach (XmlNode node in changesNodes)
                            {
                                FwChange fc = new FwChange();
                                try
                                {
                                    fc.Name = node.Attributes.GetNamedItem("Name").Value;
                                    fc.Description = node.FirstChild.InnerText;
                                    fc.Num = num++;
                                    Changes.Add(fc);
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                        catch(Exception ex)
                        {

                        }
                        // Items added to the list raise no notification of their own, so the
                        // property is announced after filling.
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
                    LogMessage("Произошла ошибка. " + ex.Message);
                    // Rethrown into the background task, which this method does not wait on, so
                    // nothing here observes it.
                    throw;
                }
                finally
                {
                    // Runs on every exit from the final block, including the download failure
                    // return, so the checking flag is always cleared there.
                    FwUpdatesChecking = false;
                    OnPropertyChanged("AvailableUpdate");
                }
            });

        }

        /// <summary>
        /// Does the same state reset and parsing as the online check, but synchronously on the
        /// calling thread and from a user-chosen .ifw file. A failure is only logged and leaves
        /// UpdateAvailable false.
        /// </summary>
        private void OpenFwUpdatesFunc()
        {
            SetUpdateStatus("", false);
            OpenFileDialog openDlg = new OpenFileDialog { Filter = "Файлы обновлений прошивки|*.ifw" };
            if (openDlg.ShowDialog() == true)
            {
                UpdateAvailable = false;
                FwUpdatesChecking = true;
                AvailableUpdate = null;
                Tasks.RestartTasks();
                CurrentTaskProgress = 0;
                LogMessage("Чтение файла обновлений " + openDlg.FileName);
                try
                {
                    AvailableUpdate = new FirmwareUpdate();
                    AvailableUpdate.LocalPath = openDlg.FileName;
                    var bytes = File.ReadAllBytes(AvailableUpdate.LocalPath);
                    AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(bytes, null, null));
                    AvailableUpdate.ReadOptions();
                    Changes = new List<FwChange>();
                    var changesNodes = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                    int num = 1;
                    foreach (XmlNode node in changesNodes)
                    {
                        FwChange fc = new FwChange();
                        try
                        {
                            fc.Name = node.Attributes.GetNamedItem("Name").Value;
                            fc.Description = node.FirstChild.InnerText;
                            fc.Num = num++;
                            Changes.Add(fc);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    OnPropertyChanged("Changes");
                    LogMessage("Чтение файла обновлений успешно завершено");
                    // Set last, so the load button is enabled only after the file has been read
                    // and decrypted without error.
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
        /// Rebuilds a separate list from AvailableUpdate's XML with the same numbering rule as the
        /// other parsers, and passes it to the changes window. AvailableUpdate must not be null
        /// here.
        /// </summary>
        private void ShowViewChangesWindow()
        {
            List<FwChange> Changes = new List<FwChange>();
            var changesNodes = AvailableUpdate.XmlData.GetElementsByTagName("Change");
            int num = 1;
            foreach (XmlNode node in changesNodes)
            {
                FwChange fc = new FwChange();
                try
                {
                    fc.Name = node.Attributes.GetNamedItem("Name").Value;
                    fc.Description = node.FirstChild.InnerText;
                    fc.Num = num++;
                    Changes.Add(fc);
                }
                catch (Exception ex)
                {
                }
            }
            ChangesAddWindow.Show(Changes);
        }

        private void UpdateDeviceFunc()
        {
            // A second invocation during flashing does not start a new load. It asks the running
            // loader to cancel.
            if (FwLoading == true)
            {
                CurrentLoader.CancelFillFirmware = true;
                return;
            }
            // Channel and address are read on the calling thread before the task starts, and the
            // disconnect callbacks reuse the same channel.
            var channel = _presenter.Channel;
            var deviceAddress = _device.DeviceInfo.Address;
            Tasks.RestartTasks();
            Task.Factory.StartNew(() =>
            {
                FwLoading = true;
                CurrentLoader = new FirmwareLoader(deviceAddress);
                CurrentLoader.LoadedToDevice += Loader_LoadedToDevice;
                CurrentLoader.ShowTaskProgress += CurrentLoader_ShowTaskProgress;
                CurrentLoader.SetMaxTaskProgress += CurrentLoader_SetMaxTaskProgress;
                bool? restartDevice = false;
                try
                {
                    // The error callback both logs and shows a message box. The final false
                    // argument is passed through to the loader unchanged.
                    restartDevice = CurrentLoader.FillFirmware(AvailableUpdate, channel, Tasks, LogMessage, str =>
                    {
                        LogMessage(str, Colors.Red);
                        MessageBox.Show(str, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }, false);
                }
                catch (Exception e)
                {
                    LogMessage("Произошла неустранимая ошибка. " + e.Message, Colors.Red);
                }
                // Clearing the loader before FwLoading means a later click starts a fresh load
                // instead of cancelling.
                CurrentLoader = null;
                FwLoading = false;
                LoadFwBtnEnable = true;
                // A true result disconnects with a restart reason, a null result disconnects with
                // a close-view reason, and false keeps the connection. An exception leaves the
                // result at its initial false.
                if (restartDevice != null)
                {
                    if (restartDevice == true)
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                            new Action(() => _presenter.DeviceHost.Disconnect(_device.DeviceInfo, channel, new RestartDeviceException())));
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                            new Action(() => _presenter.DeviceHost.Disconnect(_device.DeviceInfo, channel, new CloseViewException())));
                }
            });
        }

        /// <summary>
        /// Saves the current update under a user-chosen name. A local copy is used if it still
        /// exists, otherwise the file is downloaded from the update's Path. AvailableUpdate must be
        /// set because its file name fills the dialog.
        /// </summary>
        private void SaveDownloadedUpdateFunc()
        {
            System.Windows.Forms.SaveFileDialog saveDlg = new System.Windows.Forms.SaveFileDialog()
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
                        // Overwriting is allowed because the dialog has already asked the user to
                        // confirm any existing file.
                        File.Copy(AvailableUpdate.LocalPath, saveDlg.FileName, true);
                    }
                    else
                    {
                        var client = new WebClient();
                        try
                        {
                            client.DownloadFile(AvailableUpdate.Path, saveDlg.FileName);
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
        /// Queues the message on the UI dispatcher without waiting, so worker tasks can log.
        /// Messages appear in the order they were queued.
        /// </summary>
        private void LogMessage(string message)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                _presenter.DeviceHost.Host.LogMessage(message)));
        }

        private void LogMessage(string message, Color color)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                _presenter.DeviceHost.Host.LogMessage(message, color)));
        }

        private void SetUpdateStatus(string status, bool error)
        {
            CheckUpdateStatus = status;
            CheckUpdateError = error;
        }

        void CurrentLoader_SetMaxTaskProgress(int maxValue)
        {
            TaskProgressMax = maxValue;
        }

        void CurrentLoader_ShowTaskProgress(int progress)
        {
            // The raw count is scaled against the maximum. Example: progress 50 with a maximum of
            // 200 gives 25. A maximum of 0 gives infinity, or NaN for 0 progress.
            CurrentTaskProgress = progress / TaskProgressMax * 100;
        }

        void Loader_LoadedToDevice()
        {
            // Once the loader reports the image is on the device, the load button is disabled
            // until UpdateDeviceFunc re-enables it at the end.
            LoadFwBtnEnable = false;
        }

        #endregion
    }

    /// <summary>
    /// An empty abstract base, so only derived RS-485 view models can be created.
    /// </summary>
    public abstract class Rs485ConfigBaseViewModel : ViewModelBase
    {
        protected Rs485ConfigBaseViewModel()
        {
            
        }
    }
}
