using System;
using System.Linq;
using System.ComponentModel;
using System.Windows.Input;
using Telmevio.Mitano432Pe126.Configuration.Domain;
using Telmevio.Mitano432Pe126.Configuration.View;
using Telmevio.Mitano.Configuration.ViewModel;
using Key = Telmevio.Mitano432Pe126.Configuration.Domain.Key;
using IEventCapabilities = Telmevio.Mitano432Tm.Configuration.ViewModel.IEventCapabilities;

namespace Telmevio.Mitano432Pe126.Configuration.ViewModel
{
	public class KeyViewModel : ViewModelBase, IDataErrorInfo
	{
		#region Члены данных

		private readonly Key _key;
		private readonly int _index;
		private readonly DeviceMITANO432PEBefore126ViewModel _parent;
		private readonly MITANO432PEBefore126Presenter _presenter;
		private readonly IEventCapabilities _eventCaps;

		#endregion //Члены данных


		public KeyViewModel(Key key, int index, DeviceMITANO432PEBefore126ViewModel parent, MITANO432PEBefore126Presenter presenter, IEventCapabilities eventCaps)
		{
			#region Проверка параметров

			if (key == null)
				throw new ArgumentNullException("key");
			if (parent == null)
				throw new ArgumentNullException("parent");
			if (presenter == null)
				throw new ArgumentNullException("presenter");
			if (eventCaps == null)
				throw new ArgumentNullException("eventCaps");

			#endregion //Проверка параметров


			_key = key;
			_index = index;
			_parent = parent;
			_presenter = presenter;
			_eventCaps = eventCaps;


			ChangeIdCommand = new RelayCommand(delegate { _presenter.EditKeyId(_index); });
			ScanCommand = new RelayCommand(delegate { _parent.ScanKey(_index); });
			DeleteCommand = new RelayCommand(delegate { _parent.DeleteKey(_index); });
		}


		#region Поля, свойства, индексаторы

		public int Index
		{
			get { return _index; }
		}

		public string IndexText
		{
			get { return (_index + 1).ToString(); }
		}

		public string IdText
		{
			get { return BitConverter.ToString(_key.Id); }
			set
			{
				//Конвертация строки в массив.
				var idBytes = ParseIdText(value);
				if (idBytes == null)
					return;

				Id = idBytes;
			}
		}

		public byte[] Id
		{
			get { return (byte[])_key.Id.Clone(); }
			set
			{
				if (_key.Id.SequenceEqual(value))
					return;

				_key.Id = value;
				IsDirty = true;
				OnPropertyChanged("IdText");
			}
		}

		public KeyFunctions Functions
		{
			get { return _key.Functions; }
			set
			{
				if (value == _key.Functions)
					return;

				_key.Functions = value;
				IsDirty = true;
				_parent.UpdateEventCapsRazdels();
				OnPropertyChanged("Functions");
				OnPropertyChanged("Keys");
			}
		}

		public ICommand ChangeIdCommand { get; private set; }

		public ICommand ScanCommand { get; private set; }

		public ICommand DeleteCommand { get; private set; }

		#endregion //Поля, свойства, индексаторы


		public void Clear()
		{
			Id = new byte[8];
			Functions = 0;
		}

		public void NotifyAllChanged()
		{
			OnPropertyChanged("IdText");
			OnPropertyChanged("Functions");
			OnPropertyChanged("Keys");

			OnPropertyChanged("RazdelsEnabled");
			OnPropertyChanged("Razdel1");
			OnPropertyChanged("Razdel2");
			OnPropertyChanged("Razdel3");
			OnPropertyChanged("Razdel4");

			OnPropertyChanged("Razdel1Enabled"); 
			OnPropertyChanged("Razdel2Enabled");
			OnPropertyChanged("Razdel3Enabled");
			OnPropertyChanged("Razdel4Enabled");

			OnPropertyChanged("Razdel1Visible");
			OnPropertyChanged("Razdel2Visible");
			OnPropertyChanged("Razdel3Visible");
			OnPropertyChanged("Razdel4Visible");
		}

