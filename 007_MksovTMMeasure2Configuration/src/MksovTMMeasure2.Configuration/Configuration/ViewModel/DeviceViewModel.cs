/*
 * Wraps one connected device for a WPF view. It keeps the device model and its presenter, exposes
 * general settings, current state and the archive as child view models, and turns UI commands into
 * presenter calls such as calibration, output toggling and counter resets. Validation errors and
 * the dirty flag come from the general-info child, and a successful save through the presenter
 * clears both dirty flags. The firmware part checks an update server or reads a local .ifw file,
 * decrypts the update into XML and lists its changes. It then flashes the update with a
 * FirmwareLoader whose events drive the progress properties, while log lines are posted to the UI
 * dispatcher.
 */
using Mitano.Enums.Devices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MksovTMMeasure2.Configuration.Domain;
using Telmevio.MksovTMMeasure2.Configuration.View;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Updates;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.Service;

namespace Telmevio.MksovTMMeasure2.Configuration.ViewModel
{
    public class DeviceViewModel : ViewModelBase
    {
        /// <summary>
        /// Page names used as prefixes of validation property paths such as "General.Address";
        /// GetError resolves only GeneralPage.
        /// </summary>
        public const string GeneralPage = "General";
        public const string FWUpdatePage = "FWUpdate";
        public const string ArchivePage = "tiArchive";
        public const string ConnectionsPage = "Connections";
        public const string InputsPage = "Inputs";

        /// <summary>
        /// Device model edited in place: the address setter and SetGeneralInfo/SetCurrentState
        /// write straight into it.
        /// </summary>
        private readonly Device _device;
        /// <summary>
        /// Performs the device I/O (save, calibration, outputs, counters) and supplies the channel
        /// and device host used for flashing, disconnecting and logging.
        /// </summary>
        private readonly Presenter _presenter;
        private bool _isDebugMode;

        public DeviceViewModel(Device device, Presenter presenter)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
            // Builds both child view models from the device's own objects; CurrentState is built
            // first and is given _device.GeneralInfo as it stands at that moment.
            SetCurrentState(_device.CurrentState);
            SetGeneralInfo(_device.GeneralInfo);

