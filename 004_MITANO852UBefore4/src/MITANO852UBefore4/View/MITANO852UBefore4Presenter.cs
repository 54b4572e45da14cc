/*
 * Acts as the presenter between a configuration view and an RS-485 device: it reads the device's
 * settings into a view model, writes edited settings back, and reads, filters and exports the
 * event archive. Every device exchange goes through the persister, using the address taken from
 * the view model's DeviceInfo. Two background pollers share that persister: a one-second
 * current-state loop while the "General" page is shown, and a 200 ms sensor reader while the
 * "Sensors" page is shown. Writes and time synchronization pause whichever poller is running and
 * restart it afterwards. Bind must be called before any method that uses the view, and Disconnect
 * or Close stops both pollers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.Domain;
using Telmevio.Mitano852U4.Configuration.View;

namespace Telmevio.Mitano852U4.Configuration.View
{
    /// <summary>
    /// Results from background threads reach the view model either through AsyncOperation.Post or
    /// through the dispatcher captured at construction.
    /// </summary>
    public class MITANO852UBefore4Presenter
    {
        private IConfig852URs485View _view;
        /// <summary>
        /// Every read and write in this class goes through this persister, including those made by
        /// the two background pollers.
        /// </summary>
        private readonly IISTOK852UBefore4Rs485Persister _persister;
        private readonly Telmevio.Mitano852U4.Configuration.ViewModel.DeviceMITANO852UBefore4ViewModel _deviceViewModel;
        private readonly IMyLog _log;

        public readonly MITANO852UBefore4 DeviceHost;

        public event Action<Exception> OnConnectionError;

        /// <summary>
        /// Identity token for the current-state polling loop. A loop keeps running only while this
        /// field still refers to the token it was started with, so assigning null or a new token
        /// ends it.
        /// </summary>
        private AsyncOperation _readGeneralInfoAsyncOperation;
        /// <summary>
        /// True while ReadCurrentStateProc is executing. Stop requests only clear the token, so
        /// callers spin on this flag to learn that the loop has actually exited.
        /// </summary>
        private bool _readingGeneralInfoCurrentState;

        /// <summary>
        /// Once set by ReadConnectionProperties, it stays set, because the code shown never clears
        /// it. ReadConnectionConfiguration checks it to read the properties first when they have
        /// not been read yet.
        /// </summary>
        private bool _isConnectionPropertiesCached;
        private string _exportArchivefileName;
        /// <summary>
        /// The worker thread writes this field and the progress thread reads it, because
        /// BackgroundWorker does not rethrow DoWork exceptions to the code polling IsBusy.
        /// </summary>
        private volatile Exception _exportArchiveError;
        private readonly RecurrentTask _sensorValuesReader;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Inclusive archive time bounds, where null means that side is open. They are applied only
        /// when PluginSettings.IsTimeFilterEnabled is set.
        /// </summary>
        private DateTime? _filterFrom;
        private DateTime? _filterTo;
        public IModbusChannel Channel => _persister.Channel;

        /// <summary>
        /// The cast of devHost throws InvalidCastException if it is not a MITANO852UBefore4.
        /// </summary>
        public MITANO852UBefore4Presenter(Telmevio.Mitano.Configuration.Domain.Rs485DeviceInfo deviceInfo, IISTOK852UBefore4Rs485Persister persister, IHost host, IConfigExtension devHost)
        {
            if (deviceInfo == null)
                throw new ArgumentNullException("deviceInfo");
            if (persister == null)
                throw new ArgumentNullException("persister");

            DeviceHost = (MITANO852UBefore4)devHost;
            _persister = persister;
            _log = host.GetLogger(typeof(MITANO852UBefore4Presenter));
            _deviceViewModel = new Telmevio.Mitano852U4.Configuration.ViewModel.DeviceMITANO852UBefore4ViewModel(new DeviceMITANO852UBefore4(deviceInfo),this);
            _deviceViewModel.Clean();
            // The dispatcher of the constructing thread is captured, so the presenter must be
            // created on the UI thread for the sensor callbacks below to reach the view model
            // there.
            _dispatcher = Dispatcher.CurrentDispatcher;
            // The task runs every 200 ms once started by SetCurrentPage("Sensors"). The callback
            // never touches the view model directly: both the values and any exception are posted
            // through the dispatcher, and a failure is reported as a connection error.
            _sensorValuesReader = new RecurrentTask(TimeSpan.FromMilliseconds(200), () =>
            {
                try
                {
                    byte address = _deviceViewModel.DeviceInfo.Address;
                    var sensorValues = _persister.ReadSensors(address);
                    _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => _deviceViewModel.SetSensorValues(sensorValues)));
                }
                catch (Exception ex)
                {
                    _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => ReportConnectionError(ex)));
                }
            });
        }
        ~MITANO852UBefore4Presenter()
        {
        }

        /// <summary>
        /// Attaches the view and sets the default archive time window, which runs from 00:00 three
        /// months before today to 23:59:59 today. The window is stored and shown even when the time
        /// filter is disabled.
        /// </summary>
        public void Bind(IConfig852URs485View view)
        {
            if (view == null)
                throw new ArgumentNullException("view");

            _view = view;
            _view.Bind(this, _deviceViewModel);
            _view.SetFilters(PluginSettings.Instance.ArchiveFilterGroups);
            _filterTo = DateTime.Today;
            _filterFrom = _filterTo.Value.AddMonths(-3);
            // Moves the end to the last second of today; for example, midnight plus one day minus
            // one second gives 23:59:59 today.
            _filterTo = _filterTo.Value.AddDays(1).AddSeconds(-1);
            _view.SetTimeFilter(PluginSettings.Instance.IsTimeFilterEnabled, _filterFrom, _filterTo);
        }

        public void OnSettingsChanged(object sender, EventArgs e)
        {
            UpdateArchiveItemsView();
        }

        /// <summary>
        /// Returns seven steps in a fixed order, each reporting a cumulative percentage. The caller
        /// must pass a nonzero totalSteps. With totalSteps = 7, integer division gives 14, 28, 42,
        /// 57, 71 and 85, and the last step reports 100 directly. Connection properties are read
        /// before connection configuration, so the configuration step does not need to read them
        /// again.
        /// </summary>
        public Action<int>[] GetReadingSteps(WorkerInfo workerInfo)
        {
            var result = new List<Action<int>>();
            result.Add((totalSteps) =>
                {
                    _log.Debug("Reading general info...");
                    ReadGeneralInfo();
                    _log.Debug("General info read successfully...");
                    int step = 100 / totalSteps;
                    workerInfo.Progress(string.Format("Общие настройки, {0}%", step), step);
                });
            result.Add((totalSteps) =>
            {
                _log.Debug("Reading connection properties...");
                ReadConnectionProperties();
                _log.Debug("Connection properties read successfully...");
                int step = 200 / totalSteps;
                workerInfo.Progress(string.Format("Параметры связи, {0}%", step), step);
            });
            result.Add((totalSteps) =>
            {
                _log.Debug("Reading connection configuration...");
                ReadConnectionConfiguration();
                _log.Debug("Connection configuration read successfully...");
                int step = 300 / totalSteps;
                workerInfo.Progress(string.Format("Каналы связи, {0}%", step), step);
            });
            result.Add((totalSteps) =>
            {
                _log.Debug("Reading sensor configurations...");
                ReadSensorConfigurations();
                _log.Debug("Sensor configurations read successfully...");
                int step = 400 / totalSteps;
                workerInfo.Progress(string.Format("Шлейфы, {0}%", step), step);
            });
            result.Add((totalSteps) =>
            {
                _log.Debug("Reading keys...");
                ReadKeys();
                _log.Debug("Keys read successfully...");
                int step = 500 / totalSteps;
                workerInfo.Progress(string.Format("Ключи TM, {0}%", step), step);
            });
            result.Add((totalSteps) =>
            {
                _log.Debug("Reading PGM out 1...");
                ReadPgmOut(true);
                _log.Debug("PGM out 1 read successfully.");
                int step = 600 / totalSteps;
                workerInfo.Progress(string.Format("Выход PGM 1, {0}%", step), step);
            });
            result.Add((totalSteps) =>
            {
                _log.Debug("Reading PGM out 2...");
                ReadPgmOut(false);
                _log.Debug("PGM out 2 read successfully.");
                workerInfo.Progress(string.Format("Выход PGM 2, {0}%", 100), 100);
            });

            return result.ToArray();
        }

        /// <summary>
        /// A single persister call returns both the general info and, through the out parameter,
        /// the current state, so both parts of the view model are refreshed together.
        /// </summary>
        public void ReadGeneralInfo()
        {
            byte address = _deviceViewModel.DeviceInfo.Address;
            _deviceViewModel.SetGeneralInfo(_persister.ReadGeneralInfo(address, out var state));
            _deviceViewModel.SetCurrentState(state);
        }

        public void ReadConnectionProperties()
        {
            byte address = _deviceViewModel.DeviceInfo.Address;
            _deviceViewModel.SetConnectionProperties(_persister.ReadConnectionProperties(address));
            _isConnectionPropertiesCached = true;
        }

        /// <summary>
        /// Connection properties are read first if they have not been read yet, because the
        /// configuration is read after them in every path.
        /// </summary>
        public void ReadConnectionConfiguration()
        {
            if (!_isConnectionPropertiesCached)
                ReadConnectionProperties();

            byte address = _deviceViewModel.DeviceInfo.Address;
            _deviceViewModel.SetConnectionConfiguration(_persister.ReadConnectionConfigurations(address));
        }

        public void ReadSensorConfigurations()
        {
            byte address = _deviceViewModel.DeviceInfo.Address;
            _deviceViewModel.SetSensorConfigurations(_persister.ReadSensorConfigurations(address));
        }

        /// <summary>
        /// The persister receives the view model's own key array instead of returning a new one.
        /// Because the array reference does not change, NotifyKeysChanged is raised explicitly.
        /// </summary>
        public void ReadKeys()
        {
            byte address = _deviceViewModel.DeviceInfo.Address;
            Key[] keys = ((DeviceMITANO852UBefore4)_deviceViewModel).Keys;
            _persister.ReadKeys(address, keys);
            _deviceViewModel.NotifyKeysChanged();
        }

        public void ReadPgmOut(bool first)
        {
            byte address = _deviceViewModel.DeviceInfo.Address;
            _deviceViewModel.SetPgmOut(_persister.ReadPgm(address, first), first);
        }

        /// <summary>
        /// Toggles the selected PGM output. The inverted value is written together with the
        /// output's current Enabled and Action settings, and the view model is then updated to the
        /// same value without being read back from the device.
        /// </summary>
        public void TestPgm(bool first)
        {
            DeviceMITANO852UBefore4 device = _deviceViewModel;
            byte address = device.DeviceInfo.Address;
            var pgm = first ? device.PgmOut1 : device.PgmOut2;
            bool newState = !pgm.Value;
            _persister.WritePgmValue(address, first, newState, pgm.Enabled, pgm.Action);
            _deviceViewModel.SetPgmOutValue(newState, first);
        }

        /// <summary>
        /// The archive view is refreshed only when the progress dialog reports success.
        /// </summary>
        public void ReadArchive()
        {
            if (!_view.ShowProgressDialog(ReadArchiveMethod, "Чтение архива."))
                return;

            UpdateArchiveItemsView();
        }

        /// <summary>
        /// Reads 1000 records in batches of eight, so 125 requests are made, with the last one
        /// starting at 992. The record list is cleared first, so a cancelled read leaves only the
        /// records fetched so far. On cancellation, LastRecordIndex and ArchiveReadTime keep their
        /// previous values. Errors are logged, shown as a final progress message and rethrown to
        /// the dialog.
        /// </summary>
        private void ReadArchiveMethod(WorkerInfo workerInfo)
        {
            try
            {
                _log.Debug("Reading archive...");
                int recordIndex = 0;
                List<ArchiveItem> archive = ((DeviceMITANO852UBefore4)_deviceViewModel).Archive;
                archive.Clear();

                while (recordIndex < 1000)
                {
                    _log.DebugFormat("Reading archive {0}-{1}...", recordIndex, recordIndex + 8);
                    // Math.Min limits the final batch so it does not go past record 999. With a
                    // batch size of eight, every batch here is full.
                    archive.AddRange(ReadArchive(recordIndex, Math.Min(8, 1000 - recordIndex)));
                    _log.DebugFormat("Archive read successfully {0}-{1}...", recordIndex, recordIndex + 8);

                    // Progress is measured before the batch index advances, so it reaches 99 (100
                    // * 992 / 1000) at most inside the loop.
                    int progress = 100 * recordIndex / 1000;
                    workerInfo.Progress(string.Format("Архив, {0}%", progress), progress);
                    if (workerInfo.IsCancelled)
                    {
                        workerInfo.Progress("Прервано пользователем", 100);
                        return;
                    }

                    recordIndex += 8;
                }
                _deviceViewModel.LastRecordIndex = ReadLastRecordIndex();
                _deviceViewModel.ArchiveReadTime = DateTime.Now;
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
            byte address = _deviceViewModel.DeviceInfo.Address;
            return _persister.ReadArchive(address, recordIndex, recordsCount);
        }

        private int ReadLastRecordIndex()
        {
            byte address = _deviceViewModel.DeviceInfo.Address;
            return _persister.ReadLastRecordIndex(address);
        }

        /// <summary>
        /// Writes the local clock to the device. The current-state loop is stopped and waited for
        /// first, so it is not polling the persister during the write. Only TimeoutException is
        /// turned into an error message; other exceptions propagate. In every case, the finally
        /// block restarts polling if it was running before.
        /// </summary>
        public void SynchronizeTime()
        {
            bool readingGeneralInfoCurrentStateRun = _readingGeneralInfoCurrentState;
            if (readingGeneralInfoCurrentStateRun)
            {
                StopReadingGeneralInfoCurrentState();
                while (_readingGeneralInfoCurrentState)
                    Thread.Sleep(50);
            }

            try
            {
                _persister.WriteDateTime(_deviceViewModel.DeviceInfo.Address, DateTime.Now);
            }
            catch (TimeoutException ex)
            {
                _view.ShowError("Произошла ошибка.\n\n" + ex.Message);
            }
            finally
            {
                if (readingGeneralInfoCurrentStateRun)
                    StartReadingGeneralInfoCurrentState();
            }
        }

        /// <summary>
        /// Stops both pollers before asking about unsaved changes. If the user declines to lose
        /// them, the method returns false and leaves the view open. Otherwise it tries to take the
        /// device out of programming mode, ignoring a timeout. It then closes the view, clears the
        /// view reference and notifies DeviceInfo with the exception, which may be null.
        /// </summary>
        public bool Disconnect(Exception exception)
        {
            StopReadingGeneralInfoCurrentState();
            _sensorValuesReader.Stop();

            var device = _deviceViewModel;
            if (exception != null)
                _log.ErrorFormat("Device disconnected ({0}): {1}.", device.DeviceInfo.Name, exception);

            if (_deviceViewModel.IsDirty && !_view.QueryCloseAndLooseChanges())
                return false;

            try
            {
                _log.DebugFormat("Switching \"{0}\" off from programming mode...", device.DeviceInfo.Name);
                _persister.SetProgrammingMode(device.DeviceInfo.Address, false);
                _log.InfoFormat("Device \"{0}\" switched off from programming mode...", device.DeviceInfo.Name);
            }
            catch (TimeoutException)
            {
            }
            finally
            {
                if (_view != null)
                {
                    _view.Close();
                    _view = null;
                }
                // This runs in finally, so the disconnection is reported even if switching off
                // programming mode throws an exception other than a timeout.
                device.DeviceInfo.NotifyDisconnected((IChannel)_persister.Channel, exception);
            }

            return true;
        }

        public void SaveToFile(string fileName)
        {
            _persister.SaveToFile(_deviceViewModel, fileName);
        }

        /// <summary>
        /// Copies each section of the loaded settings into the view model and marks every section
        /// and item dirty. The loaded values then count as unsaved changes for Disconnect until
        /// they are written to the device.
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            DeviceMITANO852UBefore4 settings = _persister.LoadFromFile(fileName);

            _deviceViewModel.SetGeneralInfo(settings.GeneralInfo);
            _deviceViewModel.GeneralInfo.IsDirty = true;

            _deviceViewModel.SetConnectionProperties(settings.ConnectionProperties);
            _deviceViewModel.ConnectionProperties.IsDirty = true;

            _deviceViewModel.SetConnectionConfiguration(settings.ConnectionConfigurations);
            foreach (var item in _deviceViewModel.ConnectionConfigurations)
                item.IsDirty = true;

            _deviceViewModel.SetSensorConfigurations(settings.SensorConfigurations);
            foreach (var item in _deviceViewModel.SensorConfigurations)
                item.IsDirty = true;

            _deviceViewModel.SetKeys(settings.Keys);
            foreach (var item in _deviceViewModel.Keys)
                item.IsDirty = true;

            _deviceViewModel.SetPgmOut(settings.PgmOut1, true);
            _deviceViewModel.PgmOut1.IsDirty = true;

            _deviceViewModel.SetPgmOut(settings.PgmOut2, false);
            _deviceViewModel.PgmOut2.IsDirty = true;
        }

        /// <summary>
        /// The lambda captures the dialog's result, so the method returns true only when validation
        /// and the template succeed and the dialog also reports success.
        /// </summary>
        public bool SaveToDevice()
        {
            var saved = false;
            return SaveToDeviceTemplate(() => saved = _view.ShowProgressDialog(SaveAllToDeviceMethod, "Запись")) && saved;
        }

        public bool SaveGeneralInfoToDevice()
        {
            return SaveToDeviceTemplate(WriteGeneralInfo);
        }

        public bool SaveConnectionPropertiesToDevice()
        {
            return SaveToDeviceTemplate(WriteConnectionProperties);
        }

        public bool SaveConnectionConfigurationToDevice()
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

        /// <summary>
        /// Clears the key and all eight section flags, then writes only this key to the device at
        /// once. The key is marked clean afterwards because the device now matches it. If the user
        /// declines the confirmation, nothing changes.
        /// </summary>
        public void DeleteKey(int index)
        {
            if (!_view.QueryCanDeleteKey(index))
                return;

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
            DeviceMITANO852UBefore4 device = _deviceViewModel;
            _persister.WriteKey(device.DeviceInfo.Address, index, device.Keys[index]);
            _deviceViewModel.Keys[index].IsDirty = false;
        }

        public bool SavePgmOutToDevice(bool first)
        {
            return SaveToDeviceTemplate(() => WritePgmOut(first));
        }

        /// <summary>
        /// Does nothing while a loop token already exists. Otherwise it creates a new
        /// AsyncOperation, which captures the current synchronization context so that later Post
        /// calls run there. The loop is then started through the delegate's BeginInvoke.
        /// </summary>
        private void StartReadingGeneralInfoCurrentState()
        {
            if (_readGeneralInfoAsyncOperation != null)
                return;

            _readGeneralInfoAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
            new WorkerEventHandler(ReadCurrentStateProc).BeginInvoke(_readGeneralInfoAsyncOperation, null, null);
        }

        /// <summary>
        /// The loop notices the cleared token within about 10 ms, but it may still be in the middle
        /// of a device read. Callers that need the persister free wait on
        /// _readingGeneralInfoCurrentState.
        /// </summary>
        private void StopReadingGeneralInfoCurrentState()
        {
            _readGeneralInfoAsyncOperation = null;
        }

        private delegate void WorkerEventHandler(AsyncOperation asyncOperation);

        /// <summary>
        /// Each cycle waits one second in 10 ms slices, checking whether its token is still
        /// current, and then reads the current state once. The first read error is posted as a
        /// connection error and ends the loop. The finally block clears the running flag on every
        /// exit path.
        /// </summary>
        private void ReadCurrentStateProc(AsyncOperation asyncoperation)
        {
            _readingGeneralInfoCurrentState = true;
            var sw = new Stopwatch();
            TimeSpan timeout = TimeSpan.FromMilliseconds(1000);
            try
            {
                while (true)
                {
                    sw.Restart();
                    while (sw.Elapsed < timeout)
                    {
                        Thread.Sleep(10);
                        if (_readGeneralInfoAsyncOperation != asyncoperation)
                            return;
                    }

                    byte address = _deviceViewModel.DeviceInfo.Address;
                    try
                    {
                        var state = _persister.ReadCurrentState(address);
                        NotifyGeneralInfoCurrentState(state);
                    }
                    catch (Exception ex)
                    {
                        // The field is passed here, not the parameter, so an error that arrives
                        // after the loop was stopped (field null) is not reported.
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

        /// <summary>
        /// The field is copied to a local first, so a concurrent Stop cannot null it between the
        /// check and the Post.
        /// </summary>
        private void NotifyGeneralInfoCurrentState(CurrentState currentState)
        {
            var asyncOperation = _readGeneralInfoAsyncOperation;
            if (asyncOperation != null)
                asyncOperation.Post(ReportGeneralInfoCurrentState, currentState);
        }

        private void ReportGeneralInfoCurrentState(object state)
        {
            _deviceViewModel.SetCurrentState((CurrentState)state);
        }

        private void NotifyConnectionError(AsyncOperation asyncOperation, Exception exception)
        {
            if (asyncOperation != null)
                asyncOperation.Post(ReportConnectionError, exception);
        }

        /// <summary>
        /// Adapts the Post callback's object argument to the typed overload below.
        /// </summary>
        private void ReportConnectionError(object state)
        {
            ReportConnectionError((Exception)state);
        }

        private void ReportConnectionError(Exception exception)
        {
            // The handler is copied to a local before the null check, so a concurrent unsubscribe
            // cannot null it between the check and the call.
            var handler = OnConnectionError;
            if (handler != null)
                handler(exception);
        }

        /// <summary>
        /// A null result from the dialog leaves the key unchanged. Otherwise only Id and Functions
        /// are copied into the existing key.
        /// </summary>
        public void ScanKey(int keyIndex)
        {
            var key = _view.ShowReadKeyFromReaderDialog(keyIndex);
            if (key == null)
                return;
            _deviceViewModel.Keys[keyIndex].Id = key.Id;
            _deviceViewModel.Keys[keyIndex].Functions = (byte)key.Functions;
        }

        /// <summary>
        /// UserData must hold a boxed int key index. After starting the scan, the method checks
        /// IsKeyScanned every 100 ms and checks for cancellation every 10 ms in between. It loops
        /// until a key is scanned or the user cancels. Cancelling sends CancelKeyScanning and
        /// leaves Result unset. The key that is read always gets ArmAndDisarm, whatever functions
        /// the device reports.
        /// </summary>
        public void ReadKeyWorkerMethod(WorkerInfo workerInfo)
        {
            int keyIndex = (int)workerInfo.UserData;
            var device = _deviceViewModel;
            _persister.StartScanKey(device.DeviceInfo.Address, keyIndex);
            workerInfo.Progress("Считывание ключа №" + (keyIndex + 1) + ".", 50);

            var sw = new Stopwatch();
            do
            {
                sw.Restart();
                while (sw.ElapsedMilliseconds < 100)
                {
                    Thread.Sleep(10);
                    if (workerInfo.IsCancelled)
                    {
                        _persister.CancelKeyScanning(device.DeviceInfo.Address);
                        return;
                    }
                }
            } while (!_persister.IsKeyScanned(device.DeviceInfo.Address));

            var key = _persister.ReadKey(device.DeviceInfo.Address, keyIndex);
            key.Functions = KeyFunctions.ArmAndDisarm;
            workerInfo.Result = key;
        }

        /// <summary>
        /// The page name selects which poller runs: "General" runs the current-state loop and
        /// "Sensors" runs the sensor reader. Any other page stops both, so at most one poller is
        /// active at a time.
        /// </summary>
        public void SetCurrentPage(string pageName)
        {
            if (pageName == "General")
                StartReadingGeneralInfoCurrentState();
            else
                StopReadingGeneralInfoCurrentState();

            if (pageName == "Sensors")
                _sensorValuesReader.Start();
            else
                _sensorValuesReader.Stop();

            if (pageName == "PgmOut1" || pageName == "PgmOut2")
                _deviceViewModel.UpdateEventCapsDependencies();

            if (pageName == "Keys")
                _deviceViewModel.UpdateEventCapsRazdels();

            _deviceViewModel.SetCurrentPage(pageName);
        }

        /// <summary>
        /// Selects the first page that reports an error, checking the six names in the order
        /// listed. If HasErrors is set but none of these names returns an error text, it throws.
        /// </summary>
        private void ShowError()
        {
            if (ShowPageIfHasErrors("General"))
                return;

            if (ShowPageIfHasErrors("ConnectionProperties"))
                return;

            if (ShowPageIfHasErrors("ConnectionConfigurations"))
                return;

            if (ShowPageIfHasErrors("Keys"))
                return;

            if (ShowPageIfHasErrors("PgmOut1"))
                return;

            if (ShowPageIfHasErrors("PgmOut2"))
                return;

            throw new InvalidOperationException("Не найдена страница с ошибкой.");
        }

        private void WriteGeneralInfo()
        {
            var device = _deviceViewModel;
            _persister.WriteGeneralInfo(device);
        }

        private void WriteConnectionProperties()
        {
            DeviceMITANO852UBefore4 device = _deviceViewModel;
            _persister.WriteConnectionProperties(device.DeviceInfo.Address, device.ConnectionProperties);
        }

        private void WriteConnectionConfiguration()
        {
            DeviceMITANO852UBefore4 device = _deviceViewModel;
            _persister.WriteConnectionConfigurations(device.DeviceInfo.Address, device.ConnectionConfigurations);
        }

        private void WriteSensors()
        {
            DeviceMITANO852UBefore4 device = _deviceViewModel;
            _persister.WriteSensorConfigurations(device.DeviceInfo.Address, device.SensorConfigurations);
        }

        private void WriteKeys()
        {
            DeviceMITANO852UBefore4 device = _deviceViewModel;
            _persister.WriteKeys(device.DeviceInfo.Address, device.Keys);
        }

        private void WritePgmOut(bool first)
        {
            DeviceMITANO852UBefore4 device = _deviceViewModel;
            _persister.WritePgmOut(device.DeviceInfo.Address, first, first ? device.PgmOut1 : device.PgmOut2);
        }

        /// <summary>
        /// Writes the sections in the same order as GetReadingSteps, with progress at 0, 14, 28,
        /// 42, 57, 71 and 85 (n * 100 / 7). Cancellation is checked after each of the first four
        /// writes, and keys and both PGM outputs are written without further checks.
        /// </summary>
        private void SaveAllToDeviceMethod(WorkerInfo info)
        {
            info.Progress("Общие настройки", 0);
            WriteGeneralInfo();
            if(info.IsCancelled)
                return;

            info.Progress("Параметры связи", 100 / 7);
            WriteConnectionProperties();
            if(info.IsCancelled)
                return;

            info.Progress("Каналы связи", 200 / 7);
            WriteConnectionConfiguration();
            if(info.IsCancelled)
                return;

            info.Progress("Шлейфы", 300 / 7);
            WriteSensors();
            if (info.IsCancelled)
                return;


            info.Progress("Ключи TM", 400 / 7);
            WriteKeys();
            info.Progress("Завершено", 100);
            info.Progress("Выход PGM 1", 500 / 7);
            WritePgmOut(true);
            info.Progress("Завершено", 100);
            info.Progress("Выход PGM 2", 600 / 7);
            WritePgmOut(false);
            info.Progress("Завершено", 100);
        }

        /// <summary>
        /// Validates first and returns false without touching the device if any page has errors. It
        /// then pauses whichever pollers are running and waits until each has stopped, so no poll
        /// request uses the persister while saveProc runs. The finally block restarts exactly the
        /// pollers that were running. Only TimeoutException becomes false with a message; other
        /// exceptions propagate after the restart.
        /// </summary>
        private bool SaveToDeviceTemplate(Action saveProc)
        {
            if (_deviceViewModel.HasErrors)
            {
                ShowError();
                return false;
            }

            bool readingGeneralInfoCurrentStateRun = _readingGeneralInfoCurrentState;
            if (readingGeneralInfoCurrentStateRun)
            {
                StopReadingGeneralInfoCurrentState();
                while (_readingGeneralInfoCurrentState)
                    Thread.Sleep(50);
            }

            bool sensorValuesReaderRun = _sensorValuesReader.IsRunning;
            if (sensorValuesReaderRun)
            {
                _sensorValuesReader.Stop();
                while (_sensorValuesReader.IsRunning)
                    Thread.Sleep(50);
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
                if (readingGeneralInfoCurrentStateRun)
                    StartReadingGeneralInfoCurrentState();
                if (sensorValuesReaderRun)
                    _sensorValuesReader.Start();
            }
        }

        /// <summary>
        /// GetError returns null for a page without errors. A non-null text is shown on that tab,
        /// and true is returned.
        /// </summary>
        private bool ShowPageIfHasErrors(string propertyName)
        {
            bool result = false;

            string errorText = _deviceViewModel.GetError(propertyName);
            if (errorText != null)
            {
                _view.ShowErrorForTab(propertyName, errorText);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// The dialog edits a clone, so the key's own array changes only if the dialog returns a
        /// new id. A null result means no change. A changed id is written to the device at once,
        /// and the key is marked clean.
        /// </summary>
        public void EditKeyId(int index)
        {
            var id = (byte[])_deviceViewModel.Keys[index].Id.Clone();
            id = _view.EditKeyId(id);
            if (id == null)
                return;

            _deviceViewModel.Keys[index].Id = id;
            DeviceMITANO852UBefore4 device = _deviceViewModel;
            _persister.WriteKey(device.DeviceInfo.Address, index, device.Keys[index]);
            _deviceViewModel.Keys[index].IsDirty = false;
        }

        /// <summary>
        /// Requires an archive that has already been read. The chosen path is stored in a field
        /// because the background export reads it from there. After a successful export, the file
        /// is opened with Process.Start, and a failure to open it is only logged.
        /// </summary>
        public void ExportArchiveToPdf()
        {
            if (((DeviceMITANO852UBefore4)_deviceViewModel).Archive.Count == 0)
            {
                _view.ShowError("Чтобы экспортировать архив в PDF сначала необходимо считать архив с устройства.");
                return;
            }

            _exportArchivefileName = _view.QueryFileToExport(".pdf", "Файлы PDF (*.pdf)|*.pdf");
            if (string.IsNullOrEmpty(_exportArchivefileName))
                return;

            if (!_view.ShowProgressDialog(ExportArchiveToPdfMethod, "Экспорт..."))
            {
                return;
            }

            _log.Debug("Opening archive...");
            
            try
            {
                Process.Start(_exportArchivefileName);
                _log.Debug("Archive export done.");
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Can not open pdf file. {0}", ex);
            }

        }

        /// <summary>
        /// Runs the export on a BackgroundWorker and reports an estimated progress every 200 ms
        /// while the worker is busy. The estimate is 200 * (15 - 225 / (t + 15)) / 30 / 0.85, where
        /// t is elapsed seconds. This gives 0 at t = 0, 58 at t = 15 and 94 at t = 60, and it
        /// reaches the cap of 100 at t = 85. An error saved by the worker is rethrown with its
        /// original stack trace, then logged and rethrown to the dialog.
        /// </summary>
        private void ExportArchiveToPdfMethod(WorkerInfo workerInfo)
        {
            try
            {
                _exportArchiveError = null;
                using (BackgroundWorker bgWorker = new BackgroundWorker())
                {
                    bgWorker.DoWork += ExportArchiveBgWorkerMethod;
                    bgWorker.RunWorkerAsync();

                    var sw = new Stopwatch();
                    sw.Start();
                    while (bgWorker.IsBusy)
                    {
                        Thread.Sleep(200);
                        double value = (((-225.0 / (sw.Elapsed.TotalSeconds + 15)) + 15)) * 2;
                        value *= 100;
                        value /= 30;
                        value = value / 0.85;
                        if (value > 100)
                            value = 100;
                        workerInfo.Progress(string.Format("Выполнено {0}%", (int)value), (int)value);
                    }
                }
                if (_exportArchiveError != null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_exportArchiveError).Throw();

            }
            catch (Exception ex)
            {
                workerInfo.Progress("Ошибка Экспорта", 100);
                _log.ErrorFormat("Export error: {0}.", ex);
                throw;
            }
        }

        /// <summary>
        /// Exports the full archive sorted by Index. The enabled filter groups and, only when the
        /// time filter is on, the stored time bounds are passed to the report data, not applied
        /// here. Any exception is saved in _exportArchiveError before being rethrown, because
        /// BackgroundWorker passes it only to its completion event.
        /// </summary>
        private void ExportArchiveBgWorkerMethod(object sender, DoWorkEventArgs e)
        {
            try
            {
                var items = _deviceViewModel.Archive.OrderBy(v => v.Index).ToArray();
                var groups = PluginSettings.Instance.ArchiveFilterGroups
                    .Where(kv => kv.Value)
                    .Select(kv => kv.Key);

                DateTime? from = PluginSettings.Instance.IsTimeFilterEnabled ? _filterFrom : null;
                DateTime? to = PluginSettings.Instance.IsTimeFilterEnabled ? _filterTo : null;
                var pdfData = new PdfReportData(_deviceViewModel.DeviceInfo.Address, 
                    _deviceViewModel.ArchiveReadTime, items, from, to, groups);
                PdfExporter.Export(_exportArchivefileName, pdfData);

                _log.DebugFormat("Exported {0} records.", pdfData.Items.Length);
            }
            catch (Exception ex)
            {
                _exportArchiveError = ex;
                _log.ErrorFormat("Export error: {0}.", ex);
                throw;
            }
        }
        
        /// <summary>
        /// The group selection is stored in the shared PluginSettings, not in this presenter, and
        /// the archive view is then refreshed.
        /// </summary>
        public void ChangeFilter(EventTable.Group group, bool isSelected)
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
        /// Text that does not parse becomes null, which leaves that side of the range open. An end
        /// value at exactly midnight is widened to 23:59:59 of that day, so a date-only entry
        /// includes the whole day. The view is refreshed only if either bound actually changes.
        /// </summary>
        public void ChangeFilter(string from, string to)
        {
            DateTime? newFrom = null;
            DateTime? newTo = null;

            DateTime tmp;
            if (DateTime.TryParse(from, out tmp))
                newFrom = tmp;

            if (DateTime.TryParse(to, out tmp))
            {
                newTo = tmp;
                if (newTo.Value.TimeOfDay == TimeSpan.Zero)
                    newTo = tmp.AddDays(1).AddSeconds(-1);
            }

            if (_filterFrom == newFrom && _filterTo == newTo)
                return;

            _filterFrom = newFrom;
            _filterTo = newTo;

            UpdateArchiveItemsView();
        }

        private void UpdateArchiveItemsView()
        {
            DeviceMITANO852UBefore4 device = _deviceViewModel;
            var items = GetFilteredArchiveItems(device.Archive);
            _deviceViewModel.SetArchiveAndNotify(items);
        }

        /// <summary>
        /// Items with errors always pass. Other items must fall within the inclusive time bounds
        /// when the time filter is enabled, and must share at least one enabled group, so an empty
        /// group selection hides all of them. The group list is snapshotted now, but the time
        /// settings and bounds are read when the lazy sequence is enumerated.
        /// </summary>
        private IEnumerable<ArchiveItem> GetFilteredArchiveItems(IEnumerable<ArchiveItem> items)
        {
            var groups = PluginSettings.Instance.ArchiveFilterGroups
                .Where(kv => kv.Value)
                .Select(kv => kv.Key)
                .ToArray();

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

                if (!i.Groups.Intersect(groups).Any())
                    return false;

                return true;
            });
        }

        /// <summary>
        /// Only stops the two pollers. Unlike Disconnect, it does not switch off programming mode,
        /// close the view or notify DeviceInfo.
        /// </summary>
        public void Close()
        {
            StopReadingGeneralInfoCurrentState();
            _sensorValuesReader.Stop();
        }
    }
}
