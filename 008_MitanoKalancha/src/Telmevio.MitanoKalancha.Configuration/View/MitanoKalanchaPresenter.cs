/*
 * Configures one device over a Modbus channel, with the persister as the only path to the device.
 * It reads each configuration section into a view model, writes edited sections back, loads and
 * saves whole configurations to files, and reads, filters and exports the 1024-record event
 * archive to PDF. The view drives it through Bind, SetCurrentPage and the Read/Save methods, and
 * each device call uses the address from the device model. Three background activities share the
 * channel: a 500 ms sensor reader, a 1 s current-state poll and a 3 s keep-alive that re-asserts
 * programming mode. Writes pause the first two and Disconnect or Close stops all three. Results
 * and errors from those threads reach the UI through the dispatcher or AsyncOperation.Post.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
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
    /// <summary>
    /// Lifecycle: construct, then call Bind before any method that reaches _view; Close or
    /// Disconnect stops the background work, and Disconnect also detaches the view.
    /// </summary>
    public class MitanoKalanchaPresenter : IMitanoKalanchaPresenter
    {
        /// <summary>
        /// Assigned by Bind and set back to null by Disconnect, so view-facing methods rely on Bind
        /// having run and on Disconnect not having closed the view yet.
        /// </summary>
        private IConfigRs485View _view;
        private readonly IMitanoKalanchaRs485Persister _persister;
        private readonly DeviceMitanoKalanchaViewModel _deviceViewModel;
        private readonly IMyLog _log;
        /// <summary>
        /// Acts as a run token for ReadCurrentStateProc: the worker keeps polling only while this
        /// field still references the operation it was started with, so setting it to null or
        /// replacing it ends that worker within about 10 ms.
        /// </summary>
        private AsyncOperation _readGeneralInfoAsyncOperation;
        /// <summary>
        /// Run token for SendKeepAliveProc; unlike the current-state token, the worker only checks
        /// it for null, not for identity.
        /// </summary>
        private AsyncOperation _keepAliveAsyncOperation;
        /// <summary>
        /// Written only by ReadCurrentStateProc (true on entry, false in its finally), so it tells
        /// callers whether a polling loop is still alive; SynchronizeTime and SaveToDeviceTemplate
        /// spin on it after stopping the poll.
        /// </summary>
        private bool _readingGeneralInfoCurrentState;
        /// <summary>
        /// Set after the first successful ReadConnectionProperties and never cleared in this class,
        /// so ReadConnectionConfiguration reads the properties itself at most once.
        /// </summary>
        private bool _isConnectionPropertiesCached;
        /// <summary>
        /// Handed from ExportArchiveToPdf to ExportArchiveBgWorkerMethod, which runs on another
        /// thread and reads the path from here.
        /// </summary>
        private string _exportArchivefileName;
        private readonly RecurrentTask _sensorValuesReader;
        /// <summary>
        /// Dispatcher of the thread that constructed the presenter; the sensor reader posts its
        /// results and errors through it so the view model is only touched on that thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        // информация о том, какую часть архива показывать (два инпута в "шапке" архива)
        private DateTime? _filterFrom;
        /// <summary>
        /// A null bound leaves that side of the time range open; Bind sets a default range and
        /// ChangeFilter(string, string) replaces it.
        /// </summary>
        private DateTime? _filterTo;

        /// <summary>
        /// Raised on the UI side (via the dispatcher or AsyncOperation.Post) when the sensor
        /// reader, the current-state poll or the keep-alive fails.
        /// </summary>
        public event Action<System.Exception> OnConnectionError;

        /// <summary>
        /// Exposes the persister's channel, the same one Disconnect reports in NotifyDisconnected.
        /// </summary>
        public IModbusChannel Channel
        {
            get { return _persister.Channel; }
        }

        /// <summary>
        /// Set from devHost by a cast, so passing any other IConfigExtension makes the constructor
        /// throw InvalidCastException.
        /// </summary>
        public MitanoKalancha DeviceHost { get; }

        /// <summary>
        /// Validates deviceInfo and persister, builds a fresh device model wrapped in its view
        /// model, and prepares the sensor reader without letting it run.
        /// </summary>
        public MitanoKalanchaPresenter(DeviceInfo deviceInfo, IMitanoKalanchaRs485Persister persister, IHost host, IConfigExtension devHost)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException("deviceInfo");
            }
            DeviceHost = (MitanoKalancha)devHost;

            _persister = persister ?? throw new ArgumentNullException("persister");
            _log = host.GetLogger(typeof(MitanoKalanchaPresenter));

            var device = new DeviceMitanoKalancha(deviceInfo);
            _deviceViewModel = new DeviceMitanoKalanchaViewModel(device, this);
            _deviceViewModel.Clean();
            // Captures the constructing thread's dispatcher, so the presenter must be created on
            // the UI thread the view model belongs to.
            _dispatcher = Dispatcher.CurrentDispatcher;

            // Each 500 ms tick reads the sensors on the reader's thread and posts the values to
            // the UI thread; a failed read is posted as a connection error instead of being
            // thrown.
            _sensorValuesReader = new RecurrentTask(
                TimeSpan.FromMilliseconds(500d),
                () =>
                {
                    try
                    {
                        var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
                        var sensorValues = _persister.ReadSensors(address);
                        _dispatcher.BeginInvoke(
                            DispatcherPriority.Normal,
                            new Action(() => _deviceViewModel.SetSensorValues(sensorValues)));
                    }
                    catch (Exception ex)
                    {
                        _dispatcher.BeginInvoke(
                            DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                ReportConnectionError(ex);
                            }));
                    }
                });
            // Stopped right away; only SetCurrentPage("Sensors") and the finally block of
            // SaveToDeviceTemplate start it.
            _sensorValuesReader.Stop();
        }

        // деструктор
        ~MitanoKalanchaPresenter()
        {
           
        }

        /// <summary>
        /// Connects the view to this presenter and the view model, then pushes the saved archive
        /// group filters and a default time window to it.
        /// </summary>
        public void Bind(IConfigRs485View view)
        {
            if (view == null)
            {
                throw new ArgumentNullException("view");
            }

            _view = view;
            _view.Bind(this, _deviceViewModel);
            // Group selections come from the PluginSettings singleton, so they persist across
            // presenters, while the time window below is per instance.
            _view.SetFilters(PluginSettings.Instance.ArchiveFilterGroups);

            // Default window runs from midnight three months before today to the last second of
            // today: Today, minus three months for the start, then plus one day minus one second
            // for the end.
            _filterTo = DateTime.Today;
            _filterFrom = _filterTo.Value.AddMonths(-3);
            _filterTo = _filterTo.Value.AddDays(1d).AddSeconds(-1d);
            _view.SetTimeFilter(PluginSettings.Instance.IsTimeFilterEnabled, _filterFrom, _filterTo);

        }

        public void OnSettingsChanged(object sender, EventArgs e)
        {
            UpdateArchiveItemsView();
        }

        /// <summary>
        /// Returns eight steps in device-read order; each receives the total step count from the
        /// caller and reports k*100/totalSteps after step k, so with totalSteps = 8 it reports 12,
        /// 25, 37, 50, 62, 75, 87 and 100 (integer division).
        /// </summary>
        public Action<int>[] GetReadingSteps(WorkerInfo workerInfo)
        {
            var steps = new List<Action<int>>()
            {
                totalSteps =>
                {
                    // Only the first step reports a 0% mark before its read starts.
                    workerInfo.Progress("Общие настройки, 0%", 0);
                    _log.Debug("Reading general info...");
                    ReadGeneralInfo();
                    _log.Debug("General info read successfully...");
                    var progress = 100 / totalSteps;
                    workerInfo.Progress("Общие настройки, " + progress + "%", progress);
                },
                totalSteps =>
                {
                    _log.Debug("Reading connection properties...");
                    ReadConnectionProperties();
                    _log.Debug("Connection properties read successfully...");
                    var progress = 200 / totalSteps;
                    workerInfo.Progress("Параметры связи, " + progress + "%", progress);
                },
                totalSteps =>
                {
                    _log.Debug("Reading connection configuration...");
                    ReadConnectionConfiguration();
                    _log.Debug("Connection configuration read successfully...");
                    var progress = 300 / totalSteps;
                    workerInfo.Progress("Каналы связи, " + progress + "%", progress);
                },
                totalSteps =>
                {
                    _log.Debug("Reading sensor configurations...");
                    ReadSensorConfigurations();
                    _log.Debug("Sensor configurations read successfully...");
                    var progress = 400 / totalSteps;
                    workerInfo.Progress("Шлейфы, " + progress + "%", progress);
                },
                totalSteps =>
                {
                    _log.Debug("Reading keys...");
                    ReadKeys();
                    _log.Debug("Keys read successfully...");
                    var progress = 500 / totalSteps;
                    workerInfo.Progress("Ключи TM, " + progress + "%", progress);
                },
                totalSteps =>
                {
                    _log.Debug("Reading PGM out 1...");
                    ReadPgmOut(true);
                    _log.Debug("PGM out 1 read successfully.");
                    var progress = 600 / totalSteps;
                    workerInfo.Progress("Выход PGM 1, " + progress + "%", progress);
                },
                totalSteps =>
                {
                    _log.Debug("Reading PGM out 1...");
                    ReadPgmOut(false);
                    _log.Debug("PGM out 2 read successfully.");
                    var progress = 700 / totalSteps;
                    workerInfo.Progress("Выход PGM 2, " + progress + "%", progress);
                },
                totalSteps =>
                {
                    _log.Debug("Reading Rs485Config...");
                    // Placed last because ReadRs485Config needs GeneralInfo.Number, which the
                    // first step loads.
                    ReadRs485Config();
                    _log.Debug("Rs485Config successfully.");
                    var progress = 800 / totalSteps;
                    workerInfo.Progress("Чтение параметров сети RS485, " + progress + "%", progress);
                }
            };

            return steps.ToArray();
        }

        /// <summary>
        /// The persister returns general info and, through the out parameter, the current state
        /// from one read, and both are stored in the view model.
        /// </summary>
        public void ReadGeneralInfo()
        {
            var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;

            CurrentState currentState;
            _deviceViewModel.SetGeneralInfo(_persister.ReadGeneralInfo(address, out currentState));
            _deviceViewModel.SetCurrentState(currentState);
        }

        public void ReadConnectionProperties()
        {
            var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
            _deviceViewModel.SetConnectionProperties(_persister.ReadConnectionProperties(address));
            _isConnectionPropertiesCached = true;
        }

        /// <summary>
        /// Reads connection properties first if they have never been read, then loads the channel
        /// configurations.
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
        /// The persister fills the existing Keys collection in place instead of returning a new
        /// one, so the view model is told about the change explicitly.
        /// </summary>
        public void ReadKeys()
        {
            var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
            var keys = ((DeviceMitanoKalancha)_deviceViewModel).Keys;
            _persister.ReadKeys(address, keys);
            _deviceViewModel.NotifyKeysChanged();
        }

        /// <summary>
        /// The flag picks the output: true means PGM output 1, false means output 2, both when
        /// reading and when storing in the view model.
        /// </summary>
        public void ReadPgmOut(bool first)
        {
            var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
            _deviceViewModel.SetPgmOut(_persister.ReadPgm(address, first), first);
        }

        /// <summary>
        /// Uses the device type and GeneralInfo.Number already held by the model, so general info
        /// must have been read or loaded beforehand.
        /// </summary>
        public void ReadRs485Config()
        {
            var original = (DeviceMitanoKalancha)_deviceViewModel;
            var address = original.DeviceInfo.Address;
            _deviceViewModel.SetRs485Config(_persister.ReadRs485DeviceConfigurations(address, original.DeviceInfo.Type, original.GeneralInfo.Number));
        }

        /// <summary>
        /// Inverts the stored output value, writes it together with the output's current Enabled
        /// and Action settings, and then records the new value in the view model.
        /// </summary>
        public void TestPgm(bool first)
        {
            var deviceViewModel = (DeviceMitanoKalancha)_deviceViewModel;
            var address = deviceViewModel.DeviceInfo.Address;
            var pgmOut = first ? deviceViewModel.PgmOut1 : deviceViewModel.PgmOut2;
            var states = !pgmOut.Value;
            _persister.WritePgmValue(address, first, states, pgmOut.Enabled, pgmOut.Action);
            _deviceViewModel.SetPgmOutValue(states, first);
        }

        /// <summary>
        /// Runs the archive read under the view's progress dialog and refreshes the filtered
        /// archive view only if the dialog reports success.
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
        /// Clears the stored archive and reads the 1024 records in blocks of 8, which takes 128
        /// persister calls. Progress is 100*recordIndex/1024, so the last block reports 99%.
        /// Cancellation is checked after each block; on cancel it returns with a partly filled
        /// archive and without setting LastRecordIndex or ArchiveReadTime. Any exception marks
        /// progress as an error, is logged and is rethrown to the dialog.
        /// </summary>
        private void ReadArchiveMethod(WorkerInfo workerInfo)
        {
            try
            {
                _log.Debug("Reading archive...");

                const int archiveSize = 1024;
                var recordIndex = 0;

                var archive = ((DeviceMitanoKalancha)_deviceViewModel).Archive;
                archive.Clear();

                while (recordIndex < archiveSize)
                {
                    _log.DebugFormat("Reading archive {0}-{1}...", recordIndex, recordIndex + 8);
                    // Because 1024 is a multiple of 8, the Min always gives 8 here.
                    var recordsCount = Math.Min(8, archiveSize - recordIndex);
                    var items = ReadArchive(recordIndex, recordsCount);
                    archive.AddRange(items);
                    _log.DebugFormat("Archive read successfully {0}-{1}...", recordIndex, recordIndex + 8);
                    var progress = 100 * recordIndex / archiveSize;
                    workerInfo.Progress("Архив, " + progress + "%", progress);
                    if (workerInfo.IsCancelled)
                    {
                        workerInfo.Progress("Прервано пользователем", 100);
                        return;
                    }
                    recordIndex += 8;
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

        /// <summary>
        /// Reads recordsCount records starting at recordIndex from the device at the model's
        /// address.
        /// </summary>
        public IEnumerable<ArchiveItem> ReadArchive(int recordIndex, int recordsCount)
        {
            var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
            return _persister.ReadArchive(address, recordIndex, recordsCount);
        }

        private int ReadLastRecordIndex()
        {
            var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
            return _persister.ReadLastRecordIndex(address);
        }

        /// <summary>
        /// Writes the PC's current time to the device. If current-state polling is active, it stops
        /// the poll and waits until the loop has exited so that no ReadCurrentState overlaps the
        /// write, then restarts the poll in the finally block.
        /// </summary>
        public void SynchronizeTime()
        {
            bool sendingKeepAlive = _readingGeneralInfoCurrentState;
            if (sendingKeepAlive)
            {
                StopReadingGeneralInfoCurrentState();
                while (_readingGeneralInfoCurrentState)
                {
                    Thread.Sleep(50);
                }
            }

            try
            {
                _persister.WriteDateTime(((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address, DateTime.Now);
            }
            catch (TimeoutException ex)
            {
                // Only timeouts are reported to the user here; other exceptions propagate, but the
                // poll is still restarted.
                _view.ShowError("Произошла ошибка.\n\n" + ex.Message);
            }
            finally
            {
                if (sendingKeepAlive)
                {
                    StartReadingGeneralInfoCurrentState();
                }
            }
        }

        /// <summary>
        /// Stops all background work and then follows one of three paths. RestartDeviceException or
        /// CloseViewException goes straight to closing the view and notifying. Any other non-null
        /// exception shows a lost-connection error, offers to save unsaved changes to a file,
        /// closes the view and notifies with a null exception, without touching programming mode. A
        /// null exception asks before discarding unsaved changes; returning false there keeps the
        /// view. Otherwise it leaves programming mode, ignores any failure doing so, and then
        /// closes the view and notifies.
        /// </summary>
        public bool Disconnect(Exception exception)
        {
            StopSendKeepAlive();
            StopReadingGeneralInfoCurrentState();
            _sensorValuesReader.Stop();

            var device = (DeviceMitanoKalancha)_deviceViewModel;

            if (!(exception is RestartDeviceException) && !(exception is CloseViewException))
            {
                if (exception != null)
                {
                    _log.ErrorFormat("Device disconnected ({0}): {1}.", device.DeviceInfo.Name, exception);
                    _view.ShowError("Потеряна связь с устройством");

                    // IsDirty is true after edits or after LoadFromFile marks every section, so
                    // this is where unsaved work can still be written to a file.
                    if (_deviceViewModel.IsDirty && _view.QuerySaveAllToFile())
                    {
                        _view.SaveAllToFile();
                    }

                    if (_view != null)
                    {
                        _view.Close();
                        _view = null;
                    }

                    // On this path the true cause is only logged and shown; listeners receive
                    // null.
                    device.DeviceInfo.NotifyDisconnected(_persister.Channel, null);
                    return true;
                }

                if (_deviceViewModel.IsDirty && !_view.QueryCloseAndLooseChanges())
                {
                    return false;
                }
            }

            try
            {
                // Reached with a null exception after the unsaved-changes check; switching
                // programming mode off is best effort, and the empty catch lets the finally block
                // still close the view.
                if (!(exception is RestartDeviceException) && !(exception is CloseViewException))
                {
                    _log.DebugFormat("Switching \"{0}\" off from programming mode...", device.DeviceInfo.Name);
                    _persister.SetProgrammingMode(device.DeviceInfo.Address, false);
                    _log.InfoFormat("Device \"{0}\" switched off from programming mode...", device.DeviceInfo.Name);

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

                // Listeners receive the original argument: null for a normal disconnect, or the
                // restart or close-view exception.
                device.DeviceInfo.NotifyDisconnected(_persister.Channel, exception);
            }

            return true;
        }

        /// <summary>
        /// Saves the device model's current state to the given file through the persister.
        /// </summary>
        public void SaveToFile(string fileName)
        {
            _persister.SaveToFile((DeviceMitanoKalancha)_deviceViewModel, fileName);
        }

        /// <summary>
        /// Copies each section from the loaded file into the view model and marks each one dirty,
        /// including every item in the collection sections, so all loaded data counts as unsaved
        /// until it is written to the device.
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            var device = _persister.LoadFromFile(fileName);

            _deviceViewModel.SetGeneralInfo(device.GeneralInfo);
            _deviceViewModel.GeneralInfo.IsDirty = true;

            _deviceViewModel.SetConnectionProperties(device.ConnectionProperties);
            _deviceViewModel.ConnectionProperties.IsDirty = true;

            _deviceViewModel.SetConnectionConfiguration(device.ConnectionConfigurations);
            foreach (var item in _deviceViewModel.ConnectionConfigurations)
            {
                item.IsDirty = true;
            }

            _deviceViewModel.SetSensorConfigurations(device.SensorConfigurations);
            foreach (var item in _deviceViewModel.SensorConfigurations)
            {
                item.IsDirty = true;
            }

            _deviceViewModel.SetKeys(device.Keys);
            foreach (var item in _deviceViewModel.Keys)
            {
                item.IsDirty = true;
            }

            _deviceViewModel.SetPgmOut(device.PgmOut1, true);
            _deviceViewModel.PgmOut1.IsDirty = true;

            _deviceViewModel.SetPgmOut(device.PgmOut2, false);
            _deviceViewModel.PgmOut2.IsDirty = true;
            _deviceViewModel.SetRs485Config(device.RsDevicesConfigurations);
            _deviceViewModel.RsIntegrationConfig.IsDirty = true;
        }
        
        /// <summary>
        /// The lambda stores the progress dialog's result, and the method returns true only when
        /// validation passed, no timeout occurred, and the dialog itself reported success.
        /// </summary>
        public bool SaveToDevice(bool save)
        {
            var saved = false;
            return SaveToDeviceTemplate(
                () => saved = _view.ShowProgressDialog(SaveAllToDeviceMethod, "Запись")) && saved;
        }

        /// <summary>
        /// These single-section saves all go through SaveToDeviceTemplate, so each gets validation,
        /// pausing of the background reads and timeout handling.
        /// </summary>
        public bool SaveGeneralInfoToDevice(bool save)
        {
            return SaveToDeviceTemplate(WriteGeneralInfo);
        }

        public bool SaveConnectionPropertiesToDevice(bool save)
        {
            return SaveToDeviceTemplate(WriteConnectionProperties);
        }

        public bool SaveConnectionConfigurationToDevice(bool save)
        {
            return SaveToDeviceTemplate(WriteConnectionConfiguration);
        }

        public bool SaveSensorsToDevice()
        {
            return SaveToDeviceTemplate(WriteSensors);
        }

        public bool SaveKeysToDevice()
        {
            return SaveToDeviceTemplate(WriteKeys);
        }

        public bool SaveRs485ToDevice()
        {
            return SaveToDeviceTemplate(WriteRs485Config);
        }

        /// <summary>
        /// After the view confirms, clears the key and resets its partition-enable flag and all
        /// eight partition flags in the view model; nothing is written to the device until the keys
        /// are saved.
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

        public bool SavePgmOutToDevice(bool first)
        {
            return SaveToDeviceTemplate(() => WritePgmOut(first));
        }

        /// <summary>
        /// Does nothing if a poll is already registered. The AsyncOperation is created on the
        /// calling thread so that its Post calls later run there; the worker is started with
        /// delegate BeginInvoke and gets the operation as its run token.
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
        /// Only clears the token; the worker notices within about 10 ms and clears
        /// _readingGeneralInfoCurrentState on exit, which is what waiting callers spin on.
        /// </summary>
        private void StopReadingGeneralInfoCurrentState()
        {
            _readGeneralInfoAsyncOperation = null;
        }

        /// <summary>
        /// Polls once per second: an inner loop sleeps in 10 ms slices and exits as soon as the
        /// token field no longer references this operation, then reads the current state and posts
        /// it. The first failed read posts a connection error and ends the loop. The flag stays
        /// true for the whole run and is cleared in finally.
        /// </summary>
        private void ReadCurrentStateProc(AsyncOperation asyncoperation)
        {
            _readingGeneralInfoCurrentState = true;
            var readingTimer = new Stopwatch();
            var readingTimeout = TimeSpan.FromMilliseconds(1000);
            try
            {
                while (true)
                {
                    readingTimer.Restart();
                    while (readingTimer.Elapsed < readingTimeout)
                    {
                        Thread.Sleep(10);
                        if (_readGeneralInfoAsyncOperation != asyncoperation)
                        {
                            return;
                        }
                    }

                    var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
                    try
                    {
                        var currentState = _persister.ReadCurrentState(address);
                        NotifyGeneralInfoCurrentState(currentState);
                    }
                    catch (Exception ex)
                    {
                        // Posts through whatever the token field holds at this moment, so if the
                        // poll was stopped meanwhile, the error is not reported.
                        NotifyConnectionError(_readGeneralInfoAsyncOperation, ex);
                        _log.Error("Current state read error. " + ex.Message);
                        return;
                    }
                }
            }
            finally
            {
                _readingGeneralInfoCurrentState = false;
            }
        }

        /// <summary>
        /// Starts the keep-alive worker unless one is already registered; like the current-state
        /// poll, it posts back through an AsyncOperation created on the calling thread.
        /// </summary>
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
        /// Every 3 s, checking every 10 ms for a stop request, re-asserts programming mode on the
        /// device. A failed write posts a connection error and ends the loop; clearing the token
        /// ends it without an error.
        /// </summary>
        private void SendKeepAliveProc(AsyncOperation asyncOperation)
        {
            var sendingTimer = new Stopwatch();
            var sendTimeoutTimeout = TimeSpan.FromMilliseconds(3000);
            while (true)
            {
                sendingTimer.Restart();
                while (sendingTimer.Elapsed < sendTimeoutTimeout)
                {
                    Thread.Sleep(10);
                    if (_keepAliveAsyncOperation == null)
                    {
                        return;
                    }
                }

                var address = ((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address;
                try
                {
                    _persister.SetProgrammingMode(address, true);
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
        /// Reads the token once into a local so that a concurrent Stop cannot null it between the
        /// check and the Post; after a stop the state is dropped.
        /// </summary>
        private void NotifyGeneralInfoCurrentState(CurrentState currentState)
        {
            var operation = _readGeneralInfoAsyncOperation;
            if (operation != null)
            {
                operation.Post(ReportGeneralInfoCurrentState, currentState);
            }
        }

        /// <summary>
        /// Runs on the thread that created the operation, so the view model is updated there.
        /// </summary>
        private void ReportGeneralInfoCurrentState(object state)
        {
            _deviceViewModel.SetCurrentState((CurrentState)state);
        }

        /// <summary>
        /// Signature used with BeginInvoke to run the polling procedures on a pool thread with
        /// their AsyncOperation token.
        /// </summary>
        private delegate void WorkerEventHandler(AsyncOperation asyncOperation);

        /// <summary>
        /// A null operation means the activity was already stopped, so the error is silently
        /// dropped.
        /// </summary>
        private void NotifyConnectionError(AsyncOperation asyncOperation, Exception exception)
        {
            if (asyncOperation != null)
            {
                asyncOperation.Post(ReportConnectionError, exception);
            }
        }

        /// <summary>
        /// Adapter for the object-typed callback that AsyncOperation.Post expects.
        /// </summary>
        private void ReportConnectionError(object state)
        {
            ReportConnectionError((Exception)state);
        }

        private void ReportConnectionError(Exception exception)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot cause a null invocation.
            var handler = OnConnectionError;
            if (handler != null)
            {
                handler(exception);
            }
        }

        /// <summary>
        /// Returns false for an all-zero id, which callers treat as "nothing to store". Throws with
        /// the owning cell's IndexText if any key already has the same id, including the cell being
        /// edited; otherwise returns true.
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
        /// Lets the view read a key from the reader for this cell; a null result means the dialog
        /// produced nothing, and an empty or duplicate id is rejected by CheckKey before the id and
        /// functions are stored.
        /// </summary>
        public void ScanKey(int keyIndex)
        {
            var id = _view.ShowReadKeyFromReaderDialog(keyIndex);
            if (id == null)
            {
                return;
            }

            if (!CheckKey(id.Id))
            {
                return;
            }

            _deviceViewModel.Keys[keyIndex].Id = id.Id;
            _deviceViewModel.Keys[keyIndex].Functions = (byte)id.Functions;
        }

        /// <summary>
        /// Worker for the key-read dialog: UserData holds the zero-based cell index (shown to the
        /// user as index + 1). It starts scanning on the device and checks IsKeyScanned about every
        /// 100 ms, looking for cancellation every 10 ms. On cancel it tells the device to stop
        /// scanning and leaves Result unset; otherwise Result is the key template read back.
        /// </summary>
        public void ReadKeyWorkerMethod(WorkerInfo workerInfo)
        {
            var keyIndex = (int)workerInfo.UserData;
            var deviceViewModel = (DeviceMitanoKalancha)_deviceViewModel;
            _persister.StartScanKey(deviceViewModel.DeviceInfo.Address, keyIndex);
            workerInfo.Progress(string.Format("Считывание ключа №{0}.", keyIndex + 1), 50);

            var readTimer = new Stopwatch();
            do
            {
                readTimer.Restart();
                // The do-while waits first, so IsKeyScanned is never queried before the first 100
                // ms pause.
                while (readTimer.ElapsedMilliseconds < 100) // пауза некоторое время
                {
                    Thread.Sleep(10);
                    if (workerInfo.IsCancelled)
                    {
                        _persister.CancelKeyScanning(deviceViewModel.DeviceInfo.Address);
                        return;
                    }
                }
            }
            while (!_persister.IsKeyScanned(deviceViewModel.DeviceInfo.Address));

            // ключ успешно считан
            var readedKey = _persister.ReadKeyTemplate(deviceViewModel.DeviceInfo.Address);
            readedKey.Functions = KeyFunctions.ArmAndDisarm; // всегда считывается с флагом постановки и снятия
            workerInfo.Result = readedKey;
        }

        /// <summary>
        /// Switches background work to match the visible page. Keep-alive is started for every page
        /// and never stopped here. Current-state polling runs only on "General" and sensor reading
        /// only on "Sensors". The PGM and "Keys" pages refresh the view model data they depend on
        /// before the view model is told which page is current.
        /// </summary>
        public void SetCurrentPage(string pageName)
        {
            StartSendKeepAlive();
            if (pageName == "General")
            {
                StartReadingGeneralInfoCurrentState();
            }
            else
            {
                StopReadingGeneralInfoCurrentState();
            }

            if (pageName == "Sensors")
            {
                _sensorValuesReader.Start();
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

            _deviceViewModel.SetCurrentPage(pageName);
        }

        /// <summary>
        /// Checks the pages in a fixed order, shows the first one that reports an error, and stops
        /// there; throws InvalidOperationException when none of the listed pages reports one.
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
        /// Each Write* method first records the configuration time on the device and then writes
        /// its own section from the current model.
        /// </summary>
        private void WriteGeneralInfo()
        {
            var deviceViewModel = (DeviceMitanoKalancha)_deviceViewModel;
            _persister.WriteConfigDateTime(deviceViewModel.Address);
            _persister.WriteGeneralInfo(deviceViewModel);
        }

        private void WriteConnectionProperties()
        {
            var deviceViewModel = (DeviceMitanoKalancha)_deviceViewModel;
            _persister.WriteConfigDateTime(deviceViewModel.Address);
            _persister.WriteConnectionProperties(deviceViewModel.DeviceInfo.Address, deviceViewModel.ConnectionProperties);
        }

        private void WriteConnectionConfiguration()
        {
            var deviceViewModel = (DeviceMitanoKalancha)_deviceViewModel;
            _persister.WriteConfigDateTime(deviceViewModel.Address);
            _persister.WriteConnectionConfigurations(deviceViewModel.DeviceInfo.Address, deviceViewModel.ConnectionConfigurations);
        }

        private void WriteSensors()
        {
            var deviceViewModel = (DeviceMitanoKalancha)_deviceViewModel;
            _persister.WriteConfigDateTime(deviceViewModel.Address);
            _persister.WriteSensorConfigurations(deviceViewModel.DeviceInfo.Address, deviceViewModel.SensorConfigurations);
        }

        private void WriteKeys()
        {
            var deviceViewModel = (DeviceMitanoKalancha)_deviceViewModel;
            _persister.WriteConfigDateTime(deviceViewModel.Address);
            _persister.WriteKeys(deviceViewModel.DeviceInfo.Address, deviceViewModel.Keys);
        }

        private void WritePgmOut(bool first)
        {
            var original = (DeviceMitanoKalancha)_deviceViewModel;
            _persister.WriteConfigDateTime(original.Address);
            _persister.WritePgmOut(original.DeviceInfo.Address, first, first ? original.PgmOut1 : original.PgmOut2);
        }

        private void WriteRs485Config()
        {
            var original = (DeviceMitanoKalancha)_deviceViewModel;
            _persister.WriteConfigDateTime(original.Address);
            _persister.WriteRs485Config(original.DeviceInfo.Address, original.RsDevicesConfigurations.ToArray());
        }

        /// <summary>
        /// Writes every section in the same order as the reading steps, with progress at roughly
        /// k*100/7 (14, 28, 42, 57, 71, 85). Cancellation is honoured only after each of the first
        /// four sections; once keys are being written, both PGM outputs and the RS485 config follow
        /// without a check.
        /// </summary>
        private void SaveAllToDeviceMethod(WorkerInfo info)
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
            WriteRs485Config();

            info.Progress("Завершено", 100);
        }

        /// <summary>
        /// Refuses to write while the view model has validation errors and shows the first page
        /// with an error instead. Otherwise it pauses current-state polling and the sensor reader,
        /// waiting until both have stopped, and then runs saveProc. The keep-alive keeps running
        /// during the write.
        /// </summary>
        private bool SaveToDeviceTemplate(Action saveProc)
        {
            if (_deviceViewModel.HasErrors)
            {
                ShowError();
                return false;
            }

            bool sendingKeepAlive = _readingGeneralInfoCurrentState;
            if (sendingKeepAlive)
            {
                StopReadingGeneralInfoCurrentState();
                while (_readingGeneralInfoCurrentState)
                {
                    Thread.Sleep(50);
                }
            }

            bool readingSensorValues = _sensorValuesReader.IsRunning;
            if (readingSensorValues)
            {
                _sensorValuesReader.Stop();
                while (_sensorValuesReader.IsRunning)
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
                // Only timeouts become an error message and a false return; other exceptions
                // propagate after the finally block has restarted the paused readers.
                _view.ShowError("Произошла ошибка сохранения.\n\n" + ex.Message);
                return false;
            }
            finally
            {
                // Restarts only the activities that were running before the save.
                if (sendingKeepAlive)
                {
                    StartReadingGeneralInfoCurrentState();
                }
                if (readingSensorValues)
                {
                    _sensorValuesReader.Start();
                }
            }
        }

        /// <summary>
        /// The name serves both as the key for GetError and as the tab identifier the view uses to
        /// show the error.
        /// </summary>
        private bool ShowPageIfHasErrors(string propertyName)
        {
            var hasErrors = false;

            var error = _deviceViewModel.GetError(propertyName);
            if (error != null)
            {
                _view.ShowErrorForTab(propertyName, error);
                hasErrors = true;
            }

            return hasErrors;
        }

        /// <summary>
        /// The dialog gets a copy of the stored id, so edits made there do not reach the key until
        /// the result passes CheckKey and is assigned.
        /// </summary>
        public void EditKeyId(int index)
        {
            var id = _view.EditKeyId((byte[])_deviceViewModel.Keys[index].Id.Clone());
            if (id == null)
            {
                return;
            }

            if (!CheckKey(id))
            {
                return;
            }

            _deviceViewModel.Keys[index].Id = id;
        }

        /// <summary>
        /// Requires an archive already read from the device, asks for a target file, runs the
        /// export under a progress dialog, and on success opens the file with the system's default
        /// handler; a failure to open is only logged.
        /// </summary>
        public void ExportArchiveToPdf()
        {
            if (((DeviceMitanoKalancha)_deviceViewModel).Archive.Count == 0)
            {
                _view.ShowError("Чтобы экспортировать архив в PDF сначала необходимо считать архив с устройства.");
                return;
            }

            _exportArchivefileName = _view.QueryFileToExport(".pdf", "Файлы PDF (*.pdf)|*.pdf");
            if (string.IsNullOrEmpty(_exportArchivefileName))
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
                Process.Start(_exportArchivefileName);
                _log.Debug("Archive export done.");
            }
            catch(Exception ex)
            {
                _log.ErrorFormat("Can not open pdf file. {0}",ex);
            }
        }
        /// <summary>
        /// Runs the PDF export on a BackgroundWorker while this thread reports progress. Exceptions
        /// from DoWork are caught into exportError and rethrown here after the worker finishes, so
        /// the progress dialog sees them.
        /// </summary>
        private void ExportAchiveToPdfMethod(WorkerInfo workerInfo)
        {
            try
            {
                using (var reportGenerator = new BackgroundWorker())
                {
                    Exception exportError = null;
                    reportGenerator.DoWork += (s, e) =>
                    {
                        try
                        {
                            ExportArchiveBgWorkerMethod(s, e);
                        }
                        catch (Exception ex)
                        {
                            exportError = ex;
                        }
                    };
                    reportGenerator.RunWorkerAsync();
                    var sw = new Stopwatch();
                    sw.Start();
                    while (reportGenerator.IsBusy)
                    {
                        System.Threading.Thread.Sleep(200);
                        // Progress is estimated from elapsed time t, not from export work: (15 -
                        // 225/(t+15))*2*100/30/0.85. This gives 0 at t = 0, about 58 at 15 s,
                        // about 88 at 45 s, and reaches the 100 cap at 85 s.
                        var progress = (-225d/(sw.Elapsed.TotalSeconds+15)+15)*2;
                        progress = progress * 100/30.0/.85;
                        if (progress > 100)
                            progress = 100;
                        workerInfo.Progress(string.Format("Выполнено {0}%", (int)progress), (int)progress);
                    }
                    if (exportError != null)
                    {
                        throw exportError;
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
        /// Exports the whole stored archive sorted by Index, not the filtered view. The date bounds
        /// are passed only when the time filter is enabled (null otherwise), together with the
        /// selected groups, so the report applies the filters itself.
        /// </summary>
        private void ExportArchiveBgWorkerMethod(object sender, DoWorkEventArgs e)
        {
            try
            {
                var archive = _deviceViewModel.Archive.OrderBy(v => v.Index).ToArray();
                var fromDate = PluginSettings.Instance.IsTimeFilterEnabled ? _filterFrom : null;
                var toDate = PluginSettings.Instance.IsTimeFilterEnabled ? _filterTo : null;
                var filtersGroups = PluginSettings.Instance.ArchiveFilterGroups
                    .Where(kv => kv.Value).Select(kv => kv.Key);

                var reportData = new PdfReportData(((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address,
                    ((DeviceMitanoKalancha)_deviceViewModel).ArchiveReadTime,
                    archive,
                    fromDate,
                    toDate,
                    filtersGroups);

                PdfExporter.Export(_exportArchivefileName, reportData);

                _log.DebugFormat("Exported {0} records.", reportData.Items.Length);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Export error: {0}.", ex);
                throw;
            }
        }

        /// <summary>
        /// Persists the group selection in the shared settings and re-filters the archive view.
        /// </summary>
        public void ChangeFilter(Group group, bool isSelected)
        {
            PluginSettings.Instance.SelectArchiveFilterGroup(@group, isSelected);
            UpdateArchiveItemsView();
        }

        /// <summary>
        /// Stores the time-filter switch in the shared settings; the stored bounds are kept and are
        /// applied again as soon as the switch is turned back on.
        /// </summary>
        public void EnableTimeFilter(bool enabled)
        {
            PluginSettings.Instance.IsTimeFilterEnabled = enabled;
            UpdateArchiveItemsView();
        }

        /// <summary>
        /// Text that does not parse as a date clears that bound. A "to" value with no time of day
        /// is extended to the last second of that day (00:00 becomes 23:59:59), so a date-only end
        /// is inclusive. The view is refreshed only when a bound actually changed.
        /// </summary>
        public void ChangeFilter(string from, string to)
        {
            DateTime? newFrom = null;
            DateTime? newTo = null;

            DateTime value;
            if (DateTime.TryParse(from, out value))
            {
                newFrom = value;
            }

            if (DateTime.TryParse(to, out value))
            {
                newTo = value;
                if (newTo.Value.TimeOfDay == TimeSpan.Zero)
                {
                    newTo = value.AddDays(1d).AddSeconds(-1d);
                }
            }

            if (_filterFrom == newFrom && _filterTo == newTo)
            {
                return;
            }

            _filterFrom = newFrom;
            _filterTo = newTo;
            UpdateArchiveItemsView();
        }

        /// <summary>
        /// Rebuilds the visible archive from the full stored archive on the device model, using the
        /// current filters.
        /// </summary>
        private void UpdateArchiveItemsView()
        {
            var original = (DeviceMitanoKalancha)_deviceViewModel;
            var filteredArchive = GetFilteredArchiveItems(original.Archive);
            _deviceViewModel.SetArchiveAndNotify(filteredArchive);
        }

        /// <summary>
        /// Selected groups are fixed when this method is called, while the time-filter switch and
        /// the bounds are read each time the returned sequence is enumerated.
        /// </summary>
        private IEnumerable<ArchiveItem> GetFilteredArchiveItems(IEnumerable<ArchiveItem> items)
        {
            var groups = PluginSettings.Instance
                .ArchiveFilterGroups.Where(kv => kv.Value).Select(kv => kv.Key).ToArray();
            return items.Where(i =>
            {
                // Items with errors are always kept, whatever the filters say.
                if (i.HasErrors)
                {
                    return true;
                }

                if (PluginSettings.Instance.IsTimeFilterEnabled)
                {
                    // Both bounds are inclusive: an item exactly at _filterFrom or at _filterTo is
                    // kept.
                    if (_filterFrom.HasValue && i.Registered < _filterFrom)
                    {
                        return false;
                    }

                    if (_filterTo.HasValue && _filterTo < i.Registered)
                    {
                        return false;
                    }
                }
                // An item must share at least one group with the selection, so with no group
                // selected only items with errors remain.
                if (!i.Groups.Intersect(groups).Any())
                {
                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Stops the three background activities without leaving programming mode or closing the
        /// view; Disconnect does those.
        /// </summary>
        public void Close()
        {
            StopSendKeepAlive();
            StopReadingGeneralInfoCurrentState();
            _sensorValuesReader.Stop();
        }

        /// <summary>
        /// These pass straight through to the bound view.
        /// </summary>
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

        /// <summary>
        /// Sends the temporary password to the device at the model's address.
        /// </summary>
        public void WriteTempPassword(uint password)
        {
            _persister.WriteTempPassword(((DeviceMitanoKalancha)_deviceViewModel).DeviceInfo.Address, password);
        }
    }
}
