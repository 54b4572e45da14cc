/*
 * Sits between a configuration view and a device persister for one device on a Modbus channel.
 * Bind gives the view this presenter and the device view model, and GetReadingSteps supplies the
 * first full read: general info, then zones, then sections. SetCurrentPage keeps only the poller
 * that matches the shown page running. Each poller runs on a BeginInvoke thread under an
 * AsyncOperation held in its field, and it exits once that field stops referencing it, so Stop,
 * Close and Disconnect only clear fields. Results and errors are posted back through the operation
 * and applied to the view model on the captured context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using Telmevio.BolidS2000pp.Configuration.DataAccess;
using Telmevio.BolidS2000pp.Configuration.Domain;
using Telmevio.BolidS2000pp.Configuration.ViewModel;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano.Configuration.View.ProgressDialog;

namespace Telmevio.BolidS2000pp.Configuration.View
{
    public class BolidS2000PpPresenter
    {
        /// <summary>
        /// Set by Bind and cleared by Disconnect after the view is closed.
        /// </summary>
        IConfigBolidS2000ppRs485View _view;

        readonly IBolidS2000ppRs485Persister _persister;
        /// <summary>
        /// Holds the displayed state. Converting it to DeviceBolidS2000pp gives the device object
        /// whose DeviceInfo address, GeneralInfo counts and full unfiltered Archive the reads use.
        /// </summary>
        readonly DeviceBolidS2000ppViewModel _deviceViewModel;
        readonly IMyLog _log;
        public readonly BolidS2000pp DeviceHost;

        #region Connection management.

        #region Error events.

        /// <summary>
        /// Raised on the context captured by the failing poller's operation, with the exception
        /// that ended that poller.
        /// </summary>
        public event Action<Exception> OnConnectionError;

        #endregion

        #region General info polling.

        /// <summary>
        /// Identity token of the running general-info poller. Null means stopped, and the worker
        /// exits as soon as this field no longer references the operation it was started with.
        /// </summary>
        AsyncOperation _readGeneralInfoAsyncOperation;
        /// <summary>
        /// True from the worker's start until its finally block runs.
        /// </summary>
        bool _readingGeneralInfoCurrentState;

        #endregion

        #region Zone Configurations polling.

        /// <summary>
        /// Same token scheme for the zone poller.
        /// </summary>
        AsyncOperation _readZoneConfigurationsAsyncOperation;
        bool _readingZoneConfigurationsCurrentState;

        #endregion

        #region Section Configurations polling.

        /// <summary>
        /// Same token scheme for the section poller.
        /// </summary>
        AsyncOperation _readSectionConfigurationsAsyncOperation;
        bool _readingSectionConfigurationsCurrentState;

        #endregion

        #region Events polling.

        /// <summary>
        /// Same token scheme for the archive events poller.
        /// </summary>
        AsyncOperation _readEventsAsyncOperation;
        /// <summary>
        /// ClearArchive waits on this flag until the events worker has really ended.
        /// </summary>
        bool _readingEventsCurrentState;
        /// <summary>
        /// Number of the last archive event the events poller has read. Zero means nothing has been
        /// read yet, so the poller starts just before the oldest event.
        /// </summary>
        int _lastReadedEvent;

        #endregion

        /// <summary>
        /// Inclusive bounds of the archive time filter; a null bound leaves that side open.
        /// </summary>
        private DateTime? _filterFrom;
        private DateTime? _filterTo;

        #endregion

        #region Public API.

        public IConfigBolidS2000ppRs485View View
        {
            get { return _view; }
        }

        public IModbusChannel Channel
        {
            get { return _persister.Channel; }
        }

        #endregion.

        #region Constructor.

        /// <summary>
        /// Throws for a null deviceInfo or persister, and throws InvalidCastException if devHost is
        /// not a BolidS2000pp. It wraps deviceInfo in a new device and its view model.
        /// </summary>
        public BolidS2000PpPresenter(DeviceInfo deviceInfo, IBolidS2000ppRs485Persister persister, IHost host, IConfigExtension devHost)
        {
            if (deviceInfo == null) throw new ArgumentNullException("deviceInfo");
            if (persister == null) throw new ArgumentNullException("persister");

            DeviceHost = (BolidS2000pp)devHost;

            _persister = persister;
            _log = host.GetLogger(typeof(BolidS2000PpPresenter));

            var device = new DeviceBolidS2000pp(deviceInfo);
            _deviceViewModel = new DeviceBolidS2000ppViewModel(device, this);

            // Turns the shared time filter setting off, which also rebuilds the displayed archive
            // from the device's archive.
            EnableTimeFilter(false);
        }

        #endregion

        #region IDeviceConfigurationPresenter Members

        #region Events.

        #endregion

        #region Methods.

        /// <summary>
        /// Must run before Disconnect, which uses the stored view.
        /// </summary>
        public void Bind(IConfigBolidS2000ppRs485View view)
        {
            if (view == null) throw new ArgumentNullException("view");

            _view = view;
            _view.Bind(this, _deviceViewModel);
        }

        #endregion

        #endregion

        ~BolidS2000PpPresenter()
        {
        }

        #region Public API.

        /// <summary>
        /// Returns three steps to run in order. The zone and section steps size their loops from
        /// the device's GeneralInfo counts. Each step ignores its int argument and reports progress
        /// through workerInfo as text plus a percentage.
        /// </summary>
        public Action<int>[] GetReadingSteps(WorkerInfo workerInfo)
        {
            return (new List<Action<int>>
            {
                generalInfoTotalSteps =>
                {
                    workerInfo.Progress(string.Format("Общие настройки, {0}%", 0), 0);
                    _log.Debug("Reading general info...");
                    ReadGeneralInfo();
                    _log.Debug("General info read successfully...");

                    const int genearlInfoProgressSteps = 100;
                    workerInfo.Progress(string.Format("Общие настройки, {0}%", genearlInfoProgressSteps), genearlInfoProgressSteps);
                },
                zonesTotalSteps =>
                {
                    var zonesProgress = 0;
                    workerInfo.Progress(string.Format("Зоны, {0}%", zonesProgress), zonesProgress);
                    _log.Debug("Reading zones info...");
                    // Progress past 0% is reported inside ReadZonesInfo after each batch.
                    ReadZonesInfo(workerInfo);
                    _log.Debug("Zones info read successfully...");
                },
                sectionsTotalSteps =>
                {
                    var sectionsProgress = 0;
                    workerInfo.Progress(string.Format("Разделы, {0}%", sectionsProgress), sectionsProgress);
                    _log.Debug("Reading sections info...");
                    ReadSectiosInfo(workerInfo);
                    _log.Debug("Sections info read successfully...");
                },
            }).ToArray();
        }

        /// <summary>
        /// The persister returns the general settings and fills the current state through its out
        /// parameter, and both are pushed to the view model.
        /// </summary>
        public void ReadGeneralInfo()
        {
            var device = (DeviceBolidS2000pp)_deviceViewModel;
            byte deviceAddress = device.DeviceInfo.Address;
            CurrentState state;
            _deviceViewModel.SetGeneralInfo(_persister.ReadGeneralInfo(deviceAddress, out state));
            _deviceViewModel.SetCurrentState(state);
        }

        /// <summary>
        /// Reads every zone from 0 up to ZonesMaxCount in requests of at most five, then replaces
        /// the view model's zones in one call. With a count of 0 the loop never runs and an empty
        /// array is set.
        /// </summary>
        private void ReadZonesInfo(WorkerInfo workerInfo)
        {
            var device = (DeviceBolidS2000pp)_deviceViewModel;
            var deviceAddress = device.DeviceInfo.Address;
            var zonesConfigurations = new List<ZoneConfiguration>();
            const ushort zonesRequestCount = 5;
            for (ushort i = 0; i < device.GeneralInfo.ZonesMaxCount; )
            {
                // On cancellation the zones read so far are discarded, so the view model keeps its
                // previous zones.
                if (workerInfo.IsCancelled)
                {
                    workerInfo.Progress("Прервано пользователем", 100);
                    return;
                }

                // The request size is the smaller of five and the zones left. For a count of 12,
                // the requests start at 0, 5 and 10 and ask for 5, 5 and 2 zones.
                zonesConfigurations.AddRange(_persister.ReadZonesConfigurations(deviceAddress, i, (ushort)Math.Min(device.GeneralInfo.ZonesMaxCount - i, zonesRequestCount)));
                if (i < device.GeneralInfo.ZonesMaxCount)
                {
                    i += (ushort)Math.Min(device.GeneralInfo.ZonesMaxCount - i, zonesRequestCount);
                }
                // Percentage of zones read, truncated toward zero. For a count of 12 this gives
                // 41, 83 and then 100.
                var p = (int)((double)i / device.GeneralInfo.ZonesMaxCount * 100);
                workerInfo.Progress(string.Format("Зоны, {0}%", p), p);
            }
            _deviceViewModel.SetZonesConfigurations(zonesConfigurations.ToArray());
        }

        /// <summary>
        /// Same batching and cancellation as ReadZonesInfo, using SectionsMaxCount and
        /// ReadSectionsConfigurations.
        /// </summary>
        private void ReadSectiosInfo(WorkerInfo workerInfo)
        {
            var device = (DeviceBolidS2000pp)_deviceViewModel;
            var deviceAddress = device.DeviceInfo.Address;
            var sectionsConfigurations = new List<SectionConfiguration>();
            const ushort sectionsRequestCount = 5;
            for (ushort i = 0; i < device.GeneralInfo.SectionsMaxCount; )
            {
                if (workerInfo.IsCancelled)
                {
                    workerInfo.Progress("Прервано пользователем", 100);
                    return;
                }
                sectionsConfigurations.AddRange(_persister.ReadSectionsConfigurations(deviceAddress, i, (ushort)Math.Min(device.GeneralInfo.SectionsMaxCount - i, sectionsRequestCount)));
                if(i < device.GeneralInfo.SectionsMaxCount)
                {
                    i += (ushort)Math.Min(device.GeneralInfo.SectionsMaxCount - i, sectionsRequestCount);
                }
                var p = (int)((double)i / device.GeneralInfo.SectionsMaxCount * 100);
                workerInfo.Progress(string.Format("Разделы, {0}%", p), p);
            }
            _deviceViewModel.SetSectionsConfigurations(sectionsConfigurations.ToArray());

        }

        #region Arm/Disarm connection.

        /// <summary>
        /// Stops the general, zone and section pollers and logs any exception. It then closes and
        /// drops the view and tells DeviceInfo the channel was disconnected, passing the exception
        /// along.
        /// </summary>
        public bool Disconnect(Exception exception)
        {
            StopReadingGeneralInfoCurrentState();
            StopReadingZoneConfigurations();
            StopReadingSectionConfigurations();

            var device = (DeviceBolidS2000pp)_deviceViewModel;

            if (exception != null)
                _log.ErrorFormat("Device disconnected ({0}): {1}.", device.DeviceInfo.Name, exception);

            // A dirty view model needs the view's consent to drop changes. If the view refuses,
            // the method returns false with the three pollers already stopped and the view still
            // open.
            if (_deviceViewModel.IsDirty && !_view.QueryCloseAndLooseChanges())
                return false;

            if (_view != null)
            {
                _view.Close();
                _view = null;
            }

            device.DeviceInfo.NotifyDisconnected(_persister.Channel, exception);

            return true;
        }

        public void WriteCurrentDateTime()
        {
            _persister.WriteCurrentDateTime((DeviceBolidS2000pp) _deviceViewModel);
        }

        /// <summary>
        /// The events poller must have fully ended before the archive is reset, or it could append
        /// stale events after the clear.
        /// </summary>
        public void ClearArchive()
        {
            StopReadingEvents();
            // The worker notices the cleared token within about 10 ms, and its finally block then
            // drops this flag.
            while (_readingEventsCurrentState)
                Thread.Sleep(50);

            // With this at zero, the restarted poller starts again from the device's oldest event.
            _lastReadedEvent = 0;
            // Both the displayed, filtered archive and the device's full archive are emptied
            // before the device itself is told to clear.
            _deviceViewModel.Archive.Clear();
            ((DeviceBolidS2000pp)_deviceViewModel).Archive.Clear();

            _persister.ClearArchive(((DeviceBolidS2000pp)_deviceViewModel).DeviceInfo.Address);

            StartReadingEvents();
        }
        /// <summary>
        /// Text that fails to parse becomes an open bound.
        /// </summary>
        public void ChangeFilter(string from, string to)
        {
            DateTime? f = null;
            DateTime? t = null;
            DateTime dt;
            if (DateTime.TryParse(from, out dt))
                f = dt;
            if (DateTime.TryParse(to, out dt))
            {
                t = dt;

                // A bare date parses to midnight, so the upper bound moves to 23:59:59 of that
                // same day and the whole day is included.
                if (t.Value.TimeOfDay == TimeSpan.Zero)
                {
                    var tDate = dt.AddDays(1);
                    t = tDate.AddSeconds(-1);
                }
            }

            // When neither bound changed, the displayed archive is not rebuilt.
            if (_filterFrom == f && _filterTo == t) return;

            _filterFrom = f;
            _filterTo = t;

            UpdateArchiveItemsView();
        }

        /// <summary>
        /// The flag lives in the shared PluginSettings instance. If storing it fails, the error is
        /// only logged and the view is rebuilt with whatever value the setting holds.
        /// </summary>
        public void EnableTimeFilter(bool enabled)
        {
            try
            {
                PluginSettings.Instance.IsTimeFilterEnabled = enabled;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }

            UpdateArchiveItemsView();
        }

        /// <summary>
        /// Rebuilds the displayed archive from the device's full archive, so changing the filter
        /// never loses events.
        /// </summary>
        private void UpdateArchiveItemsView()
        {
            var d = (DeviceBolidS2000pp)_deviceViewModel;

            _deviceViewModel.Archive.Clear();
            _deviceViewModel.SetArchiveAndNotify(GetFilteredArchiveItems(d.Archive));
        }

        private IEnumerable<ArchiveItem> GetFilteredArchiveItems(IEnumerable<ArchiveItem> items)
        {
            if (!PluginSettings.Instance.IsTimeFilterEnabled)
                return items;
            // An item passes when each of its Date attributes lies within the bounds. An item with
            // no Date attribute passes, because All on an empty sequence is true. Date values must
            // be boxed DateTime.
            return items.Where(i => i.Attributes.Where(a => a.Key == ArchiveItem.ArchiveAttributes.Date).All(a =>
                (!_filterFrom.HasValue || (DateTime)a.Value >= _filterFrom.Value) && (!_filterTo.HasValue || (DateTime)a.Value <= _filterTo.Value)));
        }

        /// <summary>
        /// Reads the whole archive synchronously into the device's archive, from the oldest event
        /// number up to one below the newest. It stamps ArchiveReadTime only when the read was not
        /// cancelled.
        /// </summary>
        private void ReadArchiveMethod(WorkerInfo workerInfo)
        {
            try
            {
                _log.Debug("Reading archive...");

                var eventsCount = ReadArchiveNewAndOldEventNum();
                var newestEvent = eventsCount[0];
                var oldestEvent = eventsCount[1];

                // When the newest number is not above the oldest, the loop below never runs and
                // nothing divides by this value.
                var totalCount = newestEvent - oldestEvent;

                var deviceInfo = (DeviceBolidS2000pp)_deviceViewModel;
                var archive = deviceInfo.Archive;
                archive.Clear();
                for (int i = oldestEvent; i < newestEvent; ++i)
                {
                    archive.Add(ReadArchive((ushort)i));

                    // Integer percentage of records done. For oldest 10 and newest 30, the first
                    // record gives 100 * 1 / 20 = 5.
                    var p = 100 * (i - oldestEvent + 1) / totalCount;
                    workerInfo.Progress(string.Format("Архив, {0}%", p), p);
                    if (workerInfo.IsCancelled)
                    {
                        workerInfo.Progress("Прервано пользователем", 100);
                        return;
                    }
                }
                ((DeviceBolidS2000pp)_deviceViewModel).ArchiveReadTime = DateTime.Now;

                _log.Debug("Archive read successfully...");
            }
            catch (Exception ex)
            {
                // A failure is shown as progress text and logged, then rethrown to the caller.
                workerInfo.Progress("Ошибка чтения", 100);
                _log.ErrorFormat("Read error: {0}.", ex);
                throw;
            }
        }

        #endregion

        #region Archive API operations.

        public ArchiveItem ReadArchive(ushort recordNum)
        {
            var device = (DeviceBolidS2000pp)_deviceViewModel;
            var deviceAddress = device.DeviceInfo.Address;
            return _persister.ReadArchiveEvent(deviceAddress, recordNum);
        }

        public uint ReadArchiveRecordsCount()
        {
            var d = (DeviceBolidS2000pp)_deviceViewModel;
            var deviceAddress = d.DeviceInfo.Address;
            return _persister.ReadArchiveRecordsCount(deviceAddress);
        }

        /// <summary>
        /// Callers treat element 0 as the newest event number and element 1 as the oldest.
        /// </summary>
        public ushort[] ReadArchiveNewAndOldEventNum()
        {
            var d = (DeviceBolidS2000pp)_deviceViewModel;
            var deviceAddress = d.DeviceInfo.Address;
            return _persister.ReadArchiveNewAndOldEventNum(deviceAddress);
        }

        #endregion
        /// <summary>
        /// Writes straight to the device and does not touch any poller or the view model.
        /// </summary>
        public void SetZoneState(int number, ushort state)
        {
            _persister.WriteZoneState(((DeviceBolidS2000pp)_deviceViewModel).DeviceInfo.Address, number, state);
        }

        public void SetSectionState(int number, ushort state)
        {
            _persister.WriteSectionState(((DeviceBolidS2000pp)_deviceViewModel).DeviceInfo.Address, number, state);
        }

        #endregion

        #region Private.

        #region Async workers handling.

        /// <summary>
        /// Signature shared by the four pollers. BeginInvoke runs them on a thread-pool thread.
        /// </summary>
        delegate void WorkerEventHandler(AsyncOperation asyncOperation);

        #endregion

        #region General info polling.

        /// <summary>
        /// Does nothing while a general-info poller is registered. The operation captures the
        /// current synchronization context, which later Posts use.
        /// </summary>
        void StartReadingGeneralInfoCurrentState()
        {
            if (_readGeneralInfoAsyncOperation != null) return;

            _readGeneralInfoAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
            new WorkerEventHandler(ReadCurrentStateProc).BeginInvoke(_readGeneralInfoAsyncOperation, null, null);
        }

        /// <summary>
        /// Clearing the token is enough to stop the worker, which checks it every 10 ms.
        /// </summary>
        void StopReadingGeneralInfoCurrentState()
        {
            _readGeneralInfoAsyncOperation = null;
        }

        /// <summary>
        /// Reads the device's current state about every 250 ms. Each result is posted only while
        /// this worker's operation is still registered.
        /// </summary>
        void ReadCurrentStateProc(AsyncOperation asyncoperation)
        {
            _readingGeneralInfoCurrentState = true;

            var sw = new Stopwatch();
            var pollingInterval = TimeSpan.FromMilliseconds(250);
            try
            {
                while (true)
                {
                    // Reset at the end of each wait zeroes the stopwatch, so the 250 ms counts
                    // from the start of each wait and excludes the read time.
                    sw.Start();
                    while (sw.Elapsed < pollingInterval)
                    {
                        Thread.Sleep(10);
                        if (_readGeneralInfoAsyncOperation != asyncoperation)
                            return;
                    }
                    sw.Reset();

                    var device = (DeviceBolidS2000pp)_deviceViewModel;
                    var deviceAddress = device.DeviceInfo.Address;
                    try
                    {
                        var state = _persister.ReadCurrentState(deviceAddress);
                        NotifyGeneralInfoCurrentState(state);
                    }
                    catch (Exception e)
                    {
                        // After an error the worker ends, but the field still holds its operation,
                        // so a later Start returns early until a Stop clears the field.
                        NotifyConnectionError(_readGeneralInfoAsyncOperation, e);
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

        #endregion

        #region Zone Configurations polling.

        void StartReadingZoneConfigurations()
        {
            if (_readZoneConfigurationsAsyncOperation != null) return;

            _readZoneConfigurationsAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
            new WorkerEventHandler(ReadZoneConfigurationsProc).BeginInvoke(_readZoneConfigurationsAsyncOperation, null, null);
        }

        void StopReadingZoneConfigurations()
        {
            _readZoneConfigurationsAsyncOperation = null;
        }

        /// <summary>
        /// Every 250 ms, re-reads the states of the zones the device already lists and posts them
        /// for the view model to replace its zones.
        /// </summary>
        void ReadZoneConfigurationsProc(AsyncOperation asyncoperation)
        {
            _readingZoneConfigurationsCurrentState = true;

            var sw = new Stopwatch();
            var pollingInterval = TimeSpan.FromMilliseconds(250);
            try
            {
                while (true)
                {
                    sw.Start();
                    while (sw.Elapsed < pollingInterval)
                    {
                        Thread.Sleep(10);
                        if (_readZoneConfigurationsAsyncOperation != asyncoperation)
                            return;
                    }
                    sw.Reset();

                    var device = (DeviceBolidS2000pp)_deviceViewModel;
                    var deviceAddress = device.DeviceInfo.Address;
                    try
                    {
                        var zonesConfigurations = new List<ZoneConfiguration>();
                        ZoneConfiguration[] zonesConfiguration = null;
                        var start = 0;
                        // Groups the known zones into runs of consecutive numbers and reads each
                        // run with one request. For numbers 1, 2, 3, 7, 8, the gap after 3
                        // triggers a read of 3 zones from 1. The last index then triggers a read
                        // of 2 zones from 7.
                        for (var i = 0; i < device.ZonesConfigurations.Length; i++)
                        {
                            if (i + 1 >= device.ZonesConfigurations.Length)
                            {
                                zonesConfiguration = _persister.ReadZonesConfigurations(
                                    deviceAddress,
                                    (ushort)device.ZonesConfigurations[start].Number,
                                    (ushort)(i - start + 1));
                            }
                            else if (device.ZonesConfigurations[i + 1].Number - device.ZonesConfigurations[i].Number > 1)
                            {
                                zonesConfiguration = _persister.ReadZonesConfigurations(
                                    deviceAddress,
                                    (ushort)device.ZonesConfigurations[start].Number,
                                    (ushort)(i - start + 1));
                                start = i + 1;
                            }

                            if (zonesConfiguration != null)
                            {
                                zonesConfigurations.AddRange(zonesConfiguration);
                                zonesConfiguration = null;
                                if (i + 1 >= device.ZonesConfigurations.Length)
                                {
                                    break;
                                }
                            }
                        }
                        
                        // Posts only when the reply covers every known zone. An empty list
                        // therefore posts an empty array.
                        if (zonesConfigurations.Count == device.ZonesConfigurations.Length)
                        {
                            NotifyZonesConfigurationsCurrentState(zonesConfigurations.ToArray());
                        }
                    }
                    catch (Exception e)
                    {
                        NotifyConnectionError(_readZoneConfigurationsAsyncOperation, e);
                        _log.Error("Current state read error. " + e.Message);
                        return;
                    }
                }
            }
            finally
            {
                _readingZoneConfigurationsCurrentState = false;
            }
        }

        #endregion
        #region Section Configurations polling.

        void StartReadingSectionConfigurations()
        {
            if (_readSectionConfigurationsAsyncOperation != null) return;

            _readSectionConfigurationsAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
            new WorkerEventHandler(ReadSectionConfigurationsProc).BeginInvoke(_readSectionConfigurationsAsyncOperation, null, null);
        }

        void StopReadingSectionConfigurations()
        {
            _readSectionConfigurationsAsyncOperation = null;
        }

        /// <summary>
        /// Same run grouping, count check and 250 ms cycle as the zone poller, applied to sections.
        /// </summary>
        void ReadSectionConfigurationsProc(AsyncOperation asyncoperation)
        {
            _readingSectionConfigurationsCurrentState = true;

            var sw = new Stopwatch();
            var pollingInterval = TimeSpan.FromMilliseconds(250);
            try
            {
                while (true)
                {
                    sw.Start();
                    while (sw.Elapsed < pollingInterval)
                    {
                        Thread.Sleep(10);
                        if (_readSectionConfigurationsAsyncOperation != asyncoperation)
                            return;
                    }
                    sw.Reset();

                    var device = (DeviceBolidS2000pp)_deviceViewModel;
                    var deviceAddress = device.DeviceInfo.Address;
                    try
                    {
                        var sectionConfigurations = new List<SectionConfiguration>();
                        SectionConfiguration[] sectionConfiguration = null;
                        var start = 0;
                        for (var i = 0; i < device.SectionsConfigurations.Length; i++)
                        {
                            if (i + 1 >= device.SectionsConfigurations.Length)
                            {
                                sectionConfiguration = _persister.ReadSectionsConfigurations(
                                    deviceAddress,
                                    (ushort)device.SectionsConfigurations[start].Number,
                                    (ushort)(i - start + 1));
                            }
                            else if (device.SectionsConfigurations[i + 1].Number - device.SectionsConfigurations[i].Number > 1)
                            {
                                sectionConfiguration = _persister.ReadSectionsConfigurations(
                                    deviceAddress,
                                    (ushort)device.SectionsConfigurations[start].Number,
                                    (ushort)(i - start + 1));
                                start = i + 1;
                            }

                            if (sectionConfiguration != null)
                            {
                                sectionConfigurations.AddRange(sectionConfiguration);
                                sectionConfiguration = null;
                                if (i + 1 >= device.SectionsConfigurations.Length)
                                {
                                    break;
                                }
                            }
                        }

                        if (sectionConfigurations.Count == device.SectionsConfigurations.Length)
                        {
                            NotifySectionsConfigurationsCurrentState(sectionConfigurations.ToArray());
                        }
                    }
                    catch (Exception e)
                    {
                        NotifyConnectionError(_readSectionConfigurationsAsyncOperation, e);
                        _log.Error("Current state read error. " + e.Message);
                        return;
                    }
                }
            }
            finally
            {
                _readingSectionConfigurationsCurrentState = false;
            }
        }

        #endregion

        #region Events polling.

        private void StartReadingEvents()
        {
            if (_readEventsAsyncOperation != null) return;

            _readEventsAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());
            new WorkerEventHandler(ReadEventsProc).BeginInvoke(_readEventsAsyncOperation, null, null);
        }

        private void StopReadingEvents()
        {
            _readEventsAsyncOperation = null;
        }

        /// <summary>
        /// Streams new archive events in batches and posts each batch, checking its token before
        /// every cycle and during waits.
        /// </summary>
        private void ReadEventsProc(AsyncOperation asyncoperation)
        {
            _readingEventsCurrentState = true;
            try
            {

            var device = (DeviceBolidS2000pp)_deviceViewModel;
            var eventsCount = _persister.ReadArchiveNewAndOldEventNum(device.DeviceInfo.Address);
            var allCount = eventsCount[0];

            // When both event numbers are zero the device archive holds nothing and reading starts
            // from scratch.
            if (eventsCount[0] == 0 && eventsCount[1] == 0)
            {
                _lastReadedEvent = 0;
            }
            else
            {
                // если событий нет, то _lastReadedEvent должен равнять нулю (нет в архиве)
                // или последнему прочитанному (есть в архиве)
                _lastReadedEvent = _lastReadedEvent == 0
                    ? eventsCount[1] - 1
                    : _lastReadedEvent;
            }

            // A cap on events per batch, so the token is checked and results are posted at least
            // every ten reads.
            const ushort requestedCount = 10;

            var sw = new Stopwatch();
            var pollingInterval = TimeSpan.FromMilliseconds(100);
                while (true)
                {
                    if (_readEventsAsyncOperation != asyncoperation)
                        return;
                    // Caught up with the newest number known so far. It asks the device again and
                    // continues at once if the newest number moved and both numbers are non-zero;
                    // otherwise it waits 100 ms.
                    if (_lastReadedEvent == allCount)
                    {
                        // если события есть, но программа ничего не читает, то считаем что
                        // события перезаписываются и программа не успевает их читать
                        eventsCount = _persister.ReadArchiveNewAndOldEventNum(device.DeviceInfo.Address);
                        if (eventsCount[0] != 0 && eventsCount[1] != 0 && allCount != eventsCount[0])
                        {
                            allCount = eventsCount[0];
                            continue;
                        }
                        
                        // если событий нет, то ничего не читаем и ждем опроса
                        sw.Start();

                        while (sw.Elapsed < pollingInterval)
                        {
                            Thread.Sleep(10);
                            if (_readEventsAsyncOperation != asyncoperation)
                                return;
                        }
                        sw.Reset();

                        continue;
                    }
                    // For a last read of 5 and a newest of 30, this reads events 6 to 15. The
                    // newest event itself is included once the poller catches up.
                    var count = (ushort)Math.Min(allCount - _lastReadedEvent, requestedCount);
                    var archiveItems = new List<ArchiveItem>(count); 
                    for (int i = 0; i < count; ++i)
                    {
                        _lastReadedEvent++;
                        archiveItems.Add(_persister.ReadArchiveEvent(device.DeviceInfo.Address, (ushort)_lastReadedEvent));
                    }

                    NotifyEventsCurrentState(archiveItems);
                }
            }
            catch (Exception e)
            {
                // A worker that was already stopped or replaced only logs its error, so a stale
                // failure does not reach OnConnectionError.
                if (_readEventsAsyncOperation == asyncoperation)
                    NotifyConnectionError(asyncoperation, e);
                _log.Error("Events read error. " + e.Message);
            }
            finally
            {
                _readingEventsCurrentState = false;
            }
        }

        #endregion

        #region Async state notifications.

        /// <summary>
        /// The null check drops results that arrive after the poller was stopped.
        /// </summary>
        void NotifyGeneralInfoCurrentState(CurrentState currentState)
        {
            if (_readGeneralInfoAsyncOperation != null)
                _readGeneralInfoAsyncOperation.Post(ReportGeneralInfoCurrentState, currentState);
        }

        void NotifyZonesConfigurationsCurrentState(ZoneConfiguration[] zonesConfigurations)
        {
            if (_readZoneConfigurationsAsyncOperation != null)
                _readZoneConfigurationsAsyncOperation.Post(ReportZonesConfigurations, zonesConfigurations);
        }

        void NotifySectionsConfigurationsCurrentState(SectionConfiguration[] sectionConfigurations)
        {
            if (_readSectionConfigurationsAsyncOperation != null)
                _readSectionConfigurationsAsyncOperation.Post(ReportSectionsConfigurations, sectionConfigurations);
        }

        void NotifyEventsCurrentState(IEnumerable<ArchiveItem> archive)
        {
            if (_readEventsAsyncOperation != null)
                _readEventsAsyncOperation.Post(ReportEvents, archive);
        }

        /// <summary>
        /// Runs on the context captured by the operation, so the view model is updated there.
        /// </summary>
        void ReportGeneralInfoCurrentState(object state)
        {
            _deviceViewModel.SetCurrentState((CurrentState)state);
        }

        void ReportZonesConfigurations(object state)
        {
            _deviceViewModel.SetZonesConfigurations((ZoneConfiguration[])state);
        }

        void ReportSectionsConfigurations(object state)
        {
            _deviceViewModel.SetSectionsConfigurations((SectionConfiguration[])state);
        }

        /// <summary>
        /// The device's full archive gets every new event, while the displayed archive gets only
        /// the batch items that pass the time filter.
        /// </summary>
        void ReportEvents(object state)
        {
            var items = (IEnumerable<ArchiveItem>)state;
            ((DeviceBolidS2000pp)_deviceViewModel).Archive.AddRange(items);
            _deviceViewModel.SetArchiveAndNotify(GetFilteredArchiveItems(items));
        }

        #region Conncetion error reporting.

        /// <summary>
        /// A null operation means the poller was already stopped, and the error is then not
        /// reported.
        /// </summary>
        void NotifyConnectionError(AsyncOperation asyncOperation, Exception exception)
        {
            if (asyncOperation != null)
                asyncOperation.Post(ReportConnectionError, exception);
        }

        void ReportConnectionError(object state)
        {
            ReportConnectionError((Exception)state);
        }

        void ReportConnectionError(Exception exception)
        {
            if (OnConnectionError != null)
                OnConnectionError(exception);
        }

        #endregion

        #endregion

        #region Current page dependent polling.

        /// <summary>
        /// Starts the poller for the named page and stops the other three. Any other name stops all
        /// four. pageName must not be null.
        /// </summary>
        public void SetCurrentPage(string pageName)
        {
            if (pageName.Equals("General"))
                StartReadingGeneralInfoCurrentState();
            else
                StopReadingGeneralInfoCurrentState();
            if (pageName.Equals("Zones"))
                StartReadingZoneConfigurations();
            else
                StopReadingZoneConfigurations();
            if (pageName.Equals("Sections"))
                StartReadingSectionConfigurations();
            else
                StopReadingSectionConfigurations();
            if(pageName.Equals("Archive"))
                StartReadingEvents();
            else
                StopReadingEvents();

            _deviceViewModel.SetCurrentPage(pageName);
        }

        #endregion

        #region Finish.

        /// <summary>
        /// Stops all four pollers; each worker exits at its next 10 ms token check.
        /// </summary>
        public void Close()
        {
            StopReadingGeneralInfoCurrentState();
            StopReadingZoneConfigurations();
            StopReadingSectionConfigurations();
            StopReadingEvents();
        }

        #endregion

        #endregion
    }
}
