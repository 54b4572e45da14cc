/*
 * Wraps one Device for WPF binding. It shows the device's general info and current state as child
 * view models, tracks unsaved edits, and saves through the Presenter, with the selected page
 * deciding what a page-level save covers. For firmware, CheckFirmwareUpdate fetches an XML list
 * from the update server on a worker task. It picks the highest listed version, checks it against
 * the device and the host's supported range, then downloads and decrypts it into AvailableUpdate
 * and Changes. OpenFwUpdatesFunc fills the same state from a local file. UpdateDeviceFunc passes
 * AvailableUpdate to a FirmwareLoader, whose events drive the progress properties. Log output is
 * posted to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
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
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.Updates;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MksovTMRs.Configuration.Domain;
using Telmevio.MksovTMRs.Configuration.View;

namespace Telmevio.MksovTMRs.Configuration.ViewModel
{
    /// <summary>
    ///     Представление одного устройства в категории устройств.
    /// </summary>
    public class DeviceViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns the same static array on every read. Each key is a minute count that matches its
        /// label, e.g. 60 → "1 час".
        /// </summary>
        public KeyValuePair<ushort, string>[] BlockTimeOptions => BlockTimeValues;

        #region Время переключения на основной канал (управление)

        /// <summary>
        /// Keys are minutes in ascending order, matching their labels, e.g. 90 → "1 час 30 мин".
        /// Steps are 10 minutes up to 3 hours, then 30 minutes, then whole hours, ending at 1440
        /// (one day).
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
            new KeyValuePair<ushort, string>(1440, "24 часа (сутки)"),
        };

        #endregion

        /// <summary>
        /// A shorter minute-to-label table in the same shape, from 1 minute to one day.
        /// BlockTimeOptions exposes it.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] BlockTimeValues =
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
        /// Page names that SetCurrentPage accepts. GeneralPage is also the prefix of page-qualified
        /// property paths in GetError, such as "General.Name".
        /// </summary>
        public const string GeneralPage = ("General");
        public const string FWUpdatePage = ("FWUpdate");
        public const string ArchivePage = "tiArchive";
        public const string ConnectionsPage = "Connections";
        public const string InputsPage = "Inputs";
        private readonly Device _device;
        private readonly Presenter _presenter;
        /// <summary>
        /// Starts empty rather than null, so CheckUpdateStatusVisible can read Length directly.
        /// </summary>
        private string _checkUpdateStatus = "";
        /// <summary>
        /// Null until SetCurrentPage runs. IsCurrPageDirty treats null as nothing to save.
        /// </summary>
        private string _currentPageName;
        /// <summary>
        /// Percentage of the current loader task, computed in CurrentLoader_ShowTaskProgress from
        /// the raw progress and TaskProgressMax.
        /// </summary>
        private double _currTaskProgress;
        private FirmwareUpdate _availableUpdate;
        private bool _checkUpdateError;
        private bool _fwLoading;
        private bool _fwUpdatesChecking;
        /// <summary>
        /// Enable flag for the load button. It follows UpdateAvailable, is cleared when the loader
        /// reports LoadedToDevice, and is set again once a load run ends.
        /// </summary>
        private bool _loadFwBtnEnable;
        private List<FwChange> _changes;
        /// <summary>
        /// Divisor for progress. It stays 100 until a loader raises SetMaxTaskProgress.
        /// </summary>
        private double _taskProgressMax = 100;

        /// <summary>
        /// The three named firmware-load stages. The same object is passed to FillFirmware and is
        /// reset with RestartTasks before each check, file open and device load.
        /// </summary>
        private TasksViewModel _tasks =
            new TasksViewModel(new[]
            {
                new TaskObject("Буферизация прошивки"),
                new TaskObject("Проверка целостности прошивки"),
                new TaskObject("Копирование страниц во Flash память контроллера")
            });

        private bool _updateAvailable;

        public DeviceViewModel(Device device, Presenter presenter)
        {
            // Both dependencies are required; every command and save path goes through them.
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));

            // CurrentState is set first. Its view model is built with whatever GeneralInfo the
            // device already holds, and SetGeneralInfo then replaces the GeneralInfo wrapper.
            SetCurrentState(_device.CurrentState);
            SetGeneralInfo(_device.GeneralInfo);

            // The full save is enabled by IsDirty, which includes GeneralInfo's flag. The page
            // save depends on IsCurrPageDirty and therefore on the selected page.
            SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, _ => IsDirty);
            SavePageToDeviceCommand = new RelayCommand(SavePageToDeviceProc, _ => IsCurrPageDirty);

            SynchronizeDateTimeCommand = new RelayCommand(obj => { SynchronizeDateTime(); });

            // обновления
            CheckFwUpdates = new RelayCommand(arg => CheckFirmwareUpdate());
            // None of the firmware commands use their argument. Each simply calls the matching
            // private function.
            ShowViewChanges = new RelayCommand(arg => ShowViewChangesWindow());
            OpenFwUpdate = new RelayCommand(arg => OpenFwUpdatesFunc());
            UpdateDevice = new RelayCommand(arg => UpdateDeviceFunc());
            SaveDownloadedUpdate = new RelayCommand(arg => SaveDownloadedUpdateFunc());
        }

        #region Properties

        /// <summary>
        ///     Получает общую информацию об устройстве.
        /// </summary>
        public GeneralInfoViewModel GeneralInfo { get; private set; }

        /// <summary>
        ///     Получает текущее состояние устройства.
        /// </summary>
        public CurrentStateViewModel CurrentState { get; private set; }

        public ArchiveItemViewModel[] Archive { get; private set; }

        /// <summary>
        ///     Сохранение в устройств
        /// </summary>
        public ICommand SaveToDeviceCommand { get; private set; }

        public ICommand SavePageToDeviceCommand { get; private set; }

        /// <summary>
        ///     Синхронизация времени
        /// </summary>
        public ICommand SynchronizeDateTimeCommand { get; }

        /// <summary>
        ///     Название устройства
        /// </summary>
        public string Type => _device.DeviceInfo.Type.GetDescription();

        /// <summary>
        ///     Системный адрес устройства (только для цифровых устройств).
        /// </summary>
        public byte AddressRs485
        {
            // Binds to the pending address, NewAddress, rather than the one in DeviceInfo. The
            // setter writes only NewAddress.
            get => _device.NewAddress;

            set
            {
                // Writing the same value returns early, so a rebind does not mark the model dirty
                // or raise a change.
                if (value == _device.NewAddress) return;

                _device.NewAddress = value;
                IsDirty = true;
                OnPropertyChanged();
            }
        }

        public string SoftwareRevision => _device.DeviceInfo.SoftwareVersion.ToString(2);

        /// <summary>
        /// Validation state is taken from GeneralInfo alone.
        /// </summary>
        public override bool HasErrors => GeneralInfo.HasErrors;

        #endregion

        #region Functions

        public static explicit operator Device(DeviceViewModel deviceViewModel)
        {
            // A null view model converts to null through the ?. operator instead of throwing.
            return deviceViewModel?._device;
        }

        public void SetGeneralInfo(GeneralInfo generalInfo)
        {
            if (generalInfo == null)
                throw new ArgumentNullException(nameof(generalInfo));

            // When the incoming object equals the one already wrapped, no wrapper is rebuilt and
            // no change is raised.
            if (generalInfo == (GeneralInfo)GeneralInfo)
                return;

            _device.GeneralInfo = generalInfo;
            // Builds a new wrapper with this model as owner. This code does not carry the old
            // wrapper's dirty flag or errors over.
            GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);
            OnPropertyChanged(nameof(GeneralInfo));
        }

        public void SetCurrentState(CurrentState currentState)
        {
            if (currentState == null)
                throw new ArgumentNullException(nameof(currentState));

            if (currentState == (CurrentState)CurrentState)
                return;

            _device.CurrentState = currentState;
            // The state view model also takes the device's GeneralInfo, so it reflects whichever
            // GeneralInfo the device holds at the time of this call.
            CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);
            OnPropertyChanged(nameof(CurrentState));
        }
        #endregion

        public void SynchronizeDateTime()
        {
            _presenter.WriteCurrentDateTime();
        }

        #region Ошибки и сохранение

        /// <summary>
        /// Resolves page-qualified paths. "General" returns GeneralInfo.Error as a whole.
        /// "General.Name" returns GeneralInfo.GetError("Name"). Other dotted names throw, and
        /// undotted names go to the base class. "GeneralX" also matches StartsWith, but
        /// GetPropertyAfterPage then throws because character 7 is not a dot.
        /// </summary>
        public override string GetError(string propertyName)
        {
            string pageName = null;
            // Null and empty strings are both rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException(nameof(propertyName));

            if (propertyName.StartsWith(GeneralPage))
            {
                pageName = GeneralPage;
                propertyName = GetPropertyAfterPage(propertyName, GeneralPage);
            }
            else if (propertyName.IndexOf('.') != -1)
            {
                throw new ArgumentException(@"Не найдена указанная страница.", nameof(propertyName));
            }

            if (pageName == null) return base.GetError(propertyName);
            if (pageName == GeneralPage) return propertyName == null ? GeneralInfo.Error : GeneralInfo.GetError(propertyName);
            throw new ArgumentException(@"Неизвестная страница.", nameof(propertyName));
        }

        public override bool IsDirty
        {
            // The device counts as dirty if either this model or its GeneralInfo wrapper is dirty.
            get => (base.IsDirty || GeneralInfo.IsDirty);
            // The setter writes only the base flag. Clearing all dirty state therefore also needs
            // GeneralInfo.IsDirty = false, as both save procedures do.
            set => base.IsDirty = value;
        }

        public void SetCurrentPage(string pageName)
        {
            // Only the five page constants are accepted. This keeps IsCurrPageDirty and
            // SavePageToDeviceProc from meeting an unknown name set through here.
            if (pageName != GeneralPage && pageName != FWUpdatePage && pageName != ConnectionsPage && pageName != ArchivePage && pageName != InputsPage)
                throw new ArgumentException(@"Неверное значение.", nameof(pageName));

            _currentPageName = pageName;
            // Raises a change for the page-save command because whether it can run depends on the
            // page just selected.
            OnPropertyChanged(nameof(SavePageToDeviceCommand));
        }

        private bool IsCurrPageDirty
        {
            get
            {
                // General, Connections and Inputs share the whole device's dirty state. Archive,
                // firmware and no page at all never enable a page save.
                switch (_currentPageName)
                {
                    case null:
                    case ArchivePage:
                        return false;

                    case GeneralPage:
                    case ConnectionsPage:
                    case InputsPage:
                        return IsDirty || GeneralInfo.IsDirty;

                    case FWUpdatePage:
                        return false;

                    default:
                        throw new InvalidOperationException(@"Неизвестная страница");
                }
            }
        }

        /// <summary>
        /// Precondition: propertyName starts with page. An exact match returns null, meaning the
        /// whole page. Otherwise the page must be followed by a dot, and the rest is returned, e.g.
        /// ("General.Name", "General") → "Name".
        /// </summary>
        private static string GetPropertyAfterPage(string propertyName, string page)
        {
            if (propertyName == page)
                return null;

            if (propertyName[page.Length] != '.')
                throw new ArgumentException(@"После имени страницы должна стоять точка.", nameof(propertyName));

            return propertyName.Substring(page.Length + 1);
        }

        private void SaveToDeviceProc(object arg)
        {
            // The dirty flags are cleared only when the presenter reports success. On failure the
            // edits stay marked for another save.
            if (!_presenter.SaveToDevice()) return;

            IsDirty = false;
            GeneralInfo.IsDirty = false;
        }

        private void SavePageToDeviceProc(object arg)
        {
            // The three editable pages are saved the same way, through SaveGeneralInfoToDevice.
            // The command's predicate is false on every other page, and reaching this switch with
            // one of them throws.
            switch (_currentPageName)
            {
                case GeneralPage:
                case ConnectionsPage:
                case InputsPage:
                    if (!_presenter.SaveGeneralInfoToDevice()) return;

                    IsDirty = false;
                    GeneralInfo.IsDirty = false;

                    break;

                default:
                    throw new InvalidOperationException(@"Неизвестная страница");
            }
        }

        #endregion

        #region ПЖРН
        public void SetArchiveAndNotify(IEnumerable<ArchiveItem> items)
        {
            // Materialized once because the two Where filters below each enumerate the items.
            var archiveItems = items.ToArray();

            var itemsAfterReset = archiveItems.Where(i => i.Index > _device.LastRecordIndex);
            var itemsBeforeReset = archiveItems.Where(i => i.Index <= _device.LastRecordIndex);
            // Puts the record at LastRecordIndex first, then walks backwards and wraps to the
            // highest index. With indices 0–5 and LastRecordIndex 2, concatenation gives
            // 3,4,5,0,1,2 and the reverse gives 2,1,0,5,4,3. Union also drops items that compare
            // equal.
            var resultItems = itemsAfterReset.Union(itemsBeforeReset).Reverse();

            // Display numbers start at 1 in the final order, so the record at LastRecordIndex
            // becomes item 1.
            Archive = resultItems.Select((item, ix) => new ArchiveItemViewModel(item, ix + 1)).ToArray();

            OnPropertyChanged(nameof(Archive));
        }
        #endregion

        #region Обновление прошивки

        #region Команды

        public ICommand CheckFwUpdates { get; private set; }
        public ICommand ShowViewChanges { get; private set; }

        public ICommand OpenFwUpdate { get; private set; }
        public ICommand UpdateDevice { get; private set; }
        public ICommand SaveDownloadedUpdate { get; private set; }

        #endregion

        #region Binding'и

        public bool FwUpdatesChecking
        {
            get => _fwUpdatesChecking;
            set
            {
                // Equal values return early, so bindings are notified only on a real change.
                if (_fwUpdatesChecking == value) return;
                _fwUpdatesChecking = value;
                OnPropertyChanged();
            }
        }

        public bool UpdateAvailable
        {
            get => _updateAvailable;
            set
            {
                if (_updateAvailable == value) return;
                _updateAvailable = value;
                // Offering an update also enables the load button, and withdrawing one disables
                // it.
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
                // Visibility is derived from the status text, so it is notified together with it.
                OnPropertyChanged(nameof(CheckUpdateStatusVisible));
            }
        }

        /// <summary>
        /// Visible only while the status text is non-empty. SetUpdateStatus("") hides it.
        /// </summary>
        public bool CheckUpdateStatusVisible => CheckUpdateStatus.Length > 0;

        public bool CheckUpdateError
        {
            get => _checkUpdateError;
            set
            {
                // This setter and the ones below it notify on every write, even when the value is
                // unchanged.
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
        /// Non-null only while UpdateDeviceFunc's task runs a load. UpdateDeviceFunc uses it to
        /// request cancellation.
        /// </summary>
        private FirmwareLoader CurrentLoader { get; set; }

        #endregion

        public FirmwareUpdate AvailableUpdate
        {
            get => _availableUpdate;

            private set
            {
                // Set to null at the start of each check or file open, then replaced once a
                // package is read.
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

            // Replacing the tasks object raises no change notification.
            set => _tasks = value;
        }

        /// <summary>
        ///     Проверить наличие обновлений прошивки
        /// </summary>
        private void CheckFirmwareUpdate()
        {
            // Resets the busy flag, offer, progress, stages and status on the caller's thread
            // before the background work starts.
            FwUpdatesChecking = true;
            UpdateAvailable = false;
            AvailableUpdate = null;
            CurrentTaskProgress = 0;
            Tasks.RestartTasks();
            SetUpdateStatus("");
            // The body runs on a pool thread. Properties are set directly from there, and log
            // messages go through the dispatcher.
            Task.Factory.StartNew(() =>
            {
                    LogMessage("Проверка наличия обновлений...");
                    // The numeric value of the device-type enum is sent as the query parameter.
                    var typeNum = ((int) _device.DeviceInfo.Type).ToString();
                    var url = Telmevio.Mitano.Configuration.Updates.UpdateServer.Address("http://updates.example/index.php?device_type=") + typeNum;
                    // The same client is later used for the firmware file download.
                    var client = new WebClient();

                    byte[] xmlFileStream;
                    try
                    {
                        // A failed request ends the check with an error status. No exception
                        // leaves this step.
                        xmlFileStream = client.DownloadData(url);
                    }
                    catch (Exception)
                    {
                        LogMessage("Ошибка при проверке обновлений. Проверьте подключение к интернету. ", Colors.Red);
                        SetUpdateStatus("Ошибка при проверке обновлений. Проверьте подключение к интернету.", true);
                        FwUpdatesChecking = false;
                        return;
                    }

                    //разбираем полученный файл
                    var availableUpdates = new List<FirmwareUpdate>();
                    try
                    {
                    var xmlReader = XmlReader.Create(new MemoryStream(xmlFileStream));

                    // Scans the document node by node. A "device" element supplies the name, and
                    // the consecutive "update" nodes that follow become candidates.
                    while (!xmlReader.EOF)
                    {
                        if (xmlReader.Name == "device")
                        {
                            string devName;
                            try
                            {
                                devName = xmlReader.GetAttribute("name");
                            }
                            catch (Exception)
                            {
                                // Advances even when the name cannot be read, so the outer loop
                                // cannot stall on the same node.
                                xmlReader.Read();
                                continue;
                            }
                            xmlReader.Read();

                            while (xmlReader.Name == "update")
                            {
                                var newUpdate = new FirmwareUpdate();
                                newUpdate.DeviceName = devName;
                                try
                                {
                                    // An update whose version is missing or unparsable throws here
                                    // and is skipped. Only entries with a parsed version are
                                    // added.
                                    newUpdate.Version = Version.Parse(xmlReader.GetAttribute("version"));

                                    newUpdate.Path = xmlReader.GetAttribute("path");
                                    availableUpdates.Add(newUpdate);
                                }
                                catch (Exception)
                                {
                                }
                                finally
                                {
                                    // Advancing in finally moves the reader past a bad entry too;
                                    // otherwise the inner loop would revisit the same node
                                    // forever.
                                    xmlReader.Read();
                                }
                            }
                        }
                        else
                        {
                            xmlReader.Read();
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
                        // Sorting uses FirmwareUpdate's own ordering, and the last element is
                        // taken as the single candidate.
                        availableUpdates.Sort();
                        var upd = availableUpdates.LastOrDefault();

                        // Only that last entry is tested. It must be newer than the device's
                        // firmware and inside the host's inclusive supported range. With device
                        // 1.2 and range 1.0–1.5, a candidate of 1.6 is rejected and the code
                        // reports that no updates were found.
                        if (upd != null && upd.FwVersion > _device.DeviceInfo.SoftwareVersion &&
                            upd.FwVersion >= _presenter.DeviceHost.SupportedVersionBegin && upd.FwVersion <= _presenter.DeviceHost.SupportedVersionEnd)
                        {
                            UpdateAvailable = false;

                            var findMsg = $"Найдено обновление {_device.DeviceInfo.Type.GetDescription()} v.{upd.Version}";
                            LogMessage(findMsg);
                            SetUpdateStatus(findMsg);

                            var exePath = AppDomain.CurrentDomain.BaseDirectory;
                            // Downloads go to a subfolder of the application directory named after
                            // the device type. CreateDirectory does nothing if the folder already
                            // exists.
                            var savePath = Path.Combine(exePath, @"FirmaweUpdates", _device.DeviceInfo.Type.GetDescription());
                            Directory.CreateDirectory(savePath);
                            var fileSaveName = Path.Combine(savePath, upd.GetFileName());

                            LogMessage("Загрузка....");

                            try
                            {
                                // If the download fails, the check ends without an offer. The
                                // finally block still clears the busy flag.
                                client.DownloadFile(upd.Path, fileSaveName);
                            }
                            catch (Exception exception)
                            {
                                LogMessage("Ошибка при загрузке обновлений. " + exception.Message, Colors.Red);
                                FwUpdatesChecking = false;
                                return;
                            }

                            AvailableUpdate = new FirmwareUpdate();
                            upd.LocalPath = fileSaveName;
                            upd.Downloaded = true;
                            // upd is published only after its local path and Downloaded flag are
                            // set.
                            AvailableUpdate = upd;

                            //распаковка и загрузка в буфер
                            var xmlFileData = File.ReadAllBytes(fileSaveName);

                            // The downloaded bytes are decrypted to XML text and loaded into
                            // XmlData. ReadOptions is called only after that, so it works on the
                            // loaded package.
                            AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(xmlFileData, null, null));
                            AvailableUpdate.ReadOptions();

                            Changes = new List<FwChange>();
                            // Change elements are numbered from 1. Num is assigned only after Name
                            // and the first child are read, so a malformed element is skipped
                            // without leaving a gap in the numbers.
                            var cList = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                            var i = 1;
                            try
                            {
                                foreach (XmlNode fwc in cList)
                                    try
                                    {
                                        var c = new FwChange();
                                        c.Name = fwc.Attributes.GetNamedItem("Name").Value;
                                        c.Description = fwc.FirstChild.InnerText;
                                        c.Num = i++;

                                        Changes.Add(c);
                                    }
                                    catch (Exception)
                                    {
                                    }
                            }
                            catch (Exception)
                            {
                            }

                            // Adding to a List raises nothing, so the filled list is announced
                            // explicitly.
                            OnPropertyChanged(nameof(Changes));

                            LogMessage("Загрузка успешно завершена");
                            // The offer is raised only after download, decryption and change
                            // parsing, and it also enables the load button.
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
                        // After logging, the exception is rethrown into the task. The finally
                        // block still clears the busy flag.
                        throw;
                    }
                    finally
                    {
                        FwUpdatesChecking = false;
                        // Notifies AvailableUpdate on every exit path, so bindings to its members
                        // refresh after it is mutated.
                        OnPropertyChanged(nameof(AvailableUpdate));
                    }
            });
        }

        /// <summary>
        ///     Функции команд
        /// </summary>
        private void OpenFwUpdatesFunc()
        {
            // Runs synchronously on the UI thread. Cancelling the dialog returns before the reset,
            // so a previously loaded update stays offered.
            SetUpdateStatus("");
            var openFileDialog = new OpenFileDialog {Filter = @"Файлы обновлений прошивки|*.ifw"};
            if (openFileDialog.ShowDialog() != true)
                return;

            UpdateAvailable = false;
            FwUpdatesChecking = true;
            AvailableUpdate = null;
            Tasks.RestartTasks();
            CurrentTaskProgress = 0;

            LogMessage("Чтение файла обновлений " + openFileDialog.FileName);
            try
            {
                AvailableUpdate = new FirmwareUpdate();
                // Only LocalPath is set. SaveDownloadedUpdateFunc therefore copies this file
                // rather than downloading from Path.
                AvailableUpdate.LocalPath = openFileDialog.FileName;

                var xmlFileData = File.ReadAllBytes(AvailableUpdate.LocalPath);
                // Decrypts and parses the file the same way as a downloaded package. Any failure
                // here or below is logged, and UpdateAvailable stays false.
                AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(xmlFileData, null, null));
                AvailableUpdate.ReadOptions();

                Changes = new List<FwChange>();
                var cList = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                var i = 1;
                foreach (XmlNode fwc in cList)
                    try
                    {
                        var c = new FwChange();
                        c.Name = fwc.Attributes.GetNamedItem("Name").Value;
                        c.Description = fwc.FirstChild.InnerText;
                        c.Num = i++;

                        Changes.Add(c);
                    }
                    catch (Exception)
                    {
                    }

                OnPropertyChanged(nameof(Changes));

                LogMessage("Чтение файла обновлений успешно завершено");

                // Set last, so a failure anywhere above leaves no update offered.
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

        //окно принятых дополнений, полученное после checkUpdates'а либо при открытии обновлений из файла
        private void ShowViewChangesWindow()
        {
            var changesList = new List<FwChange>();
            // Rebuilds the list from XmlData instead of reusing Changes, with the same numbering
            // rule. AvailableUpdate must already be set.
            var cList = AvailableUpdate.XmlData.GetElementsByTagName("Change");
            var i = 1;
            foreach (XmlNode fwc in cList)
                try
                {
                    var c = new FwChange();
                    c.Name = fwc.Attributes.GetNamedItem("Name").Value;
                    c.Description = fwc.FirstChild.InnerText;
                    c.Num = i++;

                    changesList.Add(c);
                }
                catch (Exception)
                {
                }


            ChangesAddWindow.Show(changesList);
        }

        //залить обновление на устройство
        private void UpdateDeviceFunc()
        {
            // The same command doubles as cancel: during a load it only sets the loader's cancel
            // flag and returns.
            if (FwLoading)
            {
                CurrentLoader.CancelFillFirmware = true;
                return;
            }

            // The channel and address are read on the calling thread before the worker starts.
            var channel = _presenter.Channel;
            var address = _device.DeviceInfo.Address;

            Tasks.RestartTasks();

            Task.Factory.StartNew(() =>
            {
                FwLoading = true;
                // Each run gets a fresh loader with its own handlers attached.
                CurrentLoader = new FirmwareLoader(address);
                CurrentLoader.LoadedToDevice += Loader_LoadedToDevice;
                CurrentLoader.ShowTaskProgress += CurrentLoader_ShowTaskProgress;
                CurrentLoader.SetMaxTaskProgress += CurrentLoader_SetMaxTaskProgress;

                // Stays false if FillFirmware throws.
                bool? ok = false;

                try
                {
                    // Errors reported by the loader are logged in red and also shown in a message
                    // box.
                    ok = CurrentLoader.FillFirmware(AvailableUpdate, channel, Tasks, LogMessage, str =>
                    {
                        LogMessage(str, Colors.Red);
                        MessageBox.Show(str, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }, true);
                }
                catch (Exception exp)
                {
                    LogMessage($"Произошла неустранимая ошибка. {exp.Message}", Colors.Red);
                }

                CurrentLoader = null;
                FwLoading = false;
                // The load button is re-enabled whatever the outcome, undoing
                // Loader_LoadedToDevice.
                LoadFwBtnEnable = true;
                // A null or true result disconnects the device on the UI thread with
                // CloseViewException. A false result keeps the connection.
                if (ok == null || ok.Value)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
                    {
                        _presenter.DeviceHost.Disconnect(_device.DeviceInfo, channel, new CloseViewException());
                    }));
                }
            });
        }

        //сохранение обновления в указанный сейвдиалогом файл
        private void SaveDownloadedUpdateFunc()
        {
            // The default file name comes from AvailableUpdate, so an update must be loaded before
            // this runs.
            var saveDlg = new System.Windows.Forms.SaveFileDialog
            {
                FileName = AvailableUpdate.GetFileName(),
                AddExtension = true,
                DefaultExt = ".ifw",
                Filter = @"|*.ifw",
                OverwritePrompt = true
            };


            if (saveDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The file work runs on a pool thread after the dialog has closed on the UI
                // thread.
                Task.Factory.StartNew(() =>
                {
                    LogMessage("Сохранение файла в " + saveDlg.FileName);

                    // A local copy is preferred and overwrites the target. Without one, the file
                    // is downloaded again from Path, and a failed download is logged and ends the
                    // save.
                    if (File.Exists(AvailableUpdate.LocalPath))
                    {
                        File.Copy(AvailableUpdate.LocalPath, saveDlg.FileName, true);
                    }
                    else
                    {
                        var client = new WebClient();
                        try
                        {
                            client.DownloadFile(AvailableUpdate.Path, saveDlg.FileName);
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

        private void LogMessage(string message)
        {
            // BeginInvoke queues the message without waiting, so worker tasks can log without
            // blocking on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
            {
                    _presenter.DeviceHost.Host.LogMessage(message);
            }));
        }

        private void LogMessage(string message, Color color)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
            {
                _presenter.DeviceHost.Host.LogMessage(message, color);
            }));
        }

        /// <summary>
        /// error defaults to false, so a plain status message also clears an earlier error flag.
        /// </summary>
        private void SetUpdateStatus(string status, bool error = false)
        {
            CheckUpdateStatus = status;
            CheckUpdateError = error;
        }

        #region Handlers

        private void CurrentLoader_SetMaxTaskProgress(int maxValue)
        {
            // The loader's maximum becomes the divisor for later progress values.
            TaskProgressMax = maxValue;
        }

        private void CurrentLoader_ShowTaskProgress(int progress)
        {
            // Converts raw progress to a percentage, e.g. 50 of a maximum of 200 gives 25.
            // TaskProgressMax is a double, so there is no integer truncation.
            CurrentTaskProgress = progress / TaskProgressMax * 100;
        }

        private void Loader_LoadedToDevice()
        {
            // Disables the load button once the firmware is on the device. UpdateDeviceFunc
            // re-enables it after FillFirmware returns.
            LoadFwBtnEnable = false;
        }

        #endregion

        #endregion
    }
}
