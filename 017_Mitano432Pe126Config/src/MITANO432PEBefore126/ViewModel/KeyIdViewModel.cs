/*
 * Edits an 8-byte identifier as eight hex text fields, V0 to V7, each bound to one byte. The
 * constructor keeps the caller's array itself, so every accepted edit changes that array in place
 * and Id returns the same reference. Each setter parses the text and records the parse error for
 * its field. It writes the byte only when the text parses and differs from the current two-digit
 * form. The IDataErrorInfo members then report the recorded errors.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.Mitano432Pe126.Configuration.ViewModel
{
	public class KeyIdViewModel : ViewModelBase, IDataErrorInfo
	{
		private readonly byte[] _id;

		public RelayCommand SaveCommand { get; set; }

		public KeyIdViewModel(byte[] id)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}
			// Exactly 8 bytes are required because V0 to V7 index positions 0 to 7 directly.
			if (id.Length != 8)
			{
				throw new ArgumentException("Длина должна быть 8 байт.", "id");
			}
			_id = id;
		}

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

		/// <summary>
		/// Идентификатор
		/// </summary>
		public byte[] Id
		{
			get { return _id; }
		}

		/// <summary>
		/// Возвращает строку с ошибкой проверки для указанного свойства.
		/// <see cref="IDataErrorInfo" />
		/// </summary>
		/// <param name="propertyName">Имя свойства для проверки</param>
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
						// Any name other than V0 to V7 throws instead of returning null.
						throw new ArgumentException("Неизвестное значение.", "propertyName");
				}
			}
		}

		/// <summary>
		/// Возвращает строку, представляющую собой ошибку проверки для данного объекта.
		/// <see cref="IDataErrorInfo" />
		/// </summary>
		public string Error
		{
			// Returns the error of the first field that has one, checked in order from V0 to V7,
			// or null when no field has an error.
			get { return GetError("V0") ?? GetError("V1") ?? GetError("V2") ?? GetError("V3") ?? GetError("V4") ?? GetError("V5") ?? GetError("V6") ?? GetError("V7"); }
		}

		private string GetValue(int index)
		{
			return _id[index].ToString("X2");
		}

		private void SetValue(string value, int index)
		{
			string propertyName = "V" + index;
			byte? newValue = ParseValue(value, propertyName);
			if (!newValue.HasValue)
			{
				return;
			}
			// Compares the raw input with the stored byte formatted as "X2". For example, "1F"
			// against a stored 0x1F returns here, while "1f" or " 1F" does not and rewrites the
			// same byte.
			if (value == GetValue(index))
			{
				return;
			}
			_id[index] = newValue.Value;
			IsDirty = true;
			OnPropertyChanged(propertyName);
		}

		private byte? ParseValue(string value, string propertyName)
		{
			try
			{
				// Trims the text and reads it as hex, so "ff" gives 255. "100" throws
				// OverflowException and "zz" throws FormatException. In both cases the message is
				// recorded and null is returned, so the setter leaves the byte unchanged.
				byte newValue = Byte.Parse(value.Trim(), NumberStyles.HexNumber);
				SetError(propertyName, null);
				return newValue;
			}
			catch (FormatException exception)
			{
				SetError(propertyName, exception.Message);
			}
			catch (OverflowException exception)
			{
				SetError(propertyName, exception.Message);
			}
			return null;
		}
	}
}
