/*
 * Presents an eight-byte identifier as eight hex-text properties, V0 to V7, one per byte. Reading
 * one formats the byte at that index as two uppercase hex digits. Writing one parses the text and
 * records or clears an error for that property through SetError; only a successful parse changes
 * the byte, sets IsDirty and raises a change notification. The IDataErrorInfo members read those
 * stored errors back through GetError, so the validation state reflects the last write to each
 * property.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.MitanoKalancha.Configuration.ViewModel
{
    public class KeyIdViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Holds the caller's array itself, not a copy, so edits through V0 to V7 change that
        /// array, and Id returns the same instance.
        /// </summary>
        private readonly byte[] _id;

        public KeyIdViewModel(byte[] id)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }
            // Exactly eight bytes are required because the properties index positions 0 through 7.
            if (id.Length != 8)
            {
                throw new ArgumentException("Длина должна быть 8 байт.", "id");
            }
            _id = id;
        }

        public RelayCommand SaveCommand { get; set; }

        public string V0
        {
            get { return GetValue(0); }
            set { SetValue(value, 0); }
        }
        public string V1
        {
            get { return GetValue(1); }
            set { SetValue(value, 1); }
        }
        public string V2
        {
            get { return GetValue(2); }
            set { SetValue(value, 2); }
        }
        public string V3
        {
            get { return GetValue(3); }
            set { SetValue(value, 3); }
        }
        public string V4
        {
            get { return GetValue(4); }
            set { SetValue(value, 4); }
        }
        public string V5
        {
            get { return GetValue(5); }
            set { SetValue(value, 5); }
        }
        public string V6
        {
            get { return GetValue(6); }
            set { SetValue(value, 6); }
        }
        public string V7
        {
            get { return GetValue(7); }
            set { SetValue(value, 7); }
        }

        public byte[] Id
        {
            get { return _id; }
        }

        private string GetValue(int index)
        {
            // Formats the byte as two uppercase hex digits, so 10 becomes "0A" and 255 becomes
            // "FF".
            return _id[index].ToString("X2");
        }

        private void SetValue(string value, int index)
        {
            var propertyName = "V" + index;
            // Parsing runs first, so the error for this property is set or cleared on every write,
            // even when the text matches the current byte.
            var temp = ParseValue(value, propertyName);
            if (!temp.HasValue)
            {
                return;
            }

            // The check compares strings. "0A" returns here, but "0a" or "A" parse to the same
            // byte 10, pass this check and still mark the view model dirty.
            if (value == this.GetValue(index))
            {
                return;
            }

            _id[index] = temp.Value;
            IsDirty = true;
            this.OnPropertyChanged(propertyName);
        }

        private byte? ParseValue(string value, string propertyName)
        {
            try
            {
                // HexNumber accepts hex digits with surrounding whitespace but no "0x" prefix.
                // "7f" gives 127, while "100" overflows a byte and lands in the OverflowException
                // branch.
                var byteValue = byte.Parse(value.Trim(), NumberStyles.HexNumber);
                this.SetError(propertyName, null);
                return byteValue;
            }
            catch (FormatException ex)
            {
                this.SetError(propertyName, ex.Message);
            }
            catch (OverflowException ex)
            {
                this.SetError(propertyName, ex.Message);
            }
            // Null tells SetValue to leave the byte unchanged, while the recorded error message
            // stays available for binding.
            return null;
        }

        #region Implementation of IDataErrorInfo

        public string this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case "V0":
                    case "V1":
                    case "V2":
                    case "V3":
                    case "V4":
                    case "V5":
                    case "V6":
                    case "V7":
                        return this.GetError(propertyName);
                    default:
                        throw new ArgumentException("Неизвестное значение.", "propertyName");
                }
            }
        }

        public string Error
        {
            get
            {
                // Returns the first recorded error in index order, or null when all eight
                // properties parsed.
                return            
                    this.GetError("V0") ?? this.GetError("V1") ?? this.GetError("V2") ?? 
                    this.GetError("V3") ?? this.GetError("V4") ?? this.GetError("V5") ?? 
                    this.GetError("V6") ?? this.GetError("V7");
            }
        }

        #endregion
    }
}
