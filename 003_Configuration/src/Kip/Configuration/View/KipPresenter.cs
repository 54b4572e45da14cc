/*
 * Drives the configuration screen for one device: it holds a device view model, forwards reads,
 * writes and service commands to the persister keyed by the device's slave address, and pushes the
 * results back into the view model. Bind must run before any method that uses the view. While
 * certain pages are shown, a background loop polls the current state every 350 ms and posts each
 * result through an AsyncOperation to the context that created it. Saving stops this loop, waits
 * for it to end and restarts it afterwards. Archive reads fetch records in chunks and merge them
 * with the held archive, and a date filter picks the items the view model gets. Export writes the
 * archive as a COMTRADE record on a BackgroundWorker while a dialog shows an estimated percentage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Threading;
using Wisp.Comtrade;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Kip.Configuration.DataAccess;
using Telmevio.Kip.Configuration.Domain;
using Telmevio.Kip.Configuration.ViewModel;
using DateTime = System.DateTime;

namespace Telmevio.Kip.Configuration.View
{
	public class KipPresenter
	{
		/// <summary>
		/// Set by Bind and cleared to null by Disconnect once the view is closed.
		/// </summary>
		private IConfigKipRs485View _view;
		private readonly IKipRs485Persister _persister;
		private readonly DeviceKipViewModel _deviceViewModel;
		private delegate void WorkerEventHandler(AsyncOperation asyncOperation);
		private readonly IMyLog _log;
		/// <summary>
		/// Identity token of the running poll loop. The loop ends as soon as this field no longer
		/// refers to the operation it was started with, so setting it to null or replacing it stops
		/// the loop.
		/// </summary>
		private AsyncOperation _readCurrentStateAsyncOperation;
		/// <summary>
		/// True while ReadCurrentStateProc runs. SaveToDeviceTemplate spins on it to wait for the
		/// loop to finish.
		/// </summary>
		private bool _readingGeneralInfoCurrentState;
		/// <summary>
		/// Chosen in ExportArchiveToComtrade and read later by the background export method.
		/// </summary>
		private string _exportArchivefileName;
		public readonly Kip DeviceHost;

		/// <summary>
		/// Null means no bound on that side. The bounds apply only while
		/// PluginSettings.Instance.IsTimeFilterEnabled is set.
		/// </summary>
		private DateTime? _filterFrom;
		private DateTime? _filterTo;

		public IConfigKipRs485View View
		{
			get { return _view; }
		}

		public IModbusChannel Channel
		{
			get { return _persister.Channel; }
		}

		public event Action<Exception> OnConnectionError;

		/// <summary>
		/// devHost is cast straight to Kip, so any other implementation throws
		/// InvalidCastException. The final EnableTimeFilter(false) writes the shared PluginSettings
		/// and pushes the unfiltered archive to the view model.
		/// </summary>
		public KipPresenter(Rs485DeviceInfo deviceInfo, IKipRs485Persister persister, IHost host, IConfigExtension devHost)
		{
			if (deviceInfo == null)
				throw new ArgumentNullException("deviceInfo");
			DeviceHost = (Kip) devHost;
			_persister = persister ?? throw new ArgumentNullException("persister");
            _log = host.GetLogger(typeof(KipPresenter));
            var device = new DeviceKip(deviceInfo);
            _deviceViewModel = new DeviceKipViewModel(device, this);
            EnableTimeFilter(false);
		}

		~KipPresenter()
		{
		}

		public void Bind(IConfigKipRs485View view)
		{
			_view = view ?? throw new ArgumentNullException("view");
			_view.Bind(this, _deviceViewModel);
		}

		/// <summary>
		/// Returns a single step. It gets the total step count and reports 100/totalSteps with
		/// integer division, so totalSteps 3 reports 33%. A totalSteps of 0 throws
		/// DivideByZeroException.
		/// </summary>
		public Action<int>[] GetReadingSteps(WorkerInfo workerInfo)
		{
			var procs = new List<Action<int>>();
			procs.Add(totalSteps =>
			{
			    _log.Debug("Reading general info...");
				ReadGeneralInfo();
			    _log.Debug("General info read successfully...");
				var percents = 100/totalSteps;
				workerInfo.Progress(string.Format("Общие настройки, {0}%", percents), percents);
			});
			return procs.ToArray();
		}

		/// <summary>
		/// One persister call returns both the general info and the current state, and both are
		/// stored in the view model.
		/// </summary>
		public void ReadGeneralInfo()
		{
			var slaveId = ((DeviceKip)_deviceViewModel).DeviceInfo.Address;
			CurrentState currentState;
			var generalInfo = _persister.ReadGeneralInfo(slaveId, out currentState);
            _deviceViewModel.SetGeneralInfo(generalInfo);
            _deviceViewModel.SetCurrentState(currentState);
		}

		/// <summary>
		/// Returns false without any effect while firmware loads. Polling stops before the dirty
		/// check, so if the user keeps the changes the method returns false with polling still
		/// stopped. The exception is null for a normal disconnect and is passed on to
		/// NotifyDisconnected.
		/// </summary>
		public bool Disconnect(Exception exception)
		{
			if (_deviceViewModel.FwLoading) return false;
			StopReadingCurrentState();
		    var currentDevice = (DeviceKip)_deviceViewModel;
			if (exception != null)
			{
				_log.ErrorFormat("Device disconnected ({0}): {1}.", currentDevice.DeviceInfo.Name,  exception);
			}
            if (_deviceViewModel.IsDirty)
			{
				if (!_view.QueryCloseAndLooseChanges())
				{
					return false;
				}
			}
			if (_view != null)
			{
				_view.Close();
				_view = null;
			}
            currentDevice.DeviceInfo.NotifyDisconnected(_persister.Channel, exception);
			return true;
		}

		public void SaveToFile(string fileName)
		{
			_persister.SaveToFile((DeviceKip)_deviceViewModel, fileName);
		}

		/// <summary>
		/// The loaded settings are marked dirty so that Disconnect asks before discarding them,
		/// because they are not yet on the device.
		/// </summary>
		public void LoadFromFile(string fileName)
		{
			var device = _persister.LoadFromFile(fileName);
			_deviceViewModel.SetGeneralInfo(device.GeneralInfo);
			_deviceViewModel.GeneralInfo.IsDirty = true;
		}

        /// <summary>
        /// The delegate captures saved. The result is true only if the template did not bail out on
        /// validation or timeout and the progress dialog returned true.
        /// </summary>
        public bool SaveToDevice()
		{
			var saved = false;
			Action saveProc = delegate { saved = _view.ShowProgressDialog(SaveAllToDeviceMethod, "Запись"); };
			return SaveToDeviceTemplate(saveProc) && saved;
		}

		/// <summary>
		/// Writes on the calling thread with no progress dialog, still under the template's
		/// validation and polling pause.
		/// </summary>
		public bool SaveGeneralInfoToDevice()
        {
			return SaveToDeviceTemplate(WriteGeneralInfo);
		}

		public void WriteControlRegister()
		{
			_persister.WriteControlRegister((DeviceKip)_deviceViewModel);
		}

		public void WriteServiceModeRegister()
		{
			_persister.WriteServiceModeRegisters((DeviceKip)_deviceViewModel);
		}

        public void MsteSendCalibrateGndCommand()
        {
            _persister.WriteMsteSendCalibrateGndCommand((DeviceKip)_deviceViewModel);
        }

        public void MsteSendCalibrateCurrentCommand(ushort calibrate)
        {
            _persister.WriteMsteSendCalibrateCurrentCommand((DeviceKip)_deviceViewModel, calibrate);
        }

		public void MsteSendChangeRelayOnCommand()
		{
			_persister.WriteMsteChangeRelayOnCommand((DeviceKip) _deviceViewModel);
		}

		public void MsteSendChangeRelayOffCommand()
		{
			_persister.WriteMsteChangeRelayOffCommand((DeviceKip)_deviceViewModel);
		}

		public void MsteSaveConfigCommand()
		{
			_persister.WriteMsteSaveConfigCommand((DeviceKip)_deviceViewModel);
		}

        public void MsteSetCurrentValueCommand(ushort value)
        {
            _persister.WriteMsteSetCurrentValueCommand((DeviceKip)_deviceViewModel, value);
        }

		public void MippCalibrateChannelCommand(ushort channelNum, short calibrateVal)
        {
            _persister.WriteMippCalibrateChannelCommand((DeviceKip)_deviceViewModel, channelNum, calibrateVal);
        }

        public void MippReadVirtualGndCommand()
        {
            _persister.WriteMippReadVirtualGndCommand((DeviceKip)_deviceViewModel);
        }

        public void WriteMippKeyPotentialDelayCommand(ushort value)
        {
            _persister.WriteMippKeyPotentialDelay((DeviceKip)_deviceViewModel, value);
        }

        public void MippSaveConfigCommand()
		{
			_persister.WriteMippSaveConfigCommand((DeviceKip)_deviceViewModel);
		}

		public void WriteCurrentDateTime()
		{
			_persister.WriteCurrentDateTime((DeviceKip)_deviceViewModel);
		}

		public void UpdateSerialNumber()
        {
			var slaveId = ((DeviceKip)_deviceViewModel).DeviceInfo.Address;
            var device = (DeviceKip)_deviceViewModel;
			_persister.UpdateSerialNumber(slaveId, device.GeneralInfo);
		}

		/// <summary>
		/// The filtered view is refreshed only when the dialog reports success. A failed or
		/// cancelled read leaves the view model unchanged.
		/// </summary>
		public void ReadArchive()
		{
			Action<WorkerInfo> readProc = ReadArchiveMethod;

			if (!_view.ShowProgressDialog(readProc, "Чтение архива."))
				return;

			UpdateArchiveItemsView();
		}

	    /// <summary>
	    /// A string that does not parse becomes null, which means no bound. An end time of exactly
	    /// midnight is moved to 23:59:59 of that day, so a date-only end includes the whole day.
	    /// When both bounds are unchanged, the view is not refreshed.
	    /// </summary>
	    public void ChangeFilter(string from, string to)
	    {
	        DateTime? timeFrom = null, timeTo = null;

            if (DateTime.TryParse(from, out DateTime parsedTime))
	            timeFrom = parsedTime;
	        if (DateTime.TryParse(to, out parsedTime))
	        {
	            timeTo = parsedTime;
	            if (timeTo.Value.TimeOfDay == TimeSpan.Zero)
	            {
	                DateTime dateTime = parsedTime.AddDays(1);
	                timeTo = dateTime.AddSeconds(-1);
	            }
	        }

	        if (_filterFrom == timeFrom && _filterTo == timeTo)
	            return;
	        _filterFrom = timeFrom;
	        _filterTo = timeTo;

	        UpdateArchiveItemsView();
	    }

	    public void EnableTimeFilter(bool enabled)
	    {
	        PluginSettings.Instance.IsTimeFilterEnabled = enabled;
	        UpdateArchiveItemsView();
	    }

	    private void UpdateArchiveItemsView()
	    {
	        var device = (DeviceKip) _deviceViewModel;
	        var items = GetFilteredArchiveItems(device.Archive);
	        _deviceViewModel.SetArchiveAndNotify(items);
	    }

	    /// <summary>
	    /// The Where query is deferred, so the predicate reads the filter fields and the setting
	    /// each time it is enumerated. Items with errors always pass. Both bounds are inclusive.
	    /// </summary>
	    private IEnumerable<ArchiveItem> GetFilteredArchiveItems(IEnumerable<ArchiveItem> items)
	    {
	        return items.Where(i =>
	        {
	            if (i.HasErrors)
	                return true;

	            if (PluginSettings.Instance.IsTimeFilterEnabled)
	            {
	                if (_filterFrom.HasValue && i.MeasureTime < _filterFrom.Value)
	                    return false;
	                if (_filterTo.HasValue && i.MeasureTime > _filterTo.Value)
	                    return false;
	            }

	            return true;
	        });
	    }

	    /// <summary>
	    /// The window is the newest records ending at lastWritedIndex, capped at 1000 and at the
	    /// record count. For example, lastWritedIndex 5000 and count 3000 give readCount 1000 and
	    /// startRecord 4001.
	    /// </summary>
	    private void ReadArchiveMethod(WorkerInfo workerInfo)
		{
			try
			{
			    _log.Debug("Reading archive...");

				var lastWritedIndex = ReadArchiveLastWrited();
				var count = ReadArchiveRecordsCount();
				var maxAvailableIndex = Math.Min(lastWritedIndex, count);
				var appendCount = 0u;
                var readCount = Math.Min(1000u, maxAvailableIndex);
				var startRecord = lastWritedIndex - readCount + 1;

			    var archiveItems = ((DeviceKip) _deviceViewModel).Archive;
			    if (archiveItems.Count > 0)
			    {
			        // The read resumes at the last held item not yet marked sent, that record
			        // included. With startRecord 4001, readCount 1000 and RecordNum 4900,
			        // readCount becomes 101 and startRecord becomes 4900.
			        var newestItem = archiveItems.FindLast(t => !t.IsSended);

			        if (newestItem != null)
			        {
                        readCount = startRecord + readCount - newestItem.RecordNum;
                        appendCount = 0;
			            startRecord = newestItem.RecordNum;
			        }
			        else
			        {
			            // Held items already inside the window count as appended, so the loop
			            // reads only the remainder. The read starts after the item whose Index is
			            // 0.
			            var olderItem = archiveItems.FirstOrDefault(t => t.Index == 0);
			            appendCount = (uint)archiveItems.Count(t => t.RecordNum >= startRecord);
			            startRecord = olderItem.RecordNum + 1;
			        }
			    }

				// Reads chunks of at most 36 records. appendCount is passed as the index the
				// persister gives the first record of the chunk.
				while (appendCount < readCount)
				{
                    var numberToRead = Math.Min(36u, readCount - appendCount);

					_log.DebugFormat("Reading archive {0}-{1}...", startRecord, startRecord + numberToRead);
					var items = ReadArchive(startRecord, numberToRead, appendCount).ToArray();
					// Held items that ArchiveItemComparer matches to a freshly read one are
					// dropped, and the new items are appended, so re-read records replace the old
					// copies.
					var compareResult = archiveItems.Except(items, new ArchiveItemComparer()).ToList();
					compareResult.AddRange(items);

					archiveItems.Clear();
					archiveItems.AddRange(compareResult);
                    
					_log.DebugFormat("Archive read successfully {0}-{1}...", startRecord, startRecord + numberToRead);

					// Progress is taken before advancing, so appendCount 36 of readCount 101 shows
					// 35% under integer division.
					var pos = 100 * appendCount / readCount;
				    workerInfo.Progress($"Архив, {pos}%", (int) pos);

                    // On cancel the method returns normally. Chunks already merged stay in the
                    // archive, but the read time, the last index and the Index values are not
                    // updated.
                    if (workerInfo.IsCancelled)
					{
						workerInfo.Progress("Прервано пользователем", 100);
						return;
					}
                    startRecord += numberToRead;
					appendCount += numberToRead;
				}
				// Index is renumbered by descending Id, so Index 0 is the item with the highest
				// Id. The else branch above relies on this on the next read.
				archiveItems = archiveItems.OrderByDescending(t => t.Id).ToList();
                for (int i = 0; i < archiveItems.Count; i++) archiveItems[i].Index = ((uint) i);
				((DeviceKip) _deviceViewModel).ArchiveReadTime = DateTime.Now;
				((DeviceKip) _deviceViewModel).LastRecordIndex = lastWritedIndex;
				_log.Debug("Archive read successfully...");
			}
			catch (Exception e)
			{
				// The dialog is closed at 100% with an error message, and the exception is
				// rethrown so the caller sees the failure.
				workerInfo.Progress("Ошибка чтения", 100);
				_log.ErrorFormat("Read error: {0}.", e);
				throw;
			}
		}

		/// <summary>
		/// These wrappers each pass the device's slave address to the matching persister call.
		/// </summary>
		public IEnumerable<ArchiveItem> ReadArchive(uint startRecord, uint recordsCount, uint recordIndex)
		{
			var slaveId = ((DeviceKip)_deviceViewModel).DeviceInfo.Address;
			return _persister.ReadArchive(slaveId, startRecord, recordsCount, recordIndex);
		}

		public uint ReadArchiveRecordsCount()
		{
			var slaveId = ((DeviceKip)_deviceViewModel).DeviceInfo.Address;
			return _persister.ReadArchiveRecordsCount(slaveId);
		}

		public uint ReadArchiveLastWrited()
		{
			var slaveId = ((DeviceKip)_deviceViewModel).DeviceInfo.Address;
			return _persister.ReadArchiveLastWrited(slaveId);
		}

        public void WriteCommandSendMeasurements()
        {
            var slaveId = ((DeviceKip)_deviceViewModel).DeviceInfo.Address;
            _persister.WriteCommandToSendMeasurements(slaveId);
        }

		/// <summary>
		/// Requires a previously read archive. An empty or cancelled file choice ends the method
		/// before any export runs.
		/// </summary>
		public void ExportArchiveToComtrade()
		{
			if (((DeviceKip) _deviceViewModel).Archive.Count == 0)
			{
				_view.ShowError("Чтобы экспортировать архив сначала необходимо считать архив с устройства.");
				return;
			}

			_exportArchivefileName = _view.QueryFileToExport(".cfg", "Файлы Comtrade (*.cfg)|*.cfg");
			if (string.IsNullOrEmpty(_exportArchivefileName))
				return;

			_view.ShowProgressDialog(ExportArchiveToComtradeMethod, "Экспорт...");
			_log.Debug("Archive export done.");
		}

        /// <summary>
        /// The worker's exceptions are captured inside DoWork. After the worker stops,
        /// ExceptionDispatchInfo rethrows them with their original stack so the catch below reports
        /// them.
        /// </summary>
        private void ExportArchiveToComtradeMethod(WorkerInfo workerInfo)
		{
			try
			{
				using (var exportWorker = new BackgroundWorker())
				{
					Exception exportError = null;
					exportWorker.DoWork += (s, a) =>
					{
						try { ExportArchiveBgWorkerMethod(s, a); }
						catch (Exception ex) { exportError = ex; }
					};
					exportWorker.RunWorkerAsync();

					var timer = new Stopwatch();
					timer.Start();
					while (exportWorker.IsBusy)
					{
						Thread.Sleep(200);

						// A time-based estimate, not real progress. At 0 s it gives 0%. At 15 s it
						// gives (−7.5+15)×2×100/30/0.85 ≈ 58%. The raw value reaches the 100 cap
						// at 85 s.
						var progress = -225.0 / (timer.Elapsed.TotalSeconds + 15) + 15;
						progress = progress * 2;
						progress = progress * 100 / 30 / 0.85;
						if (progress > 100) progress = 100;

						workerInfo.Progress($"Выполнено {(int)progress}%", (int)progress);
					}
					if (exportError != null)
						ExceptionDispatchInfo.Capture(exportError).Throw();
				}
			}
			catch (Exception e)
			{
				workerInfo.Progress("Ошибка Экспорта", 100);
				_log.ErrorFormat("Export error: {0}.", e);
				throw;
			}

		}

		private void ExportArchiveBgWorkerMethod(object sender, DoWorkEventArgs e)
		{
		    try
		    {
		        // Samples are ordered by measure time, so items[0] is the earliest and becomes the
		        // start and trigger time.
		        var items = _deviceViewModel.Archive.OrderBy(v => v.MeasureTime).ToArray();

                var writer = new RecordWriter {stationName = "Test Station"};
				// Three analog and three digital channels are declared. The value arrays passed to
				// AddSample below follow the same order.
				writer.AddAnalogChannel(new AnalogChannelInformation("Potential", "A", "V", 0, 4096));
				writer.AddAnalogChannel(new AnalogChannelInformation("Voltage", "B", "V", 0, 4096));
				writer.AddAnalogChannel(new AnalogChannelInformation("Amperage", "C", "A", 0, 4096));
                writer.AddDigitalChannel(new DigitalChannelInformation("SMK", "D"));
                writer.AddDigitalChannel(new DigitalChannelInformation("220V available", "E"));
                writer.AddDigitalChannel(new DigitalChannelInformation("In powersave mode", "F"));

		        var startTime = items[0].MeasureTime;
				writer.startTime = startTime;
				writer.deviceId = "1";
				writer.triggerTime = startTime;


				for (int i = 0; i < items.Length; i++)
				{
					var item = items[i];
					// Sample time is in microseconds from the start, rounded away from zero. An
					// item 2.5 s after the start becomes 2,500,000.
					writer.AddSample(
							(long)Math.Round((item.MeasureTime - startTime).TotalSeconds * 1000000, MidpointRounding.AwayFromZero),
							new double[] { item.Potential, item.Voltage, item.Amperage },
                            new bool[] { item.IsDoorOpen, item.IsV220Available, item.IsInPowerSaveMode });
				}

				// Creates an empty file first if none exists, and disposes the handle so
				// SaveToFile can open the file.
				if (!File.Exists(_exportArchivefileName))
					File.Create(_exportArchivefileName).Dispose();

				writer.SaveToFile(_exportArchivefileName, Wisp.Comtrade.DataFileType.ASCII);

				// The written file is opened again and parsed, so a file the reader cannot read
				// surfaces as an export error.
				var reader = new Wisp.Comtrade.RecordReader(_exportArchivefileName);
				var _ = reader.Configuration;
				var analogDictionary = reader.GetAnalogPrimaryChannel(0);
				_log.DebugFormat("Exported {0} records.", 0);
		    }
		    catch (Exception ex)
		    {
		        _log.ErrorFormat("Export error: {0}.", ex);
		        throw;
		    }
		}

		/// <summary>
		/// Does nothing while a loop is already registered. The operation binds to the caller's
		/// synchronization context, and the delegate's BeginInvoke runs the loop asynchronously.
		/// </summary>
		private void StartReadingCurrentState()
		{
			if (_readCurrentStateAsyncOperation != null)
				return;
			_readCurrentStateAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
			var proc = new WorkerEventHandler(ReadCurrentStateProc);
			proc.BeginInvoke(_readCurrentStateAsyncOperation, null, null);
		}

		/// <summary>
		/// Only clears the token. The loop notices within about one 10 ms sleep and exits.
		/// </summary>
		private void StopReadingCurrentState()
		{
			_readCurrentStateAsyncOperation = null;
		}

		/// <summary>
		/// Each cycle waits 350 ms in 10 ms slices, checking the token, then reads once. A read
		/// error posts the error and ends the loop. The field still holds the operation afterwards,
		/// so StartReadingCurrentState stays a no-op until StopReadingCurrentState clears it.
		/// </summary>
		private void ReadCurrentStateProc(AsyncOperation asyncoperation)
		{
			_readingGeneralInfoCurrentState = true;
			try
			{
				var sw = new Stopwatch();
				var interval = TimeSpan.FromMilliseconds(350);

				while (true)
				{
				    sw.Start();
				    while (sw.Elapsed < interval)
				    {
				        Thread.Sleep(10);
				        if (_readCurrentStateAsyncOperation != asyncoperation)
				            return;
				    }

				    sw.Reset();

				    var slaveId = ((DeviceKip)_deviceViewModel).DeviceInfo.Address;
				    try
				    {
				        var currentState = _persister.ReadCurrentState(slaveId);
				        NotifyCurrentState(currentState);
				    }
				    catch (Exception e)
				    {
				        // Passes the current field rather than the parameter, so nothing is posted
				        // if polling was stopped in the meantime.
				        NotifyConnectionError(_readCurrentStateAsyncOperation, e);
				        _log.Error("Current state read error. " + e.Message);
				        return;
				    }
                }
			}
			finally
			{
				_readingGeneralInfoCurrentState = false;
			}
		}

		private void NotifyCurrentState(CurrentState currentState)
		{
			// Copied to a local so a concurrent StopReadingCurrentState cannot null the field
			// between the check and the Post.
			var asyncOperation = _readCurrentStateAsyncOperation;
			if (asyncOperation != null)
			{
				asyncOperation.Post(ReportCurrentState, currentState);
			}
		}

		/// <summary>
		/// Runs through Post on the context that created the operation, so the view model is
		/// updated there and not on the polling thread.
		/// </summary>
		private void ReportCurrentState(object state)
		{
			_deviceViewModel.SetCurrentState((CurrentState)state);
		}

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
			Action<Exception> handler = OnConnectionError;
			if (handler != null) handler(exception);
		}

		/// <summary>
		/// Only these three pages poll the current state. Any other page stops the loop.
		/// </summary>
		public void SetCurrentPage(string pageName)
		{
			if (pageName == "General" || pageName == "Measurements" || pageName == "PolLinePage")
			{
				StartReadingCurrentState();
			}
			else
			{
				StopReadingCurrentState();
			}
			_deviceViewModel.SetCurrentPage(pageName);
		}

		/// <summary>
		/// Only the General page is checked. If it has no error, this throws even though the view
		/// model reported errors.
		/// </summary>
		private void ShowError()
		{
			if (ShowPageIfHasErrors("General")) return;
			throw new InvalidOperationException("Не найдена страница с ошибкой.");
		}

		private void WriteGeneralInfo()
		{
		    var device = (DeviceKip) _deviceViewModel;
			_persister.WriteGeneralInfo(device);
		}

		private void SaveAllToDeviceMethod(WorkerInfo info)
		{
			if (info.IsCancelled) return;
			info.Progress("Общие настройки", 0);
			WriteGeneralInfo();
			info.Progress("Завершено", 100);
		}

		/// <summary>
		/// A save never overlaps polling: the loop is stopped and waited on in 50 ms steps until
		/// its flag clears. Only TimeoutException is shown and turned into false; other exceptions
		/// propagate. The finally block restarts polling only if it was running before.
		/// </summary>
		private bool SaveToDeviceTemplate(Action saveProc)
		{
			if (_deviceViewModel.HasErrors)
			{
				ShowError();
				return false;
			}
			var wasReading = _readingGeneralInfoCurrentState;
			if (wasReading)
			{
				StopReadingCurrentState();
				while (_readingGeneralInfoCurrentState)
				{
					Thread.Sleep(50);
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
				if (wasReading)
				{
					StartReadingCurrentState();
				}
			}
		}

		/// <summary>
		/// Shows the error on the tab named like the property and returns whether one was found.
		/// </summary>
		private bool ShowPageIfHasErrors(string propertyName)
		{
			var hasError = false;
			var error = _deviceViewModel.GetError(propertyName);
			if (error != null)
			{
				_view.ShowErrorForTab(propertyName, error);
				hasError = true;
			}
			return hasError;
		}

		/// <summary>
		/// Stops current-state polling. The view is not closed here.
		/// </summary>
		public void Close()
		{
			StopReadingCurrentState();
		}
	}
}
