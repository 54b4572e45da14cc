/*
 * Wraps one SDZ device and its presenter for the configuration view: general settings and current
 * state are exposed as child view models, and commands write the control, service-mode and date
 * registers through the presenter. Dirty tracking combines this object's own flag with the
 * general-info view model, both for the whole device and for the page chosen with SetCurrentPage.
 * The firmware workflow fills AvailableUpdate and Changes, either from the update server in
 * CheckFirmwareUpdate or from a local file in OpenFwUpdatesFunc, decrypting the file with
 * AesCrypt. UpdateDeviceFunc then passes that update to a FirmwareLoader on a background task,
 * follows its progress events and asks the device host to disconnect when the loader reports a
 * result. Background work reaches the host log only through LogMessage, which posts to the UI
 * dispatcher.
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
using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SdzV3.Configuration.Domain;
using Telmevio.Mitano.Configuration.Updates;
using Telmevio.SdzV3.Configuration.View;

namespace Telmevio.SdzV3.Configuration.ViewModel
{
	public class DeviceSDZViewModel : ViewModelBase
	{
		private readonly DeviceSDZ _device;
		private readonly SDZPresenter _presenter;
		/// <summary>
		/// Allowed tries counts 1 to 10 as bytes, built once and shared by every instance through
		/// TriesCountOptions.
		/// </summary>
		private static readonly byte[] _triesCountValues = Enumerable.Range(1, 10).Select(v => (byte)v).ToArray();
		public DeviceSDZViewModel(DeviceSDZ device, SDZPresenter presenter)
		{
		    if (device == null)
				throw new ArgumentNullException("device");
			if (presenter == null)
				throw new ArgumentNullException("presenter");
			_device = device;
			_presenter = presenter;

			// The state view model is built from the device's current general info, so this runs
			// before the general info is replaced.
			SetCurrentState(_device.CurrentState);
			SetGeneralInfo(_device.GeneralInfo);

		    // The CanExecute predicates are polled by the command system, so Save stays disabled
		    // until IsDirty (or the current page's dirty state) turns true.
		    SaveToDeviceCommand = new RelayCommand(SaveToDeviceProc, arg => IsDirty);
		    SavePageToDeviceCommand = new RelayCommand(SavePageToDeviceProc, arg => IsCurrPageDirty);
		    SynchronizeCommand = new RelayCommand(arg => _presenter.WriteCurrentDateTime());
		    SetDebugMode = new RelayCommand(obj =>
		        {
		            IsDebugMode = !IsDebugMode;
		        });
		    SetRelayStateCommand = new RelayCommand(obj =>
		        {
		            SetRelayState();
		        });
		    RestartDeviceCommand = new RelayCommand(obj =>
		        {
		            RestartDevice();
		        });
		    SetServiceModeCommand = new RelayCommand(obj =>
		        {
		            SetServiceMode();
		        });
		    // Firmware commands are wired here and implemented in the update section further down.
		    CheckFwUpdates = new RelayCommand(arg => CheckFirmwareUpdate());
		    ShowViewChanges = new RelayCommand(arg => ShowViewChangesWindow());
		    OpenFwUpdate = new RelayCommand(arg => OpenFwUpdatesFunc());
		    UpdateDevice = new RelayCommand(arg => UpdateDeviceFunc());
		    SaveDownloadedUpdate = new RelayCommand(arg => SaveDownloadedUpdateFunc());
		}

		public GeneralInfoViewModel GeneralInfo { get; private set; }
		public CurrentStateViewModel CurrentState { get; private set; }
		public ICommand SaveToDeviceCommand { get; private set; }
		public ICommand SavePageToDeviceCommand { get; private set; }
		public ICommand SynchronizeCommand { get; private set; }
		public ICommand SetDebugMode { get; private set; }
		public ICommand SetRelayStateCommand { get; private set; }
		public ICommand RestartDeviceCommand { get; private set; }
		public ICommand SetServiceModeCommand { get; private set; }
		public bool IsDebugMode
		{
			get { return _isDebugMode; }
			set
			{
				if (_isDebugMode == value)
					return;
				_isDebugMode = value;
				OnPropertyChanged("IsDebugMode");
			}
		}
		public string Type
		{
			get
			{
				return _device.DeviceInfo.Type.GetDescription();
			}
		}

		public string NewAddress
		{
			get { return _device.NewAddress.ToString(); }
			set
			{
				if (value == _device.NewAddress.ToString())
					return;
				// byte.Parse throws on non-numeric text or values above 255 (for example "300"),
				// and the device and dirty flag are left untouched. "05" differs textually from
				// "5", so it parses to the same address yet still marks the model dirty.
				_device.NewAddress = byte.Parse(value);
				IsDirty = true;
				OnPropertyChanged("NewAddress");
			}
		}

		public string SoftwareRevision
		{
			// Two fields of the version, so a device version 3.14.0 shows as "3.14".
			get { return _device.DeviceInfo.SoftwareVersion.ToString(2); }
		}

		public int SoftwareVersion
		{
			get { return _device.DeviceInfo.SoftwareVersion.Major; }
		}

		public byte[] TriesCountOptions
		{
			get { return _triesCountValues; }
		}

		public override bool HasErrors
		{
			// Validation errors come only from the general page, and no other state contributes.
			get { return GeneralInfo.HasErrors; }
		}

		/// <summary>
		/// Unwraps the device model; a null view model maps to null rather than throwing.
		/// </summary>
		public static explicit operator DeviceSDZ(DeviceSDZViewModel deviceSdzViewModel)
		{
			return deviceSdzViewModel == null ? null : deviceSdzViewModel._device;
		}

		public void SetGeneralInfo(GeneralInfo generalInfo)
		{
			if (generalInfo == null)
				throw new ArgumentNullException("generalInfo");
			// When the given info matches the one wrapped now, the child view model is not rebuilt
			// and no change is raised.
			if (generalInfo == (GeneralInfo)GeneralInfo)
				return;
			_device.GeneralInfo = generalInfo;
			// A fresh child view model replaces the old one, so bindings must pick it up through
			// the PropertyChanged raised next.
			GeneralInfo = new GeneralInfoViewModel(_device.GeneralInfo, this);
			OnPropertyChanged("GeneralInfo");
		}

		public void SetCurrentState(CurrentState currentState)
		{
			if (currentState == null)
				throw new ArgumentNullException("currentState");
			if (currentState == (CurrentState)CurrentState)
				return;
			_device.CurrentState = currentState;
			// The state view model receives the device's general info as it is at this moment.
			CurrentState = new CurrentStateViewModel(_device.CurrentState, _device.GeneralInfo);
			OnPropertyChanged("CurrentState");
		}

		/// <summary>
		/// Toggles bit 0x0002 of the control register against the relay state shown: relay on with
		/// register 0x0007 gives 0x0005, relay off with 0x0005 gives 0x0007. The whole register is
		/// then written by the presenter.
		/// </summary>
		public void SetRelayState()
		{
			if (CurrentState.IsRelayOn)
				_device.GeneralInfo.ControlRegister &= 0xfffd;
			else
				_device.GeneralInfo.ControlRegister |= 0x0002;
			_presenter.WriteControlRegister();
		}

		public void RestartDevice()
		{
			// Only sets bit 0x0004, and the register is written straight away.
			_device.GeneralInfo.ControlRegister |= 0x0004;
			_presenter.WriteControlRegister();
		}

		public void SetServiceMode()
		{
			// Writes the opposite of the shown state: 1 when service mode is off, 0 when it is on.
			_device.GeneralInfo.ServiceModeEnable = (ushort)(CurrentState.ServiceModeEnable ? 0x0000 : 0x0001);
			_presenter.WriteServiceModeRegister();
		}
		/// <summary>
		/// Property paths are "General" (whole page error), "General.Name"
		/// (GeneralInfo.GetError("Name")) or a bare name for this object's base validation. Any
		/// other dotted name throws, and a name like "GeneralX" passes StartsWith but throws inside
		/// GetPropertyAfterPage.
		/// </summary>
		public override string GetError(string propertyName)
		{
			string page = null;
			if (string.IsNullOrEmpty(propertyName))
				throw new ArgumentNullException("propertyName");
			if (propertyName.StartsWith(GeneralPage))
			{
				page = GeneralPage;
				propertyName = GetPropertyAfterPage(propertyName, GeneralPage);
			}
			else if (propertyName.IndexOf('.') != -1)
			{
				throw new ArgumentException("Не найдена указанная страница.", "propertyName");
			}
			if (page == null)
				return base.GetError(propertyName);
			if (page == GeneralPage)
				return propertyName == null ? GeneralInfo.Error : GeneralInfo.GetError(propertyName);
			throw new ArgumentException("Неизвестная страница.", "propertyName");
		}

		/// <summary>
		/// The setter only resets this object's flag, so callers that save also clear
		/// GeneralInfo.IsDirty, or the getter would stay true.
		/// </summary>
		public override bool IsDirty
		{
			get { return base.IsDirty || GeneralInfo.IsDirty; }
			set { base.IsDirty = value; }
		}

		/// <summary>
		/// Only the two page constants are accepted. Raising a change for the command name prompts
		/// bindings to re-read it after the page switch.
		/// </summary>
		public void SetCurrentPage(string pageName)
		{
			if (pageName != GeneralPage && pageName != FwUpdatePage)
				throw new ArgumentException("Неверное значение.", "pageName");
			_currentPageName = pageName;
			OnPropertyChanged("SavePageToDeviceCommand");
		}

		/// <summary>
		/// Before any page is chosen, and on the firmware page, nothing counts as dirty, so the
		/// page save command stays disabled there.
		/// </summary>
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
					case FwUpdatePage:
						return false;
					default:
						throw new InvalidOperationException("Неизвестная страница");
				}
			}
		}

		/// <summary>
		/// Expects propertyName to start with page. An exact match means the whole page and returns
		/// null; otherwise the next character must be a dot, and the rest after it is returned.
		/// </summary>
		private static string GetPropertyAfterPage(string propertyName, string page)
		{
			if (propertyName == page)
				return null;
			if (propertyName[page.Length] != '.')
				throw new ArgumentException("После имени страницы должна стоять точка.", "propertyName");
			return propertyName.Substring(page.Length + 1);
		}

		private void SaveToDeviceProc(object arg)
		{
			// When the presenter reports failure, the dirty flags stay set so the user can retry.
			if (!_presenter.SaveToDevice())
				return;
			IsDirty = false;
			GeneralInfo.IsDirty = false;
		}

		private void SavePageToDeviceProc(object arg)
		{
			if (_currentPageName == GeneralPage)
			{
				if (!_presenter.SaveGeneralInfoToDevice())
					return;
				IsDirty = false;
				GeneralInfo.IsDirty = false;
				// Page save also clears the alarm mask's own flag, which the full save above does
				// not touch.
				GeneralInfo.AlarmsMask.IsDirty = false;
			}
			else
			{
				// Reached only if the command runs on a page other than General; CanExecute keeps
				// it disabled on the firmware page.
				throw new InvalidOperationException("Неизвестная страница");
			}
		}

		public const string GeneralPage = "General";
		public const string FwUpdatePage = "FWUpdate";

		private bool _isDebugMode;
		private string _currentPageName;

		public ICommand CheckFwUpdates { get; private set; }
		public ICommand ShowViewChanges { get; private set; }
		public ICommand OpenFwUpdate { get; private set; }
		public ICommand UpdateDevice { get; private set; }

		public ICommand SaveDownloadedUpdate { get; private set; }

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

		public bool UpdateAvailable
		{
			get { return _updateAvailable; }
			set
			{
				if (_updateAvailable == value)
					return;
				_updateAvailable = value;
				// Availability also drives the load button; Loader_LoadedToDevice and the end of
				// UpdateDeviceFunc change it separately.
				LoadFwBtnEnable = value;
				OnPropertyChanged("UpdateAvailable");
			}
		}

		public string CheckUpdateStatus
		{
			get { return _checkUpdateStatus; }
			set
			{
				if (value == _checkUpdateStatus)
					return;
				_checkUpdateStatus = value;
				OnPropertyChanged("CheckUpdateStatus");
				// The visibility flag is derived from the status, so it is re-announced whenever
				// the status text changes.
				OnPropertyChanged("CheckUpdateStatusVisible");
			}
		}

		public bool CheckUpdateStatusVisible
		{
			// Starts false because the backing field starts as an empty string.
			get { return CheckUpdateStatus.Length > 0; }
		}

		public bool CheckUpdateError
		{
			get { return _checkUpdateError; }
			set
			{
				// Unlike the setters above, this one raises a change even when the value is the
				// same.
				_checkUpdateError = value;
				OnPropertyChanged("CheckUpdateError");
			}
		}

		public bool FwLoading
		{
			get { return _fwLoading; }
			set
			{
				_fwLoading = value; 
				OnPropertyChanged("FwLoading");
			}
		}

		public bool LoadFwBtnEnable
		{
			get { return _loadFwBtnEnable; }
			set
			{
				_loadFwBtnEnable = value;
				OnPropertyChanged("LoadFwBtnEnable");
			}
		}

		public double CurrentTaskProgress
		{
			get { return _currTaskProgress; }
			set 
			{ 
                // Holds a percentage computed in CurrentLoader_ShowTaskProgress, not the loader's
                // raw count.
                _currTaskProgress = value;
				OnPropertyChanged("CurrentTaskProgress");
			}
		}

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
		/// Non-null only while a firmware load runs; UpdateDeviceFunc reads it to cancel the
		/// running load.
		/// </summary>
		private FirmwareLoader CurrentLoader { get; set; }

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
		/// The shared task list is restarted before each check, file open and flash.
		/// </summary>
		public TasksViewModel Tasks
		{
			get { return _tasks; }
			set { _tasks = value; }
		}
    
		/// <summary>
		/// UI state is reset on the calling thread, then download, parsing and decryption run on a
		/// worker task. Property setters and LogMessage are called from that task, and the log
		/// posts to the dispatcher.
		/// </summary>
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
				// The numeric value of the device type enum is appended to the query string, not
				// its description.
				string deviceType = ((int)_device.DeviceInfo.Type).ToString();
				string url = Telmevio.Mitano.Configuration.Updates.UpdateServer.Address("http://updates.vendor.example/index.php?device_type=") + deviceType;
				// The same client is reused below to download the chosen update file.
				var web = new WebClient();
				byte[] docBytes;
				try
				{
					docBytes = web.DownloadData(url);
				}
				catch (Exception)
				{
					LogMessage("Ошибка при проверке обновлений. Проверьте подключение к интернету. ", Colors.Red);
					SetUpdateStatus("Ошибка при проверке обновлений. Проверьте подключение к интернету.", true);
					FwUpdatesChecking = false;
					return;
				}
				// Walks the reader over the whole document. Each "device" element gives a name,
				// and the "update" nodes read right after it each become one entry. An update with
				// a bad version or path is skipped, and the finally block still advances the
				// reader.
				var updatesList = new List<FirmwareUpdate>();
				try
				{
				var doc = XmlReader.Create(new MemoryStream(docBytes));
				while (!doc.EOF)
				{
					if (doc.Name == "device")
					{
						string deviceName;
						try
						{
							deviceName = doc.GetAttribute("name");
						}
						catch (Exception)
						{
							doc.Read();
							continue;
						}
						doc.Read();
						while (doc.Name == "update")
						{
							var newUpdate = new FirmwareUpdate();
							newUpdate.DeviceName = deviceName;
							try
							{
								newUpdate.Version = System.Version.Parse(doc.GetAttribute("version"));
								newUpdate.Path = doc.GetAttribute("path");
								updatesList.Add(newUpdate);
							}
							catch (Exception)
							{
								continue;
							}
							finally
							{
								doc.Read();
							}
						}
					}
					else
						doc.Read();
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
					// Sorting uses FirmwareUpdate's own ordering, so the last element is the one
					// compared with the device version and offered.
					updatesList.Sort();
					var lastUpdate = updatesList.LastOrDefault();
					if (lastUpdate != null && lastUpdate.FwVersion > _device.DeviceInfo.SoftwareVersion)
					{
						UpdateAvailable = false;
						string msg = "Найдено обновление " + _device.DeviceInfo.Type.GetDescription() +
										" v." + lastUpdate.Version;
						LogMessage(msg);
						SetUpdateStatus(msg, false);

						// Downloads land under the application folder in a subfolder named by the
						// device type description; CreateDirectory does nothing if it already
						// exists.
						var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
						                       "FirmaweUpdates",
						                       _device.DeviceInfo.Type.GetDescription());
						Directory.CreateDirectory(dir);
						var localPath = Path.Combine(dir, lastUpdate.GetFileName());
						LogMessage("Загрузка....");
						try
						{
							web.DownloadFile(lastUpdate.Path, localPath);
						}
						catch (Exception e)
						{
							LogMessage("Ошибка при загрузке обновлений. " + e.Message, Colors.Red);
							FwUpdatesChecking = false;
							return;
						}
						AvailableUpdate = new FirmwareUpdate();
						lastUpdate.LocalPath = localPath;
						lastUpdate.Downloaded = true;
						AvailableUpdate = lastUpdate;
						// The file is decrypted with AesCrypt's default key and IV, loaded as XML
						// and parsed for options before the changes are read.
						byte[] buf = File.ReadAllBytes(AvailableUpdate.LocalPath);
						AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(buf));
						AvailableUpdate.ReadOptions();
						Changes = new List<FwChange>();
						// Numbering advances only after Name and Description are both read, so a
						// node without a Name attribute is skipped without leaving a gap: nodes A,
						// (no name), C are numbered 1 and 2.
						XmlNodeList changes = AvailableUpdate.XmlData.GetElementsByTagName("Change");
						int i = 1;
						try
						{
							foreach (XmlNode node in changes)
							{
								var ch = new FwChange();
								try
								{
									ch.Name = node.Attributes.GetNamedItem("Name").Value;
									ch.Description = node.FirstChild.InnerText;
									ch.Num = i++;
									Changes.Add(ch);
								}
								catch (Exception)
								{
								}
							}
						}
						catch (Exception)
						{
						}
						// Changes was assigned while still empty and filled afterwards, so the
						// change is raised again for bindings to see the items.
						OnPropertyChanged("Changes");
						LogMessage("Загрузка успешно завершена");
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
					LogMessage("Произошла ошибка. "+ex.Message);
					// The error is logged and rethrown inside the task, but the finally block
					// still clears the checking flag first.
					throw;
				}
				finally
				{
					FwUpdatesChecking = false;
					// AvailableUpdate's contents were filled after assignment, so bindings are
					// told to re-read it.
					OnPropertyChanged("AvailableUpdate");
				}
			});
		}
    
		/// <summary>
		/// Runs entirely on the UI thread. Any failure while reading or decrypting is logged, and
		/// UpdateAvailable then stays false.
		/// </summary>
		private void OpenFwUpdatesFunc()
		{
			SetUpdateStatus("", false);
			var dlg = new OpenFileDialog();
			dlg.Filter = "Файлы обновлений прошивки|*.ifw";
			if (!dlg.ShowDialog().GetValueOrDefault())
				return;
			UpdateAvailable = false;
			FwUpdatesChecking = true;
			AvailableUpdate = null;
			Tasks.RestartTasks();
			CurrentTaskProgress = 0;
			LogMessage("Чтение файла обновлений " + dlg.FileName);
			try
			{
				AvailableUpdate = new FirmwareUpdate();
				AvailableUpdate.LocalPath = dlg.FileName;
				byte[] buf = File.ReadAllBytes(AvailableUpdate.LocalPath);
				AvailableUpdate.XmlData.LoadXml(AesCrypt.DecryptStringFromBytes(buf));
				AvailableUpdate.ReadOptions();
				Changes = new List<FwChange>();
				XmlNodeList changes = AvailableUpdate.XmlData.GetElementsByTagName("Change");
				int i = 1;
				foreach (XmlNode node in changes)
				{
					var ch = new FwChange();
					try
					{
						ch.Name = node.Attributes.GetNamedItem("Name").Value;
						ch.Description = node.FirstChild.InnerText;
						ch.Num = i++;
						Changes.Add(ch);
					}
					catch (Exception)
					{
					}
				}
				OnPropertyChanged("Changes");
				LogMessage("Чтение файла обновлений успешно завершено");
				UpdateAvailable = true;
			}
			catch (Exception ex)
			{
				LogMessage("Произошла ошибка. "+ex.Message);
			}
			finally
			{
				FwUpdatesChecking = false;
				OnPropertyChanged("AvailableUpdate");
			}

		}

		/// <summary>
		/// Rebuilds a separate change list from the loaded XML with the same numbering rule,
		/// independent of the Changes property.
		/// </summary>
		private void ShowViewChangesWindow()
		{
			var changes = new List<FwChange>();
			XmlNodeList changesNodes = AvailableUpdate.XmlData.GetElementsByTagName("Change");
			int i = 1;
			foreach (XmlNode node in changesNodes)
			{
				var ch = new FwChange();
				try
				{
					ch.Name = node.Attributes.GetNamedItem("Name").Value;
					ch.Description = node.FirstChild.InnerText;
					ch.Num = i++;
					changes.Add(ch);
				}
				catch (Exception)
				{
				}
			}

			ChangesAddWindow.Show(changes);
		}

		/// <summary>
		/// A second press while loading does not start another load; it sets the cancel flag on the
		/// running loader.
		/// </summary>
		private void UpdateDeviceFunc()
		{
			if (FwLoading)
			{
				var loader = CurrentLoader;
				if (loader != null)
					loader.CancelFillFirmware = true;
				return;
			}
			// Channel and address are captured on the calling thread before the worker task
			// starts.
			IModbusChannel channel = _presenter.Channel;
			byte address = _device.DeviceInfo.Address;
			Tasks.RestartTasks();
			FwLoading = true;
			CurrentLoader = new FirmwareLoader(address);
			CurrentLoader.LoadedToDevice += Loader_LoadedToDevice;
			CurrentLoader.ShowTaskProgress += CurrentLoader_ShowTaskProgress;
			CurrentLoader.SetMaxTaskProgress += CurrentLoader_SetMaxTaskProgress;
			Task.Factory.StartNew(() =>
			{

				// Three outcomes: null disconnects with CloseViewException, true disconnects with
				// RestartDeviceException, and false (including a caught exception) leaves the
				// connection open.
				bool? success = false;
				try
				{
					success = CurrentLoader.FillFirmware(AvailableUpdate,
					                                      channel,
					                                      Tasks,
					                                      LogMessage,
					                                      str =>
					                                      	{
					                                      		LogMessage(str, Colors.Red);
					                                      		MessageBox.Show(str,
					                                      		                "Ошибка",
					                                      		                MessageBoxButton.OK,
					                                      		                MessageBoxImage.Error);
					                                      	});
				}
				catch (Exception e)
				{
					LogMessage(string.Format("Произошла неустранимая ошибка. {0}", e.Message), Colors.Red);
				}
				// The loader is cleared before FwLoading drops, so the next press starts a new
				// load instead of cancelling.
				CurrentLoader = null;
				FwLoading = false;
                // Re-enables the button that Loader_LoadedToDevice may have disabled, whatever the
                // outcome.
                LoadFwBtnEnable = true;
				if (success == null)
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
					                                                                           	() =>
					                                                                           	_presenter.DeviceHost.Disconnect(
					                                                                           		_device.DeviceInfo,
					                                                                           		channel,
					                                                                           		new CloseViewException())));
				else if ((bool) success)
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
					                                                                           	() =>
					                                                                           	_presenter.DeviceHost.Disconnect(
					                                                                           		_device.DeviceInfo,
					                                                                           		channel,
					                                                                           		new RestartDeviceException
					                                                                           			())));
			});
		}
    
		/// <summary>
		/// Saves the current update as an .ifw file, copying the local download when it exists and
		/// otherwise downloading from the update's path. Both routes overwrite the target, which
		/// the dialog's overwrite prompt has already confirmed.
		/// </summary>
		private void SaveDownloadedUpdateFunc()
		{
			var saveDlg = new System.Windows.Forms.SaveFileDialog();
			saveDlg.FileName = AvailableUpdate.GetFileName();
			saveDlg.AddExtension = true;
			saveDlg.DefaultExt = ".ifw";
			saveDlg.Filter = "|*.ifw";
			saveDlg.OverwritePrompt = true;
			if (saveDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				Task.Factory.StartNew(
					() =>
						{
							LogMessage("Сохранение файла в " + saveDlg.FileName);
							if (File.Exists(AvailableUpdate.LocalPath))
							{
								File.Copy(AvailableUpdate.LocalPath, saveDlg.FileName, true);
							}
							else
							{
								var web = new WebClient();
								try
								{
									web.DownloadFile(AvailableUpdate.Path, saveDlg.FileName);
								}
								catch (Exception ex)
								{
									LogMessage("Ошибка при загрузке файла. "+ex.Message, Colors.Red);
									return;
								}
							}
							LogMessage("Сохранение успешно завершено");
						});
			}
		}

		/// <summary>
		/// Posts asynchronously to the UI dispatcher so worker tasks can log; messages posted at
		/// the same priority keep their order.
		/// </summary>
		private void LogMessage(string message)
		{
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
			                                                                       	() =>
			                                                                       	_presenter.DeviceHost.Host.LogMessage(
			                                                                       		message)));
		}

		private void LogMessage(string message, Color color)
		{
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
			                                           new Action(
			                                           	() => _presenter.DeviceHost.Host.LogMessage(message, color)));
		}

		/// <summary>
		/// Status text and error flag are always set together, so the view never shows a new text
		/// with the old error state.
		/// </summary>
		private void SetUpdateStatus(string status, bool error)
		{
			CheckUpdateStatus = status;
			CheckUpdateError = error;
		}

		void CurrentLoader_SetMaxTaskProgress(int maxValue)
		{
			TaskProgressMax = maxValue;
		}

		void CurrentLoader_ShowTaskProgress(int progress)
		{
			// Scales the loader's count to percent: with a maximum of 200, progress 50 gives 25.0.
			CurrentTaskProgress = 100.0 * (progress) / TaskProgressMax;
		}

		void Loader_LoadedToDevice()
		{
			// Raised by the loader once firmware reaches the device, disabling the load button
			// until the load finishes.
			LoadFwBtnEnable = false;
		}

		#region Поля
		private bool _fwUpdatesChecking;
		private bool _updateAvailable;
		private string _checkUpdateStatus = "";
		private double _currTaskProgress;
		/// <summary>
		/// Defaults to 100, so progress reported before SetMaxTaskProgress is taken as a percentage
		/// already.
		/// </summary>
		private double _taskProgressMax = 100;
		private FirmwareUpdate _availableUpdate;
		private List<FwChange> _changes;
		private bool _checkUpdateError;
		private bool _fwLoading;
		/// <summary>
		/// Three task entries shown in order; the same object is passed to
		/// FirmwareLoader.FillFirmware, which reports on it.
		/// </summary>
		private TasksViewModel _tasks = new TasksViewModel(new[]
		                                                   	{
		                                                   		new TaskObject("Буферизация прошивки"),
		                                                   		new TaskObject("Проверка целостности прошивки"),
		                                                   		new TaskObject("Копирование страниц во Flash память контроллера"),
		                                                   	});
		private bool _loadFwBtnEnable;
		#endregion

	}

}
