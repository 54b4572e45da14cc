/*
 * Edits an 8-byte key identifier as eight hex text fields, V0 to V7, for data binding. Each
 * property reads its byte as two upper-case hex digits and writes through SetValue. SetValue
 * parses the text and records a per-property error through SetError; on success it stores the
 * byte, marks the model dirty and raises a change notification. The IDataErrorInfo members read
 * those recorded errors back.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.Mitano852U4.Configuration.ViewModel
{
	public class KeyIdViewModel : ViewModelBase, IDataErrorInfo
	{
		#region Поля

		readonly byte[] _id;

		#endregion

		#region Конструктор

		public KeyIdViewModel(byte[] id)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}

			if (id.Length != 8)
			{
				throw new ArgumentException("Длина должна быть 8 байт.", "id");
			}

			// The array is kept, not copied, so edits write straight into the caller's buffer,
			// which Id returns.
			_id = id;
		}

		#endregion

		#region Свойства

		public RelayCommand SaveCommand { get; set; }

		#region V0

		public String V0
		{
			get { return GetValue(0); }
			set
			{
				SetValue(value, 0);
			}
		}

		#endregion

		#region V1

		public String V1
		{
			get { return GetValue(1); }
			set { SetValue(value, 1); }
		}

		#endregion

		#region V2

		public String V2
		{
			get { return GetValue(2); }
			set { SetValue(value, 2); }
		}

		#endregion

		#region V3

		public String V3
		{
			get { return GetValue(3); }
			set { SetValue(value, 3); }
		}

		#endregion

		#region V4

		public String V4
		{
			get { return GetValue(4); }
			set { SetValue(value, 4); }
		}

		#endregion

		#region V5

		public String V5
		{
			get { return GetValue(5); }
			set { SetValue(value, 5); }
		}

		#endregion

		#region V6

		public String V6
		{
			get { return GetValue(6); }
			set { SetValue(value, 6); }
		}

		#endregion

		#region V7

		public String V7
		{
			get { return GetValue(7); }
			set { SetValue(value, 7); }
		}

		#endregion

		public byte[] Id
		{
			get { return _id; }
		}

		#endregion

		#region Методы

		string GetValue(int index)
		{
			return _id[index].ToString("X2");
		}

		void SetValue(string value, int index)
		{
			string propertyName = "V" + index;
			byte? result = ParseValue(value, propertyName);

			if (result == null)
			{
				return;
			}

			// Compares the raw text with the current two-digit form. Typing "A5" over A5 changes
			// nothing, but "a5" or " A5" passes this check and rewrites the same byte, which still
			// sets IsDirty.
			if (value == GetValue(index))
			{
				return;
			}

			_id[index] = result.Value;
			IsDirty = true;
			OnPropertyChanged(propertyName);
		}

		byte? ParseValue(string value, string propertyName)
		{
			try
			{
				// HexNumber accepts hex digits only, with no 0x prefix. "1FF" is too large for a
				// byte and ends in OverflowException. A successful parse clears any earlier error
				// for that field.
				byte result = byte.Parse(value.Trim(), NumberStyles.HexNumber);
				SetError(propertyName, null);
				return result;
			}
			catch (FormatException ex)
			{
				SetError(propertyName, ex.Message);
			}
			catch (OverflowException ex)
			{
				SetError(propertyName, ex.Message);
			}
			return null;
		}

		#endregion

		#region Реализация IDataErrorInfo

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
						return GetError(propertyName);
                    default:
                        throw new ArgumentException("Неизвестное значение.", "propertyName");
                }
            }
        }

        public string Error
        {
			get
			{
				// Reports the first field error in V0 to V7 order, or null when all eight fields
				// parse.
				return GetError("V0") ?? GetError("V1") ?? GetError("V2") ?? GetError("V3") ??
					GetError("V4") ?? GetError("V5") ?? GetError("V6") ?? GetError("V7");
            }
        }

		#endregion
    }
}
