/*
 * Coordinates a device configuration view, a view model of the device and a persister that
 * exchanges data with the device over a Modbus channel. Device sections are read in a fixed order
 * of steps and written back through one template that first checks validation, pauses background
 * polling and restores it afterwards. Three background loops share the persister: current-state
 * polling while the General page is shown, sensor reading while the Sensors page is shown, and a
 * keep-alive that renews programming mode on every other page. Results and errors from these loops
 * are posted back to the thread that started them. The presenter also reads, filters and exports
 * the event archive. Bind must be called before any method that uses the view, and Disconnect
 * clears the view again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;

using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.MitanoKalancha.Configuration.DataAccess;
using static Telmevio.Mitano852U4.Configuration.DataAccess.EventTable;
using Telmevio.MitanoKalancha.Configuration.Domain;
using Telmevio.MitanoKalancha.Configuration.ViewModel;

namespace Telmevio.MitanoKalancha.Configuration.View
{
	public class MitanoKalanchaTcpRemotePresenter : IMitanoKalanchaPresenter
	{
		/// <summary>
		/// Set by Bind and set to null by Disconnect once the view has been closed.
		/// </summary>
		private IConfigRs485View _view;
		private readonly IMitanoKalanchaTcpRemotePersister _persister;
		private readonly DeviceMitanoKalanchaViewModel _deviceViewModel;
		readonly IMyLog _log;
		/// <summary>
		/// Token of the running current-state loop. The loop exits as soon as this field no longer
		/// references the operation it was started with, so setting it to null or replacing it ends
		/// that loop.
		/// </summary>
		private AsyncOperation _readGeneralInfoAsyncOperation;
		/// <summary>
		/// Token of the running keep-alive loop. That loop exits only when this field becomes null.
		/// </summary>
		private AsyncOperation _keepAliveAsyncOperation;
		/// <summary>
		/// True while ReadCurrentStateProc is running. Callers that need exclusive use of the
		/// device stop the loop and spin on this flag until it turns false.
		/// </summary>
		private bool _readingGeneralInfoCurrentState;
		/// <summary>
		/// Set by the first ReadConnectionProperties call. ReadConnectionConfiguration uses it to
		/// read the properties on demand, and no shown code resets it.
		/// </summary>
		private bool _isConnectionPropertiesCached;
		/// <summary>
		/// Chosen in ExportArchiveToPdf and read later by the background export worker.
		/// </summary>
		private string _exportArchiveFileName;
		/// <summary>
		/// Reads sensor values once a second, but only while the Sensors page is selected.
		/// </summary>
		private readonly RecurrentTask _sensorValuesReader;
		/// <summary>
		/// Dispatcher of the thread that built the presenter. Sensor results are marshalled to it
		/// because the view model is bound to that thread.
		/// </summary>
		private readonly Dispatcher _dispatcher;
		/// <summary>
		/// Time-filter bounds for the archive; null means no bound on that side. Bind sets the
		/// initial values.
		/// </summary>
		private DateTime? _filterFrom;
		private DateTime? _filterTo;

		/// <summary>
		/// Raised on the UI thread, through the dispatcher or an AsyncOperation post, whenever a
		/// background read or keep-alive fails.
		/// </summary>
		public event Action<Exception> OnConnectionError;

		public IModbusChannel Channel
		{
			get
			{
				return _persister.Channel;
			}
		}

		public MitanoKalancha DeviceHost { get; }

		public MitanoKalanchaTcpRemotePresenter(DeviceInfo deviceInfo, IMitanoKalanchaTcpRemotePersister persister, IHost host, IConfigExtension devHost)
		{
			if (deviceInfo == null)
			{
				throw new ArgumentNullException("deviceInfo");
			}

			// devHost must be a MitanoKalancha, otherwise this cast throws InvalidCastException.
			DeviceHost = (MitanoKalancha)devHost;

			_persister = persister ?? throw new ArgumentNullException("persister");
			_log = host.GetLogger(typeof(MitanoKalanchaTcpRemotePresenter));
			var deviceModel = new DeviceMitanoKalancha(deviceInfo);
			_deviceViewModel = new DeviceMitanoKalanchaViewModel(deviceModel, this);
			_deviceViewModel.Clean();

			// Таймер для чтения аналоговых значений
			_dispatcher = Dispatcher.CurrentDispatcher;
			// Each tick reads the sensors on the task's own thread and hands the values to the
			// view model through the dispatcher. A failure is posted to OnConnectionError rather
			// than thrown from the tick.
			_sensorValuesReader = new RecurrentTask(TimeSpan.FromMilliseconds(1000), () =>
			{
				try
				{
					var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
					var sensorValues = _persister.ReadSensors(address);
					_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => _deviceViewModel.SetSensorValues(sensorValues)));
				}
				catch (Exception ex)
				{
					_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => ReportConnectionError(ex)));
				}
			});
			// Stopped right after creation so the reader stays idle until SetCurrentPage selects
			// the Sensors page.
			_sensorValuesReader.Stop();
		}

		~MitanoKalanchaTcpRemotePresenter()
		{
		}

		/// <summary>
		/// Binds the view, then sets the default time filter. For example, if today is the 10th,
		/// the range runs from the 10th three months earlier at 00:00 to today at 23:59:59.
		/// </summary>
		public void Bind(IConfigRs485View view)
		{
			if (view == null)
			{
				throw new ArgumentNullException("view");
			}

			_view = view;
			_view.Bind(this, _deviceViewModel);

			_view.SetFilters(PluginSettings.Instance.ArchiveFilterGroups);
			_filterTo = DateTime.Today;
			_filterFrom = _filterTo.Value.AddMonths(-3);
			_filterTo = _filterTo.Value.AddDays(1).AddSeconds(-1);
			_view.SetTimeFilter(PluginSettings.Instance.IsTimeFilterEnabled, _filterFrom, _filterTo);
		}

		/// <summary>
		/// The archive settings changed, so the filtered archive list is rebuilt.
		/// </summary>
		public void OnSettingsChanged(object sender, EventArgs e)
		{
			UpdateArchiveItemsView();
		}

		/// <summary>
		/// Возвращает делегаты для методов чтения данных из прибора.
		/// </summary>
		public Action<int>[] GetReadingSteps(WorkerInfo workerInfo)
		{
			return new List<Action<int>>()
			{
				totalSteps =>
					{
						workerInfo.Progress("Общие настройки, 0%", 0);
						_log.Debug("Reading general info...");
						ReadGeneralInfo();
						_log.Debug("General info read successfully...");
						var percents = 100/totalSteps;
						workerInfo.Progress($"Общие настройки, {percents}%", percents);
					},

				totalSteps =>
				{
					_log.Debug("Reading connection properties...");
					ReadConnectionProperties();
					_log.Debug("Connection properties read successfully...");

					var percents = 200/totalSteps;
					workerInfo.Progress($"Параметры связи, {percents}%", percents);
				},

				totalSteps =>
					{
						_log.Debug("Reading connection configuration...");
						ReadConnectionConfiguration();
						_log.Debug("Connection configuration read successfully...");

						var percents = 300/totalSteps;
						workerInfo.Progress($"Каналы связи, {percents}%", percents);
					},

				totalSteps =>
					{
						_log.Debug("Reading sensor configurations...");
						ReadSensorConfigurations();
						_log.Debug("Sensor configurations read successfully...");

						var percents = 400/totalSteps;
						workerInfo.Progress($"Шлейфы, {percents}%", percents);
					},

				totalSteps =>
					{
						_log.Debug("Reading keys...");
						ReadKeys();
						_log.Debug("Keys read successfully...");

						var percents = 500/totalSteps;
						workerInfo.Progress($"Ключи TM, {percents}%", percents);
					},

				totalSteps =>
					{
						_log.Debug("Reading PGM out 1...");
						ReadPgmOut(true);
						_log.Debug("PGM out 1 read successfully.");

						var percents = 600/totalSteps;
						workerInfo.Progress($"Выход PGM 1, {percents}%", percents);
					},

				totalSteps =>
					{
						_log.Debug("Reading PGM out 1...");
						ReadPgmOut(false);
						_log.Debug("PGM out 2 read successfully.");

						var percents = 700/totalSteps;
						workerInfo.Progress($"Выход PGM 2, {percents}%", percents);
					},

				totalSteps =>
					{
						_log.Debug("Reading Rs485Config...");
						ReadRs485Config();
						_log.Debug("Rs485Config successfully.");

						var percents = 800/totalSteps;
						workerInfo.Progress($"Чтение параметров сети RS485, {percents}%", percents);
					},
			}.ToArray();
		}

		/// <summary>
		/// A single persister call returns the general info and, through the out parameter, the
		/// current state. Both are pushed into the view model.
		/// </summary>
		public void ReadGeneralInfo()
		{
			var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
			CurrentState state;
			_deviceViewModel.SetGeneralInfo(_persister.ReadGeneralInfo(address, out state));
			_deviceViewModel.SetCurrentState(state);
		}

		/// <summary>
		/// Чтение параметров связи.
		/// </summary>
		public void ReadConnectionProperties()
		{
			var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
			_deviceViewModel.SetConnectionProperties(_persister.ReadConnectionProperties(address));
			_isConnectionPropertiesCached = true;
		}

		/// <summary>
		/// Чтение каналов связи.
		/// </summary>
		public void ReadConnectionConfiguration()
		{
			if (!_isConnectionPropertiesCached)
			{
				ReadConnectionProperties();
			}

			var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
			_deviceViewModel.SetConnectionConfiguration(_persister.ReadConnectionConfigurations(address));
		}

		public void ReadSensorConfigurations()
		{
			var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
			_deviceViewModel.SetSensorConfigurations(_persister.ReadSensorConfigurations(address));
		}

		/// <summary>
		/// The persister fills the view model's existing Keys collection in place. Because no
		/// setter runs, the change notification is raised explicitly.
		/// </summary>
		public void ReadKeys()
		{
			var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
			var keys = ((DeviceMitanoKalancha)_deviceViewModel).Keys;
			_persister.ReadKeys(address, keys);
			_deviceViewModel.NotifyKeysChanged();
		}

		public void ReadPgmOut(bool first)
		{
			var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
			_deviceViewModel.SetPgmOut(_persister.ReadPgm(address, first), first);
		}

		/// <summary>
		/// Needs GeneralInfo.Number, so general info must already have been read or loaded from a
		/// file.
		/// </summary>
		public void ReadRs485Config()
		{
			var deviceModel = (DeviceMitanoKalancha)_deviceViewModel;
			var address = deviceModel.DeviceInfo.Address;

			_deviceViewModel.SetRs485Config(_persister.ReadRs485DeviceConfigurations(address, deviceModel.DeviceInfo.Type,
				deviceModel.GeneralInfo.Number));
		}

		/// <summary>
		/// Toggles a PGM output: it inverts the value currently shown, writes that value to the
		/// device and updates the view model only after the write returns.
		/// </summary>
		public void TestPgm(bool first)
		{
			var deviceModel = (DeviceMitanoKalancha)_deviceViewModel;
			var address = deviceModel.DeviceInfo.Address;
			var value = !(first ? deviceModel.PgmOut1 : deviceModel.PgmOut2).Value;
			_persister.WritePgmValue(address, first, value);
			_deviceViewModel.SetPgmOutValue(value, first);
		}

		/// <summary>
		/// Runs the archive read in a progress dialog. The filtered list is refreshed only when the
		/// dialog reports success.
		/// </summary>
		public void ReadArchive()
		{
			if (!_view.ShowProgressDialog(ReadArchiveMethod, "Чтение архива."))
			{
				return;
			}
			UpdateArchiveItemsView();
		}

		/// <summary>
		/// Reads the 1024 archive records in 128 requests of 8 records each. Progress is computed
		/// before the block counter advances, so the last block reports 100*1016/1024 = 99. On
		/// cancel the partially filled archive is kept, and LastRecordIndex and ArchiveReadTime are
		/// not updated. Errors are logged and rethrown so the dialog can see them.
		/// </summary>
		private void ReadArchiveMethod(WorkerInfo workerInfo)
		{
			try
			{
				_log.Debug("Reading archive...");

				const int totalRecords = 1024;
				const int count = 8;

				var archive = ((DeviceMitanoKalancha)_deviceViewModel).Archive;
				archive.Clear();

				for (var recordIndex = 0; recordIndex < totalRecords; recordIndex += count)
				{
					_log.DebugFormat("Reading archive {0}-{1}...", recordIndex, recordIndex + count);
					// Math.Min shortens the final block when the total is not a multiple of the
					// block size. With 1024 and 8 every block is full.
					archive.AddRange(ReadArchive(recordIndex, Math.Min(count, totalRecords - recordIndex)));
					_log.DebugFormat("Archive read successfully {0}-{1}...", recordIndex, recordIndex + count);

					var percents = 100*recordIndex/totalRecords;
					workerInfo.Progress($"Архив, {percents}%", percents);
					if (workerInfo.IsCancelled)
					{
						workerInfo.Progress("Прервано пользователем", 100);
						return;
					}
				}

				((DeviceMitanoKalancha)_deviceViewModel).LastRecordIndex = ReadLastRecordIndex();
				((DeviceMitanoKalancha)_deviceViewModel).ArchiveReadTime = DateTime.Now;
				_log.Debug("Archive read successfully...");
			}
			catch (Exception ex)
			{
				workerInfo.Progress("Ошибка чтения", 100);
				_log.ErrorFormat("Read error: {0}.", ex);
				throw;
			}
		}

		public IEnumerable<ArchiveItem> ReadArchive(int recordIndex, int recordsCount)
		{
			var addr = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
			return _persister.ReadArchive(addr, recordIndex, recordsCount);
		}

		private int ReadLastRecordIndex()
		{
			var addr = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
			return _persister.ReadLastRecordIndex(addr);
		}

		/// <summary>
		/// Синхронизация времени.
		/// </summary>
		public void SynchronizeTime()
		{
			var oldIsCurrentState = _readingGeneralInfoCurrentState;
			if (oldIsCurrentState)
			{
				StopReadingGeneralInfoCurrentState();
				while (_readingGeneralInfoCurrentState)
				{
					System.Threading.Thread.Sleep(50);
				}
			}
			try
			{
				var addr = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
				_persister.WriteDateTime(addr, DateTime.Now);
			}
			catch (TimeoutException ex)
			{
				_view.ShowError("Произошла ошибка.\n\n" + ex.Message);
			}
			finally
			{
				if (oldIsCurrentState)
				{
					StartReadingGeneralInfoCurrentState();
				}
			}
		}

		/// <summary>
		/// A false return tells the caller to keep the connection. A busy device only shows a
		/// message. Every other case first stops all three background loops.
		/// </summary>
		public bool Disconnect(Exception exception)
		{
			var busyException = exception as DeviceBusyException;
			if (busyException != null)
			{
				_log.ErrorFormat("Device is busy. " + busyException.Message, busyException);
				_view.ShowError(busyException.Message);
				return false;
			}
			StopSendKeepAlive();
			StopReadingGeneralInfoCurrentState();
			_sensorValuesReader.Stop();
			var deviceModel = (DeviceMitanoKalancha)_deviceViewModel;

			// Restart and close-view exceptions skip both the unsaved-changes query and the switch
			// out of programming mode.
			if (!(exception is RestartDeviceException || exception is CloseViewException))
			{
				// A real connection error: the user is told, may save unsaved changes to a file,
				// the view is closed, and the disconnect is reported with a null exception. The
				// device is not switched out of programming mode on this path.
				if (exception != null)
				{
					_log.ErrorFormat("Device disconnected ({0}): {1}.", deviceModel.DeviceInfo.Name, exception);
					_view.ShowError("Потеряна связь с устройством");
					if (_deviceViewModel.IsDirty && _view.QuerySaveAllToFile())
					{
						_view.SaveAllToFile();
					}

					if (_view != null)
					{
						_view.Close();
						_view = null;
					}

					deviceModel.DeviceInfo.NotifyDisconnected(_persister.Channel, null);
					return true;
				}
				// A null exception means the user is closing. Declining to lose dirty changes
				// cancels the disconnect.
				if (_deviceViewModel.IsDirty && !_view.QueryCloseAndLooseChanges())
				{
					return false;
				}
			}

			// Failures while leaving programming mode are ignored, so the view is always closed
			// and the disconnect is always reported with the original exception.
			try
			{
				if (!(exception is RestartDeviceException || exception is CloseViewException))
				{
					_log.DebugFormat("Switching \"{0}\" off from programming mode...", deviceModel.DeviceInfo.Name);
					_persister.SetProgrammingMode(deviceModel.DeviceInfo.Address, false);
					_log.InfoFormat("Device \"{0}\" switched off from programming mode...", deviceModel.DeviceInfo.Name);
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (_view != null)
				{
					_view.Close();
					_view = null;
				}
				deviceModel.DeviceInfo.NotifyDisconnected(_persister.Channel, exception);
			}

			return true;
		}

		public void SaveToFile(string fileName)
		{
			_persister.SaveToFile((DeviceMitanoKalancha)_deviceViewModel, fileName);
		}

		/// <summary>
		/// Replaces every section of the view model with the loaded data and marks each one dirty.
		/// The marks are set after each setter so they land on the objects the view model now
		/// holds, and IsDirty later makes Disconnect ask before discarding them.
		/// </summary>
		public void LoadFromFile(string fileName)
		{
			var deviceModel = _persister.LoadFromFile(fileName);
			_deviceViewModel.SetGeneralInfo(deviceModel.GeneralInfo);
			_deviceViewModel.GeneralInfo.IsDirty = true;
			_deviceViewModel.SetConnectionProperties(deviceModel.ConnectionProperties);
			_deviceViewModel.ConnectionProperties.IsDirty = true;
			_deviceViewModel.SetConnectionConfiguration(deviceModel.ConnectionConfigurations);
			foreach (var con in _deviceViewModel.ConnectionConfigurations)
			{
				con.IsDirty = true;
			}
			_deviceViewModel.SetSensorConfigurations(deviceModel.SensorConfigurations);
			foreach (var sensor in _deviceViewModel.SensorConfigurations)
			{
				sensor.IsDirty = true;
			}
			_deviceViewModel.SetKeys(deviceModel.Keys);
			foreach (var k in _deviceViewModel.Keys)
			{
				k.IsDirty = true;
			}
			_deviceViewModel.SetPgmOut(deviceModel.PgmOut1, true);
			_deviceViewModel.PgmOut1.IsDirty = true;
			_deviceViewModel.SetPgmOut(deviceModel.PgmOut2, false);
			_deviceViewModel.PgmOut2.IsDirty = true;
			_deviceViewModel.SetRs485Config(deviceModel.RsDevicesConfigurations);
			_deviceViewModel.RsIntegrationConfig.IsDirty = true;
		}

		/// <summary>
		/// Returns true only when the template ran without validation errors or timeout and the
		/// progress dialog also reported success. The save flag reaches only the final section
		/// write, so the device stores its configuration once, after everything is written.
		/// </summary>
		public bool SaveToDevice(bool save = false)
		{
			var dialogResult = false;
			return SaveToDeviceTemplate(() =>
				dialogResult = _view.ShowProgressDialog(wi => SaveAllToDeviceMethod(wi, save), "Запись")) && dialogResult;
		}

		/// <summary>
		/// The save flag decides whether SaveConfig follows the write. Sensors, keys, RS485 and PGM
		/// outputs always pass true.
		/// </summary>
		public bool SaveGeneralInfoToDevice(bool save = false)
		{
			return SaveToDeviceTemplate(WriteGeneralInfo, save);
		}

		public bool SaveConnectionPropertiesToDevice(bool save = false)
		{
			return SaveToDeviceTemplate(WriteConnectionProperties, save);
		}

		public bool SaveConnectionConfigurationToDevice(bool save = false)
		{
			return SaveToDeviceTemplate(WriteConnectionConfiguration, save);
		}

		public bool SaveSensorsToDevice()
		{
			return SaveToDeviceTemplate(WriteSensors, true);
		}

		public bool SaveKeysToDevice()
		{
			return SaveToDeviceTemplate(WriteKeys, true);
		}

		public bool SaveRs485ToDevice()
		{
			return SaveToDeviceTemplate(WriteRs485Config, true);
		}

		public bool SavePgmOutToDevice(bool first)
		{
			return SaveToDeviceTemplate(() => WritePgmOut(first, true));
		}

		/// <summary>
		/// Runs only after the view confirms. Clears the key and turns off the partition flag and
		/// all eight Razdel flags.
		/// </summary>
		public void DeleteKey(int index)
		{
			if (!_view.QueryCanDeleteKey(index))
			{
				return;
			}

			_deviceViewModel.Keys[index].Clear();
			_deviceViewModel.Keys[index].RazdelsEnabled = false;
			_deviceViewModel.Keys[index].Razdel1 = false;
			_deviceViewModel.Keys[index].Razdel2 = false;
			_deviceViewModel.Keys[index].Razdel3 = false;
			_deviceViewModel.Keys[index].Razdel4 = false;
			_deviceViewModel.Keys[index].Razdel5 = false;
			_deviceViewModel.Keys[index].Razdel6 = false;
			_deviceViewModel.Keys[index].Razdel7 = false;
			_deviceViewModel.Keys[index].Razdel8 = false;
		}


		/// <summary>
		/// Does nothing if a loop token already exists. CreateOperation captures the caller's
		/// synchronization context so posts return to that thread, and BeginInvoke runs the loop on
		/// a pool thread.
		/// </summary>
		private void StartReadingGeneralInfoCurrentState()
		{
			if (_readGeneralInfoAsyncOperation != null)
			{
				return;
			}
			_readGeneralInfoAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
			new WorkerEventHandler(ReadCurrentStateProc).BeginInvoke(_readGeneralInfoAsyncOperation, null, null);
		}

		/// <summary>
		/// Only clears the token and does not wait. The loop notices within about 100 ms and then
		/// clears _readingGeneralInfoCurrentState.
		/// </summary>
		private void StopReadingGeneralInfoCurrentState()
		{
			_readGeneralInfoAsyncOperation = null;
		}

		/// <summary>
		/// The first read comes 3 s after start, then one every 3 s. The wait is cut into 100 ms
		/// sleeps so a stop is noticed quickly. Comparing against its own token means a quick Stop
		/// followed by Start ends the old loop instead of leaving two running.
		/// </summary>
		private void ReadCurrentStateProc(AsyncOperation asyncoperation)
		{
			_readingGeneralInfoCurrentState = true;
			var stopwatch = new Stopwatch();
			var timeout = TimeSpan.FromMilliseconds(3000);
			try
			{
				while (true)
				{
					stopwatch.Restart();
					while (stopwatch.Elapsed < timeout)
					{
						System.Threading.Thread.Sleep(100);
						if (_readGeneralInfoAsyncOperation != asyncoperation)
						{
							return;
						}
					}
					var addr = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
					try
					{
						var state = _persister.ReadCurrentState(addr);
						NotifyGeneralInfoCurrentState(state);
					}
					catch (DeviceBusyException)
					{
						_log.Debug("Device is busy. ReadCurrentState continue");
					}
					catch (Exception ex)
					{
						NotifyConnectionError(_readGeneralInfoAsyncOperation, ex);
						_log.Error("Current state read error. " + ex.Message);
						break;
					}
				}
			}
			finally
			{
				_readingGeneralInfoCurrentState = false;
			}
		}

		public void StartSendKeepAlive()
		{
			if (_keepAliveAsyncOperation != null)
			{
				return;
			}
			_keepAliveAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
			new WorkerEventHandler(SendKeepAliveProc).BeginInvoke(_keepAliveAsyncOperation, null, null);
		}

		public void StopSendKeepAlive()
		{
			_keepAliveAsyncOperation = null;
		}

		/// <summary>
		/// Every 3 s this loop requests programming mode again, checking for a stop every 10 ms. A
		/// busy device skips the cycle; any other error is reported and ends the loop.
		/// </summary>
		private void SendKeepAliveProc(AsyncOperation asyncOperation)
		{
			var stopwatch = new Stopwatch();
			var timeout = TimeSpan.FromMilliseconds(3000);
			while (true)
			{
				stopwatch.Restart();
				while (stopwatch.Elapsed < timeout)
				{
					System.Threading.Thread.Sleep(10);
					if (_keepAliveAsyncOperation == null)
					{
						return;
					}
				}
				var addr = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
				try
				{
					_persister.SetProgrammingMode(addr, true);
				}
				catch (DeviceBusyException)
				{
					_log.Debug("Device is busy. Keep alive continue");
				}
				catch (Exception ex)
				{
					NotifyConnectionError(_keepAliveAsyncOperation, ex);
					_log.Error("KeepAlive write error. " + ex.Message);
					break;
				}
			}
		}

		/// <summary>
		/// Copies the field into a local so a concurrent stop cannot null it between the check and
		/// the Post. States read after a stop are dropped.
		/// </summary>
		private void NotifyGeneralInfoCurrentState(CurrentState currentState)
		{
			var operation = _readGeneralInfoAsyncOperation;
			if (operation != null)
			{
				operation.Post(ReportGeneralInfoCurrentState, currentState);
			}
		}

		private void ReportGeneralInfoCurrentState(object state)
		{
			_deviceViewModel.SetCurrentState((CurrentState)state);
		}

		/// <summary>
		/// A null operation means the loop was already stopped, and the error is dropped.
		/// </summary>
		private void NotifyConnectionError(AsyncOperation asyncOperation, Exception exception)
		{
			if (asyncOperation != null)
			{
				asyncOperation.Post(ReportConnectionError, exception);
			}
		}

		private void ReportConnectionError(object state)
		{
			ReportConnectionError((Exception)state);
		}

		private void ReportConnectionError(Exception exception)
		{
			if (OnConnectionError != null)
			{
				OnConnectionError(exception);
			}
		}

		/// <summary>
		/// Returns false for an id whose bytes are all zero, so callers ignore it. Throws if any
		/// key in the list already has the same bytes, naming that key's slot; otherwise returns
		/// true.
		/// </summary>
		private bool CheckKey(byte[] id)
		{
			if (id.All(x => x == 0))
			{
				return false;
			}
			var key = _deviceViewModel.Keys.FirstOrDefault(x => x.Id.SequenceEqual(id));
			if (key != null)
			{
				throw new InvalidOperationException("Этот ключ уже записан в ячейку " + key.IndexText);
			}
			return true;
		}

		/// <summary>
		/// The dialog returns null when nothing was read, and the slot is then left unchanged.
		/// </summary>
		public void ScanKey(int keyIndex)
		{
			var key = _view.ShowReadKeyFromReaderDialog(keyIndex);
			if (key == null || !CheckKey(key.Id))
			{
				return;
			}

			_deviceViewModel.Keys[keyIndex].Id = key.Id;
			_deviceViewModel.Keys[keyIndex].Functions = (byte)key.Functions;
		}

		/// <summary>
		/// Worker for the key-reader dialog, whose UserData is the slot index. It starts scanning,
		/// then asks once per second whether a key was scanned and checks for cancellation every 10
		/// ms. There is no overall time limit. Cancelling tells the device to stop and leaves
		/// Result unset. A scanned key is returned with arm-and-disarm functions.
		/// </summary>
		public void ReadKeyWorkerMethod(WorkerInfo workerInfo)
		{
			var keyIndex = (int)workerInfo.UserData;
			var deviceModel = (DeviceMitanoKalancha)_deviceViewModel;

			_persister.StartScanKey(deviceModel.DeviceInfo.Address, keyIndex);
			workerInfo.Progress($"Считывание ключа №{(keyIndex + 1)}.", 50);
			var sw = new Stopwatch();
			do
			{
				sw.Restart();
				while (sw.ElapsedMilliseconds < 1000)
				{
					System.Threading.Thread.Sleep(10);
					if (workerInfo.IsCancelled)
					{
						_persister.CancelKeyScanning(deviceModel.DeviceInfo.Address);
						return;
					}
				}
			} while (!_persister.IsKeyScanned(deviceModel.DeviceInfo.Address));

			var key = _persister.ReadKeyTemplate(deviceModel.DeviceInfo.Address);
			key.Functions = KeyFunctions.ArmAndDisarm;
			workerInfo.Result = key;
		}

		/// <summary>
		/// General runs current-state polling, Sensors runs the sensor reader, and every other page
		/// runs the keep-alive instead. For example, moving from Sensors to Keys stops the sensor
		/// reader and the state poll, refreshes the partition capabilities and starts the
		/// keep-alive.
		/// </summary>
		public void SetCurrentPage(string pageName)
		{
			var changed = true;
			if (pageName == "General")
			{
				StartReadingGeneralInfoCurrentState();
				changed = false;
			}
			else
			{
				StopReadingGeneralInfoCurrentState();
			}

			if (pageName == "Sensors")
			{
				_sensorValuesReader.Start();
				changed = false;
			}
			else
			{
				_sensorValuesReader.Stop();
			}

			if (pageName == "PgmOut1" || pageName == "PgmOut2")
			{
				_deviceViewModel.UpdateEventCapsDependencies();
			}

			if (pageName == "Keys")
			{
				_deviceViewModel.UpdateEventCapsRazdels();
			}

			if (changed)
			{
				StartSendKeepAlive();
			}
			else
			{
				StopSendKeepAlive();
			}

			_deviceViewModel.SetCurrentPage(pageName);
		}

		/// <summary>
		/// Checks the pages in a fixed order and shows only the first one with an error. Throws if
		/// the view model reports errors but no page has one.
		/// </summary>
		private void ShowError()
		{
			if (ShowPageIfHasErrors("General"))
			{
				return;
			}

			if (ShowPageIfHasErrors("ConnectionProperties"))
			{
				return;
			}

			if (ShowPageIfHasErrors("ConnectionConfigurations"))
			{
				return;
			}

			if (ShowPageIfHasErrors("Sensors"))
			{
				return;
			}

			if (ShowPageIfHasErrors("Keys"))
			{
				return;
			}

			if (ShowPageIfHasErrors("PgmOut1"))
			{
				return;
			}

			if (ShowPageIfHasErrors("PgmOut2"))
			{
				return;
			}

			if (ShowPageIfHasErrors("Rs485ConfigPage"))
			{
				return;
			}

			throw new InvalidOperationException("Не найдена страница с ошибкой.");
		}

		/// <summary>
		/// Each Write method follows the same pattern: write the configuration timestamp, write its
		/// section, and call SaveConfig only when save is true.
		/// </summary>
		private void WriteGeneralInfo(bool save = false)
		{
			var deviceModel = (DeviceMitanoKalancha)_deviceViewModel;

			_persister.WriteConfigDateTime(deviceModel.Address);
			_persister.WriteGeneralInfo(deviceModel);
			if (save)
			{
				_persister.SaveConfig(deviceModel.DeviceInfo.Address);
			}
		}

		private void WriteConnectionProperties(bool save = false)
		{
			var deviceModel = (DeviceMitanoKalancha)_deviceViewModel;

			_persister.WriteConfigDateTime(deviceModel.Address);
			_persister.WriteConnectionProperties(deviceModel.DeviceInfo.Address,
				deviceModel.ConnectionProperties);
			if (save)
			{
				_persister.SaveConfig(deviceModel.DeviceInfo.Address);
			}
		}

		private void WriteConnectionConfiguration(bool save = false)
		{
			var deviceModel = (DeviceMitanoKalancha)_deviceViewModel;

			_persister.WriteConfigDateTime(deviceModel.Address);
			_persister.WriteConnectionConfigurations(deviceModel.DeviceInfo.Address,
				deviceModel.ConnectionConfigurations);
			if (save)
			{
				_persister.SaveConfig(deviceModel.DeviceInfo.Address);
			}
		}

		private void WriteSensors(bool save = false)
		{
			var deviceModel = (DeviceMitanoKalancha)_deviceViewModel;

			_persister.WriteConfigDateTime(deviceModel.Address);
			_persister.WriteSensorConfigurations(deviceModel.DeviceInfo.Address, deviceModel.SensorConfigurations);
			if (save)
			{
				_persister.SaveConfig(deviceModel.DeviceInfo.Address);
			}
		}

		private void WriteKeys(bool save = false)
		{
			var deviceModel = (DeviceMitanoKalancha)_deviceViewModel;

			_persister.WriteConfigDateTime(deviceModel.Address);
			_persister.WriteKeys(deviceModel.DeviceInfo.Address, deviceModel.Keys);
			if (save)
			{
				_persister.SaveConfig(deviceModel.DeviceInfo.Address);
			}
		}

		private void WritePgmOut(bool first, bool save = false)
		{
			var deviceModel = (DeviceMitanoKalancha)_deviceViewModel;

			_persister.WriteConfigDateTime(deviceModel.Address);
			_persister.WritePgmOut(deviceModel.DeviceInfo.Address, first, first ? deviceModel.PgmOut1 : deviceModel.PgmOut2);
			if (save)
			{
				_persister.SaveConfig(deviceModel.DeviceInfo.Address);
			}
		}

		private void WriteRs485Config(bool save = false)
		{
			var deviceModel = (DeviceMitanoKalancha)_deviceViewModel;

			_persister.WriteConfigDateTime(deviceModel.Address);
			_persister.WriteRs485Config(deviceModel.DeviceInfo.Address, deviceModel.RsDevicesConfigurations.ToArray());
			if (save)
			{
				_persister.SaveConfig(deviceModel.DeviceInfo.Address);
			}
		}

		/// <summary>
		/// Cancellation is checked only after each of the first four sections; once the keys are
		/// being written the remaining sections always run. A cancelled run never reaches the final
		/// write that carries the save flag.
		/// </summary>
		private void SaveAllToDeviceMethod(WorkerInfo info, bool save)
		{
			info.Progress("Общие настройки", 0);
			WriteGeneralInfo();
			if (info.IsCancelled)
			{
				return;
			}

			info.Progress("Параметры связи", 14);
			WriteConnectionProperties();
			if (info.IsCancelled)
			{
				return;
			}

			info.Progress("Каналы связи", 28);
			WriteConnectionConfiguration();
			if (info.IsCancelled)
			{
				return;
			}

			info.Progress("Шлейфы", 42);
			WriteSensors();
			if (info.IsCancelled)
			{
				return;
			}

			info.Progress("Ключи TM", 57);
			WriteKeys();

			info.Progress("Выход PGM 1", 71);
			WritePgmOut(true);

			info.Progress("Выход PGM 2", 85);
			WritePgmOut(false);

			info.Progress("Параметры интеграции", 100);
			WriteRs485Config(save);

			info.Progress("Завершено", 100);
		}

		private bool SaveToDeviceTemplate(Action<bool> saveProc, bool arg)
		{
			return SaveToDeviceTemplate(() => saveProc(arg));
		}
		/// <summary>
		/// With validation errors, no device call is made and the first page with an error is
		/// shown. Otherwise the state poll and sensor reader are stopped and awaited, the save
		/// runs, and both are restarted in finally only if they were running. The keep-alive is not
		/// paused. Only TimeoutException is turned into a false result.
		/// </summary>
		private bool SaveToDeviceTemplate(Action saveProc)
		{
			if (_deviceViewModel.HasErrors)
			{
				ShowError();
				return false;
			}

			var oldState = _readingGeneralInfoCurrentState;
			if (oldState)
			{
				StopReadingGeneralInfoCurrentState();
				while (_readingGeneralInfoCurrentState)
				{
					System.Threading.Thread.Sleep(50);
				}
			}

			var running = _sensorValuesReader.IsRunning;
			if (running)
			{
				_sensorValuesReader.Stop();
				while (_sensorValuesReader.IsRunning)
				{
					System.Threading.Thread.Sleep(50);
				}
			}

			try
			{
				saveProc();
				return true;
			}
			catch (TimeoutException ex)
			{
				_view.ShowError("Произошла ошибка сохранения.\n\n" + ex.Message);
				return false;
			}
			finally
			{
				if (oldState)
				{
					StartReadingGeneralInfoCurrentState();
				}

				if (running)
				{
					_sensorValuesReader.Start();
				}
			}
		}

		/// <summary>
		/// Asks the view model for an error on the given page and, if there is one, shows it on
		/// that tab.
		/// </summary>
		private bool ShowPageIfHasErrors(string propertyName)
		{
			var hasError = false;
			var err = _deviceViewModel.GetError(propertyName);
			if (err != null)
			{
				_view.ShowErrorForTab(propertyName, err);
				hasError = true;
			}

			return hasError;
		}

		/// <summary>
		/// The dialog edits a clone, so the stored id changes only after the value is accepted and
		/// passes CheckKey.
		/// </summary>
		public void EditKeyId(int index)
		{
			var value = _view.EditKeyId((byte[])_deviceViewModel.Keys[index].Id.Clone());
			if (value == null || !CheckKey(value))
			{
				return;
			}

			_deviceViewModel.Keys[index].Id = value;
		}

		#region Export

		/// <summary>
		/// Needs a previously read archive. The chosen file name is stored in a field for the
		/// background worker. After a successful export the PDF is opened through the shell, and a
		/// failure to open it is only logged.
		/// </summary>
		public void ExportArchiveToPdf()
		{
			if (((DeviceMitanoKalancha)_deviceViewModel).Archive.Count == 0)
			{
				_view.ShowError("Чтобы экспортировать архив в PDF сначала необходимо считать архив с устройства.");
				return;
			}

			_exportArchiveFileName = _view.QueryFileToExport(".pdf", "Файлы PDF (*.pdf)|*.pdf");
			if (String.IsNullOrEmpty(_exportArchiveFileName))
			{
				return;
			}

			if (!_view.ShowProgressDialog(ExportAchiveToPdfMethod, "Экспорт..."))
			{
				return;
			}

			_log.Debug("Opening archive...");
			try
			{
				Process.Start(_exportArchiveFileName);
				_log.Debug("Archive export done.");
			}
			catch (Exception ex)
			{
				_log.ErrorFormat("Can not open pdf file. {0}", ex);
			}
		}

		/// <summary>
		/// Runs the export on a BackgroundWorker while this thread shows estimated progress every
		/// 200 ms. The estimate is p = (15 - 225/(t+15))*2*100/30/0.85, which gives 0 at t = 0 s,
		/// about 58 at t = 15 s and reaches the 100 cap at t = 85 s. An exception from the worker
		/// is captured and rethrown here after it finishes.
		/// </summary>
		private void ExportAchiveToPdfMethod(WorkerInfo workerInfo)
		{
			try
			{
				using (var bg = new BackgroundWorker())
				{
					Exception bgError = null;
					bg.DoWork += (s, e) =>
					{
						try
						{
							ExportArchiveBgWorkerMethod(s, e);
						}
						catch (Exception bgEx)
						{
							bgError = bgEx;
						}
					};
					bg.RunWorkerAsync();

					var sw = new Stopwatch();
					sw.Start();
					while (bg.IsBusy)
					{
						System.Threading.Thread.Sleep(200);
						var t = sw.Elapsed.TotalSeconds;
						var p = (((-(225.0 / (t + 15))) + 15) * 2.0);
						p = p * 100 / 30 / 0.85; // просто зданый %
						if (p > 100)
							p = 100;
						workerInfo.Progress($"Выполнено {(int)p}%", (int)p);
					}

					if (bgError != null)
					{
						throw bgError;
					}
				}
			}
			catch (Exception ex)
			{
				workerInfo.Progress("Ошибка Экспорта", 100);
				_log.ErrorFormat("Export error: {0}.", ex);
				throw;
			}
		}

		/// <summary>
		/// Passes the whole archive, sorted by Index, along with the time bounds (only when the
		/// time filter is enabled) and the selected groups.
		/// </summary>
		private void ExportArchiveBgWorkerMethod(object sender, DoWorkEventArgs e)
		{
			try
			{
				var items = _deviceViewModel.Archive.OrderBy(v => v.Index).ToArray();
				var from = PluginSettings.Instance.IsTimeFilterEnabled
					? this._filterFrom
					: null;
				var to = PluginSettings.Instance.IsTimeFilterEnabled
					? this._filterTo
					: null;
				var groups = PluginSettings.Instance.ArchiveFilterGroups.Where(kv => kv.Value).Select(kv => kv.Key);
				var data = new PdfReportData(((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address, ((DeviceMitanoKalancha)_deviceViewModel).ArchiveReadTime,
					items, from, to, groups);
				PdfExporter.Export(_exportArchiveFileName, data);
				_log.DebugFormat("Exported {0} records.", data.Items.Length);
			}
			catch (Exception ex)
			{
				_log.ErrorFormat("Export error: {0}.", ex);
				throw;
			}
		}

		#endregion

		public void ChangeFilter(Group group, bool isSelected)
		{
			PluginSettings.Instance.SelectArchiveFilterGroup(group, isSelected);
			UpdateArchiveItemsView();
		}

		public void EnableTimeFilter(bool enabled)
		{
			PluginSettings.Instance.IsTimeFilterEnabled = enabled;
			UpdateArchiveItemsView();
		}

		/// <summary>
		/// Text that fails to parse clears that bound. A "to" value at exactly midnight is moved to
		/// 23:59:59 of the same day, so a date-only entry covers the whole day. The view is rebuilt
		/// only when a bound actually changes.
		/// </summary>
		public void ChangeFilter(string from, string to)
		{
			DateTime? fromF = null;
			DateTime? toF = null;

			if (DateTime.TryParse(from, out DateTime f))
				fromF = f;

			if (DateTime.TryParse(to, out DateTime t))
			{
				toF = t;
				if (toF.Value.TimeOfDay == TimeSpan.Zero)
					toF = t.AddDays(1).AddSeconds(-1);
			}

			if (_filterFrom == fromF && _filterTo == toF)
			{
				return;
			}

			_filterFrom = fromF;
			_filterTo = toF;

			UpdateArchiveItemsView();
		}


		private void UpdateArchiveItemsView()
		{
			var deviceModel = (DeviceMitanoKalancha)_deviceViewModel;
			var items = GetFilteredArchiveItems(deviceModel.Archive);
			_deviceViewModel.SetArchiveAndNotify(items);
		}

		/// <summary>
		/// Items with errors always pass. Time bounds are inclusive and apply only when the time
		/// filter is enabled. Every other item must share a group with the selected set, so with no
		/// groups selected only error items remain. The group set is fixed here, but the Where runs
		/// lazily when the result is enumerated, reading the filter fields at that time.
		/// </summary>
		private IEnumerable<ArchiveItem> GetFilteredArchiveItems(IEnumerable<ArchiveItem> items)
		{
			var groups = PluginSettings.Instance.ArchiveFilterGroups.Where(kv => kv.Value).Select(kv => kv.Key).ToArray();
			return items.Where(i =>
			{
				if (i.HasErrors)
					return true;

				if (PluginSettings.Instance.IsTimeFilterEnabled)
				{
					if (_filterFrom.HasValue && i.Registered < _filterFrom)
						return false;

					if (_filterTo.HasValue && _filterTo < i.Registered)
						return false;
				}

				var itemContainsGroup = i.Groups.Intersect(groups).Any();
				if (!itemContainsGroup)
				{
					return false;
				}
				return true;
			});
		}


		#region IMitanoKalanchaPresenter implementation

		/// <summary>
		/// Stops all three background loops without waiting for them and without leaving
		/// programming mode.
		/// </summary>
		public void Close()
		{
			StopSendKeepAlive();
			StopReadingGeneralInfoCurrentState();
			_sensorValuesReader.Stop();
		}

		public bool ShowQueryYesNo(string msg, string caption)
		{
			return _view.ShowQueryYesNo(msg, caption);
		}

		public void ShowErrorMessage(string msg)
		{
			_view.ShowError(msg);
		}

		public uint QueryTempPassword()
		{
			return _view.QueryTempPassword();
		}

		public bool QueryDeviceDisconnectedWhenSave()
		{
			return _view.QueryDeviceDisconnectedWhenSave();
		}

		public void WriteTempPassword(uint password)
		{
			_persister.WriteTempPassword(((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address, password);
		}

		#endregion
		/// <summary>
		/// Signature used with BeginInvoke to run the polling and keep-alive loops on a pool
		/// thread.
		/// </summary>
		private delegate void WorkerEventHandler(AsyncOperation asyncOperation);
	}
}
