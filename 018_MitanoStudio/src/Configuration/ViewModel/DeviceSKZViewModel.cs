using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Win32;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SKZV110.Configuration.Domain;
using Telmevio.SKZV110.Configuration.Updates;
using Telmevio.SKZV110.Configuration.View;
using ArchiveItem = Telmevio.SKZV2.Configuration.Domain.ArchiveItem;
using AesCrypt = Telmevio.Mitano.Configuration.Updates.AesCrypt;
using FwChange = Telmevio.Mitano.Configuration.Updates.FwChange;
using TaskObject = Telmevio.Mitano.Configuration.Updates.TaskObject;
using TasksViewModel = Telmevio.Mitano.Configuration.Updates.TasksViewModel;

namespace Telmevio.SKZV110.Configuration.ViewModel
{
    public class DeviceSKZViewModel : ViewModelBase
    {
        public const string GeneralPage = "General";
        public const string StatePage = "State";
        public const string ArchivePage = "Archive";
        public const string FWUpdatePage = "FWUpdate";

        private readonly DeviceSKZ _device;
        private readonly SKZPresenter _presenter;
        private string _currentPageName;

        #region FWUpdates
        private string _checkUpdateStatus = "";
        private bool _updateAvailable, _fwLoading, _loadFwBtnEnable;
        private double _currTaskProgress, _taskProgressMax = 100.0;
        private FirmwareUpdate _availableUpdate;
        private List<FwChange> _changes;

        private TasksViewModel _tasks = new TasksViewModel(
            new[]
            {
                new TaskObject("Буферизация прошивки"),
                new TaskObject("Проверка целостности прошивки"),
                new TaskObject("Копирование страниц во Flash память контроллера"),
            });
        #endregion

