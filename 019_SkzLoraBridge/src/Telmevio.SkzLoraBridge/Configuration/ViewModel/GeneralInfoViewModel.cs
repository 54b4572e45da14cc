/*
 * Adapts a GeneralInfo record for an editable form. Most properties read straight from the wrapped
 * record. The setters check their input where a check exists, skip values equal to the stored one,
 * write the record, set IsDirty and raise a change notification. Rejected input leaves the record
 * untouched and is stored as a per-property message, which the IDataErrorInfo indexer and Error
 * read back through GetError. The two RS-485 interfaces get nested view models chosen by mode, and
 * the mode setters replace the domain config and its view model together. IsDirty combines this
 * object's own flag with the alarm mask and the nested RS-485 view models.
 */
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SkzLoraBridge.Configuration.Domain;
using Telmevio.SkzLoraBridge.Configuration.Domain.Rs485;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Telmevio.SkzLoraBridge.Configuration.ViewModel
{
    public class GeneralInfoViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// The record that the properties read and write in place. The explicit conversion at the
        /// end hands back this same instance, so edits are visible to anyone who holds it.
        /// </summary>
        private readonly GeneralInfo _generalInfo;
        private readonly DeviceSkzLoraBridgeViewModel _device;
        /// <summary>
        /// Holds the config that the last Rs485Config2Mode change replaced, so switching back to
        /// that mode restores it instead of starting empty. It is null until the first mode change,
        /// and _lastConfig3 does the same for interface 3.
        /// </summary>
        private Rs485Config _lastConfig2 = null;
        private Rs485Config _lastConfig3 = null;

        /// <summary>
        /// Each option table pairs the value stored in GeneralInfo with the caption shown for it.
        /// The setters do not check that a value is one of these keys.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _sendRetryIntervalValues = new KeyValuePair<ushort, string>[]
        {
            new KeyValuePair<ushort, string>( 5, "5 минут" ),
            new KeyValuePair<ushort, string>( 10, "10 минут" ),
            new KeyValuePair<ushort, string>( 20, "20 минут" ),
            new KeyValuePair<ushort, string>( 30, "30 минут" ),
            new KeyValuePair<ushort, string>( 40, "40 минут" ),
            new KeyValuePair<ushort, string>( 60, "1 час" ),
            new KeyValuePair<ushort, string>( 120, "2 часа" )
        };
        private static readonly KeyValuePair<ushort, string>[] _dataCollectingIntervalValues = new KeyValuePair<ushort, string>[]
        {
            new KeyValuePair<ushort, string>( 1, "1 секунда" ),
            new KeyValuePair<ushort, string>( 5, "5 секунд" ),
            new KeyValuePair<ushort, string>( 10, "10 секунд" ),
            new KeyValuePair<ushort, string>( 30, "30 секунд" ),
            new KeyValuePair<ushort, string>( 60, "1 минута" ),
            new KeyValuePair<ushort, string>( 300, "5 минут" ),
            new KeyValuePair<ushort, string>( 600, "10 минут" ),
            new KeyValuePair<ushort, string>( 1200, "20 минут" ),
            new KeyValuePair<ushort, string>( 1800, "30 минут" ),
            new KeyValuePair<ushort, string>( 3600, "1 час" ),
            new KeyValuePair<ushort, string>( 7200, "2 час" ),
            new KeyValuePair<ushort, string>( 10800, "3 часа" )
        };
        private static readonly KeyValuePair<ushort, string>[] _doorControllerTypesValues = new KeyValuePair<ushort, string>[]
        {
            new KeyValuePair<ushort, string>( 0, "Нормально разомкнутый" ),
            new KeyValuePair<ushort, string>( 1, "Нормально замкнутый" )
        };
        private static readonly KeyValuePair<ushort, string>[] _batteryLevelsValues = new KeyValuePair<ushort, string>[]
        {
            new KeyValuePair<ushort, string>( 5, "5%" ),
            new KeyValuePair<ushort, string>( 10, "10%" ),
            new KeyValuePair<ushort, string>( 15, "15%" ),
            new KeyValuePair<ushort, string>( 20, "20%" ),
            new KeyValuePair<ushort, string>( 25, "25%" ),
            new KeyValuePair<ushort, string>( 30, "30%" ),
            new KeyValuePair<ushort, string>( 35, "35%" ),
            new KeyValuePair<ushort, string>( 40, "40%" ),
            new KeyValuePair<ushort, string>( 45, "45%" ),
            new KeyValuePair<ushort, string>( 50, "50%" ),
            new KeyValuePair<ushort, string>( 55, "55%" ),
            new KeyValuePair<ushort, string>( 60, "60%" ),
            new KeyValuePair<ushort, string>( 65, "65%" ),
            new KeyValuePair<ushort, string>( 70, "70%" ),
            new KeyValuePair<ushort, string>( 75, "75%" ),
            new KeyValuePair<ushort, string>( 80, "80%" ),
            new KeyValuePair<ushort, string>( 85, "85%" ),
            new KeyValuePair<ushort, string>( 90, "90%" )
        };

        public KeyValuePair<UInt16, string>[] BatteryLevelsOptions
        {
            get { return _batteryLevelsValues ; }
        }

        public KeyValuePair<UInt16, string>[] SendRetryIntervalOptions
        {
            get { return _sendRetryIntervalValues; }
        }

        public KeyValuePair<UInt16, string>[] DoorControllerTypesOptions
        {
            get { return _doorControllerTypesValues; }
        }

        /// <summary>
        /// Keys are in seconds, so 60 maps to the one-minute caption and 600 to the ten-minute one.
        /// </summary>
        public KeyValuePair<UInt16, string>[] BroadcastScanTimeSecondsOptions { get; } = new KeyValuePair<UInt16, string>[]
        {
            new KeyValuePair<UInt16, string>(60, "1 минута"),
            new KeyValuePair<UInt16, string>(120, "2 минуты"),
            new KeyValuePair<UInt16, string>(180, "3 минуты"),
            new KeyValuePair<UInt16, string>(240, "4 минуты"),
            new KeyValuePair<UInt16, string>(300, "5 минут"),
            new KeyValuePair<UInt16, string>(360, "6 минут"),
            new KeyValuePair<UInt16, string>(420, "7 минут"),
            new KeyValuePair<UInt16, string>(480, "8 минут"),
            new KeyValuePair<UInt16, string>(540, "9 минут"),
            new KeyValuePair<UInt16, string>(600, "10 минут"),
        };

        public KeyValuePair<UInt16, string>[] TxPowerOptions { get; } = new KeyValuePair<UInt16, string>[]
        {
            new KeyValuePair<UInt16, string>(14, "25 мВт (по умолчанию)"),
            new KeyValuePair<UInt16, string>(17, "50 мВт"),
            new KeyValuePair<UInt16, string>(20, "100 мВт"),
        };

        public KeyValuePair<UInt16, string>[] SpreadingFactorOptions { get; } = new KeyValuePair<UInt16, string>[]
        {
            new KeyValuePair<UInt16, string>(6, "6"),
            new KeyValuePair<UInt16, string>(7, "7"),
            new KeyValuePair<UInt16, string>(8, "8"),
            new KeyValuePair<UInt16, string>(9, "9"),
            new KeyValuePair<UInt16, string>(10, "10"),
            new KeyValuePair<UInt16, string>(11, "11 (по умолчанию)"),
            new KeyValuePair<UInt16, string>(12, "12"),
        };

        public KeyValuePair<UInt16, string>[] CodingRateOptions { get; } = new KeyValuePair<UInt16, string>[]
        {
            new KeyValuePair<UInt16, string>( 5, "5" ),
            new KeyValuePair<UInt16, string>( 6, "6" ),
            new KeyValuePair<UInt16, string>( 7, "7" ),
            new KeyValuePair<UInt16, string>( 8, "8 (по умолчанию)" ),
        };

        public KeyValuePair<UInt16, string>[] BandwidthOptions { get; } = new KeyValuePair<UInt16, string>[]
        {
            new KeyValuePair<UInt16, string>( 125, "125кГц  (по умолчанию)" ),
            new KeyValuePair<UInt16, string>( 250, "250кГц" ),
            new KeyValuePair<UInt16, string>( 500, "500кГц" ),
        };

        /// <summary>
        /// Offers only Disabled, Master and Slave. Unknown cannot be picked here, but the mode
        /// setters still exempt it from the duplicate check, as they do Disabled.
        /// </summary>
        public KeyValuePair<Rs485Modes, string>[] Rs485ConfigModeOptions { get; } = new KeyValuePair<Rs485Modes, string>[]
        {
            new KeyValuePair<Rs485Modes, string>( Rs485Modes.Disabled, "Выключен" ),
            new KeyValuePair<Rs485Modes, string>( Rs485Modes.Master, "Режим Master (ведущий)" ),
            new KeyValuePair<Rs485Modes, string>( Rs485Modes.Slave, "Режим Slave (ведомый)" ),
        };

        /// <summary>
        /// generalInfo must not be null. The nested view models for the alarm mask and both RS-485
        /// interfaces are built from it once, here.
        /// </summary>
        public GeneralInfoViewModel(GeneralInfo generalInfo, DeviceSkzLoraBridgeViewModel device)
        {
            _generalInfo = generalInfo ?? throw new ArgumentNullException("generalInfo");
            _device = device;
            AlarmsMask = new AlarmsEnableMaskViewModel(_generalInfo);
            // Re-raises the mask's IsDirty notification as this object's own, so a binding to
            // IsDirty refreshes even when only the mask changed.
            AlarmsMask.PropertyChanged += (sender, args) => { if (args.PropertyName.Equals("IsDirty")) OnPropertyChanged("IsDirty"); };

            // These are null when an interface is in neither Master nor Slave mode, so IsDirty and
            // any bindings must allow for null.
            Rs485Config2 = GetRsConfigViewModel(_generalInfo.Rs485Config2);
            Rs485Config3 = GetRsConfigViewModel(_generalInfo.Rs485Config3);
        }

        /// <summary>
        /// Picks the view model by config.Mode and casts config to the matching subtype. Disabled,
        /// Unknown or any other mode yields null, which callers read as no editable settings.
        /// </summary>
        private Rs485ConfigBaseViewModel GetRsConfigViewModel( Rs485Config config)
        {
            switch (config.Mode)
            {
                case Rs485Modes.Master:
                    return new Rs485Master.Rs485MasterConfigViewModel( config as Rs485MasterConfig );

                case Rs485Modes.Slave:
                    return new Rs485Slave.Rs485SlaveConfigViewModel( config as Rs485SlaveConfig );

                default:
                    return null;
            }
        }

        public String Id
        {
            // The Id is shown as decimal text, and the setter parses it back.
            get { return _generalInfo.Id.ToString(); }
            set
            {
                // Invalid text such as "12a" records an error in ParseIDText and leaves the stored
                // Id as it was. Valid text such as "42" clears the error even when 42 is already
                // stored.
                var tmp = ParseIDText(value);
                if (!tmp.HasValue) return;
                if (_generalInfo.Id == tmp.Value) return;
                _generalInfo.Id = tmp.Value;
                IsDirty = true;
                OnPropertyChanged("Id");
            }
        }

        public ushort DeviceType
        {
            get { return _generalInfo.DeviceType; }
            set
            {
                if (value == _generalInfo.DeviceType) return;
                _generalInfo.DeviceType = value;
                IsDirty = true;
                OnPropertyChanged("DeviceType");
            }
        }

        /// <summary>
        /// Joins the elements of the stored serial number with an empty separator. It is read-only,
        /// so there is no setter and no dirty tracking.
        /// </summary>
        public String SerialNumber { get { return String.Join("", _generalInfo.SerialNumber); } }

        public String GpsLat
        {
            // Pads the integer part to two digits and the fractional part to six, so hi 55 and low
            // 7512 give "55.007512". Low holds the digits after the point rather than a scaled
            // fraction, which is why ParseGpsCoord pads short input on the right.
            get { return String.Format("{0:00}.{1:000000}", _generalInfo.GpsLatHi, _generalInfo.GpsLatLow); }
            set {
                var tmp = ParseGpsCoord(value, "GpsLat");
                if (tmp == null) return;
                // The edit counts as no change only when both halves match. If either half
                // differs, both are written.
                if (_generalInfo.GpsLatHi == tmp.Item1 && _generalInfo.GpsLatLow == tmp.Item2) return;
                _generalInfo.GpsLatHi = tmp.Item1;
                _generalInfo.GpsLatLow = tmp.Item2;
                IsDirty = true;
                OnPropertyChanged("GpsLat");
            }
        }
        public String GpsLong
        {
            get { return String.Format("{0:00}.{1:000000}", _generalInfo.GpsLongHi, _generalInfo.GpsLongLow); }
            set
            {
                var tmp = ParseGpsCoord(value, "GpsLong");
                if (tmp == null) return;
                if (_generalInfo.GpsLongHi == tmp.Item1 && _generalInfo.GpsLongLow == tmp.Item2) return;
                _generalInfo.GpsLongHi = tmp.Item1;
                _generalInfo.GpsLongLow = tmp.Item2;
                IsDirty = true;
                OnPropertyChanged("GpsLong");
            }
        }

        public IPAddress GeneralIpAddress
        {
            get { return _generalInfo.GeneralIpAddress; }
            set
            {
                // A null address is rejected with an error and the stored address is kept. A
                // non-null value clears the error before the equality check, so re-entering the
                // current address still removes an earlier message.
                if (value == null) { SetErrorMsg("Необходимо указать IP-адрес. Пример: \"127.40.117.3\".", "GeneralIpAddress"); return; }
                SetErrorMsg(null, "GeneralIpAddress");
                if (_generalInfo.GeneralIpAddress.Equals(value)) return;
                _generalInfo.GeneralIpAddress = value;
                IsDirty = true;
                OnPropertyChanged("GeneralIpAddress");
            }
        }

        public ushort GeneralTcpPort
        {
            get { return _generalInfo.GeneralTcpPort; }
            set
            {
                // An equal value returns early, so rebinding the same port does not mark the form
                // dirty. Any ushort, including 0, is accepted.
                if (value == _generalInfo.GeneralTcpPort) return;
                _generalInfo.GeneralTcpPort = value;
                IsDirty = true;
                OnPropertyChanged("GeneralTcpPort");
            }
        }

        public IPAddress ReserveIpAddress
        {
            get { return _generalInfo.ReserveIpAddress; }
            set
            {
                if (value == null) { SetErrorMsg("Необходимо указать IP-адрес. Пример: \"127.40.117.3\".", "ReserveIpAddress"); return; }
                SetErrorMsg(null, "ReserveIpAddress");
                if (_generalInfo.ReserveIpAddress.Equals(value)) return;
                _generalInfo.ReserveIpAddress = value;
                IsDirty = true;
                OnPropertyChanged("ReserveIpAddress");
            }
        }

        public ushort ReserveTcpPort
        {
            get { return _generalInfo.ReserveTcpPort; }
            set
            {
                if (value == _generalInfo.ReserveTcpPort) return;
                _generalInfo.ReserveTcpPort = value;
                IsDirty = true;
                OnPropertyChanged("ReserveTcpPort");
            }
        }

        public String GsmApn
        {
            get { return _generalInfo.GsmApn; }
            set
            {
                // Rejects text longer than 30 characters, while exactly 30 is accepted. As in the
                // IP setters, the error is cleared before the equality check.
                if (value.Length > 30) { SetErrorMsg("Длина поля не должна превышать 30 символов", "GsmApn"); return; }
                SetErrorMsg(null, "GsmApn");
                if (value.Equals(_generalInfo.GsmApn)) return;
                _generalInfo.GsmApn = value;
                IsDirty = true;
                OnPropertyChanged("GsmApn");
            }
        }

        public String GsmLogin
        {
            get { return _generalInfo.GsmLogin; }
            set
            {
                // Applies the same 30-character limit as GsmApn.
                if (value.Length > 30) { SetErrorMsg("Длина поля не должна превышать 10 символов", "GsmLogin"); return; }
                SetErrorMsg(null, "GsmLogin");
                if (value.Equals(_generalInfo.GsmLogin)) return;
                _generalInfo.GsmLogin = value;
                IsDirty = true;
                OnPropertyChanged("GsmLogin");
            }
        }

        public String GsmPassword
        {
            get { return _generalInfo.GsmPassword; }
            set
            {
                // Applies the same 30-character limit as GsmApn.
                if (value.Length > 30) { SetErrorMsg("Длина поля не должна превышать 10 символов", "GsmPassword"); return; }
                SetErrorMsg(null, "GsmPassword");
                if (value.Equals(_generalInfo.GsmPassword)) return;
                _generalInfo.GsmPassword = value;
                IsDirty = true;
                OnPropertyChanged("GsmPassword");
            }
        }

        public ushort BroadcastScanTimeSeconds
        {
            get { return _generalInfo.BroadcastScanTimeSeconds; }
            set
            {
                // This setter and the radio setters below only compare and store. The value is not
                // checked against the option tables.
                if (value == _generalInfo.BroadcastScanTimeSeconds) return;
                _generalInfo.BroadcastScanTimeSeconds = value;
                IsDirty = true;
                OnPropertyChanged("BroadcastScanTimeSeconds");
            }
        }

        public ushort SendBroadcastIntervalSeconds
        {
            get { return _generalInfo.SendBroadcastIntervalSeconds; }
            set
            {
                if (value == _generalInfo.SendBroadcastIntervalSeconds) return;
                _generalInfo.SendBroadcastIntervalSeconds = value;
                IsDirty = true;
                OnPropertyChanged("SendBroadcastIntervalSeconds");
            }
        }

        public ushort TransmitPower
        {
            get { return _generalInfo.TransmitPower; }
            set
            {
                if (value == _generalInfo.TransmitPower) return;
                _generalInfo.TransmitPower = value;
                IsDirty = true;
                OnPropertyChanged("TransmitPower");
            }
        }

        public ushort SpreadingFactor
        {
            get { return _generalInfo.SpreadingFactor; }
            set
            {
                if (value == _generalInfo.SpreadingFactor) return;
                _generalInfo.SpreadingFactor = value;
                IsDirty = true;
                OnPropertyChanged("SpreadingFactor");
            }
        }

        public ushort CodingRate
        {
            get { return _generalInfo.CodingRate; }
            set
            {
                if (value == _generalInfo.CodingRate) return;
                _generalInfo.CodingRate = value;
                IsDirty = true;
                OnPropertyChanged("CodingRate");
            }
        }

        public ushort Bandwidth
        {
            get { return _generalInfo.Bandwidth; }
            set
            {
                if (value == _generalInfo.Bandwidth) return;
                _generalInfo.Bandwidth = value;
                IsDirty = true;
                OnPropertyChanged("Bandwidth");
            }
        }

        /// <summary>
        /// The mode setters replace this view model rather than editing it in place. Bindings see
        /// the change through the Rs485Config2 notification those setters raise.
        /// </summary>
        public Rs485ConfigBaseViewModel Rs485Config2 { get; private set; }

        public Rs485ConfigBaseViewModel Rs485Config3 { get; private set; }

        public Rs485Modes Rs485Config2Mode
        {
            get
            {
                return _generalInfo.Rs485Config2.Mode;
            }
            set
            {
                if( value == _generalInfo.Rs485Config2.Mode )
                    return;

                // Master or Slave already held by interface 3 is refused and the stored mode is
                // kept, so through these setters the two interfaces never share either role.
                // Disabled and Unknown may repeat.
                if (value != Rs485Modes.Disabled && value != Rs485Modes.Unknown && value == _generalInfo.Rs485Config3.Mode)
                {
                    SetErrorMsg("Данный режим уже используется для другого интерфейса", "Rs485Config2Mode");
                    return;
                }
                SetErrorMsg(null, "Rs485Config2Mode");

                // Swaps one step at a time: the outgoing config becomes the remembered one, and
                // the previously remembered config is reused only if it has the requested mode.
                // Master with devices, then Slave, remembers the Master config, and going back to
                // Master restores it with its devices. Master, Slave, Disabled, Master ends with a
                // fresh empty Master, because by then only the Slave config is remembered.
                var lastConfig = _lastConfig2;
                _lastConfig2 = _generalInfo.Rs485Config2;
                if (lastConfig != null && lastConfig.Mode == value)
                {
                    _generalInfo.Rs485Config2 = lastConfig;
                    // Builds a new view model over the restored config, which is null when the
                    // restored mode is Disabled.
                    Rs485Config2 = GetRsConfigViewModel(_generalInfo.Rs485Config2);
                }
                else
                {
                    // Fresh configs start with empty lists, and the Slave one is also given 1 as
                    // its first constructor argument. Any other value, Unknown included, stores a
                    // disabled config and drops the nested view model.
                    switch( value )
                    {
                        case Rs485Modes.Master:
                            _generalInfo.Rs485Config2 = new Rs485MasterConfig(new List<Rs485RequestDevice>());
                            Rs485Config2 = new Rs485Master.Rs485MasterConfigViewModel(_generalInfo.Rs485Config2 as Rs485MasterConfig);
                            break;

                        case Rs485Modes.Slave:
                            _generalInfo.Rs485Config2 = new Rs485SlaveConfig(1, new List<Rs485LoraDevice>(), new List<Rs485LoraMessageParam>());
                            Rs485Config2 = new Rs485Slave.Rs485SlaveConfigViewModel(_generalInfo.Rs485Config2 as Rs485SlaveConfig);
                            break;

                        default:
                            _generalInfo.Rs485Config2 = new Rs485DisabledConfig();
                            Rs485Config2 = null;
                            break;
                    }
                }

                // IsDirty is set here because the new nested view model starts clean, so only the
                // base flag records the mode change. The two notifications let bindings re-read
                // both the mode and the nested view model.
                IsDirty = true;
                OnPropertyChanged("Rs485Config2Mode");
                OnPropertyChanged("Rs485Config2");
            }
        }

        public Rs485Modes Rs485Config3Mode
        {
            get
            {
                return _generalInfo.Rs485Config3.Mode;
            }
            set
            {
                if (value == _generalInfo.Rs485Config3.Mode)
                    return;

                if (value != Rs485Modes.Disabled && value != Rs485Modes.Unknown && value == _generalInfo.Rs485Config2.Mode)
                {
                    SetErrorMsg("Данный режим уже используется для другого интерфейса", "Rs485Config3Mode");
                    // Raised on refusal so that a bound selector re-reads the unchanged mode.
                    OnPropertyChanged("Rs485Config3Mode");
                    return;
                }
                SetErrorMsg(null, "Rs485Config3Mode");

                // Uses the same one-step swap as interface 2, with _lastConfig3.
                var lastConfig = _lastConfig3;
                _lastConfig3 = _generalInfo.Rs485Config3;
                if (lastConfig != null && lastConfig.Mode == value)
                {
                    _generalInfo.Rs485Config3 = lastConfig;
                    Rs485Config3 = GetRsConfigViewModel(_generalInfo.Rs485Config3);
                }
                else
                {
                    switch (value)
                    {
                        case Rs485Modes.Master:
                            _generalInfo.Rs485Config3 = new Rs485MasterConfig(new List<Rs485RequestDevice>());
                            Rs485Config3 = new Rs485Master.Rs485MasterConfigViewModel(_generalInfo.Rs485Config3 as Rs485MasterConfig);
                            break;

                        case Rs485Modes.Slave:
                            _generalInfo.Rs485Config3 = new Rs485SlaveConfig(1, new List<Rs485LoraDevice>(), new List<Rs485LoraMessageParam>());
                            Rs485Config3 = new Rs485Slave.Rs485SlaveConfigViewModel(_generalInfo.Rs485Config3 as Rs485SlaveConfig);
                            break;

                        default:
                            _generalInfo.Rs485Config3 = new Rs485DisabledConfig();
                            Rs485Config3 = null;
                            break;
                    }
                }

                IsDirty = true;
                OnPropertyChanged("Rs485Config3Mode");
                OnPropertyChanged("Rs485Config3");
            }
        }

        public AlarmsEnableMaskViewModel AlarmsMask { get; }
        /// <summary>
        /// Only the getter is overridden, so the IsDirty = true assignments in the setters go to
        /// the base flag. Null nested RS-485 view models count as clean. Edits inside a view model
        /// that a mode change discarded are no longer counted, though the mode change itself sets
        /// the base flag.
        /// </summary>
        public override Boolean IsDirty
        {
            get
            {
                return base.IsDirty || 
                    AlarmsMask.IsDirty || 
                    (Rs485Config2?.IsDirty ?? false) || (Rs485Config3?.IsDirty ?? false);
            }
        }

        /// <summary>
        /// Returns the wrapped record itself rather than a copy, so later edits through this view
        /// model still change it. A null view model gives null.
        /// </summary>
        public static explicit operator GeneralInfo(GeneralInfoViewModel generalInfoViewModel)
        {
            return generalInfoViewModel?._generalInfo;
        }

        /// <summary>
        /// Parses with UInt32.TryParse under the current culture. A negative number, or anything
        /// above 4294967295, fails and sets the Id error, while success clears it.
        /// </summary>
        private UInt32? ParseIDText(String text)
        {
            UInt32 id;
            if (!UInt32.TryParse(text, out id))
            {
                SetError("Id", "Неверный формат");
                return null;
            }
            SetError("Id", null);
            return id;
        }

        /// <summary>
        /// Returns the integer part and the fractional digits, or null. Null or blank input returns
        /// null without setting or clearing any error, so an earlier message stays.
        /// </summary>
        private Tuple<SByte,UInt32> ParseGpsCoord(String val, String propertyName)
        {
            if (String.IsNullOrWhiteSpace(val)) return null;
            // Both ',' and '.' act as the decimal separator, and empty pieces are dropped, so
            // "55,75" and "55..75" both split into "55" and "75". Pieces after the second are
            // ignored.
            var split = val.Split(new char[] { ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Only input made entirely of separators, such as ".", reaches this branch.
            if (split.Length == 0) { SetError(propertyName, "Необходимо указать координаты"); return null; }

            Tuple<SByte, UInt32> res;
            SByte hi;
            UInt32 low;
            // Needs at least two pieces, an integer part within the sbyte range -128..127, and
            // digits after the separator. "-0.5" is refused because hi 0 cannot carry the minus
            // sign. The fraction is padded right to six digits, so "55.75" gives low 750000 and
            // reads back as "55.750000". Seven or more digits are kept as given.
            if ( split.Length > 1 && SByte.TryParse(split[0], out hi) && !(hi == 0 && split[0].Trim().StartsWith("-")) && UInt32.TryParse( split[1].PadRight(6, '0'), out low) )
            {
                res = new Tuple<sbyte, uint>(hi, low);
            }
            else
            {
                SetError(propertyName, "Неверный формат");
                return null;
            }
            SetError(propertyName, null);
            return res;
        }

        /// <summary>
        /// The IDataErrorInfo lookup for a single bound property, where null means no error.
        /// </summary>
        public string this[string propertyName] { get { return GetError(propertyName); } }

        /// <summary>
        /// Returns the first message in this fixed order, or null when none is set. The RS-485 mode
        /// errors come last.
        /// </summary>
        public string Error { get
            {
                return
                    GetError("Id") ??
                    GetError("GpsLat") ??
                    GetError("GpsLong") ??
                    GetError("GeneralIpAddress") ??
                    GetError("ReserveIpAddress") ??
                    GetError("GsmApn") ??
                    GetError("GsmLogin") ??
                    GetError("GsmPassword") ??
                    GetError("Rs485Config2Mode") ??
                    GetError("Rs485Config3Mode") ??
                    null;
            }
        }
    }
}