            // Save is enabled only while IsDirty is true, and IsDirty also counts unsaved edits
            // inside GeneralInfo.
            SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, (arg) => IsDirty);
            SynchronizeDateTimeCommand = new RelayCommand((obj) => SynchronizeDateTime());
            CalibrateChannelCommand = new RelayCommand(CalibrateChannelCommandHandler);
            ToggleDiscreteOutCommand = new RelayCommand(ToggleDiscreteOutCommandHandler);
            SetOutputChannelVoltageCommand = new RelayCommand(SetOutputChannelVoltageCommandHandler);
            SetDebugMode = new RelayCommand((_) => IsDebugMode = !IsDebugMode);
            ResetCounterValueCommand = new RelayCommand(ResetCounterValueCommandHandler);
            //прошивки
            CheckFwUpdates = new RelayCommand((arg) => { CheckFirmwareUpdate(); });
            // Firmware commands: check the server, show the change list, open a local update file,
            // flash or cancel, and save the update file.
            ShowViewChanges = new RelayCommand((arg) => { ShowViewChangesWindow(); });
            OpenFwUpdate = new RelayCommand((arg) => { OpenFwUpdatesFunc(); });
            UpdateDevice = new RelayCommand((arg) => { UpdateDeviceFunc(); });
            SaveDownloadedUpdate = new RelayCommand((arg) => { SaveDownloadedUpdateFunc(); });
        }

        public GeneralInfoViewModel GeneralInfo { get; private set; }
        public CurrentStateViewModel CurrentState { get; private set; }
        public ArchiveItemViewModel[] Archive { get; private set; }
        public ICommand SaveToDeviceCommand { get; private set; }
        public ICommand SynchronizeDateTimeCommand { get; }
        public ICommand CalibrateChannelCommand { get; }
        public ICommand ToggleDiscreteOutCommand { get; }
        public ICommand SetOutputChannelVoltageCommand { get; }
        public ICommand SetDebugMode { get; }
        public ICommand ResetCounterValueCommand { get; }
        /// <summary>
        /// Raises a change notification only when the value actually changes.
        /// </summary>
        public bool IsDebugMode
        {
            get => _isDebugMode;
            set
            {
                if (_isDebugMode == value)
                    return;
                _isDebugMode = value;
                OnPropertyChanged(nameof(IsDebugMode));
            }
        }

        public string Type => DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type);
        /// <summary>
        /// Edits the device's pending NewAddress, not DeviceInfo.Address; a real change marks the
        /// view model dirty, which enables SaveToDeviceCommand.
        /// </summary>
        public byte AddressRs485
        {
            get => _device.NewAddress;
            set
            {
                if (value == _device.NewAddress)
                    return;
                _device.NewAddress = value;
                IsDirty = true;
                OnPropertyChanged(nameof(AddressRs485));
            }
        }
        /// <summary>
        /// Shows only the first two version components, e.g. 2.5 for version 2.5.1.0.
        /// </summary>
        public string SoftwareRevision => _device.DeviceInfo.SoftwareVersion.ToString(2);

        /// <summary>
        /// Only the general-info child takes part in validation.
        /// </summary>
        public override bool HasErrors => GeneralInfo.HasErrors;

        /// <summary>
        /// Unwraps the view model back to its device; a null view model gives null.
        /// </summary>
        public static explicit operator Device(DeviceViewModel deviceViewModel) =>
            deviceViewModel?._device;

        /// <summary>
        /// Replaces the device's general info and rebuilds the child view model with this as its
        /// parent. Null throws, and an object equal to what the current child converts to is
        /// ignored, so no notification fires. The existing CurrentState child keeps the general
        /// info it was built with.
        /// </summary>
        public void SetGeneralInfo(GeneralInfo generalInfo)
        {
            if (generalInfo == null)
                throw new ArgumentNullException(nameof(generalInfo));
            if (generalInfo == (GeneralInfo)GeneralInfo)
                return;

            _device.GeneralInfo = generalInfo;
            GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);
            OnPropertyChanged(nameof(GeneralInfo));
        }

        /// <summary>
        /// Replaces the device's current state and rebuilds the child. Null throws, and an object
        /// equal to the current child's state is ignored. The new child is paired with whatever
        /// _device.GeneralInfo holds at this point.
        /// </summary>
        public void SetCurrentState(CurrentState currentState)
        {
            if (currentState == null)
                throw new ArgumentNullException(nameof(currentState));
            if (currentState == (CurrentState)CurrentState)
                return;

            _device.CurrentState = currentState;
            CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);
            OnPropertyChanged(nameof(CurrentState));
        }

        public void SynchronizeDateTime() => _presenter.WriteCurrentDateTime();

        /// <summary>
        /// Expects a boxed byte. Channels 1–3 are the analog inputs and 4 is the analog output; any
        /// other value or a non-byte parameter is ignored. For example, (byte)2 sends
        /// AnalogChannelIn2.CalibrationVoltage to the presenter.
        /// </summary>
        public void CalibrateChannelCommandHandler(object param)
        {
            if (!(param is byte ch))
                return;

            float voltage = 0;
            switch (ch)
            {
                case 1:
                    voltage = GeneralInfo.AnalogChannelIn1.CalibrationVoltage;
                    break;
                case 2:
                    voltage = GeneralInfo.AnalogChannelIn2.CalibrationVoltage;
                    break;
                case 3:
                    voltage = GeneralInfo.AnalogChannelIn3.CalibrationVoltage;
                    break;
                case 4:
                    voltage = GeneralInfo.AnalogChannelOut1.CalibrationVoltage;
                    break;
                default:
                    return;
            }
            _presenter.CalibrateChannel(ch, voltage);
        }

        /// <summary>
        /// Expects a boxed int, so a byte parameter is ignored. For 1 or 2 the output's current
        /// state is read and its opposite is sent. For any other int currValue stays false, so true
        /// is sent for that number.
        /// </summary>
        private void ToggleDiscreteOutCommandHandler(object param)
        {
            if (!(param is int num))
                return;

            bool currValue = false;
            switch (num)
            {
                case 1:
                    currValue = CurrentState.DiscreteOut1;
                    break;
                case 2:
                    currValue = CurrentState.DiscreteOut2;
                    break;
            }
            _presenter.ChangeDiscreteOut((ushort)num, !currValue);
        }

        /// <summary>
        /// Only channel 4, the analog output, is handled: its CurrentVoltage setting is sent to the
        /// presenter. Other channels and non-byte parameters do nothing.
        /// </summary>
        private void SetOutputChannelVoltageCommandHandler(object param)
        {
            if (!(param is byte ch))
                return;

            switch (ch)
            {
                case 4:
                    _presenter.SetOutputVoltage(ch, GeneralInfo.AnalogChannelOut1.CurrentVoltage);
                    break;
            }
        }

        private void ResetCounterValueCommandHandler(object param)
        {
            // ChangeType accepts any convertible parameter, so the string "2" from XAML becomes 2.
            // A parameter that cannot be converted makes ChangeType throw before the range check
            // runs.
            object tmp = Convert.ChangeType(param, typeof(int));

            // Only counters 1 and 2 reach the presenter.
            if (tmp == null || !(tmp is int chNum) || chNum < 1 || chNum > 2)
                return;

            // Resets the counter to its configured start value, e.g. channel 2 uses
            // DiscreteChannelIn2.StartCounterValueKwh.
            _presenter.ResetCounterValue(
                chNum: chNum,
                value: chNum == 1
                    ? GeneralInfo.DiscreteChannelIn1.StartCounterValueKwh
                    : GeneralInfo.DiscreteChannelIn2.StartCounterValueKwh);
        }

        /// <summary>
        /// Resolves a validation path. "General" returns the whole general-info error text,
        /// "General.Address" asks GeneralInfo about Address, a name without a dot goes to the base
        /// class, and any other dotted name throws. Null or empty names throw
        /// ArgumentNullException.
        /// </summary>
        public override string GetError(string propertyName)
        {
            string page = null;
            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException(nameof(propertyName));
            // StartsWith also matches names like "GeneralX", which GetPropertyAfterPage then
            // rejects because no dot follows the page name.
            if (propertyName.StartsWith(GeneralPage))
            {
                page = GeneralPage;
                propertyName = GetPropertyAfterPage(propertyName, GeneralPage);
            }
            else if (propertyName.IndexOf('.') != -1)
                throw new ArgumentException("Не найдена указанная страница.", nameof(propertyName));

            if (page == null)
                return base.GetError(propertyName);
            if (page == GeneralPage)
                return propertyName != null ?
                    GeneralInfo.GetError(propertyName) : GeneralInfo.Error;
            throw new ArgumentException("Неизвестная страница.", nameof(propertyName));
        }

        /// <summary>
        /// Dirty when this level (the address) or the general info has unsaved edits. Setting
        /// changes only this level, which is why SaveToDeviceProc also clears GeneralInfo.IsDirty.
        /// </summary>
        public override bool IsDirty
        {
            get => base.IsDirty || GeneralInfo.IsDirty;
            set => base.IsDirty = value;
        }

        /// <summary>
        /// Returns null for the bare page name, otherwise the text after "page."; for example
        /// "General.Address" gives "Address". The caller guarantees propertyName starts with page,
        /// so indexing at page.Length is in range whenever the name is longer than page.
        /// </summary>
        private static string GetPropertyAfterPage(string propertyName, string page)
        {
            if (propertyName == page)
                return null;
            if (propertyName[page.Length] != '.')
                throw new ArgumentException("После имени страницы должна стоять точка.", nameof(propertyName));
            return propertyName.Substring(page.Length + 1);
        }

        /// <summary>
        /// Flags are cleared only when the presenter reports a successful save, so after a failed
        /// write the command stays enabled for another try.
        /// </summary>
        private void SaveToDeviceProc(object arg)
        {
            if (!_presenter.SaveToDevice())
                return;
            IsDirty = false;
            GeneralInfo.IsDirty = false;
        }

        /// <summary>
        /// Orders archive records for display. Records with Index above LastRecordIndex come first
        /// and the rest follow; the list is then reversed and numbered from 1. With LastRecordIndex
        /// 3 and indexes 1–5, the order 4,5,1,2,3 becomes 3,2,1,5,4, numbered 1 to 5.
        /// </summary>
        public void SetArchiveAndNotify(IEnumerable<ArchiveItem> items)
        {
            // Materialised once so the two Where filters don't enumerate the source twice.
            ArchiveItem[] temp = items.ToArray();

            IEnumerable<ArchiveItem> allArchiveNewFirst = temp
                .Where(i => i.Index > _device.LastRecordIndex)
                .Union(temp
                    .Where(i => i.Index <= _device.LastRecordIndex));
            Archive = allArchiveNewFirst
                .Reverse()
                .Select((item, ix) => new ArchiveItemViewModel(item, ix + 1))
                .ToArray();

            OnPropertyChanged(nameof(Archive));
        }

        #region FW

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
                OnPropertyChanged(nameof(FwUpdatesChecking));
            }
        }
        /// <summary>
        /// Also sets LoadFwBtnEnable to the same value, so the flash button follows update
        /// availability; this happens only on a real change.
        /// </summary>
        public bool UpdateAvailable
        {
            get => _updateAvailable;
            set
            {
                if (_updateAvailable == value) return;
                _updateAvailable = value;
                LoadFwBtnEnable = value;
                OnPropertyChanged(nameof(UpdateAvailable));
            }
        }
        /// <summary>
        /// The setter also notifies CheckUpdateStatusVisible, which depends on this text.
        /// </summary>
        public string CheckUpdateStatus
        {
            get => _checkUpdateStatus;
            set
            {
                if (_checkUpdateStatus == value) return;
                _checkUpdateStatus = value;
                OnPropertyChanged(nameof(CheckUpdateStatus));
                OnPropertyChanged(nameof(CheckUpdateStatusVisible));
            }
        }
        /// <summary>
        /// Reads Length, so the status must never be null; the field starts as "" and
        /// SetUpdateStatus clears it with "".
        /// </summary>
        public bool CheckUpdateStatusVisible => CheckUpdateStatus.Length > 0;
        /// <summary>
        /// Unlike the flags above, this one and the next ones notify on every set, even when the
        /// value is unchanged.
        /// </summary>
        public bool CheckUpdateError
        {
            get => _checkUpdateError;
            set
            {
                _checkUpdateError = value;
                OnPropertyChanged(nameof(CheckUpdateError));
            }
        }
        public bool FwLoading
        {
            get => _fwLoading;
            set
            {
                _fwLoading = value;
                OnPropertyChanged(nameof(FwLoading));
            }
        }
        public bool LoadFwBtnEnable
        {
            get => _loadFwBtnEnable;
            set
            {
                _loadFwBtnEnable = value;
                OnPropertyChanged(nameof(LoadFwBtnEnable));
            }
        }
        /// <summary>
        /// Percentage value set by CurrentLoader_ShowTaskProgress, not the raw count from the
        /// loader.
        /// </summary>
        public double CurrentTaskProgress
        {
            get => _currTaskProgress;
            set
            {
                _currTaskProgress = value;
                OnPropertyChanged(nameof(CurrentTaskProgress));
            }
        }
        /// <summary>
        /// Divisor for the progress percentage; it starts at 100 and is replaced by the loader's
        /// SetMaxTaskProgress event.
        /// </summary>
        public double TaskProgressMax
        {
            get => _taskProgressMax;
            set
            {
                _taskProgressMax = value;
                OnPropertyChanged(nameof(TaskProgressMax));
            }
        }
        /// <summary>
        /// Non-null only while a flash runs: UpdateDeviceFunc uses it to cancel and sets it back to
        /// null afterwards.
        /// </summary>
        private FirmwareLoader CurrentLoader { get; set; }
        public FirmwareUpdate AvailableUpdate
        {
            get => _availableUpdate;
            private set
            {
                _availableUpdate = value;
                OnPropertyChanged(nameof(AvailableUpdate));
            }
        }
        public List<FwChange> Changes
        {
            get => _changes;
            private set
            {
                _changes = value;
                OnPropertyChanged(nameof(Changes));
            }
        }
        /// <summary>
        /// Plain property without change notification; the same instance is reset before each check
        /// or flash and passed to FirmwareLoader.FillFirmware.
        /// </summary>
        public TasksViewModel Tasks
        {
            get => _tasks;
            set => _tasks = value;
        }

        private string _checkUpdateStatus = "";
        private bool _fwUpdatesChecking;
        private bool _updateAvailable;
        private bool _checkUpdateError;
        private bool _fwLoading;
        private bool _loadFwBtnEnable;
        private double _currTaskProgress;
        private double _taskProgressMax = 100;
        private FirmwareUpdate _availableUpdate;
        private List<FwChange> _changes;
        /// <summary>
        /// The three flashing steps: buffering the firmware, checking its integrity and copying
        /// pages into the controller's flash memory.
        /// </summary>
        private TasksViewModel _tasks = new TasksViewModel(new TaskObject[] {
            new TaskObject("Буферизация прошивки"),
            new TaskObject("Проверка целостности прошивки"),
            new TaskObject("Копирование страниц во Flash память контроллера")
        });

        /// <summary>
        /// Resets the update state on the calling thread, then does all network work on a worker
        /// task. The task fetches the update list for this device type and parses it, picks the
        /// highest entry, and downloads and decrypts it if it qualifies, then fills the change
        /// list. Property setters run on the worker thread; only log messages go through the
        /// dispatcher. Every exit path clears FwUpdatesChecking.
        /// </summary>
        private void CheckFirmwareUpdate()
        {
            //сетевые запросы не должны обрабатываться в UI потоке. GUI будет подвисать.

            FwUpdatesChecking = true;
            UpdateAvailable = false;
            AvailableUpdate = null;
            CurrentTaskProgress = 0;
            Tasks.RestartTasks();
            SetUpdateStatus("");
            Task.Factory.StartNew(() =>
            {
                LogMessage("Проверка наличия обновлений...");
                // The device type enum's numeric value is the query value appended to the server
                // address.
                string deviceType = ((int)_device.DeviceInfo.Type).ToString();
                string addr = Telmevio.Mitano.Configuration.Updates.UpdateServer.Address("http://updates.firmware-host.example/index.php?device_type=") + deviceType;
                System.Net.WebClient webClient = new System.Net.WebClient();
                var data = new byte[0];
                try
                {
                    // Any download failure reports a connection error in the status and log, and
                    // the check stops.
                    data = webClient.DownloadData(addr);
                }
                catch (Exception ex)
                {
                    LogMessage("Ошибка при проверке обновлений. Проверьте подключение к интернету. ", Colors.Red);
                    SetUpdateStatus("Ошибка при проверке обновлений. Проверьте подключение к интернету.", true);
                    FwUpdatesChecking = false;
                    return;
                }
                var updates = new List<FirmwareUpdate>();
                try
                {
                System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new System.IO.MemoryStream(data));
                // Walks the XML: elements other than <device> are skipped. For each <device> its
                // name is read, and the <update> reads that follow it each become a FirmwareUpdate
                // with that device name, a version and a path.
                while (!reader.EOF)
                {
                    if (reader.Name != "device")
                        reader.Read();
                    else
                    {
                        string DevName;
                        try
                        {
                            DevName = reader.GetAttribute("name");
                        }
                        catch (Exception ex)
                        {
                            reader.Read();
                            continue;
                        }
                        reader.Read();
                        // The first read with a name other than "update" ends the group, and the
                        // outer loop carries on from that node.
                        while (reader.Name == "update")
                        {
                            FirmwareUpdate u = new FirmwareUpdate();
                            u.DeviceName = DevName;
                            try
                            {
                                // Version.Parse throws on a missing or malformed version. The
                                // catch skips that entry while finally still advances the reader,
                                // so the loop keeps moving.
                                u.Version = Version.Parse(reader.GetAttribute("version"));
                                u.Path = reader.GetAttribute("path");
                                updates.Add(u);
                            }
                            catch (Exception ex) { continue; }
                            finally { reader.Read(); }
                        }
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
                    // Uses FirmwareUpdate's own ordering; the last element is taken as the newest.
                    updates.Sort();
                    FirmwareUpdate update = updates.LastOrDefault();
                    // Offered only if newer than the device's software and inside the host's
                    // supported range. For example, with device 1.2 and range 1.0–1.5, update 1.4
                    // qualifies and 1.6 does not.
                    if (update != null && update.FwVersion > _device.DeviceInfo.SoftwareVersion && update.FwVersion >= _presenter.DeviceHost.SupportedVersionBegin && update.FwVersion <= _presenter.DeviceHost.SupportedVersionEnd)
                    {
                        UpdateAvailable = false;
                        var messText = ("Найдено обновление " + DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type) + " v." + update.Version);
                        LogMessage(messText);
                        SetUpdateStatus(messText);
                        // Downloads go under the application folder, in a subfolder per device
                        // type description, which is created if missing.
                        string dirPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmaweUpdates", DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type));
                        System.IO.Directory.CreateDirectory(dirPath);
                        string filePath = System.IO.Path.Combine(dirPath, update.GetFileName());

                        LogMessage("Загрузка....");
                        try
                        {
                            // Returning here still runs the outer finally, which clears
                            // FwUpdatesChecking and notifies AvailableUpdate.
                            webClient.DownloadFile(update.Path, filePath);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Ошибка при загрузке обновлений. " + ex.Message, Colors.Red);
                            FwUpdatesChecking = false;
                            return;
                        }
                        AvailableUpdate = new FirmwareUpdate();

                        // Recording the local path lets SaveDownloadedUpdateFunc copy this file
                        // instead of downloading it again.
                        update.LocalPath = filePath;
                        update.Downloaded = true;

                        AvailableUpdate = update;
                        var fileData = System.IO.File.ReadAllBytes(filePath);
                        // The downloaded file is decrypted into an XML string and loaded into the
                        // update's XmlData, then ReadOptions is called on it.
                        AvailableUpdate.XmlData.LoadXml(
                            AesCrypt.DecryptStringFromBytes(fileData, null, null));
                        AvailableUpdate.ReadOptions();

                        Changes = new List<FwChange>();
                        // Each <Change> with a Name attribute and a first child becomes an
                        // FwChange. The number is taken only after both are read, so with entries
                        // A, broken and C, A gets 1 and C gets 2.
                        var nodes = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                        int chGrID = 1;
                        try
                        {
                            foreach (XmlNode ch in nodes)
                            {
                                //чтение и заполнение изменений обновления
                                FwChange fwCh = new FwChange();
                                try
                                {
                                    fwCh.Name = ch.Attributes.GetNamedItem("Name").Value;
                                    fwCh.Description = ch.FirstChild.InnerText;
                                    fwCh.Num = chGrID++;

                                    Changes.Add(fwCh);
                                }
                                catch (Exception ex) { continue; }
                            }
                        }
                        catch (Exception ex) { }
                        // Adding to the list raises no notification, so the bound view is told
                        // again once the list is filled.
                        OnPropertyChanged(nameof(Changes));
                        LogMessage("Загрузка успешно завершена");
                        // Set last, so the flash button is enabled only after the file, options
                        // and changes have all been loaded.
                        UpdateAvailable = true;
                    }
                    else
                    {
                        LogMessage("Обновлений не найдено", Colors.Blue);
                        SetUpdateStatus("Обновлений не найдено");
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("Произошла ошибка. " + ex.Message);
                    // The rethrown exception ends the task; finally still resets the checking
                    // flag.
                    throw;
                }
                finally
                {
                    FwUpdatesChecking = false;
                    OnPropertyChanged(nameof(AvailableUpdate));
                }
            });
        }

        /// <summary>
        /// Loads a user-chosen .ifw file synchronously on the UI thread, using the same decryption
        /// and change parsing as the server path. Any failure is only logged, and UpdateAvailable
        /// then stays false.
        /// </summary>
        private void OpenFwUpdatesFunc()
        {
            SetUpdateStatus("");
            Microsoft.Win32.OpenFileDialog openFileFwDialog = new Microsoft.Win32.OpenFileDialog();
            openFileFwDialog.Filter = "Файлы обновлений прошивки|*.ifw";
            if (openFileFwDialog.ShowDialog() == true)
            {
                UpdateAvailable = false;
                FwUpdatesChecking = true;
                AvailableUpdate = null;
                Tasks.RestartTasks();
                CurrentTaskProgress = 0;

                LogMessage("Чтение файла обновлений " + openFileFwDialog.FileName);
                try
                {
                    AvailableUpdate = new FirmwareUpdate();

                    AvailableUpdate.LocalPath = openFileFwDialog.FileName;
                    var fileData = System.IO.File.ReadAllBytes(AvailableUpdate.LocalPath);
                    AvailableUpdate.XmlData.LoadXml(
                        AesCrypt.DecryptStringFromBytes(fileData, null, null));
                    AvailableUpdate.ReadOptions();

                    Changes = new List<FwChange>();
                    var nodes = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                    int chGrID = 1;
                    foreach (XmlNode ch in nodes)
                    {
                        //чтение и заполнение изменений обновления
                        FwChange fwCh = new FwChange();
                        try
                        {
                            fwCh.Name = ch.Attributes.GetNamedItem("Name").Value;
                            fwCh.Description = ch.FirstChild.InnerText;
                            fwCh.Num = chGrID++;

                            Changes.Add(fwCh);
                        }
                        catch (Exception ex) { continue; }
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
        /// Rebuilds a separate change list (the local variable hides the Changes property) from the
        /// current update's XML and shows it in a window. AvailableUpdate must be set before this
        /// runs.
        /// </summary>
        private void ShowViewChangesWindow()
        {
            List<FwChange> Changes = new List<FwChange>();
            var nodes = AvailableUpdate.XmlData.GetElementsByTagName("Change");
            int chGrID = 1;
            foreach (XmlNode ch in nodes)
            {
                //чтение и заполнение изменений обновления
                FwChange fwCh = new FwChange();
                try
                {
                    fwCh.Name = ch.Attributes.GetNamedItem("Name").Value;
                    fwCh.Description = ch.FirstChild.InnerText;
                    fwCh.Num = chGrID++;

                    Changes.Add(fwCh);
                }
                catch (Exception ex) { continue; }
            }
            ChangesAddWindow.Show(Changes);
        }

        /// <summary>
        /// One command does two jobs. While a flash runs, it only asks the loader to cancel;
        /// otherwise it starts a flash of AvailableUpdate on a worker task.
        /// </summary>
        private void UpdateDeviceFunc()
        {
            if (FwLoading)
            {
                //остановка загрузки
                CurrentLoader.CancelFillFirmware = true;
                return;
            }

            // The channel and address are read on the calling thread before the task starts.
            var channel = _presenter.Channel;
            byte deviceAddress = _device.DeviceInfo.Address;
            Tasks.RestartTasks();
            Task.Factory.StartNew(() =>
            {
                FwLoading = true;
                // A fresh loader per run, with its events wired to the progress and button
                // handlers below.
                CurrentLoader = new FirmwareLoader(deviceAddress);
                CurrentLoader.LoadedToDevice += Loader_LoadedToDevice;
                CurrentLoader.ShowTaskProgress += CurrentLoader_ShowTaskProgress;
                CurrentLoader.SetMaxTaskProgress += CurrentLoader_SetMaxTaskProgress;
                // Stays false if FillFirmware throws. True and null both close the device view
                // through a Disconnect with CloseViewException. False leaves the connection open.
                bool? updateRes = false;
                try
                {
                    updateRes = CurrentLoader.FillFirmware(AvailableUpdate,
                        channel,
                        Tasks,
                        (string str) => LogMessage(str),
                        (string str) =>
                        {
                            LogMessage(str, Colors.Red);
                            MessageBox.Show(str, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }, true);
                }
                catch (Exception ex)
                {
                    LogMessage(string.Format("Произошла неустранимая ошибка. {0}", ex.Message), Colors.Red);
                }
                // Runs after success, failure or an exception, so the button and loading flag are
                // always restored.
                CurrentLoader = null;
                FwLoading = false;
                LoadFwBtnEnable = true;
                if (updateRes == true)
                    Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                            _presenter.DeviceHost.Disconnect(_device.DeviceInfo, channel, new CloseViewException());
                        }));
                else if (updateRes == null)
                    Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        new Action(() =>
                        {
                            _presenter.DeviceHost.Disconnect(_device.DeviceInfo, channel, new CloseViewException());
                        }));
            });
        }

        /// <summary>
        /// Suggests the update's file name with the .ifw extension. If the local file exists it is
        /// copied, which covers both downloaded and opened updates; otherwise the file is
        /// downloaded again from AvailableUpdate.Path. The copy or download runs on a worker task.
        /// </summary>
        private void SaveDownloadedUpdateFunc()
        {
            System.Windows.Forms.SaveFileDialog saveDlg = new System.Windows.Forms.SaveFileDialog();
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
                    if (System.IO.File.Exists(AvailableUpdate.LocalPath))
                        System.IO.File.Copy(AvailableUpdate.LocalPath, saveDlg.FileName, true);
                    else
                    {
                        System.Net.WebClient webClient = new System.Net.WebClient();
                        try
                        {
                            webClient.DownloadFile(AvailableUpdate.Path, saveDlg.FileName);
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
        /// Posts the message to the UI dispatcher so worker tasks can log. BeginInvoke returns at
        /// once, and messages posted at the same priority run in the order they were posted.
        /// </summary>
        private void LogMessage(string message)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _presenter.DeviceHost.Host.LogMessage(message);
            }));
        }

        private void LogMessage(string message, Color color)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _presenter.DeviceHost.Host.LogMessage(message, color);
            }));
        }

        /// <summary>
        /// Sets the status text and error flag together; an empty status hides the status area.
        /// </summary>
        private void SetUpdateStatus(string status, bool error = false)
        {
            CheckUpdateStatus = status;
            CheckUpdateError = error;
        }

        private void CurrentLoader_SetMaxTaskProgress(int maxValue) => TaskProgressMax = maxValue;

        /// <summary>
        /// Converts the loader's raw progress into a percentage, e.g. 50 of a maximum of 200 gives
        /// 25. The double cast avoids integer division.
        /// </summary>
        private void CurrentLoader_ShowTaskProgress(int progress) => CurrentTaskProgress = ((double)progress / TaskProgressMax) * 100;

        /// <summary>
        /// Fired once the firmware is in the device; the button stays disabled until the flashing
        /// task finishes and re-enables it.
        /// </summary>
        private void Loader_LoadedToDevice() => LoadFwBtnEnable = false;

        #endregion
    }
}