        public DeviceSKZViewModel(DeviceSKZ device, SKZPresenter presenter)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));

            SetCurrentState(_device.CurrentState);
            SetGeneralInfo(_device.GeneralInfo);

            SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, o => IsDirty);
            SavePageToDeviceCommand = new RelayCommand(SavePageToDeviceProc, o => IsCurrPageDirty);
            RestartDeviceCommand = new RelayCommand(_ => RestartDevice());
            SetServiceModeCommand = new RelayCommand(_ => SetServiceMode());
            SynchronizeDateTimeCommand = new RelayCommand(_ => SynchronizeDateTime());
            WriteElcounterStartKwhCommand = new RelayCommand(_ => WriteElcounterStartKwh(), o => GeneralInfo.ElcounterStartKwhIsDirty);
            ReadArchiveCommand = new RelayCommand(_ => _presenter.ReadArchive());

            CheckFwUpdates = new RelayCommand(_ => CheckFirmwareUpdate());
            ShowViewChanges = new RelayCommand(_ => ShowViewChangesWindow());
            OpenFwUpdate = new RelayCommand(_ => OpenFwUpdatesFunc());
            UpdateDevice = new RelayCommand(_ => UpdateDeviceFunc());
            SaveDownloadedUpdate = new RelayCommand(_ => SaveDownloadedUpdateFunc());
        }

        public GeneralInfoViewModel GeneralInfo { get; private set; }

        public CurrentStateViewModel CurrentState { get; private set; }

        public ArchiveItemViewModel[] Archive { get; private set; }

        public ICommand SaveToDeviceCommand { get; }

        public ICommand SavePageToDeviceCommand { get; }

        public ICommand RestartDeviceCommand { get; }

        public ICommand SetServiceModeCommand { get; }

        public ICommand SynchronizeDateTimeCommand { get; }

        public ICommand WriteElcounterStartKwhCommand { get; }

        public ICommand ReadArchiveCommand { get; }

        public string Type => _device.DeviceInfo.Type.GetDescription();

        public string SoftwareRevision => _device.DeviceInfo.SoftwareVersion.ToString(2);

        public override bool HasErrors => GeneralInfo.HasErrors;

        public static explicit operator DeviceSKZ(DeviceSKZViewModel deviceSkzViewModel)
        {
            return deviceSkzViewModel?._device;
        }

        public void SetGeneralInfo(GeneralInfo generalInfo)
        {
            if (generalInfo == null)
                throw new ArgumentNullException(nameof(generalInfo));
            if (GeneralInfo != null && ReferenceEquals(generalInfo, (GeneralInfo)GeneralInfo))
                return;

            _device.GeneralInfo = generalInfo;
            GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);
            OnPropertyChanged(nameof(GeneralInfo));
        }

        public void SetCurrentState(CurrentState currentState)
        {
            if (currentState == null)
                throw new ArgumentNullException(nameof(currentState));
            if (CurrentState != null && ReferenceEquals(currentState, (CurrentState)CurrentState))
                return;

            _device.CurrentState = currentState;
            CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);
            OnPropertyChanged(nameof(CurrentState));
        }

        public void RestartDevice()
        {
            ((GeneralInfo)GeneralInfo).ControlRegister |= 4;
            _presenter.WriteControlRegister();
        }

        /// <summary>
        /// Вход в сервисный режим и выход из него. Состояние режима устройство не сообщает: переключается записанное значение
        /// </summary>
        public void SetServiceMode()
        {
            var generalInfo = (GeneralInfo)GeneralInfo;
            generalInfo.ServiceModeEnable = (ushort)(generalInfo.ServiceModeEnable == 0 ? 1 : 0);
            _presenter.WriteServiceModeRegister();
        }

        public void SynchronizeDateTime()
        {
            _presenter.WriteCurrentDateTime();
        }

        public void WriteElcounterStartKwh()
        {
            _presenter.WriteElcounterStartKwh();
            GeneralInfo.ElcounterStartKwhIsDirty = false;
        }

        public override string GetError(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException(nameof(propertyName));

            if (propertyName == GeneralPage)
                return GeneralInfo.Error;
            if (propertyName.StartsWith(GeneralPage + "."))
                return GeneralInfo.GetError(propertyName.Substring(GeneralPage.Length + 1));
            return base.GetError(propertyName);
        }

        public override bool IsDirty
        {
            get => base.IsDirty || GeneralInfo.IsDirty;
            set => base.IsDirty = value;
        }

        public void SetCurrentPage(string pageName)
        {
            switch (pageName)
            {
                case GeneralPage:
                case StatePage:
                case ArchivePage:
                case FWUpdatePage:
                    break;
                default:
                    throw new ArgumentException("Неверное значение.", nameof(pageName));
            }

            _currentPageName = pageName;
            OnPropertyChanged(nameof(SavePageToDeviceCommand));
        }

        private bool IsCurrPageDirty => _currentPageName == GeneralPage && (base.IsDirty || GeneralInfo.IsDirty);

        private void SaveToDeviceProc(object arg)
        {
            if (!_presenter.SaveToDevice())
                return;

            IsDirty = false;
            GeneralInfo.IsDirty = false;
        }

        private void SavePageToDeviceProc(object arg)
        {
            if (_currentPageName != GeneralPage)
                throw new InvalidOperationException("Неизвестная страница");
            if (!_presenter.SaveGeneralInfoToDevice())
                return;
            base.IsDirty = false;
            GeneralInfo.IsDirty = false;
        }

        public void SetArchiveAndNotify(IEnumerable<ArchiveItem> items)
        {
            var arr = items.ToArray();
            var lastReadedByDevice = arr.Where(i => i.Index > _device.LastRecordIndex);
            var newReadedRecords = arr.Where(i => i.Index <= _device.LastRecordIndex);
            var union = lastReadedByDevice.Union(newReadedRecords).Reverse();
            Archive = union.Select((item, ix) => new ArchiveItemViewModel(item, ix + 1, _device.GeneralInfo.Shunt)).ToArray();
            OnPropertyChanged(nameof(Archive));
        }

        #region FWUpdates

        public ICommand CheckFwUpdates { get; private set; }
        public ICommand ShowViewChanges { get; private set; }
        public ICommand OpenFwUpdate { get; private set; }
        public ICommand UpdateDevice { get; private set; }
        public ICommand SaveDownloadedUpdate { get; private set; }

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

        public string CheckUpdateStatus
        {
            get => _checkUpdateStatus;
            set
            {
                if (_checkUpdateStatus == value) return;
                _checkUpdateStatus = value;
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

        void CheckFirmwareUpdate()
        {
            UpdateAvailable = false;
            AvailableUpdate = null;
            CurrentTaskProgress = 0;
            Tasks.RestartTasks();
            CheckUpdateStatus = "";

            Task.Factory.StartNew(() =>
            {
                LogMessage("Проверка наличия обновлений...");
                string type = ((int)_device.DeviceInfo.Type).ToString();
                string url = string.Format(Telmevio.Mitano.Configuration.Updates.UpdateServer.Address("http://updates.telmevio.example/index.php?device_type={0}"), type);
                WebClient cl = new WebClient();
                byte[] data;

                try
                {
                    data = cl.DownloadData(url);
                }
                catch (Exception)
                {
                    LogMessage("Ошибка при проверке обновлений. Проверьте подключение к интернету. ", Colors.Red);
                    CheckUpdateStatus = "Ошибка при проверке обновлений. Проверьте подключение к интернету.";
                    return;
                }

                List<FirmwareUpdate> updates = new List<FirmwareUpdate>();
                try
                {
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
                                firmware.Version = stream.GetAttribute("version");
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
                    CheckUpdateStatus = "Ошибка при проверке обновлений.";
                    return;
                }

                try
                {
                    updates.Sort();
                    var update = updates.LastOrDefault();

                    if (update != null && update.FwVersion > _device.DeviceInfo.SoftwareVersion)
                    {
                        UpdateAvailable = false;
                        string msg = "Найдено обновление " + _device.DeviceInfo.Type.GetDescription() + " v." +
                                     update.Version;
                        LogMessage(msg);
                        CheckUpdateStatus = msg;
                        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmaweUpdates",
                            _device.DeviceInfo.Type.GetDescription());
                        Directory.CreateDirectory(dir);
                        string file = Path.Combine(dir, update.GetFileName());
                        LogMessage("Загрузка....");

                        try
                        {
                            cl.DownloadFile(update.Path, file);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Ошибка при загрузке обновлений. " + ex.Message, Colors.Red);
                            return;
                        }
                        AvailableUpdate = new FirmwareUpdate();
                        update.LocalPath = file;
                        update.Downloaded = true;
                        AvailableUpdate = update;
                        var data1 = File.ReadAllBytes(file);
                        AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(data1));
                        AvailableUpdate.ReadOptions();
                        Changes = new List<FwChange>();

                        try
                        {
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

                        OnPropertyChanged(nameof(Changes));
                        LogMessage("Загрузка успешно завершена");
                        UpdateAvailable = true;
                    }

                    else
                    {
                        LogMessage("Обновлений не найдено", Colors.Blue);
                        CheckUpdateStatus = "Обновлений не найдено";
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("Произошла ошибка. " + ex.Message);
                    throw;
                }
                finally
                {
                    OnPropertyChanged(nameof(AvailableUpdate));
                }
            });
        }

        void OpenFwUpdatesFunc()
        {
            CheckUpdateStatus = "";
            var dialog = new OpenFileDialog { Filter = "Файлы обновлений прошивки|*.ifw" };

            if (dialog.ShowDialog() == true)
            {
                UpdateAvailable = false;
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
                    OnPropertyChanged(nameof(AvailableUpdate));
                }
            }
        }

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


        void UpdateDeviceFunc()
        {
            if (FwLoading)
            {
                CurrentLoader.CancelFillFirmware = true;
                return;
            }

            IModbusChannel channel = _presenter.Channel;
            byte address = _device.DeviceInfo.Address;
            Tasks.RestartTasks();

            Task.Factory.StartNew(() =>
            {
                FwLoading = true;
                CurrentLoader = new FirmwareLoader(address);
                CurrentLoader.LoadedToDevice += Loader_LoadedToDevice;
                CurrentLoader.ShowTaskProgress += CurrentLoader_ShowTaskProgress;
                CurrentLoader.SetMaxTaskProgress += CurrentLoader_SetMaxTaskProgress;
                bool? ret = false;
                try
                {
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
                    LogMessage("Произошла неустранимая ошибка. " + e.Message, Colors.Red);
                }

                CurrentLoader = null;
                FwLoading = false;
                LoadFwBtnEnable = true;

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

        void SaveDownloadedUpdateFunc()
        {
            var saveDlg = new SaveFileDialog();
            saveDlg.FileName = AvailableUpdate.GetFileName();
            saveDlg.AddExtension = true;
            saveDlg.DefaultExt = ".ifw";
            saveDlg.Filter = "|*.ifw";
            saveDlg.OverwritePrompt = true;

            if (saveDlg.ShowDialog() == true)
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

        void CurrentLoader_SetMaxTaskProgress(int maxValue)
        {
            _taskProgressMax = maxValue;
        }

        void CurrentLoader_ShowTaskProgress(int progress)
        {
            CurrentTaskProgress = 100.0 * progress / _taskProgressMax;
        }

        void Loader_LoadedToDevice()
        {
            LoadFwBtnEnable = false;
        }

        #endregion FWUpdates
    }
}
