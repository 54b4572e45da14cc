using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.Mitano432Tm.Configuration.Domain;
using Telmevio.Mitano432Tm.Configuration.View;
using Telmevio.Mitano.Configuration.Updates;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using Key = Telmevio.Mitano432Tm.Configuration.Domain.Key;
using ChannelType = Telmevio.Mitano.Configuration.Service.ChannelType;
using DeviceTypeOption = Telmevio.MitanoKalancha.Configuration.ViewModel.DeviceTypeOption;

namespace Telmevio.Mitano432Tm.Configuration.ViewModel
{
    public class DeviceMITANO432TMViewModel : ViewModelBase
    {
        #region Fields

        public const string GeneralPage = "General";
        public const string ConnectionPropertiesPage = "ConnectionProperties";
        public const string ConnectionConfigurationPage = "ConnectionConfigurations";
        public const string SensorsPage = "Sensors";
        public const string KeysPage = "Keys";
        public const string ArchivePage = "Archive";
        public const string PgmOutPage = "PgmOut";
        public const string CheckForUpdatePage = "CheckForUpdate";
        public const string Rs485ConfigPage = "Rs485ConfigPage";

        private static readonly byte[] _triesCountValues = Enumerable.Range(1, 10).Select(v => (byte)v).ToArray();

        public static readonly byte[] RazdelCountValues = Enumerable.Range(1, 8).Select(v => (byte)v).ToArray();

        private static readonly KeyValuePair<ushort, string>[] _minutesToSwitchToPrimaryChannelValues = new[]
        {
            new KeyValuePair<ushort, string>(5, "5 мин"), 
            new KeyValuePair<ushort, string>(10, "10 мин"), 
            new KeyValuePair<ushort, string>(15, "15 мин"), 
            new KeyValuePair<ushort, string>(20, "20 мин"), 
            new KeyValuePair<ushort, string>(30, "30 мин"), 
            new KeyValuePair<ushort, string>(40, "40 мин"), 
            new KeyValuePair<ushort, string>(50, "50 мин"), 
            new KeyValuePair<ushort, string>(60, "1 час"), 
            new KeyValuePair<ushort, string>(120, "2 часа "), 
            new KeyValuePair<ushort, string>(180, "3 часа"), 
            new KeyValuePair<ushort, string>(240, "4 часа"), 
            new KeyValuePair<ushort, string>(300, "5 часов"), 
            new KeyValuePair<ushort, string>(360, "6 часов "), 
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

        private static readonly KeyValuePair<ushort, string>[] _blockTimeValues = new[]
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

        private static readonly DeviceTypeOption[] _deviceTypesValues = new[]
        {
               new DeviceTypeOption(global::Mitano.Enums.Devices.DevicesTypes.Unknown, "Не выбрано", true, null), //0
               new DeviceTypeOption(global::Mitano.Enums.Devices.DevicesTypes.BolidS2000PP, "Болид С2000-ПП", true, null), //36
               new DeviceTypeOption(global::Mitano.Enums.Devices.DevicesTypes.MITANO850Rs, global::Mitano.Enums.Devices.DeviceTypesHelper.GetDescription(global::Mitano.Enums.Devices.DevicesTypes.MITANO850Rs),true,"Объектовый оконечный прибор (8 зон)"), //8
               new DeviceTypeOption(global::Mitano.Enums.Devices.DevicesTypes.MITANODtr, global::Mitano.Enums.Devices.DeviceTypesHelper.GetDescription(global::Mitano.Enums.Devices.DevicesTypes.MITANODtr),true,"Дублирующий передатчик по каналу GPRS"), //14
               new DeviceTypeOption(global::Mitano.Enums.Devices.DevicesTypes.MitanoKalancha, global::Mitano.Enums.Devices.DeviceTypesHelper.GetDescription(global::Mitano.Enums.Devices.DevicesTypes.MitanoKalancha), false, null), //16
               new DeviceTypeOption(global::Mitano.Enums.Devices.DevicesTypes.MITANO432, global::Mitano.Enums.Devices.DeviceTypesHelper.GetDescription(global::Mitano.Enums.Devices.DevicesTypes.MITANO432), false, null), //4
           };

        private readonly DeviceMITANO432TM _device;
        private readonly IISTOK432TMPresenter _presenter;

        private string _currentPageName;

        #endregion

        public DeviceMITANO432TMViewModel(DeviceMITANO432TM device, IISTOK432TMPresenter presenter)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (presenter == null)
            {
                throw new ArgumentNullException("presenter");
            }

            this._device = device;
            _presenter = presenter;
            _dispatcher = Dispatcher.CurrentDispatcher;

            SetCurrentState(_device.CurrentState);
            SetGeneralInfo(_device.GeneralInfo);
            SetConnectionProperties(_device.ConnectionProperties);
            ConnectionConfigurations = new ConnectionConfigurationViewModel[ConnectionConfiguration.Count];
            SetConnectionConfiguration(_device.ConnectionConfigurations);
            SetSensorConfigurations(_device.Sensors);
            SetKeysOut();
            Archive = new ArchiveItemViewModel[0];
            RsIntegrationConfig = new Rs485IntegrationViewModel(_device.RsDevicesConfigurations);

            TestPgmCommand = new RelayCommand(_ => _presenter.TestPgm());
            SetPgmOut(_device.PgmOut);

            SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, _ => IsDirty);
            SavePageToDeviceCommand = new RelayCommand(SavePageToDeviceProc, _ => IsCurrPageDirty);
            SynchronizeCommand = new RelayCommand(_ => _presenter.SynchronizeTime());
            CheckFwUpdates = new RelayCommand(_ => CheckFirmwareUpdate());
            ShowViewChanges = new RelayCommand(_ => ShowViewChangesWindow());
            OpenFwUpdate = new RelayCommand(_ => OpenFwUpdatesFunc());
            UpdateDevice = new RelayCommand(_ => UpdateDeviceFunc());
            SaveDownloadedUpdate = new RelayCommand(_ => SaveDownloadedUpdateFunc());
            EnterTempPassword = new RelayCommand(x => EnterTempPasswordFunc());
        }

