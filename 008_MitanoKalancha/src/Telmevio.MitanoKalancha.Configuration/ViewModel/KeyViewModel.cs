/*
 * Wraps a Key domain object for data binding: each setter writes straight into the key, marks the
 * view model dirty and raises change notifications only when the value really changes. Razdel
 * enabled and visible flags combine the device's event capabilities with the key's own
 * RazdelsEnabled flag. The commands do no work themselves; they pass the key's Index to the
 * presenter or parent view model. ID text is parsed from hex and validated, with the error
 * reported through IDataErrorInfo for IdText alone.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.MitanoKalancha.Configuration.Domain;
using Telmevio.MitanoKalancha.Configuration.View;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    public class KeyViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Every property reads and writes this instance directly, and the explicit cast hands back
        /// the same object, so edits made here are seen by whoever holds the Key.
        /// </summary>
        private readonly Key _key;

        private readonly DeviceMitanoKalanchaViewModel _parent;
        private readonly IMitanoKalanchaPresenter _presenter;

        private readonly IEventCapabilities _eventCaps;

        public KeyViewModel(Key key, int index, DeviceMitanoKalanchaViewModel parent, IMitanoKalanchaPresenter presenter, IEventCapabilities eventCaps)
        {
            _key = key ?? throw new ArgumentNullException(nameof(key));

            Index = index;

            _parent = parent ?? throw new ArgumentNullException(nameof(parent));
            _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));

            _eventCaps = eventCaps ?? throw new ArgumentNullException(nameof(eventCaps));

            // Index is get-only, so each command always acts on the position fixed at
            // construction.
            ChangeIdCommand = new RelayCommand(_ => _presenter.EditKeyId(Index));
            ScanCommand = new RelayCommand(_ => _parent.ScanKey(Index));
            DeleteCommand = new RelayCommand(_ => _parent.DeleteKey(Index));
        }

        /// <summary>
        /// Raises PropertyChanged only on a real change, so repeated edits that set it true again
        /// produce no extra event.
        /// </summary>
        public override bool IsDirty
        {
            get => base.IsDirty;
            set
            {
                if (value == base.IsDirty) return;
                base.IsDirty = value;
                OnPropertyChanged(nameof(IsDirty));
            }
        }

        public int Index { get; }

        /// <summary>
        /// One-based number for display: Index 0 shows "1".
        /// </summary>
        public string IndexText => (Index + 1).ToString();

        public string IdText
        {
            // BitConverter.ToString writes uppercase hex pairs joined by dashes, e.g. bytes 0x01,
            // 0xAB give "01-AB". If the setter's text fails to parse, the key is left unchanged
            // and only the error recorded by ParseIdText is shown.
            get => BitConverter.ToString(_key.Id);
            set
            {
                byte[] id = ParseIdText(value);
                if (id == null) return;
                Id = id;
            }
        }

        public byte[] Id
        {
            // The getter returns a copy so callers cannot alter the key's array in place; the
            // setter stores the given array as is.
            get => (byte[])_key.Id.Clone();
            set
            {
                // Compares by content, so assigning an equal new array neither marks dirty nor
                // notifies; a null value makes SequenceEqual throw.
                if (_key.Id.SequenceEqual(value)) return;
                _key.Id = value;
                IsDirty = true;
                OnPropertyChanged(nameof(IdText));
            }
        }

        public byte Functions
        {
            // KeyFunctions is exposed as its raw byte and cast back on write.
            get => (byte)_key.Functions;
            set
            {
                if (value == (byte)_key.Functions) return;
                _key.Functions = (KeyFunctions)value;
                IsDirty = true;
                // The parent recalculates razdel capabilities on every real change, before this
                // property's own notification is raised.
                _parent.UpdateEventCapsRazdels();
                OnPropertyChanged(nameof(Functions));
            }
        }

        public System.Windows.Input.ICommand ChangeIdCommand { get; }

        public System.Windows.Input.ICommand ScanCommand { get; }

        public System.Windows.Input.ICommand DeleteCommand { get; }

        public void Clear()
        {
            // Both assignments go through the setters, so IsDirty and notifications fire only if
            // something actually changed; razdel flags are left as they are.
            Id = new byte[8]; 
            Functions = 0;
        }

        /// <summary>
        /// Re-raises notifications for every bound property, including the computed Enabled and
        /// Visible flags that no setter here refreshes.
        /// </summary>
        public void NotifyAllChanged()
        {
            OnPropertyChanged(nameof(IdText));
            OnPropertyChanged(nameof(Functions));

            OnPropertyChanged(nameof(RazdelsEnabled));
            OnPropertyChanged(nameof(Razdel1));
            OnPropertyChanged(nameof(Razdel2));
            OnPropertyChanged(nameof(Razdel3));
            OnPropertyChanged(nameof(Razdel4));
            OnPropertyChanged(nameof(Razdel5));
            OnPropertyChanged(nameof(Razdel6));
            OnPropertyChanged(nameof(Razdel7));
            OnPropertyChanged(nameof(Razdel8));

            OnPropertyChanged(nameof(Razdel1Enabled));
            OnPropertyChanged(nameof(Razdel2Enabled));
            OnPropertyChanged(nameof(Razdel3Enabled));
            OnPropertyChanged(nameof(Razdel4Enabled));
            OnPropertyChanged(nameof(Razdel5Enabled));
            OnPropertyChanged(nameof(Razdel6Enabled));
            OnPropertyChanged(nameof(Razdel7Enabled));
            OnPropertyChanged(nameof(Razdel8Enabled));

            OnPropertyChanged(nameof(Razdel1Visible));
            OnPropertyChanged(nameof(Razdel2Visible));
            OnPropertyChanged(nameof(Razdel3Visible));
            OnPropertyChanged(nameof(Razdel4Visible));
            OnPropertyChanged(nameof(Razdel5Visible));
            OnPropertyChanged(nameof(Razdel6Visible));
            OnPropertyChanged(nameof(Razdel7Visible));
            OnPropertyChanged(nameof(Razdel8Visible));
        }

        /// <summary>
        /// Strips dashes and spaces and uppercases the text, then needs exactly 16 hex characters,
        /// e.g. "01-23-45-67-89-ab-cd-ef" becomes "0123456789ABCDEF" and then the bytes 0x01 to
        /// 0xEF. Returns null after recording an error, and clears the error on success; the value
        /// must not be null.
        /// </summary>
        private byte[] ParseIdText(string value)
        {
            value = value.Replace("-", "").Replace(" ", "").ToUpper();

            if(value.Length != 16)
            {
                SetError(nameof(IdText), "Строка должна содержать значения восьми байт (16 символов).");
                return null;
            }
            
            byte[] bytes = new byte[8];
            try
            {
                for (int i = 0; i < 8; ++i)
                {
                    string byteStr = value.Substring(i * 2, 2);
                    // A non-hex pair makes Convert.ToByte throw, which is caught below and turned
                    // into the IdText error.
                    bytes[i] = Convert.ToByte(byteStr, 16);
                }
            }
            catch (Exception ex)
            {
                SetError(nameof(IdText), "Строка должна содержать значения восьми байт в шестнадцатиричном представлении (16 символов).\r\n" + ex.Message);
                return null;
            }
            
            SetError(nameof(IdText), null);
            return bytes;
        }

        /// <summary>
        /// Gives the wrapped key itself; a null view model yields null.
        /// </summary>
        public static explicit operator Key (KeyViewModel viewModel)
        {
            return viewModel?._key;
        }

        #region razdels

        /// <summary>
        /// Each of the eight razdel flags follows the same pattern: write through, mark dirty,
        /// notify only on change.
        /// </summary>
        public bool Razdel1
        {
            get => _key.Razdel1;
            set
            {
                if (_key.Razdel1 == value) return;
                _key.Razdel1 = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Razdel1));
            }
        }

        public bool Razdel2
        {
            get => _key.Razdel2;
            set
            {
                if (_key.Razdel2 == value) return;
                _key.Razdel2 = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Razdel2));
            }
        }

        public bool Razdel3
        {
            get => _key.Razdel3;
            set
            {
                if (_key.Razdel3 == value) return;
                _key.Razdel3 = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Razdel3));
            }
        }

        public bool Razdel4
        {
            get => _key.Razdel4;
            set
            {
                if (_key.Razdel4 == value) return;
                _key.Razdel4 = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Razdel4));
            }
        }

        public bool Razdel5
        {
            get => _key.Razdel5;
            set
            {
                if (_key.Razdel5 == value) return;
                _key.Razdel5 = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Razdel5));
            }
        }

        public bool Razdel6
        {
            get => _key.Razdel6;
            set
            {
                if (_key.Razdel6 == value) return;
                _key.Razdel6 = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Razdel6));
            }
        }

        public bool Razdel7
        {
            get => _key.Razdel7;
            set
            {
                if (_key.Razdel7 == value) return;
                _key.Razdel7 = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Razdel7));
            }
        }

        public bool Razdel8
        {
            get => _key.Razdel8;
            set
            {
                if (_key.Razdel8 == value) return;
                _key.Razdel8 = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Razdel8));
            }
        }

        /// <summary>
        /// Unlike the razdel flags, changing this does not set IsDirty and raises only its own
        /// notification; the RazdelNEnabled values that read it are refreshed by NotifyAllChanged.
        /// </summary>
        public bool RazdelsEnabled
        {
            get => _key.RazdelsEnabled;
            set
            {
                if (value == _key.RazdelsEnabled) return;
                _key.RazdelsEnabled = value;
                OnPropertyChanged(nameof(RazdelsEnabled));
            }
        }

        /// <summary>
        /// Both conditions are needed: with the capability on but RazdelsEnabled off, the razdel is
        /// disabled yet still visible.
        /// </summary>
        public bool Razdel1Enabled => _eventCaps.Razdel1Enabled && _key.RazdelsEnabled;

        public bool Razdel2Enabled => _eventCaps.Razdel2Enabled && _key.RazdelsEnabled;

        public bool Razdel3Enabled => _eventCaps.Razdel3Enabled && _key.RazdelsEnabled;

        public bool Razdel4Enabled => _eventCaps.Razdel4Enabled && _key.RazdelsEnabled;

        public bool Razdel5Enabled => _eventCaps.Razdel5Enabled && _key.RazdelsEnabled;

        public bool Razdel6Enabled => _eventCaps.Razdel6Enabled && _key.RazdelsEnabled;

        public bool Razdel7Enabled => _eventCaps.Razdel7Enabled && _key.RazdelsEnabled;

        public bool Razdel8Enabled => _eventCaps.Razdel8Enabled && _key.RazdelsEnabled;

        /// <summary>
        /// Visibility depends only on the device capability, not on the key's own flag.
        /// </summary>
        public bool Razdel1Visible => _eventCaps.Razdel1Enabled;

        public bool Razdel2Visible => _eventCaps.Razdel2Enabled;

        public bool Razdel3Visible => _eventCaps.Razdel3Enabled;

        public bool Razdel4Visible => _eventCaps.Razdel4Enabled;

        public bool Razdel5Visible => _eventCaps.Razdel5Enabled;

        public bool Razdel6Visible => _eventCaps.Razdel6Enabled;

        public bool Razdel7Visible => _eventCaps.Razdel7Enabled;

        public bool Razdel8Visible => _eventCaps.Razdel8Enabled;

        #endregion

        #region IDataErrorInfo implementation

        /// <summary>
        /// Only IdText is validated; any other property name throws InvalidOperationException
        /// instead of returning null.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                if(nameof(IdText) == propertyName) return GetError(propertyName);
                throw new InvalidOperationException("Незвестное имя свойства.");
            }
        }

        /// <summary>
        /// The object-level error is simply the IdText error, so it is empty whenever the ID text
        /// is valid.
        /// </summary>
        public string Error => GetError(nameof(IdText));

        #endregion
    }
}
