/*
 * Scans communication channels for devices in the background and reports the results as events
 * raised through the caller's synchronization context. FindDevices and FindDevice each create one
 * AsyncOperation, store it in _currentAsyncOperation and start a worker with a delegate's
 * BeginInvoke. The workers compare that field to their own operation and stop once it differs,
 * which is how CancelSearch (setting it to null) takes effect. Each channel is scanned according
 * to its ChannelType: Modbus channels are polled address by address over a range read from
 * settings, and remote channels supply a ready device list. Progress and found devices are posted
 * to the event raisers, and the search-all path finishes by posting Done, Canceled or Error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Mitano.Enums;
using Mitano.Enums.Devices;
using Modbus;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Properties;

namespace Telmevio.Mitano.Configuration.Service
{
    public class ConfigService : IConfigService
    {
        /// <summary>
        /// Extra slave address that the RS-485 and TCP-direct scans poll in addition to the
        /// configured range. It is static and not readonly, so it is shared by every instance.
        /// </summary>
        private static Byte MitanoNetAddress = 254;

        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ConfigService));
        private readonly IApplicationController _applicationController;

        // object to keep track of who called us.
        private AsyncOperation _currentAsyncOperation;

        public ConfigService(IApplicationController applicationController)
        {
            _applicationController = applicationController;
        }

        #region Threaded worker pattern

        /// <summary>
        /// Signature of the search-all worker, so it can be started on a pool thread with
        /// BeginInvoke in FindDevices.
        /// </summary>
        private delegate void WorkerEventHandler(IEnumerable<IChannel> channels, AsyncOperation asyncOperation);

        /// <summary>
        /// Runs on the worker thread and scans each channel in turn. Channels of type COM, WiFi or
        /// TcpDirect that report IsAvailable false are skipped with continue, which also skips the
        /// cancellation check below. An unknown channel type throws and ends the whole search with
        /// an Error result.
        /// </summary>
        private void FindDevicesMethod(IEnumerable<IChannel> channels, AsyncOperation asyncOperation)
        {
            var log = log4net.LogManager.GetLogger(typeof(ConfigService));
            var failed = false;
            try
            {
                foreach (var channel in channels)
                {
                    _log.Info("Ищем устройства на канале " + channel.ChannelType.GetName() + "...");
                    // Posts 0% for each channel before it is scanned. The post is dropped if this
                    // search has already been cancelled.
                    NotifyProgress(0, channel, asyncOperation);

                    switch (channel.ChannelType)
                    {
                        case ChannelType.COM:
                            {
                                if (!channel.IsAvailable)
                                {
                                    continue;
                                }

                                FindDevicesOnRs485(channel as IModbusChannel, asyncOperation);
                                break;
                            }
                        case ChannelType.TCP:
                            {
                                FindDevicesRemote(channel as IRemoteChannel, asyncOperation);
                                break;
                            }
                        case ChannelType.WiFi:
                            {
                                if (!channel.IsAvailable)
                                {
                                    continue;
                                }

                                FindDevicesOnWifi(channel as IModbusChannel, asyncOperation);
                                break;
                            }
                        case ChannelType.TcpDirect:
                            {
                                if (!channel.IsAvailable)
                                {
                                    continue;
                                }

                                FindDevicesOnTcpDirect(channel as IModbusChannel, asyncOperation);
                                break;
                            }
                        default:
                            {
                                throw new ApplicationException("Неизвестный тип канала.");
                            }
                    }

                    // The scanner may have returned early because of cancellation. Here the loop
                    // stops before the next channel is started.
                    if (_currentAsyncOperation != asyncOperation)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from a scanner ends up here. Error is posted before the exception
                // is rethrown. The finally block sees failed set to true and does not post a
                // second completion.
                NotifySearchComplete(SearchResult.Error, "Не удалось обнаружить ни одного устройства на линии RS-485", asyncOperation);
                failed = true;
                log.Fatal("Необработанная ошибка.", ex);
                throw;
            }
            finally
            {
                if (failed)
                {
                    // CompareExchange clears the field only if it still holds this operation. A
                    // newer search that has already replaced it is left untouched.
                    Interlocked.CompareExchange(ref _currentAsyncOperation, null, asyncOperation);
                }
                else if (_currentAsyncOperation != asyncOperation)
                {
                    // Reached after CancelSearch has nulled the field, or after a newer search has
                    // replaced it. The field is not touched, but Canceled is still posted because
                    // NotifySearchComplete does not filter on the current operation.
                    NotifySearchComplete(SearchResult.Canceled, asyncOperation);
                }
                else
                {
                    // The field is cleared before Done is posted, so a handler reacting to Done
                    // can start a new search without getting the "already running" exception.
                    Interlocked.CompareExchange(ref _currentAsyncOperation, null, asyncOperation);
                    NotifySearchComplete(SearchResult.Done, asyncOperation);
                }
            }
        }

        /// <summary>
        /// Signature of the single-device worker, started with BeginInvoke from FindDevice.
        /// </summary>
        private delegate void FindDeviceWorker(IEnumerable<IChannel> channel, DeviceInfo device, Action<DeviceFoundArgs> onDeviceFound, AsyncOperation asyncOperation);

        /// <summary>
        /// Looks for one known device on each channel, in order. Unlike FindDevicesMethod, it posts
        /// no completion or progress events. Its result reaches the caller only through
        /// onDeviceFound, which the scanners invoke directly on this worker thread.
        /// </summary>
        private void FindDeviceMethod(IEnumerable<IChannel> channels, DeviceInfo device, Action<DeviceFoundArgs> onDeviceFound, AsyncOperation asyncOperation)
        {
            var log = log4net.LogManager.GetLogger(typeof(ConfigService));
            try
            {
                foreach (var channel in channels)
                {
                    _log.Info("Ищем устройство на канале " + channel.ChannelType.GetName() + "...");

                    switch (channel.ChannelType)
                    {
                        case ChannelType.COM:
                        case ChannelType.WiFi:
                        // WiFi and TcpDirect channels are also handled by the RS-485 single-device
                        // reader, because all three are IModbusChannel.
                        case ChannelType.TcpDirect:
                            {
                                FindDeviceOnRs485(channel as IModbusChannel, device, onDeviceFound, asyncOperation);
                                break;
                            }
                        case ChannelType.TCP:
                            {
                                FindDeviceRemote(channel as IRemoteChannel, device, onDeviceFound, asyncOperation);
                                break;
                            }
                        default:
                            {
                                throw new ApplicationException("Неизвестный тип канала.");
                            }
                    }

                    if (_currentAsyncOperation != asyncOperation)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Fatal("Необработанная ошибка.", ex);
                throw;
            }
            finally
            {
                // The operation is released whatever the outcome, but only if it is still the
                // current one.
                Interlocked.CompareExchange(ref _currentAsyncOperation, null, asyncOperation);
            }
        }
        #endregion

        /// <summary>
        /// Polls device.Address until a reply arrives, making up to 250 attempts with the channel's
        /// own Retries raised to 3. If every attempt fails with a timeout, an IO error or a slave
        /// exception, the callback receives null.
        /// </summary>
        private void FindDeviceOnRs485(IModbusChannel channel, DeviceInfo device, Action<DeviceFoundArgs> onDeviceFound, AsyncOperation asyncOperation)
        {
            if (channel == null)
            {
                throw new ApplicationException("Неизвестный тип канала.");
            }

            // The caller's retry count is saved so that the finally block can restore it, even on
            // an early return or an exception.
            var retries = channel.Retries;

            channel.Retries = 3;

            try
            {
                // Cancellation is checked only once, before polling starts. The retry loop that
                // follows does not check it again.
                if (_currentAsyncOperation != asyncOperation)
                {
                    return;
                }

                UInt16[] answer = null;

                for (var i = 0; i < 250; i++)
                {
                    try
                    {
                        answer = channel.Read(device.Address, 0, 2);
                        break;
                    }
                    catch (Exception e) when (e is TimeoutException || e is IOException || e is SlaveException)
                    {
                        continue;
                    }
                }

                if (answer == null)
                {
                    onDeviceFound(null);
                    return;
                }

                // The device type comes from the low byte of the second register. For example,
                // 0x0105 gives type value 5.
                var type = (DevicesTypes)(Byte)answer[1];

                var swVerBytes = BitConverter.GetBytes(answer[0]);
                // On little-endian hosts, GetBytes puts the low byte first, so the high byte
                // becomes the major version. For example, 0x0203 gives version 2.3.0.0.
                var version = new Version(swVerBytes[1], swVerBytes[0], 0, 0);

                var intDeviceInfo = new Rs485DeviceInfo(device.Address, type, version);

                onDeviceFound.Invoke(new DeviceFoundArgs(channel, intDeviceInfo));
            }
            finally
            {
                channel.Retries = retries;
            }
        }

        /// <summary>
        /// Polls every address in the configured range on one Modbus channel. It uses one retry and
        /// a 100 ms read timeout, so that silent addresses cost little. Both settings are restored
        /// in the finally block.
        /// </summary>
        private void FindDevicesOnRs485(IModbusChannel channel, AsyncOperation asyncOperation)
        {
            if (channel == null)
            {
                throw new ApplicationException("Неизвестный тип канала.");
            }

            var retries = channel.Retries;

            channel.Retries = 1;

            var timeout = channel.ReadTimeout;

            channel.ReadTimeout = 100;

            // RsFindAddress is expected in the form "from-to". Parts that do not parse become 0,
            // and the parts are sorted. For example, "1-32" gives [1, 32], "x-10" gives [0, 10],
            // and "5" (a single part) falls back to the default 1 to 32.
            var addresses = Settings.Default.RsFindAddress.Split(new[] { "-" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => { int nr; return Int32.TryParse(x, out nr) ? nr : 0; }).OrderBy(x => x).ToArray();

            if (addresses.Length != 2)
            {
                addresses = new[] { 1, 32 };
            }

            // After the sort, Min and Max do not change the values. They still keep from less than
            // or equal to to.
            var from = Math.Min(addresses[0], addresses[1]);
            var to = Math.Max(addresses[0], addresses[1]);

            try
            {
                // If MitanoNetAddress already lies inside the range, it is not listed again.
                // Otherwise it is polled first. With the range 1 to 32, the order is 254, 32 and
                // then 1 to 31, which is 33 addresses. Range(from, to - from) stops before to,
                // because to was already added at the front.
                var adrIter = from <= MitanoNetAddress && to >= MitanoNetAddress
                    ? new[] { to }
                    : new[] { MitanoNetAddress, to };

                adrIter = adrIter.Concat(Enumerable.Range(from, to - from)).ToArray();

                foreach (var i in adrIter)
                {
                    // Narrowing to Byte keeps only the low 8 bits, so addresses above 255 wrap
                    // around.
                    var slAdr = (Byte)i;

                    if (_currentAsyncOperation != asyncOperation)
                    {
                        return;
                    }

                    var answer = new UInt16[] { };
                    var type = DevicesTypes.Unknown;

                    // Progress is the index-like value times 100 divided by the address count,
                    // with to counted as the first step. For example, with 33 addresses, address 5
                    // reports 6 * 100 / 33 = 18.
                    NotifyProgress((slAdr == to ? 1 : slAdr + 1) * 100 / adrIter.Length, channel, asyncOperation);

                    // Pauses for one millisecond between polls.
                    Thread.Sleep(1);

                    // A primary read at register 0. On a timeout, slave exception or IO error,
                    // answer stays empty, which selects the fallback read below.
                    try
                    {
                        answer = channel.Read(slAdr, 0, 2);
                        type = (DevicesTypes)(Byte)answer[1];
                    }
                    catch (TimeoutException)
                    { }
                    catch (SlaveException)
                    { }
                    catch (IOException)
                    { }

                    // Fallback identification for devices that did not answer at register 0. Here
                    // the type is in the first register. If this read also fails, the address is
                    // skipped and no device is reported.
                    if (answer.Length == 0)
                    {
                        try
                        {
                            answer = channel.Read(slAdr, 0xB448, 2);
                            type = (DevicesTypes)(Byte)answer[0];
                        }
                        catch (TimeoutException)
                        {
                            continue;
                        }
                        catch (SlaveException)
                        {
                            continue;
                        }
                        catch (IOException)
                        {
                            continue;
                        }
                    }

                    var swVerBytes = BitConverter.GetBytes(answer[0]);
                    // TpuFlash stores its version in decimal form. A value of 215 in the second
                    // register gives 2.15. Other types use the byte split of the first register.
                    var version = type == DevicesTypes.TpuFlash
                        ? new Version(answer[1] / 100, answer[1] % 100, 0, 0)
                        : new Version(swVerBytes[1], swVerBytes[0], 0, 0);

                    var deviceInfo = new Rs485DeviceInfo(slAdr, type, version);

                    // For the Rk type, a status is derived from registers 17 and 18. A first value
                    // up to 0x55 gives RkYellowPit, and 0xF5 or more gives RkRedPit. Between those
                    // limits, bit 2 of the second value selects RkGreenPit, otherwise RkOtherPit.
                    // For example, 0x80 with 0x0004 gives RkGreenPit. A failed read is logged and
                    // the device is still reported.
                    if (deviceInfo.Type == DevicesTypes.Rk)
                    {
                        try
                        {
                            var reg = channel.Read(slAdr, 17, 2);

                            if (reg[0] <= 0x55)
                            {
                                deviceInfo.DeviceStatus = DeviceStatus.RkYellowPit;
                            }
                            else if (reg[0] >= 0xf5)
                            {
                                deviceInfo.DeviceStatus = DeviceStatus.RkRedPit;
                            }
                            else if ((reg[1] & 0x0004) > 0)
                            {
                                deviceInfo.DeviceStatus = DeviceStatus.RkGreenPit;
                            }
                            else
                            {
                                deviceInfo.DeviceStatus = DeviceStatus.RkOtherPit;
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Ошибка при чтении статуса устройства", ex);
                        }
                    }
                    else if (deviceInfo.Type.ContainsSubclass())
                    {
                        try
                        {
                            var subclass = channel.ReadInputRegisters(slAdr, 0, 1).First();
                            deviceInfo.Subclass = (DeviceSubclass)subclass;
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Ошибка при чтении класса устройства", ex);
                        }
                    }

                    NotifyFoundDevice(channel, deviceInfo, asyncOperation);
                }
            }
            finally
            {
                channel.Retries = retries;
                channel.ReadTimeout = timeout;
            }
        }

        /// <summary>
        /// A Wi-Fi variant of the RS-485 scan. It uses one retry and half of the current read
        /// timeout, and it also treats SocketException as "no device". The range is taken straight
        /// from the sorted parsed values, and MitanoNetAddress is not added.
        /// </summary>
        private void FindDevicesOnWifi(IModbusChannel channel, AsyncOperation asyncOperation)
        {
            if (channel == null)
            {
                throw new ApplicationException("Неизвестный тип канала.");
            }

            var retries = channel.Retries;

            channel.Retries = 1;

            var timeout = channel.ReadTimeout;

            channel.ReadTimeout /= 2;

            var addresses = Settings.Default.RsFindAddress.Split(new[] { "-" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => { int nr; return Int32.TryParse(x, out nr) ? nr : 0; }).OrderBy(x => x).ToArray();

            if (addresses.Length != 2)
            {
                addresses = new[] { 1, 32 };
            }

            var from = addresses[0];
            var to = addresses[1];

            try
            {
                var testIter = Enumerable.Range(from, to - from).ToArray();
                // The order is to first, then from up to to - 1. For example, 1 to 32 gives 32, 1,
                // 2 and so on up to 31.
                var adrIter = new[] { to }.Concat(testIter).ToArray();

                foreach (var i in adrIter)
                {
                    var slAdr = (Byte)i;

                    if (_currentAsyncOperation != asyncOperation)
                    {
                        return;
                    }

                    UInt16[] answer;
                    Rs485DeviceInfo deviceInfo = null;

                    try
                    {
                        answer = channel.Read(slAdr, 0, 2);

                        var type = (DevicesTypes)(Byte)answer[1];

                        var swVerBytes = BitConverter.GetBytes(answer[0]);
                        var version = new Version(swVerBytes[1], swVerBytes[0], 0, 0);

                        deviceInfo = new Rs485DeviceInfo(slAdr, type, version);
                    }
                    catch (TimeoutException)
                    { }
                    catch (SlaveException)
                    { }
                    catch (IOException)
                    { }
                    catch (SocketException)
                    { }

                    // Only reached when the register-0 read failed. The fallback read uses the
                    // first register for the type and decimal encoding for the version, whatever
                    // the type.
                    if (deviceInfo == null)
                    {
                        try
                        {
                            answer = channel.Read(slAdr, 0xB448, 2);

                            var type = (DevicesTypes)(Byte)answer[0];

                            var version = new Version(answer[1] / 100, answer[1] % 100, 0, 0);

                            deviceInfo = new Rs485DeviceInfo(slAdr, type, version);
                        }
                        catch (TimeoutException)
                        {
                            continue;
                        }
                        catch (SlaveException)
                        {
                            continue;
                        }
                        catch (IOException)
                        {
                            continue;
                        }
                        catch (SocketException)
                        {
                            continue;
                        }
                        finally
                        {
                            // Runs in finally, so progress is posted both after a successful
                            // fallback and before each continue. Addresses that answered the first
                            // read post no progress.
                            NotifyProgress((slAdr == to ? 1 : slAdr + 1) * 100 / adrIter.Count(), channel, asyncOperation);
                        }
                    }

                    NotifyFoundDevice(channel, deviceInfo, asyncOperation);
                }
            }
            finally
            {
                channel.Retries = retries;
                channel.ReadTimeout = timeout;
            }
        }

        /// <summary>
        /// Like FindDeviceOnRs485, but for a remote channel. It uses ReadForced, retries only on
        /// timeouts (any other exception escapes to FindDeviceMethod), and writes the version into
        /// the caller's DeviceInfo rather than building a new one.
        /// </summary>
        private void FindDeviceRemote(IRemoteChannel channel, DeviceInfo device, Action<DeviceFoundArgs> onDeviceFound, AsyncOperation asyncOperation)
        {
            if (channel == null)
            {
                throw new ApplicationException("Неизвестный тип канала.");
            }

            var retries = channel.Retries;

            channel.Retries = 3;

            try
            {
                if (_currentAsyncOperation != asyncOperation)
                {
                    return;
                }

                UInt16[] answer = null;

                for (var i = 0; i < 250; i++)
                {
                    try
                    {
                        answer = channel.ReadForced(device.Address, 0, 2);
                        break;
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                }

                if (answer == null)
                {
                    onDeviceFound(null);
                    return;
                }

                var swVerBytes = BitConverter.GetBytes(answer[0]);
                var version = new Version(swVerBytes[1], swVerBytes[0], 0, 0);

                device.SoftwareVersion = version;

                onDeviceFound.Invoke(new DeviceFoundArgs(channel, device));
            }
            finally
            {
                channel.Retries = retries;
            }
        }

        /// <summary>
        /// Waits on the returned task with .Result, blocking this worker until the list has loaded.
        /// Each entry is then posted. Cancellation is only seen through NotifyFoundDevice, which
        /// drops posts for an operation that is no longer current.
        /// </summary>
        private void FindDevicesRemote(IRemoteChannel channel, AsyncOperation asyncOperation)
        {
            var devices = channel.LoadDevicesList().Result;

            foreach (var t in devices)
            {
                NotifyFoundDevice(channel, t, asyncOperation);
            }
        }

        /// <summary>
        /// Scans a Modbus TCP connection, connecting first if needed. A failed connect is logged
        /// and the channel is skipped without an Error result. Only Retries is changed, to 0; the
        /// read timeout stays as it is.
        /// </summary>
        private void FindDevicesOnTcpDirect(IModbusChannel channel, AsyncOperation asyncOperation)
        {
            if (!(channel is IModbusTcpConnectionChannel tcpChannel))
            {
                throw new ApplicationException("Неизвестный тип канала.");
            }

            if (!tcpChannel.IsConnected)
            {
                try
                {
                    tcpChannel.Connect();
                }
                catch (Exception e)
                {
                    _log.Error("Error when up connection", e);
                    return;
                }
            }
            
            var retries = tcpChannel.Retries;

            tcpChannel.Retries = 0;

            var addresses = Settings.Default.RsFindAddress.Split(new[] { "-" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => { int nr; return Int32.TryParse(x, out nr) ? nr : 0; }).OrderBy(x => x).ToArray();

            if (addresses.Length != 2)
            {
                addresses = new[] { 1, 32 };
            }

            var from = Math.Min(addresses[0], addresses[1]);
            var to = Math.Max(addresses[0], addresses[1]);

            try
            {
                // MitanoNetAddress and to are always polled first, followed by from up to to - 1,
                // regardless of whether the range already contains MitanoNetAddress.
                var adrIter = new[] { MitanoNetAddress, to }.Concat(Enumerable.Range(from, to - from)).ToArray();

                foreach (var i in adrIter)
                {
                    var slAdr = (Byte)i;

                    if (_currentAsyncOperation != asyncOperation)
                    {
                        return;
                    }

                    var answer = new UInt16[] { };
                    var type = DevicesTypes.Unknown;

                    NotifyProgress((slAdr == to ? 1 : slAdr + 1) * 100 / adrIter.Length, tcpChannel, asyncOperation);

                    Thread.Sleep(1);

                    try
                    {
                        answer = tcpChannel.Read(slAdr, 0, 2);
                        type = (DevicesTypes)(Byte)answer[1];
                    }
                    catch (TimeoutException)
                    { }
                    catch (SlaveException)
                    { }
                    catch (IOException)
                    { }

                    // There is no fallback register here. An address that fails the first read is
                    // simply skipped.
                    if (answer.Length == 0) continue;
                    
                    var swVerBytes = BitConverter.GetBytes(answer[0]);
                    var version = new Version(swVerBytes[1], swVerBytes[0], 0, 0);

                    var deviceInfo = new Rs485DeviceInfo(slAdr, type, version);
                    if (deviceInfo.Type.ContainsSubclass())
                    {
                        try
                        {
                            // If the subclass read fails, the device is skipped (continue) instead
                            // of being reported without a subclass, unlike the RS-485 scan.
                            var subclass = tcpChannel.ReadInputRegisters(slAdr, 0, 1).First();
                            deviceInfo.Subclass = (DeviceSubclass) subclass;
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Ошибка при чтении класса устройства", ex);
                            continue;
                        }
                    }

                    NotifyFoundDevice(tcpChannel, deviceInfo, asyncOperation);
                }
            }
            finally
            {
                tcpChannel.Retries = retries;
            }
        }

        /// <summary>
        /// Posts only while this operation is still current, so progress from a cancelled or
        /// replaced search is dropped.
        /// </summary>
        private void NotifyProgress(Int32 progressPercentage, IChannel channel, AsyncOperation asyncOperation)
        {
            if (_currentAsyncOperation == asyncOperation)
                asyncOperation.Post(ReportProgress, new ProgressChangedEventArgs(progressPercentage, channel));
        }

        /// <summary>
        /// Posts to ReportFoundDevice on the operation's context, and only while this search is
        /// still current.
        /// </summary>
        private void NotifyFoundDevice(IChannel channel, DeviceInfo deviceInfo, AsyncOperation asyncOperation)
        {
            if (_currentAsyncOperation == asyncOperation)
                asyncOperation.Post(ReportFoundDevice, new DeviceFoundArgs(channel, deviceInfo));
        }

        private void NotifySearchComplete(SearchResult searchResult, AsyncOperation asyncOperation)
        {
            NotifySearchComplete(searchResult, null, asyncOperation);
        }

        /// <summary>
        /// Posts without checking whether the operation is current, so Canceled and Error still
        /// reach OnSearchComplete after CancelSearch.
        /// </summary>
        private void NotifySearchComplete(SearchResult searchResult, String message, AsyncOperation asyncOperation)
        {
            if (asyncOperation == null)
            {
                throw new ArgumentNullException(nameof(asyncOperation));
            }

            asyncOperation.Post(ReportSearchComplete, new SearchResultArgs(searchResult, message));
        }

        /// <summary>
        /// Runs on the context captured by AsyncOperationManager.CreateOperation, for example the
        /// UI thread. Posts made while no handler is attached are lost.
        /// </summary>
        private void ReportProgress(Object state)
        {
            OnSearchProgress?.Invoke(this, (ProgressChangedEventArgs)state);
        }

        private void ReportFoundDevice(Object state)
        {
            OnDeviceFound?.Invoke(this, (DeviceFoundArgs)state);
        }

        private void ReportSearchComplete(Object state)
        {
            OnSearchComplete?.Invoke(this, (SearchResultArgs)state);
        }

        /// <summary>
        /// Starts a search of all devices and returns immediately. Results arrive through
        /// OnSearchProgress, OnDeviceFound and finally OnSearchComplete.
        /// </summary>
        public void FindDevices(IEnumerable<IChannel> channels)
        {
            if (channels == null)
            {
                throw new ArgumentNullException(nameof(channels));
            }

            // Only one search may run at a time. The field is cleared by the worker's finally
            // block or by CancelSearch, and only after that can a new search start.
            if (_currentAsyncOperation != null)
            {
                throw new InvalidOperationException("Нельзя запускать одновременно несколько поисков.");
            }

            // The operation is stored before the worker starts, because the worker's first
            // cancellation check compares against this field.
            _currentAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());

            var workerDelegate = new WorkerEventHandler(FindDevicesMethod);
            workerDelegate.BeginInvoke(channels, _currentAsyncOperation, null, null);
        }

        /// <summary>
        /// Starts a single-device lookup. It shares the one-search-at-a-time guard with
        /// FindDevices, but reports only through the onDeviceFound callback, on the worker thread.
        /// </summary>
        public void FindDevice(IEnumerable<IChannel> channels, DeviceInfo device, Action<DeviceFoundArgs> onDeviceFound)
        {
            if (channels == null)
            {
                throw new ArgumentNullException(nameof(channels));
            }

            if (_currentAsyncOperation != null)
            {
                throw new InvalidOperationException("Нельзя запускать одновременно несколько поисков.");
            }

            _currentAsyncOperation = AsyncOperationManager.CreateOperation(Guid.NewGuid());

            var workerDelegate = new FindDeviceWorker(FindDeviceMethod);
            workerDelegate.BeginInvoke(channels, device, onDeviceFound, _currentAsyncOperation, null, null);
        }

        public event EventHandler<DeviceFoundArgs> OnDeviceFound;
        public event EventHandler<SearchResultArgs> OnSearchComplete;
        public event ProgressChangedEventHandler OnSearchProgress;

        /// <summary>
        /// Nulling the field makes every worker check fail, so loops stop at their next check.
        /// Because the field is now null, a new search can start before the old worker has
        /// finished.
        /// </summary>
        public void CancelSearch()
        {
            _currentAsyncOperation = null;
        }

        /// <summary>
        /// Acts only on remote channels. For any other channel type, the call does nothing.
        /// </summary>
        public void ReloadConfigFromDevice(IChannel channel, TcpDeviceInfo dev)
        {
            if (channel is IRemoteChannel remoteChannel)
            {
                remoteChannel.SendRequestToReloadConfig(dev.Id, dev.Address);
            }
        }

        /// <summary>
        /// Forwards the command and attribute to the remote channel using the device's Id and
        /// Address. Non-remote channels are ignored.
        /// </summary>
        public void SendCommandOnDevice(IChannel channel, TcpDeviceInfo dev, global::Mitano.Enums.GuardV2CommandsParams.GuardCommands command, ushort attribute)
        {
            if (channel is IRemoteChannel remoteChannel)
            {
                remoteChannel.SendCommandOnDevice(dev.Id, dev.Address, command, attribute);
            }
        }
    }
}
