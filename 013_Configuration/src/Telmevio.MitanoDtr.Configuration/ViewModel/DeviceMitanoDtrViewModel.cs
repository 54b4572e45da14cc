/*
 * Connects one device's domain object and its presenter to a WPF configuration screen. The
 * constructor wraps each section of the device in its own child view model: general info, current
 * state, connection properties and four connection configurations. The save commands, the dirty
 * flags and the error lookup all read from these child view models. GetError routes composite
 * names of the form "Page.Property" to the matching child. The firmware part checks a server for
 * an update, or opens a local file, on a background task. It decrypts the update's XML, lists its
 * changes and flashes the device through FirmwareLoader. Log entries and disconnect requests are
 * posted to the dispatcher captured when the object was built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net;
using System.Timers;
using System.Windows.Input;
using System.Xml;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Mitano.Enums.Devices;
using Microsoft.Win32;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.Updates;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MitanoDtr.Configuration.Domain;
using Telmevio.MitanoDtr.Configuration.View;
using Path = System.IO.Path;

namespace Telmevio.MitanoDtr.Configuration.ViewModel
{
    /// <summary>
    /// Представляет данные для отображения конфигурации устройства.
    /// </summary>
    public class DeviceMitanoDtrViewModel : ViewModelBase
    {
        /// <summary>
        /// Page names serve three purposes: the accepted arguments of SetCurrentPage, the prefixes
        /// that GetError strips from composite names, and some property-change names raised by the
        /// Set methods.
        /// </summary>
        public const string GeneralPage = "General";
        public const string ConnectionPropertiesPage = "ConnectionProperties";
        public const string ConnectionConfigurationPage = "ConnectionConfigurations";
        public const string ArchivePage = "Archive";
        public const string CheckForUpdatePage = "CheckForUpdate";

        /// <summary>
        /// The device domain object whose sections the Set methods replace; the child view models
        /// wrap the objects stored here.
        /// </summary>
        private readonly Domain.DeviceMitanoDtr _device;
        /// <summary>
        /// Does the actual device I/O for this view model: saving, time sync, the Modbus channel,
        /// keep-alive and the device host used for logging and disconnecting.
        /// </summary>
        private readonly MitanoDtrPresenter _presenter;

        /// <summary>
        /// Stays null until SetCurrentPage is called; while it is null, IsCurrPageDirty reports
        /// false, so saving a page is not offered.
        /// </summary>
        private string _currentPageName;

        /// <summary>
        /// Backing fields for the bindable firmware-update properties below; the background tasks
        /// write them as well as the UI thread.
        /// </summary>
        private bool _fwUpdatesChecking;
        private bool _updateAvailable;
        private bool _checkUpdateError;
        private bool _fwLoading;
        private bool _loadFwBtnEnable;
        private double _currTaskProgress;
        private string _checkUpdateStatus = "";
        /// <summary>
        /// Starts at 100 so the progress scaling in CurrentLoader_ShowTaskProgress gives a
        /// percentage even before a loader reports its own maximum.
        /// </summary>
        private double _taskProgressMax = 100;

        /// <summary>
        /// Taken from the constructing thread; background tasks post log writes and disconnect
        /// calls to it instead of calling the host directly.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// Null until a server check or a local file supplies an update; ShowViewChangesWindow,
        /// UpdateDeviceFunc and SaveDownloadedUpdateFunc read it without a null check.
        /// </summary>
        private FirmwareUpdate _availableUpdate;
        /// <summary>
        /// CheckFirmwareUpdate fills this field directly and then raises "Changes" by hand, while
        /// OpenFwUpdatesFunc goes through the Changes setter.
        /// </summary>
        private List<FwChange> _changes;

        /// <summary>
        /// The three flashing steps shown in the UI (buffering the firmware, checking its
        /// integrity, copying pages into the controller's flash memory); FillFirmware receives this
        /// object, and RestartTasks resets it before each check or flash.
        /// </summary>
        private TasksViewModel _tasks = new TasksViewModel(new[]
        {
            new TaskObject("Буферизация прошивки"),
            new TaskObject("Проверка целостности прошивки"),
            new TaskObject("Копирование страниц во Flash память контроллера")
        });

        /// <summary>
        /// Choices for the retry-count combo box, the byte values 1 to 10; these arrays are static
        /// and shared by every instance.
        /// </summary>
        private static readonly byte[] _triesCountValues = Enumerable.Range(1, 10).Select(v => (byte) v).ToArray();
        /// <summary>
        /// Choices for the section-count combo box, the byte values 1 to 8.
        /// </summary>
        private static readonly byte[] _razdelCountValues = Enumerable.Range(1, 8).Select(v => (byte) v).ToArray();

        /// <summary>
        /// Опции значений времени до возврата на основной канал связи. Ключ - значение в минутах, 
        /// Значение - его описание.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[]
            _minutesToSwitchToPrimaryChannelValues =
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
        /// Инициализирует новый экземпляр класса <see cref="DeviceMitanoDtrViewModel"/>.
        /// <param name="presenter">Объект класса <see cref="MitanoDtrPresenter"/></param>
        /// </summary>
        public DeviceMitanoDtrViewModel(Domain.DeviceMitanoDtr device, MitanoDtrPresenter presenter)
        {
            // Both dependencies are required, because every Set method and command below
            // dereferences them.
            if (device == null) throw new ArgumentNullException("device");
            if (presenter == null) throw new ArgumentNullException("presenter");

            _device = device;
            _presenter = presenter;

            // Because this captures the dispatcher of whichever thread runs the constructor, that
            // thread is where LogMessage and the post-flash disconnect later run.
            _dispatcher = Dispatcher.CurrentDispatcher;


            // CurrentState is built first and reads _device.GeneralInfo directly, so it uses the
            // device's general info object rather than the view model created on the next line.
            SetCurrentState(_device.CurrentState);
            SetGeneralInfo(_device.GeneralInfo);
            SetConnectionProperties(_device.ConnectionProperties);
            // The array must exist with four slots before SetConnectionConfiguration, which writes
            // slots 0 to 3 by index instead of allocating.
            this.ConnectionConfigurations = new ConnectionConfigurationViewModel[4];
            this.SetConnectionConfiguration(_device.ConnectionConfigurations);
            // Starts empty until SetArchiveAndNotify supplies records, so bindings never see a
            // null array.
            Archive = new ArchiveItemViewModel[0];

            // The predicates gate the two save commands: saving everything needs any dirty
            // section, and saving a page needs the current page to be dirty.
            SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, arg => IsDirty);
            SavePageToDeviceCommand = new RelayCommand(SavePageToDeviceProc, arg => IsCurrPageDirty);
            // Time synchronization goes straight to the presenter, with no dirty-state change
            // here.
            SynchronizeCommand = new RelayCommand(arg => presenter.SynchronizeTime());
            CheckFwUpdates = new RelayCommand(arg => CheckFirmwareUpdate());
            ShowViewChanges = new RelayCommand(arg => ShowViewChangesWindow());
            OpenFwUpdate = new RelayCommand(arg => OpenFwUpdatesFunc());
            UpdateDevice = new RelayCommand(arg => UpdateDeviceFunc());
            SaveDownloadedUpdate = new RelayCommand(arg => SaveDownloadedUpdateFunc());
        }

        #region Общая информация

        /// <summary>
        /// Возвращает объект, содержащий общую информацию об устройстве.
        /// </summary>
        public GeneralInfoViewModel GeneralInfo { get; private set; }
        /// <summary>
        /// Rebuilt by SetCurrentState, which pairs the device's current state with its general
        /// info.
        /// </summary>
        public CurrentStateViewModel CurrentState { get; private set; }

        #endregion

        #region Свойства соединения

        /// <summary>
        /// Возвращает объект, содержащий свойства соединения.
        /// </summary>
        public ConnectionPropertiesViewModel ConnectionProperties { get; private set; }

        #endregion

        #region Конфигурации соединения

        /// <summary>
        /// Возвращает конфигурации соединения.
        /// </summary>
        public ConnectionConfigurationViewModel[] ConnectionConfigurations { get; private set; }

        #endregion

        #region Архив

        /// <summary>
        /// Filled by SetArchiveAndNotify in display order and numbered from 1; replaced as a whole
        /// array each time rather than edited in place.
        /// </summary>
        public ArchiveItemViewModel[] Archive { get; private set; }

        #endregion

        #region Команды

        /// <summary>
        /// Saves every section; enabled while IsDirty is true.
        /// </summary>
        public ICommand SaveToDeviceCommand { get; private set; }
        /// <summary>
        /// Saves only the section behind _currentPageName; enabled while IsCurrPageDirty is true.
        /// </summary>
        public ICommand SavePageToDeviceCommand { get; private set; }
        public ICommand SynchronizeCommand { get; private set; }

        #endregion

        #region Связывание данных

        /// <summary>
        /// Read-only display text for the device type, taken from DeviceTypesHelper.
        /// </summary>
        public string Type
        {
            get { return DeviceTypesHelper.GetDescription(this._device.DeviceInfo.Type); }
        }

        /// <summary>
        /// Exposed as a string for text binding but stored as a byte: byte.Parse throws on
        /// non-numeric text or on values above 255. An unchanged value returns early, so it neither
        /// marks the model dirty nor raises a notification.
        /// </summary>
        public string NewAddress
        {
            get { return this._device.NewAddress.ToString(); }
            set
            {
                if (value == this._device.NewAddress.ToString())
                    return;

                this._device.NewAddress = byte.Parse(value);
                // Sets only the base dirty flag, which IsCurrPageDirty counts as a change on the
                // General page.
                this.IsDirty = true;
                this.OnPropertyChanged("NewAddress");
            }
        }

        public string SoftwareRevision
        {
            // Formats only the first two version components, for example 1.4 for version 1.4.2.
            get { return this._device.DeviceInfo.SoftwareVersion.ToString(2); }
        }

        public byte[] TriesCountOptions
        {
            get { return _triesCountValues; }
        }

        public byte[] RazdelCountOptions
        {
            get { return _razdelCountValues; }
        }

        /// <summary>
        /// Each key is a number of minutes and each value its label; for example, key 90 is shown
        /// as one hour thirty minutes.
        /// </summary>
        public KeyValuePair<ushort, string>[] MinutesToSwitchToPrimaryChannelOptions
        {
            get { return _minutesToSwitchToPrimaryChannelValues; }
        }

        #endregion

        #region IDataErrorInfo

        /// <summary>
        /// True if general info, connection properties or any connection configuration reports
        /// errors; the archive and current state are not consulted.
        /// </summary>
        public override bool HasErrors
        {
            get { return this.GeneralInfo.HasErrors || this.ConnectionProperties.HasErrors ||
                         this.ConnectionConfigurations.Any(cc => cc.HasErrors); }
        }

        #endregion

        #region Методы перегрузки операторов

        /// <summary>
        /// Безопасно приводит представление модели устройства <see cref="DeviceMitanoDtrViewModel"/> к модели устройства <see cref="Domain.DeviceMitanoDtr"/>.
        /// </summary>
        public static explicit operator Domain.DeviceMitanoDtr(DeviceMitanoDtrViewModel DeviceSova202ViewModel)
        {
            // A null view model gives null instead of throwing; otherwise the result is the same
            // device instance this view model edits.
            return DeviceSova202ViewModel?._device;
        }

        #endregion

        /// <summary>
        /// Отключает все каналы связи устройства.
        /// </summary>
        public void Clean()
        {
            // Sets each configuration to NotUsed through its view model, so this goes through the
            // same setter as a user edit.
            foreach (ConnectionConfigurationViewModel connconf in ConnectionConfigurations)
                connconf.ConnectionType = ConnectionType.NotUsed;
        }

        /// <summary>
        /// Задает новую общую информацию для устройства. 
        /// </summary>
        /// <param name="generalInfo">Обновленная обзщая информация об устройстве. Не может быть установлено значение <see langword="null"/>.</param>
        /// <exception cref="ArgumentNullException">Значение параметра <paramref name="generalInfo"/> равно <see langword="null"/>.</exception>
        public void SetGeneralInfo(GeneralInfo generalInfo)
        {
            if (generalInfo == null)
                throw new ArgumentNullException("generalInfo");

            // Compares references with the domain object behind the current view model; if the
            // same instance is passed again, the view model is not rebuilt and no notification is
            // raised.
            if ((object)generalInfo == (object)(Domain.GeneralInfo)this.GeneralInfo)
                return;

            this._device.GeneralInfo = generalInfo;
            // The new view model receives this object as its parent and replaces the old one, so
            // bindings pick it up through the notification below.
            this.GeneralInfo = new GeneralInfoViewModel(this._device.GeneralInfo, this);
            this.OnPropertyChanged("GeneralInfo");
        }

        public void SetCurrentState(CurrentState currentState)
        {
            if (currentState == null)
                throw new ArgumentNullException("currentState");

            // Same reference check as in SetGeneralInfo: passing the current instance again is a
            // no-op.
            if ((object)currentState == (object)(Domain.CurrentState)this.CurrentState)
                return;

            this._device.CurrentState = currentState;
            this.CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);
            this.OnPropertyChanged("CurrentState");
        }

        /// <summary>
        /// Задает новые свойства соединения для устройства.
        /// </summary>
        /// <param name="connectionProperties">Обновленные свойства соединения объекта. Не может быть установлено значение <see langword="null"/>.</param>
        /// <exception cref="ArgumentNullException">Значение параметра <paramref name="connectionProperties"/> равно <see langword="null"/>.</exception>
        public void SetConnectionProperties(ConnectionProperties connectionProperties)
        {
            if (connectionProperties == null)
                throw new ArgumentNullException("connectionProperties");

            if ((object)connectionProperties == (object)(Domain.ConnectionProperties)this.ConnectionProperties)
                return;

            // The old view model's handler is removed before it is replaced, so changes on a
            // discarded object no longer reach ConnectionPropertiesPropertyChanged.
            this._device.ConnectionProperties = connectionProperties;
            if (this.ConnectionProperties != null)
                this.ConnectionProperties.PropertyChanged -= new PropertyChangedEventHandler(this.ConnectionPropertiesPropertyChanged);

            this.ConnectionProperties = new ConnectionPropertiesViewModel(this._device.ConnectionProperties);
            this.ConnectionProperties.PropertyChanged += new PropertyChangedEventHandler(this.ConnectionPropertiesPropertyChanged);
            // The notification uses the page name constant rather than the property name.
            this.OnPropertyChanged(ConnectionPropertiesPage);
        }

        /// <summary>
        /// Задает новые конфигурации соединения для устройства.
        /// </summary>
        /// <param name="connectionConfiguration">Обновленные конфигурации соединения устройства. Не может быть установлено значение <see langword="null"/>.</param>
        /// <exception cref="ArgumentNullException">Значение параметра <paramref name="connectionConfiguration"/> равно <see langword="null"/>.</exception>
        public void SetConnectionConfiguration(ConnectionConfiguration[] connectionConfiguration)
        {
            if (connectionConfiguration == null)
                throw new ArgumentNullException("connectionConfiguration");

            // The array must hold at least four entries; fewer throw IndexOutOfRangeException, and
            // entries after the fourth are stored but get no view model. There is no reference
            // check, so every call rebuilds all four view models.
            this._device.ConnectionConfigurations = connectionConfiguration;
            for (int ix = 0; ix < 4; ix++)
                this.ConnectionConfigurations[ix] = new ConnectionConfigurationViewModel(this._device.ConnectionConfigurations[ix], ix, this);

            this.OnPropertyChanged(ConnectionConfigurationPage);
        }

        /// <summary>
        /// Обновляет цели привязки для опций состояния в конфигурациях соединения.
        /// </summary>
        public void UpdateConnectionTypeOptionsBindTarget()
        {
            // Forwards to every configuration so each one refreshes its list of connection-type
            // options.
            foreach (ConnectionConfigurationViewModel conf in ConnectionConfigurations)
                conf.UpdateConnectionTypeOptionsBindingTarget();
        }

        public void SetArchiveAndNotify(IEnumerable<ArchiveItem> items)
        {
            // The input is materialized once, so the two Where passes do not enumerate the source
            // twice.
            var array = items.ToArray();
            // Records with an index above the device's last record index come first, then the
            // rest; Union drops duplicates by ArchiveItem equality. For example, with last index 3
            // and indices 1 to 5, the order becomes 4,5,1,2,3.
            IEnumerable<ArchiveItem> recs =
                array.Where(i => i.Index > _device.LastRecordIndex).Union(
                    array.Where(
                        i => i.Index <= _device.LastRecordIndex));
            // Reversing that order gives 3,2,1,5,4: the record at the last index comes first and
            // the list wraps around. Display numbers 1 to 5 are then assigned in this order.
            Archive = recs.Reverse().Select((item, ix) => new ArchiveItemViewModel(item, ix + 1)).ToArray();
            OnPropertyChanged(ArchivePage);
        }

        #region Обработка ошибок верхнего уровня

        /// <summary>
        /// Возвращает сообщение об одном недопустимом свойстве.
        /// </summary>
        /// <param name="propertyName">Имя свойства, для которого требуется получить сообщение об ошибке. Не может принимать <see langword="null"/> или быть пустой строкой.</param>
        /// <returns>
        /// Сообщение об ошибке, связанное с определенным именем свойства.
        /// </returns>
        /// <exception cref="ArgumentNullException">Значение параметра <paramref name="propertyName"/> равно <see langword="null"/>
        /// или является пустой строкой.</exception>
        /// <exception cref="ArgumentException">Значение параметра <paramref name="propertyName"/> не соответствует свойству.</exception>
        public override string GetError(string propertyName)
        {
            // Stays null for plain names, which are handed to the base class; a page name alone,
            // with no property part, asks for that page's overall error.
            string page = null;

            // An empty name is rejected with ArgumentNullException as well, as documented.
            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException("propertyName");

            #region Определение страницы

            // StartsWith also matches names such as "GeneralX"; GetPropertyAfterPage then throws,
            // because the character after the prefix is not a dot.
            if (propertyName.StartsWith(DeviceMitanoDtrViewModel.GeneralPage))
            {
                page = DeviceMitanoDtrViewModel.GeneralPage;
                propertyName = DeviceMitanoDtrViewModel.GetPropertyAfterPage(propertyName,
                    DeviceMitanoDtrViewModel.GeneralPage);
            }
            else if (propertyName.StartsWith(DeviceMitanoDtrViewModel.ConnectionPropertiesPage))
            {
                page = DeviceMitanoDtrViewModel.ConnectionPropertiesPage;
                propertyName = DeviceMitanoDtrViewModel.GetPropertyAfterPage(propertyName,
                    DeviceMitanoDtrViewModel.ConnectionPropertiesPage);
            }
            else if (propertyName.StartsWith(DeviceMitanoDtrViewModel.ConnectionConfigurationPage))
            {
                page = DeviceMitanoDtrViewModel.ConnectionConfigurationPage;
                propertyName = DeviceMitanoDtrViewModel.GetPropertyAfterPage(propertyName,
                    DeviceMitanoDtrViewModel.ConnectionConfigurationPage);
            }
            else if (propertyName.IndexOf('.') != -1)
                throw new ArgumentException("Не найдена указанная страница.", "propertyName");

            #endregion

            // No page prefix and no dot: the name belongs to this view model's own properties.
            if (page == null)
                return base.GetError(propertyName);

            string result;
            switch (page)
            {
                case DeviceMitanoDtrViewModel.GeneralPage:
                    // A null property part means the whole page, so the child's Error summary is
                    // returned.
                    if (propertyName == null)
                        result = this.GeneralInfo.Error;
                    else
                        result = this.GeneralInfo.GetError(propertyName);
                    break;
                case DeviceMitanoDtrViewModel.ConnectionPropertiesPage:
                    if (propertyName == null)
                        result = this.ConnectionProperties.Error;
                    else
                        result = this.ConnectionProperties.GetError(propertyName);
                    break;
                case DeviceMitanoDtrViewModel.ConnectionConfigurationPage:
                    // Every configuration is asked, but only the first configuration's entry
                    // becomes the result; an empty array yields null.
                    string[] res;
                    if (propertyName == null)
                        res =
                            this.ConnectionConfigurations.Select(cc => cc.Error)
                                .ToArray();
                    else
                        res =
                            this.ConnectionConfigurations.Select(
                                cc => cc.GetError(propertyName)).ToArray();

                    if (res.Length == 0)
                        result = null;
                    else
                        result = res[0];
                    break;
                default:
                    // Not reachable with the three prefixes above, since page only ever takes one
                    // of those values.
                    throw new ArgumentException("Неизвестная страница.", "propertyName");
            }

            return result;
        }

        #endregion

        #region Управление несохраненными изменениями

        /// <summary>
        /// Возвращает или задает значение, указывающее наличие несохраненных измененений в конфигурации устройства.
        /// </summary>
        public override bool IsDirty
        {
            // Dirty if the base flag (set by NewAddress) or any child section is dirty; the
            // archive and current state are not included.
            get
            {
                return base.IsDirty || this.GeneralInfo.IsDirty || this.ConnectionProperties.IsDirty ||
                       this.ConnectionConfigurations.Any(cc => cc.IsDirty);
            }
            // The setter affects only the base flag; the save procedures clear each child's flag
            // separately.
            set { base.IsDirty = value; }
        }

        /// <summary>
        /// Устанавливает имя текущей страницы.
        /// </summary>
        /// <param name="pageName">
        /// Имя текущей настраиваемой страницы. 
        /// Может принимать одно из следующих значений: <see cref="DeviceMitanoDtrViewModel.GeneralPage"/>, <see cref="DeviceMitanoDtrViewModel.ConnectionPropertiesPage"/>,
        /// <see cref="DeviceMitanoDtrViewModel.ConnectionConfigurationPage"/>, <see cref="DeviceMitanoDtrViewModel.ArchivePage"/> или <see cref="DeviceMitanoDtrViewModel.CheckForUpdatePage"/>.
        /// </param>
        public void SetCurrentPage(string pageName)
        {
            // Accepts exactly the five page constants; any other value, including null, throws
            // before the current page changes.
            if ((pageName != DeviceMitanoDtrViewModel.GeneralPage) &&
                (pageName != DeviceMitanoDtrViewModel.ConnectionPropertiesPage) &&
                (pageName != DeviceMitanoDtrViewModel.ConnectionConfigurationPage) &&
                (pageName != ArchivePage) && (pageName != CheckForUpdatePage))
            {
                throw new ArgumentException("Неверное значение.", "pageName");
            }

            this._currentPageName = pageName;
            // Raises a change named after the save-page command, since which page is current
            // decides whether that command is enabled.
            this.OnPropertyChanged("SavePageToDeviceCommand");
        }

        #endregion

        /// <summary>
        /// Возвращает значение, указывающее наличие изменений на текущей странице.
        /// </summary>
        private bool IsCurrPageDirty
        {
            get
            {
                // Decides whether the save-page command is enabled; the archive and update pages,
                // and the state before any page is chosen, never count as dirty.
                switch (this._currentPageName)
                {
                    case null:
                        return false;
                    case DeviceMitanoDtrViewModel.GeneralPage:
                        // The base flag counts toward the General page because NewAddress, a
                        // general setting, sets it.
                        return base.IsDirty || this.GeneralInfo.IsDirty;
                    case DeviceMitanoDtrViewModel.ConnectionPropertiesPage:
                        return this.ConnectionProperties.IsDirty;
                    case DeviceMitanoDtrViewModel.ConnectionConfigurationPage:
                        return ConnectionConfigurations.Any(cc => cc.IsDirty);
                    case DeviceMitanoDtrViewModel.ArchivePage:
                        return false;
                    case DeviceMitanoDtrViewModel.CheckForUpdatePage:
                        return false;
                    default:
                        // SetCurrentPage only accepts the five known page names, so this is
                        // reached only if _currentPageName is set some other way.
                        throw new InvalidOperationException("Неизвестная страница");
                }
            }
        }

        /// <summary>
        /// Обрабатывает событие изменения значения свойства объекта модели свойств соединения для обновления врмени 
        /// активности каждого канала.
        /// </summary>
        /// <param name="sender">Объект, породивший событие.</param>
        /// <param name="e">Данные события.</param>
        private void ConnectionPropertiesPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the flags that switch SIM cards, servers, CSD or Ethernet on and off change
            // which connection types a configuration can use; every other property is ignored.
            switch (e.PropertyName)
            {
                case "UseSim1":
                case "UseSim2":
                case "UsePrimaryServer":
                case "UseBackupServer":
                case "UsePrimaryCsd":
                case "UseBackupCsd":
                case "UseEthernet":
                    foreach (ConnectionConfigurationViewModel conf in ConnectionConfigurations)
                        conf.UpdateConnectionTypeBindingTarget();
                    break;
            }
        }

        /// <summary>
        /// Возвращает имя свойства от начала переданной строки до следующей точки.
        /// </summary>
        /// <param name="propertyName">Составное имя свойства состоящее минимум из двух частей, разделенных точкой.</param>
        /// <param name="page">Имя состовляющей первой части имени свойства, в результате комбинации с разделителем.</param>
        /// <returns>Вторую половину имени свойства или <see langword="null"/>, если после имени страницы не следует других символов.</returns>
        private static string GetPropertyAfterPage(string propertyName, string page)
        {
            // A name equal to the page alone gives null, which GetError reads as a request for the
            // whole page.
            if (propertyName == page)
                return null;

            // The index exists because callers have already checked that the name starts with the
            // page name and is longer; for example, "General.Name" with page "General" gives
            // "Name".
            if (propertyName[page.Length] != '.')
                throw new ArgumentException("После имени страницы должна стоять точка.", "propertyName");

            else
                return propertyName.Substring(page.Length + 1);
        }

        /// <summary>
        /// Обрабатывает запрос пользователя на сохранение всех данных конфигурации на устройство.
        /// </summary>
        private void SaveToDeviceProc(object arg)
        {
            // If the presenter reports failure, all dirty flags stay set so the command remains
            // enabled and the edits are not lost.
            if (!_presenter.SaveToDevice())
                return;

            // Clears the base flag and every child flag; this mirrors exactly what the IsDirty
            // getter reads.
            this.IsDirty = false;
            this.GeneralInfo.IsDirty = false;
            this.ConnectionProperties.IsDirty = false;

            foreach (ConnectionConfigurationViewModel cc in ConnectionConfigurations)
                cc.IsDirty = false;
        }

        /// <summary>
        /// Обрабатывает запрос пользователя на сохранение данных текущей открытой видимой страницы на устройство.
        /// </summary>
        private void SavePageToDeviceProc(object arg)
        {
            // The two connection pages share one save call, which writes connection properties;
            // the configuration page additionally writes configurations below.
            switch (this._currentPageName)
            {
                case DeviceMitanoDtrViewModel.GeneralPage:
                    if (!_presenter.SaveGeneralInfoToDevice()) return;
                    break;
                case DeviceMitanoDtrViewModel.ConnectionPropertiesPage:
                case DeviceMitanoDtrViewModel.ConnectionConfigurationPage:
                    if (!_presenter.SaveConnectionPropertiesToDevice()) return;
                    break;
                default:
                    // The archive and update pages, and a null page, land here; the command's
                    // predicate returns false for all of them.
                    throw new InvalidOperationException("Неизвестная страница");
            }

            // On the General page, only the general-related flags are cleared; the other sections
            // keep their dirty state.
            if (this._currentPageName == DeviceMitanoDtrViewModel.GeneralPage)
            {
                this.IsDirty = false;
                this.GeneralInfo.IsDirty = false;
                return;
            }

            // Connection properties are marked clean once their save succeeds, before the
            // configuration save is attempted.
            this.ConnectionProperties.IsDirty = false;

            if (this._currentPageName == DeviceMitanoDtrViewModel.ConnectionConfigurationPage)
            {
                // If saving configurations fails, the configurations stay dirty while connection
                // properties are already clean.
                if (!_presenter.SaveConnectionConfigurationToDevice()) return;

                foreach (ConnectionConfigurationViewModel cc in ConnectionConfigurations)
                    cc.IsDirty = false;
            }
        }

        public void IsSupplyPresenceControledChanged()
        {
            // Passes a change in supply-presence monitoring on to the current-state view model.
            CurrentState.IsSupplyPresenceControlledChanged();
        }

        public void IsCaseOpeningControledChanged()
        {
            // Passes a change in case-opening monitoring on to the current-state view model.
            CurrentState.CaseOpeningControledChanged();
        }

        public void DischargeVoltageChanged(float dischargeVoltage)
        {
            // Tells the current-state view model to refresh its discharge-voltage display.
            CurrentState.DischargeVoltageChanged();
        }

        #region Проверка наличия обновлений прошивки

        /// <summary>
        /// Commands for the update page: check the server, view changes, open a local file, flash
        /// or cancel, and save the file.
        /// </summary>
        public ICommand CheckFwUpdates { get; private set; }
        public ICommand ShowViewChanges { get; private set; }
        public ICommand OpenFwUpdate { get; private set; }
        public ICommand UpdateDevice { get; private set; }
        public ICommand SaveDownloadedUpdate { get; private set; }

        /// <summary>
        /// True while a server check or a local file read is running; the equality guard suppresses
        /// repeated notifications.
        /// </summary>
        public bool FwUpdatesChecking
        {
            get { return _fwUpdatesChecking; }
            set
            {
                if (_fwUpdatesChecking == value)
                    return;
                _fwUpdatesChecking = value;
                OnPropertyChanged("FwUpdatesChecking");
            }
        }

        /// <summary>
        /// Also copies the value into LoadFwBtnEnable, so finding or losing an update enables or
        /// disables the flashing button as well.
        /// </summary>
        public bool UpdateAvailable
        {
            get { return _updateAvailable; }
            set
            {
                if (_updateAvailable == value)
                    return;
                _updateAvailable = value;
                LoadFwBtnEnable = value;
                OnPropertyChanged("UpdateAvailable");
            }
        }

        /// <summary>
        /// Also raises CheckUpdateStatusVisible, because that property is derived from this text.
        /// </summary>
        public string CheckUpdateStatus
        {
            get { return _checkUpdateStatus; }
            set
            {
                if (_checkUpdateStatus == value)
                    return;
                _checkUpdateStatus = value;
                OnPropertyChanged("CheckUpdateStatus");
                OnPropertyChanged("CheckUpdateStatusVisible");
            }
        }

        /// <summary>
        /// Hidden while the status text is empty, which is its initial value.
        /// </summary>
        public bool CheckUpdateStatusVisible => CheckUpdateStatus.Length > 0;

        /// <summary>
        /// Unlike the guarded setters above, this and the following setters raise a notification on
        /// every assignment, even when the value is unchanged.
        /// </summary>
        public bool CheckUpdateError
        {
            get { return _checkUpdateError; }
            set
            {
                _checkUpdateError = value;
                OnPropertyChanged("CheckUpdateError");
            }
        }

        /// <summary>
        /// True while UpdateDeviceFunc is flashing; in that state the UpdateDevice command cancels
        /// instead of starting a new flash.
        /// </summary>
        public bool FwLoading
        {
            get { return _fwLoading; }
            set
            {
                _fwLoading = value;
                OnPropertyChanged("FwLoading");
            }
        }

        /// <summary>
        /// Cleared by Loader_LoadedToDevice and set again after every flash attempt, whatever its
        /// outcome.
        /// </summary>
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
        /// A percentage from 0 to 100, computed in CurrentLoader_ShowTaskProgress from raw loader
        /// progress.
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
        /// The loader's raw maximum, used as the divisor when scaling progress.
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
        /// Holds a loader only during a flash; UpdateDeviceFunc uses it to request cancellation and
        /// sets it back to null afterwards.
        /// </summary>
        FirmwareLoader CurrentLoader { get; set; }

        public FirmwareUpdate AvailableUpdate
        {
            get { return _availableUpdate; }

            private set
            {
                _availableUpdate = value;
                OnPropertyChanged("AvailableUpdate");
            }
        }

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
        /// The step list handed to the loader; the UI binds to it for per-step status.
        /// </summary>
        public TasksViewModel Tasks
        {
            get { return _tasks; }
            set { _tasks = value; }
        }

        private void CheckFirmwareUpdate()
        {
            // Resets the update UI synchronously on the calling thread before any network work
            // starts.
            FwUpdatesChecking = true;
            UpdateAvailable = false;
            AvailableUpdate = null;
            CurrentTaskProgress = 0;
            Tasks.RestartTasks();
            SetUpdateStatus("", false);
            Task.Factory.StartNew(() =>
            {
                LogMessage("Проверка наличия обновлений...");
                // The device type's numeric code is appended as the query value of the server
                // request.
                string type = ((int)_device.DeviceInfo.Type).ToString();
                // UpdateServer.Address supplies the server base address, given the default base
                // address.
                string url = Telmevio.Mitano.Configuration.Updates.UpdateServer.Address("http://updates.device-vendor.example/index.php?device_type=") + type;

                // One client serves both the index request and the firmware download below.
                var client = new WebClient();
                byte[] data;
                try
                {
                    data = client.DownloadData(url);
                }
                catch (Exception)
                {
                    // A failed index request ends the check with an error status; no update is
                    // kept.
                    LogMessage("Ошибка при проверке обновлений. Проверьте подключение к интернету. ", Colors.Red);
                    SetUpdateStatus("Ошибка при проверке обновлений. Проверьте подключение к интернету.", true);
                    FwUpdatesChecking = false;
                    return;
                }
                var updates = new List<FirmwareUpdate>();
                try
                {
                // Scans the XML forward: after each "device" element it reads the following nodes
                // for as long as they are named "update", tagging each with the device name.
                var reader = XmlReader.Create(new MemoryStream(data));

                while (!reader.EOF)
                {
                    if (reader.Name == "device")
                    {
                        string deviceName;
                        try
                        {
                            deviceName = reader.GetAttribute("name");
                        }
                        catch (Exception)
                        {
                            reader.Read();
                            continue;
                        }
                        reader.Read();
                        while (reader.Name == "update")
                        {
                            var update = new FirmwareUpdate {DeviceName = deviceName};
                            try
                            {
                                // Version.Parse throws on a missing or malformed version
                                // attribute, so such an entry is skipped and the rest are still
                                // read.
                                update.Version = Version.Parse(reader.GetAttribute("version"));
                                update.Path = reader.GetAttribute("path");
                                updates.Add(update);
                            }
                            catch (Exception)
                            {
                                // ignored
                            }
                            reader.Read();
                        }
                    }
                    else
                        reader.Read();
                }
                }
                catch (Exception ex)
                {
                    // Malformed XML aborts the whole check, even if some entries were already
                    // parsed.
                    LogMessage("Ошибка при проверке обновлений. " + ex.Message, Colors.Red);
                    SetUpdateStatus("Ошибка при проверке обновлений.", true);
                    FwUpdatesChecking = false;
                    return;
                }
                try
                {
                    // Sorts by FirmwareUpdate's own ordering and takes the last entry; a download
                    // follows only if its FwVersion is strictly greater than the device's software
                    // version.
                    updates.Sort();
                    FirmwareUpdate lastupd = updates.LastOrDefault();
                    if (lastupd != null && lastupd.FwVersion > _device.DeviceInfo.SoftwareVersion)
                    {
                        UpdateAvailable = false;
                        string message = "Найдено обновление " + DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type) +
                                         " v." + (lastupd.Version?.ToString());
                        LogMessage(message);
                        SetUpdateStatus(message, false);
                        // Downloads go into a folder under the application's base directory, one
                        // subfolder per device type description; CreateDirectory does nothing if
                        // the folder exists.
                        string dirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                            "FirmaweUpdates",
                            DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type));
                        Directory.CreateDirectory(dirPath);
                        string fpath = Path.Combine(dirPath, lastupd.GetFileName());
                        LogMessage("Загрузка....");
                        try
                        {
                            client.DownloadFile(lastupd.Path, fpath);
                        }
                        catch (Exception ex)
                        {
                            // This return lies inside the outer try, so the finally block still
                            // clears the checking flag and raises the AvailableUpdate
                            // notification.
                            LogMessage("Ошибка при загрузке обновлений. " + ex.Message, Colors.Red);
                            FwUpdatesChecking = false;
                            return;
                        }

                        AvailableUpdate = new FirmwareUpdate();

                        // Records where the file was saved, so SaveDownloadedUpdateFunc can copy
                        // it instead of downloading it again.
                        lastupd.LocalPath = fpath;
                        lastupd.Downloaded = true;
                        AvailableUpdate = lastupd;

                        var encryptedData = File.ReadAllBytes(fpath);

                        // The downloaded file is encrypted; its decrypted text is loaded as the
                        // update's XML, and ReadOptions then reads its settings.
                        AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(encryptedData));

                        AvailableUpdate.ReadOptions();
                        _changes = new List<FwChange>();
                        // Each "Change" element needs a Name attribute and a first child for its
                        // description; elements lacking either throw and are skipped, so numbers
                        // 1, 2, 3 and so on go only to entries that were kept.
                        XmlNodeList elements = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                        int i = 1;
                        try
                        {
                            foreach (XmlNode node in elements)
                            {
                                var change = new FwChange();
                                try
                                {
                                    change.Name = node.Attributes.GetNamedItem("Name").Value;
                                    change.Description = node.FirstChild.InnerText;
                                    change.Num = i++;
                                    _changes.Add(change);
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
                        // The list was built in the backing field, so the notification is raised
                        // here once the list is complete.
                        OnPropertyChanged("Changes");
                        LogMessage("Загрузка успешно завершена");
                        // Set only after download, decryption and parsing have all succeeded; this
                        // also enables the flashing button.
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
                    // The exception is logged and rethrown into the task returned by StartNew,
                    // which this method does not keep.
                    LogMessage("Произошла ошибка. " + ex.Message);
                    throw;
                }
                finally
                {
                    // Runs on every exit from the outer try, so the checking flag never stays set
                    // after an error.
                    FwUpdatesChecking = false;
                    OnPropertyChanged("AvailableUpdate");
                }
            });
        }

        /// <summary>
        /// Runs entirely on the UI thread; cancelling the dialog only clears the status text and
        /// leaves any previous update in place.
        /// </summary>
        private void OpenFwUpdatesFunc()
        {
            SetUpdateStatus("", false);
            var fileDialog = new OpenFileDialog {Filter = "Файлы обновлений прошивки|*.ifw"};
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
                    // The update is stored before decryption, so on a later failure
                    // AvailableUpdate holds an object whose XML was not fully read while
                    // UpdateAvailable stays false.
                    AvailableUpdate = new FirmwareUpdate {LocalPath = fileDialog.FileName};

                    var encryptedData = File.ReadAllBytes(AvailableUpdate.LocalPath);


                    AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(encryptedData));
                    AvailableUpdate.ReadOptions();
                    Changes = new List<FwChange>();
                    XmlNodeList elements = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                    int i = 1;
                    // Uses the same change-parsing rules as CheckFirmwareUpdate, but fills the
                    // list through the Changes property.
                    foreach (XmlNode node in elements)
                    {
                        var change = new FwChange();
                        try
                        {
                            change.Name = node.Attributes.GetNamedItem("Name").Value;
                            change.Description = node.FirstChild.InnerText;
                            change.Num = i++;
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
        /// Builds a fresh change list from the update's XML with the same skipping and numbering
        /// rules, independent of the Changes property; AvailableUpdate must be non-null.
        /// </summary>
        private void ShowViewChangesWindow()
        {
            var changes = new List<FwChange>();
            XmlNodeList elements = AvailableUpdate.XmlData.GetElementsByTagName("Change");
            int i = 1;
            foreach (XmlNode node in elements)
            {
                var change = new FwChange();
                try
                {
                    change.Name = node.Attributes.GetNamedItem("Name").Value;
                    change.Description = node.FirstChild.InnerText;
                    change.Num = i++;
                    changes.Add(change);
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            ChangesAddWindow.Show(changes);
        }

        private void UpdateDeviceFunc()
        {
            // The same command doubles as cancel: while flashing, it only sets the loader's cancel
            // flag, and the running task finishes on its own.
            if (FwLoading)
            {
                CurrentLoader.CancelFillFirmware = true;
                return;
            }

            // The channel and the current device address are read on the calling thread before the
            // background task starts.
            IModbusChannel channel = _presenter.Channel;
            byte oldaddr = _device.DeviceInfo.Address;

            Tasks.RestartTasks();
            Task.Factory.StartNew(() =>
            {
                // Keep-alive is stopped for the flash and restarted only if flashing returns false
                // or throws.
                _presenter.StopSendKeepAlive();
                FwLoading = true;
                // A new loader is created for each flash, using the device's address from before
                // the flash, and its progress and completion events are wired to this view model.
                CurrentLoader = new FirmwareLoader(oldaddr);
                CurrentLoader.LoadedToDevice += Loader_LoadedToDevice;
                CurrentLoader.ShowTaskProgress += CurrentLoader_ShowTaskProgress;
                CurrentLoader.SetMaxTaskProgress += CurrentLoader_SetMaxTaskProgress;

                // Three outcomes: true asks for a disconnect that restarts the device, null asks
                // for one that closes the view, and false keeps the connection and restarts
                // keep-alive.
                bool? success = false;
                try
                {
                    // The error callback logs in red and also shows a message box, called from the
                    // background task.
                    success = CurrentLoader.FillFirmware(AvailableUpdate, channel, Tasks, LogMessage,
                        str =>
                        {
                            LogMessage(str, Colors.Red);
                            MessageBox.Show(str, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                    if (success == false)
                        _presenter.StartSendKeepAlive();
                }
                catch (Exception ex)
                {
                    // After an exception, success is still false, so no disconnect is requested
                    // and the connection is kept with keep-alive running again.
                    LogMessage($"Произошла неустранимая ошибка. {ex.Message}", Colors.Red);
                    _presenter.StartSendKeepAlive();
                }
                // Cleared before the disconnect is posted, so a later press of the UpdateDevice
                // command starts a new flash instead of cancelling.
                CurrentLoader = null;
                FwLoading = false;
                LoadFwBtnEnable = true;

                // The disconnect is posted to the captured dispatcher, because it changes the
                // device host from a background task.
                if (!success.HasValue)
                    _dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        new Action(() => _presenter.DeviceHost.Disconnect(_device.DeviceInfo,
                            channel, new CloseViewException())));
                else
                    if (success.GetValueOrDefault())
                    _dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        new Action(() => _presenter.DeviceHost.Disconnect(_device.DeviceInfo,
                            channel, new RestartDeviceException())));
            });
        }

        private void SaveDownloadedUpdateFunc()
        {
            // The default file name comes from the update; saving requires AvailableUpdate to be
            // set.
            var saveDlg = new System.Windows.Forms.SaveFileDialog
            {
                FileName = AvailableUpdate.GetFileName(),
                AddExtension = true,
                DefaultExt = ".ifw",
                Filter = "|*.ifw",
                OverwritePrompt = true
            };
            if (saveDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                Task.Factory.StartNew(() =>
                {
                    LogMessage("Сохранение файла в " + saveDlg.FileName);
                    // A file already saved locally is copied, overwriting the target; otherwise
                    // the file is downloaded again from the update's Path.
                    if (File.Exists(AvailableUpdate.LocalPath))
                        File.Copy(AvailableUpdate.LocalPath, saveDlg.FileName, true);
                    else
                    {
                        var client = new WebClient();
                        try
                        {
                            client.DownloadFile(AvailableUpdate.Path, saveDlg.FileName);
                        }
                        catch (Exception ex)
                        {
                            // A failed download is logged and ends the task without the success
                            // message.
                            LogMessage("Ошибка при загрузке файла. " + ex.Message, Colors.Red);
                            return;
                        }
                    }
                    LogMessage("Сохранение успешно завершено");
                });
        }

        private void LogMessage(string message)
        {
            // Whatever thread calls this, the message ends up posted to the captured dispatcher:
            // the check replaces any other dispatcher with it.
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            if (dispatcher != _dispatcher)
                dispatcher = _dispatcher;

            // BeginInvoke queues the write and returns at once, so background tasks never wait for
            // the log.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => _presenter.DeviceHost.Host.LogMessage(message)));
        }

        private void LogMessage(string message, Color color)
        {
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            if (!Equals(dispatcher, _dispatcher))
                dispatcher = _dispatcher;
            // Same marshalling as the overload above, passing the color on to the host's log.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => _presenter.DeviceHost.Host.LogMessage(message, color)));
        }

        private void SetUpdateStatus(string status, bool error)
        {
            // Setting the status text also refreshes its visibility; the error flag controls how
            // the text is styled.
            CheckUpdateStatus = status;
            CheckUpdateError = error;
        }

        private void CurrentLoader_SetMaxTaskProgress(int maxValue)
        {
            // The loader reports its own step size, which becomes the divisor for progress
            // scaling.
            TaskProgressMax = maxValue;
        }

        private void CurrentLoader_ShowTaskProgress(int progress)
        {
            // Converts raw progress into a percentage: with a maximum of 200, a progress value of
            // 50 becomes 25.
            CurrentTaskProgress = (progress/TaskProgressMax)*100;
        }

        private void Loader_LoadedToDevice()
        {
            // Once the firmware is on the device, the flashing button is disabled until
            // UpdateDeviceFunc sets it again when the flash finishes.
            LoadFwBtnEnable = false;
        }

        #endregion
    }
}