        #region Properties

        public KeyValuePair<ushort, string>[] BlockTimeOptions => _blockTimeValues;
        public DeviceTypeOption[] DeviceTypesOptions => _deviceTypesValues;
        public byte[] oldMacAddr => _device.ConnectionProperties.MacAddr;

        public GeneralInfoViewModel GeneralInfo { get; private set; }
        public CurrentStateViewModel CurrentState { get; private set; }
        public ConnectionPropertiesViewModel ConnectionProperties { get; private set; }
        public ConnectionConfigurationViewModel[] ConnectionConfigurations { get; private set; }
        public SensorsViewModel Sensors { get; private set; }
        public SensorConfigurationViewModel[] SensorConfigurations => Sensors.SensorConfigurations;
        public ObservableCollection<KeyViewModel> Keys { get; private set; }
        public ArchiveItemViewModel[] Archive { get; private set; }
        public PgmOutViewModel PgmOut { get; private set; }
        public Rs485IntegrationViewModel RsIntegrationConfig { get; private set; }

        public ICommand SaveToDeviceCommand { get; private set; }
        public ICommand SavePageToDeviceCommand { get; private set; }
        public ICommand SynchronizeCommand { get; private set; }
        public ICommand TestPgmCommand { get; private set; }
        public ICommand EnterTempPassword { get; }

        private readonly EventCapabilities _eventCapabilities = new EventCapabilities();