		private byte[] ParseIdText(string value)
		{
			value = value.Replace("-", "").Replace(" ", "").ToUpper();
			if (value.Length != 16)
			{
				SetError("IdText", "Строка должна содержать значения восьми байт (16 символов).");
				return null;
			}

			byte[] result = new byte[8];
			try
			{
				for (int i = 0; i < 8; ++i)
				{
					string byteString = value.Substring(i * 2, 2);
					result[i] = Convert.ToByte(byteString, 16);
				}
			}
			catch (Exception ex)
			{
				SetError("IdText", "Строка должна содержать значения восьми байт в шестнадцатиричном представлении (16 символов).\r\n" + ex.Message);
				return null;
			}

			SetError("IdText", null);
			return result;
		}

		public static explicit operator Key(KeyViewModel viewModel)
		{
			if (viewModel == null)
				return null;

			return viewModel._key;
		}



		#region Порты доступа данных

		public bool Razdel1
		{
			get { return _key.Razdel1; }
			set
			{
				if (_key.Razdel1 == value)
					return;

				_key.Razdel1 = value;
				IsDirty = true;
				OnPropertyChanged("Keys");
				OnPropertyChanged("Razdel1");
			}
		}

		public bool Razdel2
		{
			get { return _key.Razdel2; }
			set
			{
				if (_key.Razdel2 == value)
					return;

				_key.Razdel2 = value;
				IsDirty = true;
				OnPropertyChanged("Keys");
				OnPropertyChanged("Razdel2");
			}
		}

		public bool Razdel3
		{
			get { return _key.Razdel3; }
			set
			{
				if (_key.Razdel3 == value)
					return;

				_key.Razdel3 = value;
				IsDirty = true;
				OnPropertyChanged("Keys");
				OnPropertyChanged("Razdel3");
			}
		}

		public bool Razdel4
		{
			get { return _key.Razdel4; }
			set
			{
				if (_key.Razdel4 == value)
					return;

				_key.Razdel4 = value;
				IsDirty = true;
				OnPropertyChanged("Keys");
				OnPropertyChanged("Razdel4");
			}
		}

		#endregion //Порты доступа данных


		#region Порты доступа возможности по событиям

		public bool RazdelsEnabled
		{
			get { return _key.RazdelsEnabled; }
			set
			{
				if (value == _key.RazdelsEnabled)
					return;

				_key.RazdelsEnabled = value;
				OnPropertyChanged("RazdelsEnabled");
			}
		}

		public bool Razdel1Enabled
		{
			get { return _eventCaps.Razdel1Enabled && _key.RazdelsEnabled; }
		}

		public bool Razdel2Enabled
		{
			get { return _eventCaps.Razdel2Enabled && _key.RazdelsEnabled; }
		}

		public bool Razdel3Enabled
		{
			get { return _eventCaps.Razdel3Enabled && _key.RazdelsEnabled; }
		}

		public bool Razdel4Enabled
		{
			get { return _eventCaps.Razdel4Enabled && _key.RazdelsEnabled; }
		}


		public string Razdel1Visible
		{
			get { return _eventCaps.Razdel1Enabled ? "Visible" : "Hidden"; }
		}
		public string Razdel2Visible
		{
			get { return _eventCaps.Razdel2Enabled ? "Visible" : "Hidden"; }
		}
		public string Razdel3Visible
		{
			get { return _eventCaps.Razdel3Enabled ? "Visible" : "Hidden"; }
		}
		public string Razdel4Visible
		{
			get { return _eventCaps.Razdel4Enabled ? "Visible" : "Hidden"; }
		}

		#endregion //Порты доступа возможности по событиям


		#region Имплементация IDataErrorInfo

		public string this[string propertyName] 
		{
			get
			{
				if (propertyName == "IdText")
					return GetError(propertyName);
				throw new InvalidOperationException("Незвстное имя свойства.");
			}
		}

		public string Error
		{
			get { return GetError("IdText"); }
		}

		#endregion //Имплементация IDataErrorInfo
	}
}