        public string Type => (global::Mitano.Enums.Devices.DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type));
        public bool AddressIsUsing { get; set; }
        public string CurrentAddress { get; set; }
        public string NewAddress
        {
            get
            {
                return (!AddressIsUsing) ? _device.NewAddress.ToString() : CurrentAddress;
            }

            set
            {

                byte addr;

                if ((!byte.TryParse(value, out addr)))
                {
                    SetError("NewAddress", "Неверные данные");
                    OnPropertyChanged("NewAddress");
                    return;
                }

                Rs485DeviceConfigurationViewModel NewAddressDevice = RsIntegrationConfig.RsDevicesConfigurations.FirstOrDefault(x => x.AddressRs485 == addr);

                if (!NewAddressDevice.IsThisDevice)
                {
                    if (NewAddressDevice.IsEnable
                        || NewAddressDevice.IsUsing
                        || NewAddressDevice.DeviceNumber != "0"
                        ||
                        NewAddressDevice.Type != global::Mitano.Enums.Devices.DevicesTypes.Unknown)
                    {
                        AddressIsUsing = true;
                        OnPropertyChanged("AddressIsUsing");
                        CurrentAddress = value;
                        return;
                    }
                }
                AddressIsUsing = false;
                OnPropertyChanged("AddressIsUsing");

                if (addr == _device.NewAddress)
                {
                    return;
                }

                Rs485DeviceConfigurationViewModel thisDevice =
                    RsIntegrationConfig.RsDevicesConfigurations.FirstOrDefault(x => x.IsThisDevice);
                thisDevice.AddressRs485 = 0;
                NewAddressDevice.AddressRs485 = _device.NewAddress;
                NewAddressDevice.IsUsing = false;
                _device.NewAddress = addr;
                thisDevice.AddressRs485 = addr;
                IsDirty = true;
                RsIntegrationConfig.Order();

                OnPropertyChanged("NewAddress");
            }
        }
        public string SoftwareRevision => (_device.DeviceInfo.SoftwareVersion.ToString(2));
        public byte[] TriesCountOptions => _triesCountValues;
        public byte[] RazdelCountOptions => RazdelCountValues;
        public KeyValuePair<ushort, string>[] MinutesToSwitchToPrimaryChannelOptions => _minutesToSwitchToPrimaryChannelValues;

        public override bool HasErrors
        {
            get
            {
                return GeneralInfo.HasErrors

                    || ConnectionProperties.HasErrors

                    || ConnectionConfigurations.Any(cc => cc.HasErrors)

                    || SensorConfigurations.Any(cc => cc.HasErrors)

                    || Keys.Any(key => key.HasErrors)

                    || (PgmOut != null && PgmOut.HasErrors)


                    || RsIntegrationConfig.HasErrors;
            }
        }

        #endregion


        public static explicit operator DeviceMITANO432TM(DeviceMITANO432TMViewModel deviceMitanoKalanchaViewModel)
        {
            return deviceMitanoKalanchaViewModel?._device;
        }

        public void Clean()
        {
            foreach (var config in ConnectionConfigurations)
            {
                config.ConnectionType = ConnectionType.NotUsed;
            }
        }



        public void SetGeneralInfo(GeneralInfo generalInfo)
        {
            if (generalInfo == null)
            {
                throw new ArgumentNullException("generalInfo");
            }

            if (generalInfo == (GeneralInfo)GeneralInfo)
            {
                return;
            }

            _device.GeneralInfo = generalInfo;
            GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);
            OnPropertyChanged("GeneralInfo");
        }

        public void SetCurrentState(CurrentState currentState)
        {
            if (currentState == null)
            {
                throw new ArgumentNullException("currentState");
            }

            if (currentState == (CurrentState)CurrentState)
            {
                return;
            }

            _device.CurrentState = currentState;
            CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);
            OnPropertyChanged("CurrentState");
        }

        public void SetConnectionProperties(ConnectionProperties connectionProperties)
        {
            if (connectionProperties == null)
            {
                throw new ArgumentNullException("connectionProperties");
            }

            if (connectionProperties == (ConnectionProperties)ConnectionProperties)
            {
                return;
            }

            _device.ConnectionProperties = connectionProperties;
            if (ConnectionProperties != null)
            {
                ConnectionProperties.PropertyChanged -= ConnectionPropertiesPropertyChanged;
            }
            ConnectionProperties = new ConnectionPropertiesViewModel(_device.ConnectionProperties);
            ConnectionProperties.PropertyChanged += ConnectionPropertiesPropertyChanged;
            OnPropertyChanged(ConnectionPropertiesPage);
        }

        public void SetConnectionConfiguration(ConnectionConfiguration[] connectionConfiguration)
        {
            if (connectionConfiguration == null)
            {
                throw new ArgumentNullException("connectionConfiguration");
            }
            
            _device.ConnectionConfigurations = connectionConfiguration;
            for (int i = 0; i < ConnectionConfiguration.Count; i++)
            {
                ConnectionConfigurations[i] =
                    new ConnectionConfigurationViewModel(_device.ConnectionConfigurations[i], i, this);
            }

            OnPropertyChanged(ConnectionConfigurationPage);
        }

        public void SetSensorConfigurations(Sensors sensors)
        {
            if (sensors == null)
            {
                throw new ArgumentNullException("sensors");
            }

            _device.Sensors = sensors;
            Sensors = new SensorsViewModel(sensors);
            OnPropertyChanged("Sensors");
            OnPropertyChanged("SensorConfigurations");
        }

        public void SetSensorValues(ushort[] values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            if (values.Length != SensorConfiguration.Count)
            {
                throw new ArgumentOutOfRangeException("values");
            }

            foreach (var pair in values.Select((v, i) => new { Value = v, Index = i }))
            {
                SensorConfigurations[pair.Index].Value = pair.Value;
            }
        }

        public void SetKeys(Key[] keys)
        {
            if (keys == null)
            {
                throw new ArgumentNullException("keys");
            }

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

        public void UpdateConnectionTypeOptionsBindTarget()
        {
            foreach (var config in ConnectionConfigurations)
            {
                config.UpdateConnectionTypeOptionsBindingTarget();
            }
        }

        public void NotifyKeysChanged()
        {
            foreach (var key in Keys)
            {
                key.NotifyAllChanged();
            }
        }

        public void SetArchiveAndNotify(IEnumerable<ArchiveItem> items)
        {
            ArchiveItem[] allItems = items.ToArray();
            IEnumerable<ArchiveItem> union = allItems.Where(i => i.Index > _device.LastRecordIndex).Union(allItems.Where(i => i.Index <= _device.LastRecordIndex));
            Archive = union.Reverse().Select((item, ix) => new ArchiveItemViewModel(item, ix + 1)).ToArray();
            OnPropertyChanged(ArchivePage);
        }

        public void ScanKey(int index)
        {
            _presenter.ScanKey(index);
        }

        public void DeleteKey(int index)
        {
            _presenter.DeleteKey(index);
            UpdateEventCapsRazdels();
            SetKeysOut();
        }

        public void SetKeysOut()
        {
            if (Keys == null)
            {
                Keys = new ObservableCollection<KeyViewModel>();
            }

            for (int i = 0; i < Key.Count; i++)
            {
                if (Keys.Count < Key.Count) Keys.Add(new KeyViewModel(_device.Keys[i], i, this, _presenter, _eventCapabilities));

                if (_device.Keys[i].Functions == KeyFunctions.NotUsed)
                {
                    Keys[i].RazdelsEnabled = false;
                    if (_device.Keys[i].Id.Max() == 0
                        || _device.Keys[i].Id.Min() == 255)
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
                    Keys[i].RazdelsEnabled = true;
                }
            }
            OnPropertyChanged(KeysPage);
            NotifyKeysChanged();
        }

        public void SetPgmOut(PgmOut pgmOut)
        {
            if (pgmOut == null)
            {
                throw new ArgumentNullException("pgmOut");
            }

            if ((object)pgmOut == (object)(PgmOut)PgmOut)
            {
                return;
            }

            _device.PgmOut = pgmOut;
            PgmOut = new PgmOutViewModel(pgmOut, _eventCapabilities, TestPgmCommand);
            OnPropertyChanged(PgmOutPage);
        }

        public void SetRs485Config(IEnumerable<Rs485DeviceConfiguration> devConfig)
        {
            List<Rs485DeviceConfiguration> config = devConfig.ToList();

            if (config.Count( d => d.IsThisDevice) == 0)
            {
                config.Insert(0, new Rs485DeviceConfiguration(_device.DeviceInfo.Address,true,_device.DeviceInfo.Type,_device.GeneralInfo.Number,true)); // конфиг не прочинался, свой добавляем сами
            }

            Rs485DeviceConfiguration[] configArray = config.ToArray();

            _device.RsDevicesConfigurations = configArray.ToList();
            RsIntegrationConfig.SetConfig(configArray);
            OnPropertyChanged("RsIntegrationConfig");
        }

        public void UpdateEventCapsDependencies()
        {
            _eventCapabilities.Zone1Enabled = SensorConfigurations[0].IsMonitored;
            _eventCapabilities.Zone2Enabled = SensorConfigurations[1].IsMonitored;
            _eventCapabilities.Zone3Enabled = SensorConfigurations[2].IsMonitored;
            _eventCapabilities.Zone4Enabled = SensorConfigurations[3].IsMonitored;

            _eventCapabilities.TamperOpenedEnabled = GeneralInfo.IsCaseOpeningControled;
            _eventCapabilities.Power220FailedEnabled = GeneralInfo.IsSupplyPresenceControled;
            _eventCapabilities.BatteryDischargedEnabled = GeneralInfo.IsSupplyVoltageControled;
            _eventCapabilities.RrtArrivalEnabled = Keys.Any(k => k.Functions == (byte)KeyFunctions.RapidResponseTeamComing);
            _eventCapabilities.ForcedDisarmEnabled = Keys.Any(k => k.Functions == (byte)KeyFunctions.DisarmUnderPressure);
            _eventCapabilities.ArmedEnabled = Keys.Any(k => k.Functions == (byte)KeyFunctions.Arm || k.Functions == (byte)KeyFunctions.ArmAndDisarm);
            _eventCapabilities.DisarmedEnabled = Keys.Any(k => k.Functions == (byte)KeyFunctions.Disarm || k.Functions == (byte)KeyFunctions.ArmAndDisarm);

            PgmOut.UpdateValue();
            OnPropertyChanged(PgmOutPage);
        }

        public void UpdateEventCapsRazdels()
        {
            _eventCapabilities.Razdel1Enabled = false;
            _eventCapabilities.Razdel2Enabled = false;
            _eventCapabilities.Razdel3Enabled = false;
            _eventCapabilities.Razdel4Enabled = false;

            for (byte s = 0; s < SensorConfiguration.Count; s++)
            {
                try
                {
                    if (SensorConfigurations[s].Razdel == RazdelType.First)
                    {
                        _eventCapabilities.Razdel1Enabled = true;
                    }
                    if (SensorConfigurations[s].Razdel == RazdelType.RazdelName2)
                    {
                        _eventCapabilities.Razdel2Enabled = true;
                    }
                    if (SensorConfigurations[s].Razdel == RazdelType.RazdelName3)
                    {
                        _eventCapabilities.Razdel3Enabled = true;
                    }
                    if (SensorConfigurations[s].Razdel == RazdelType.RazdelName4)
                    {
                        _eventCapabilities.Razdel4Enabled = true;
                    }
                }
                catch (Exception e) { System.Windows.MessageBox.Show("Ошибка" + e); }
            }

            SetKeysOut();
            OnPropertyChanged(KeysPage);
        }

        public void SetPgmOutValue(bool closed)
        {
            _device.PgmOut.Value = closed;
            PgmOut.UpdateValue();
        }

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
            else if (propertyName.StartsWith(PgmOutPage))
            {
                page = PgmOutPage;
                propertyName = GetPropertyAfterPage(propertyName, PgmOutPage);
            }
            else if (propertyName.StartsWith(Rs485ConfigPage))
            {
                page = Rs485ConfigPage;
                propertyName = GetPropertyAfterPage(propertyName, Rs485ConfigPage);
            }
            else if (propertyName.IndexOf('.') != -1)
            {
                throw new ArgumentException("Не найдена указанная страница.", "propertyName");
            }

            if (page == null)
            {
                return base.GetError(propertyName);
            }

            switch (page)
            {
                case GeneralPage:
                    return propertyName != null
                               ? GeneralInfo.GetError(propertyName)
                               : GeneralInfo.Error;
                case ConnectionPropertiesPage:
                    return propertyName != null
                               ? ConnectionProperties.GetError(propertyName)
                               : ConnectionProperties.Error;
                case ConnectionConfigurationPage:
                    string[] errs0 = propertyName == null
                                         ? ConnectionConfigurations.Select(cc => cc.Error).ToArray()
                                         : ConnectionConfigurations.Select(cc => cc.GetError(propertyName)).ToArray();
                    if (errs0.Length == 0)
                    {
                        return null;
                    }

                    return errs0[0];
                case KeysPage:
                    string[] errs2 = propertyName == null
                                         ? Keys.Select(key => key.Error).ToArray()
                                         : Keys.Select(key => key.GetError(propertyName)).ToArray();
                    if (errs2.Length == 0)
                    {
                        return null;
                    }

                    return errs2[0];
                case PgmOutPage:
                    return (propertyName != null
                        ? PgmOut.GetError(propertyName)
                        : PgmOut.Error);
                case CheckForUpdatePage:
                    return null;
                case Rs485ConfigPage:
                    return (propertyName != null
                            ? RsIntegrationConfig.GetError(propertyName)
                            : RsIntegrationConfig.Error);
                default:
                    throw new ArgumentException("Неизвестная страница.", "propertyName");
            }
        }

        public override bool IsDirty
        {
            get
            {
                return base.IsDirty
                    || GeneralInfo.IsDirty
                    || ConnectionProperties.IsDirty
                    || ConnectionConfigurations.Any(cc => cc.IsDirty)
                    || SensorConfigurations.Any(sc => sc.IsDirty)
                    || Keys.Any(key => key.IsDirty)
                    || (PgmOut != null && PgmOut.IsDirty)
                    || RsIntegrationConfig.IsDirty;
            }

            set
            {
                base.IsDirty = value;
            }
        }

        public void SetCurrentPage(string pageName)
        {
            if (pageName != GeneralPage
                && pageName != ConnectionPropertiesPage
                && pageName != ConnectionConfigurationPage
                && pageName != SensorsPage
                && pageName != KeysPage
                && pageName != ArchivePage
                && pageName != PgmOutPage
                && pageName != CheckForUpdatePage
                && pageName != Rs485ConfigPage)
            {
                throw new ArgumentException("Неверное значение.", "pageName");
            }

            _currentPageName = pageName;
            OnPropertyChanged("SavePageToDeviceCommand");
        }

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
                        return SensorConfigurations.Any(sc => sc.IsDirty);
                    case KeysPage:
                        return Keys.Any(key => key.IsDirty);
                    case ArchivePage:
                        return false;
                    case PgmOutPage:
                        return PgmOut != null && PgmOut.IsDirty;
                    case Rs485ConfigPage:
                        return RsIntegrationConfig.IsDirty;
                    case CheckForUpdatePage:
                        return (false);
                    default:
                        throw new InvalidOperationException("Неизвестная страница");
                }
            }
        }

        private void ConnectionPropertiesPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case("UseSim1"):
                case ("UseSim2"):
                 case("UsePrimaryServer"):
                case("UseBackupServer"):
                case("UsePrimaryCsd"):
                case("UseBackupCsd"):
                case("UseEthernet"):
                    foreach (var config in ConnectionConfigurations)
                {
                    config.UpdateConnectionTypeBindingTarget();
                }

                    break;
            }
        }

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

        private void SaveToDeviceProc(object arg)
        {
            bool queryReconnect = false;

            if (ConnectionProperties.IsDirty
                || ConnectionConfigurations.Any(x => x.IsDirty)
                || GeneralInfo.DeviceIdOrNumChanged)
            {
                queryReconnect = true;
                if (!_presenter.QueryDeviceDisconnectedWhenSave())
                {
                    return;
                }
            }

            if (!_presenter.SaveToDevice(!queryReconnect))
            {
                return;
            }

            if (queryReconnect)
            {
                _presenter.Disconnect(new CloseViewException());
            }

            IsDirty = false;
            GeneralInfo.IsDirty = false;
            ConnectionProperties.IsDirty = false;

            foreach (var c in ConnectionConfigurations)
            {
                c.IsDirty = false;
            }

            foreach (var s in SensorConfigurations)
            {
                s.IsDirty = false;
            }

            foreach (var k in Keys)
            {
                k.IsDirty = false;
            }

            if (PgmOut != null)
            {
                PgmOut.IsDirty = false;
            }

            RsIntegrationConfig.IsDirty = false;
        }

        private void SavePageToDeviceProc(object arg)
        {
            bool queryReconnect = false;
            switch (_currentPageName)
            {
                case GeneralPage:
                    if (GeneralInfo.DeviceIdOrNumChanged && _presenter.Channel.ChannelType == ChannelType.Com)
                    {
                        queryReconnect = true;
                        if (!_presenter.QueryDeviceDisconnectedWhenSave())
                        {
                            return;
                        }
                    }
                    if (!_presenter.SaveGeneralInfoToDevice(_presenter.Channel.ChannelType == ChannelType.Com && !RsIntegrationConfig.IsDirty))
                    {
                        return;
                    }

                    IsDirty = false;
                    GeneralInfo.IsDirty = false;
                    GeneralInfo.DeviceIdOrNumChanged = false;

                    if (RsIntegrationConfig.IsDirty && _presenter.Channel.ChannelType == ChannelType.Com)
                    {
                        queryReconnect = true;
                    }

                    if (RsIntegrationConfig.IsDirty && !_presenter.SaveRs485ToDevice())
                    {
                        return;
                    }
                    RsIntegrationConfig.IsDirty = false;
                    if (queryReconnect)
                    {
                        _presenter.Disconnect(new CloseViewException());
                    }
                    break;
                case ConnectionPropertiesPage:
                case ConnectionConfigurationPage:
                    if (ConnectionProperties.IsDirty
                        || ConnectionConfigurations.Any(x => x.IsDirty))
                    {
                        if (_presenter.Channel.ChannelType == ChannelType.Com)
                        {
                            queryReconnect = true;
                            if (!_presenter.QueryDeviceDisconnectedWhenSave())
                            {
                                return;
                            }
                        }
                    }

                    if (_currentPageName == "ConnectionConfigurations")
                    {
                        if (!_presenter.SaveConnectionConfigurationToDevice(false))
                        {
                            return;
                        }

                        foreach (var c in ConnectionConfigurations)
                        {
                            c.IsDirty = false;
                        }
                    }

                    if (!_presenter.SaveConnectionPropertiesToDevice(_presenter.Channel.ChannelType == ChannelType.Com))
                    {
                        return;
                    }

                    ConnectionProperties.IsDirty = false;

                    if (queryReconnect)
                    {
                        _presenter.Disconnect(new CloseViewException());
                    }
                    break;
                case SensorsPage:
                    if (!_presenter.SaveSensorsToDevice())
                    {
                        return;
                    }

                    foreach (SensorConfigurationViewModel s in SensorConfigurations)
                    {
                        s.IsDirty = false;
                    }
                    break;
                case KeysPage:
                    if (!_presenter.SaveKeysToDevice())
                    {
                        return;
                    }

                    foreach (var k in Keys)
                    {
                        k.IsDirty = false;
                    }
                    break;
                case PgmOutPage:
                    if (PgmOut != null && _presenter.SavePgmOutToDevice(true))
                    {
                        PgmOut.IsDirty = false;
                    }
                    break;
                case Rs485ConfigPage:
                    if ((RsIntegrationConfig != null) && _presenter.SaveRs485ToDevice())
                    {
                        queryReconnect = RsIntegrationConfig.IsDirty && _presenter.Channel.ChannelType == ChannelType.Com;
                        RsIntegrationConfig.IsDirty = false;
                        if (queryReconnect)
                        {
                            _presenter.Disconnect(new CloseViewException());
                        }
                    }
                    break;
                default:
                    throw new InvalidOperationException("Неизвестная страница");
            }
        }

        #region Состояния устройства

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

        #endregion


        #region FwUpdates

        public ICommand CheckFwUpdates { get; private set; }
        public ICommand ShowViewChanges { get; private set; }
        public ICommand OpenFwUpdate { get; private set; }
        public ICommand UpdateDevice { get; private set; }
        public ICommand SaveDownloadedUpdate { get; private set; }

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

        public bool UpdateAvailable
        {
            get
            {
                return (_updateAvailable);
            }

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

        private string _checkUpdateStatus = "";

        public string CheckUpdateStatus
        {
            get
            {
                return (_checkUpdateStatus);
            }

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

        public bool CheckUpdateStatusVisible
        {
            get
            {
                return (CheckUpdateStatus.Length > 0);
            }
        }

        public bool CheckUpdateError
        {
            get
            {
                return (_checkUpdateError);
            }

            set
            {
                _checkUpdateError = value;
                OnPropertyChanged("CheckUpdateError");
            }
        }

        public bool FwLoading
        {
            get
            {
                return (_fwLoading);
            }

            set
            {
                _fwLoading = value;
                OnPropertyChanged("FwLoading");
            } 
        }

        public bool LoadFwBtnEnable
        {
            get
            {
                return (_loadFwBtnEnable);
            }

            set
            {
                _loadFwBtnEnable = value;
                OnPropertyChanged("LoadFwBtnEnable");
            }
        }

        public double CurrentTaskProgress
        {
            get
            {
                return (_currTaskProgress);
            }

            set
            {
                _currTaskProgress = value;
                OnPropertyChanged("CurrentTaskProgress");
            }
        }

        public double TaskProgressMax
        {
            get
            {
                return (_taskProgressMax);
            }

            set
            {
                _taskProgressMax = value;
                OnPropertyChanged("TaskProgressMax");
            }
        }

        bool _fwUpdatesChecking;
        bool _updateAvailable;
        bool _checkUpdateError;
        bool _fwLoading;
        bool _loadFwBtnEnable;
        double _currTaskProgress;
        double _taskProgressMax = 100.0;

        readonly Dispatcher _dispatcher;

        private Telmevio.Mitano.Configuration.Updates.FirmwareLoader CurrentLoader { get; set; }
        private FirmwareUpdate _availableUpdate;
        public FirmwareUpdate AvailableUpdate { 
            get
            {
                return (_availableUpdate);
            }

            private set
            {
                _availableUpdate = value;
                OnPropertyChanged("AvailableUpdate");
            }
        }

        private List<FwChange> _changes;

        public List<FwChange> Changes
        {
            get
            {
                return (_changes);
            }
            private set
            {
                _changes = value;
                OnPropertyChanged("Changes");
            }
        }

        private TasksViewModel _tasks = new TasksViewModel(new TaskObject[] { 
            new TaskObject("Буферизация прошивки"), 
            new TaskObject("Проверка целостности прошивки"), 
            new TaskObject("Копирование страниц во Flash память контроллера") 
        });

        public TasksViewModel Tasks
        {
            get
            {
                return (_tasks);
            }

            set
            {
                _tasks = value;
            }
        }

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
                    string devType = ((int)_device.DeviceInfo.Type).ToString();

                    string updateServerUrl = string.Format(Telmevio.Mitano.Configuration.Updates.UpdateServer.Address(@"http://updates.firmware.example/index.php?device_type=") + devType);

                    WebClient wc = new WebClient();
                    byte[] wcControlFile;

                    try
                    {
                        wcControlFile = wc.DownloadData(updateServerUrl);
                    }
                    catch (Exception)
                    {
                        LogMessage("Ошибка при проверке обновлений. Проверьте подключение к интернету. ", Colors.Red);
                        SetUpdateStatus("Ошибка при проверке обновлений. Проверьте подключение к интернету.", true);
                        FwUpdatesChecking = false;
                        return;
                    }

                    List<FirmwareUpdate> availUpdates = new List<FirmwareUpdate>();
                    try
                    {
                    XmlReader reader = XmlReader.Create(new MemoryStream(wcControlFile));
                    while (!reader.EOF)
                    {
                        if (reader.Name == "device")
                        {
                            string dev;

                            try
                            {
                                dev = reader.GetAttribute("name");
                            }
                            catch (Exception)
                            {
                                reader.Read();
                                continue;
                            }
                            reader.Read();
                            while (reader.Name == "update")
                            {
                                FirmwareUpdate update = new FirmwareUpdate();
                                update.DeviceName = dev;

                                try
                                {
                                    update.Version = Version.Parse(reader.GetAttribute("version"));
                                    update.Path = reader.GetAttribute("path");
                                    availUpdates.Add(update);
                                }
                                catch (Exception)
                                {
                                }

                                reader.Read();                                
                            }
                            continue;
                        }

                        reader.Read();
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
                        availUpdates.Sort();
                        FirmwareUpdate lastUpdate = availUpdates.LastOrDefault();

                        if (lastUpdate != null && lastUpdate.FwVersion > _device.DeviceInfo.SoftwareVersion)
                        {
                            UpdateAvailable = false;
                            string mess = "Найдено обновление " + global::Mitano.Enums.Devices.DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type) + " v." + lastUpdate.Version?.ToString();
                            LogMessage(mess);
                            SetUpdateStatus(mess, false);
                            string FwUpdDirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmaweUpdates",
                                global::Mitano.Enums.Devices.DeviceTypesHelper.GetDescription(_device.DeviceInfo.Type));

                            Directory.CreateDirectory(FwUpdDirPath);
                            string localFile = Path.Combine(FwUpdDirPath, lastUpdate.GetFileName());
                            LogMessage("Загрузка....");

                            try
                            {
                                wc.DownloadFile(lastUpdate.Path, localFile);
                            }
                            catch (Exception exception)
                            {
                                LogMessage("Ошибка при загрузке обновлений. " + exception.Message, Colors.Red);
                                FwUpdatesChecking = false;
                                return;
                            }

                            AvailableUpdate = new FirmwareUpdate();
                            lastUpdate.LocalPath = localFile;
                            lastUpdate.Downloaded = true;
                            AvailableUpdate = lastUpdate;
                            byte[] fwData = File.ReadAllBytes(localFile);

                            AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(fwData));
                            AvailableUpdate.ReadOptions();

                            Changes = new List<FwChange>();

                            XmlNodeList ldevice = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                            int chNumber = 1;
                            try
                            {
                                foreach (XmlNode node in ldevice)
                                {
                                    FwChange change = new FwChange();
                                    try
                                    {
                                        change.Name = node.Attributes.GetNamedItem("Name").Value;
                                        change.Description = node.FirstChild.InnerText;
                                        change.Num = chNumber++;
                                        Changes.Add(change);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }
                            
                            OnPropertyChanged("Changes");
                            LogMessage("Загрузка успешно завершена");
                            UpdateAvailable = (true);
                            return;
                        }
                        else
                        {
                            LogMessage("Обновлений не найдено", Colors.Blue);
                            SetUpdateStatus("Обновлений не найдено", false);
                            return;
                        }
                    }                    
                    catch (Exception ex)
                    {
                        LogMessage("Произошла ошибка. " + ex.Message);
                        throw;
                    }
                    finally
                    {
                        FwUpdatesChecking = false;
                        OnPropertyChanged("AvailableUpdate");
                    }
                });
        }

        private void OpenFwUpdatesFunc()
        {
            SetUpdateStatus("", false);
             
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Файлы обновлений прошивки|*.ifw";

            if (dlg.ShowDialog() == true)
            {
                UpdateAvailable = false;
                FwUpdatesChecking = (true);
                AvailableUpdate = null;
                Tasks.RestartTasks();
                CurrentTaskProgress = 0;
                LogMessage("Чтение файла обновлений " + dlg.FileName);

                try
                {
                    AvailableUpdate = new FirmwareUpdate();
                    AvailableUpdate.LocalPath = dlg.FileName;
                    byte[] fwData = File.ReadAllBytes(AvailableUpdate.LocalPath);

                    AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(fwData));
                    AvailableUpdate.ReadOptions();

                    Changes = new List<FwChange>();

                    XmlNodeList ldevice = AvailableUpdate.XmlData.GetElementsByTagName("Change");
                    
                    int chNumber = 1;
                    foreach (XmlNode node in ldevice)
                    {
                        FwChange change = new FwChange();

                        try
                        {
                            change.Name = node.Attributes.GetNamedItem("Name").Value;
                            change.Description = node.FirstChild.InnerText;
                            change.Num = chNumber++;
                            Changes.Add(change);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    OnPropertyChanged("Changes");
                    LogMessage("Чтение файла обновлений успешно завершено");
                    UpdateAvailable = (true);
                }
                catch (Exception ex)
                {
                    LogMessage("Произошла ошибка. " + ex.Message);
                }
                finally
                {
                    FwUpdatesChecking = (false);
                    OnPropertyChanged("AvailableUpdate");
                }
            }
        }

        private void ShowViewChangesWindow()
        {
            List<FwChange> result = new List<FwChange>();
            XmlNodeList changes = AvailableUpdate.XmlData.GetElementsByTagName("Change");
            
            int chNumber = 1;
            foreach (XmlNode node in changes)
            {
                FwChange change = new FwChange();

                try
                {
                    change.Name = node.Attributes.GetNamedItem("Name").Value;
                    change.Description = node.FirstChild.InnerText;
                    change.Num = chNumber++;
                    result.Add(change);
                }
                catch (Exception)
                {
                }
            }
            ChangesAddWindow.Show(result);
        }

        private void UpdateDeviceFunc()
        {
            if (FwLoading)
            {
                CurrentLoader.CancelFillFirmware = true;                
                return;
            }

            var channel = _presenter.Channel;
            byte devAddress = _device.DeviceInfo.Address;

            Tasks.RestartTasks();
            ((MITANO432TMPresenter)_presenter).StopSendKeepAlive();

            Task.Factory.StartNew(() =>
                {
                    FwLoading = true;

                    CurrentLoader = new FirmwareLoader(devAddress);
                    CurrentLoader.LoadedToDevice += Loader_LoadedToDevice;
                    CurrentLoader.ShowTaskProgress += CurrentLoader_ShowTaskProgress;
                    CurrentLoader.SetMaxTaskProgress += CurrentLoader_SetMaxTaskProgress;

                    bool? result = false;

                    try
                    {
                        result = CurrentLoader.FillFirmware(AvailableUpdate, channel, Tasks, LogMessage,
                            (string str) =>
                            {
                                System.Windows.MessageBox.Show(str, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                                return;
                            }, false);
                    }
                    catch (Exception ex)
                    {
                        LogMessage(string.Format("Произошла неустранимая ошибка. {0}", ex.Message), Colors.Red);
                        ((MITANO432TMPresenter)_presenter).StartSendKeepAlive();
                        FwLoading = false;
                        LoadFwBtnEnable = true;
                        CurrentLoader = null;
                        return;
                    }

                    CurrentLoader = null;
                    FwLoading = false;
                    LoadFwBtnEnable = true;

                    if (result != null)
                    {
                        if (result.GetValueOrDefault())
                        {
                            _dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                (Action)(() => _presenter.DeviceHost.Disconnect(
                                    _device.DeviceInfo, channel, new RestartDeviceException())));
                        }
                        else
                        {
                            ((MITANO432TMPresenter)_presenter).StartSendKeepAlive();
                        }
                    }
                    else
                    {
                        _dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                (Action)(() => _presenter.DeviceHost.Disconnect(
                                    _device.DeviceInfo, channel, new CloseViewException())));
                    }
                });
        }

        private void SaveDownloadedUpdateFunc()
        {
            System.Windows.Forms.SaveFileDialog saveDlg = new System.Windows.Forms.SaveFileDialog();
            saveDlg.FileName = AvailableUpdate.GetFileName();
            saveDlg.AddExtension = true;
            saveDlg.DefaultExt = ".ifw";
            saveDlg.Filter = "|" + "*.ifw";
            saveDlg.OverwritePrompt = true;

            if (saveDlg.ShowDialog() == DialogResult.OK)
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
                        WebClient wc = new WebClient();
                        try
                        {
                            wc.DownloadFile(AvailableUpdate.Path, saveDlg.FileName);
                        }
                        catch (Exception e)
                        {
                            LogMessage("Ошибка при загрузке файла. " + e.Message, Colors.Red);
                            return;
                        }
                    }
                    LogMessage("Сохранение успешно завершено");
                });
            }
        }

        private void EnterTempPasswordFunc()
        {
            var tempPassword = _presenter.QueryTempPassword();
            if (tempPassword != 0)
            {
                tempPassword |= 0x80000000;
                _presenter.WriteTempPassword(tempPassword);
            }
        }

        #endregion

        private void LogMessage(string message)
        {
            var curentDispatcher = Dispatcher.CurrentDispatcher;

            if (curentDispatcher != _dispatcher)
            {
                curentDispatcher = _dispatcher;
            }

            curentDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => _presenter.DeviceHost.Host.LogMessage(message)));
        }

        private void LogMessage(string message, Color color)
        {
            var currentDispatcher = Dispatcher.CurrentDispatcher;

            if (currentDispatcher != _dispatcher)
            {
                currentDispatcher = _dispatcher;
            }

            currentDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => _presenter.DeviceHost.Host.LogMessage(message, color)));
        }

        private void SetUpdateStatus(string status, bool error)
        {
            CheckUpdateStatus = status;
            CheckUpdateError = error;
        }

        private void CurrentLoader_SetMaxTaskProgress(int maxValue)
        {
            TaskProgressMax = maxValue;
        }

        private void CurrentLoader_ShowTaskProgress(int progress)
        {
            CurrentTaskProgress = ((double)progress / TaskProgressMax) * 100;
        }

        private void Loader_LoadedToDevice()
        {
            LoadFwBtnEnable = false;
        }
    }
}
