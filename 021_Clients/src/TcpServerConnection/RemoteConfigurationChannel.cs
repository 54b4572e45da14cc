/*
 * Works as a client channel to a remote configuration server over one TCP socket. Every message is
 * a 4-byte length prefix followed by a serialized payload, and the payload is AES-encrypted once
 * Auth has exchanged a key under the server's RSA public key. The channel also acts as the stream
 * resource of a Modbus RTU master. Each RTU frame the master writes goes out wrapped in a
 * RequestToDevice, and the ResponseFromDevice bytes are buffered in _bufferForModbus for the
 * master's following reads. All socket use is serialized by _locker across caller threads, the
 * background reader started by Auth and the keep-alive timer. Auth must succeed before any other
 * traffic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mitano.Cipher;
using Mitano.Enums;
using Mitano.Enums.Devices;
using Modbus.Device;
using Modbus.IO;
using Newtonsoft.Json;
using RemoteConfiguration.RemoteMessages;
using static RemoteConfiguration.RemoteMessages.RemoteMessages;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Exceptions;
using Telmevio.Mitano.Configuration.Service;
using TransmitterInfo = Telmevio.Mitano.Configuration.Domain.TransmitterInfo;

namespace TcpServerConnection
{
    /// <summary>
    /// Is passed to ModbusSerialMaster.CreateRtu in the constructor, so the Modbus master's Write,
    /// Read and DiscardInBuffer calls land on the IStreamResource members here.
    /// </summary>
    public class RemoteConfigurationChannel : IRemoteChannel, IRemoteChannelBase, IModbusChannel, IChannel, IDisposable, IChannelExtended, IChannelExtendedRead, IEnumerable<byte>, IEnumerable, IChannelExtendedWrite, IStreamResource, IChannelExtendedWriteOrDo
    {
        #region Публичные члены

        #region События

        /// <summary>
        /// Raised when IsAvailable changes: on successful Auth, when Read or Write find the socket
        /// disconnected, and when a keep-alive exchange fails. Handlers must read IsAvailable
        /// themselves, since EventArgs.Empty is passed.
        /// </summary>
        public event EventHandler ConnectionStatusChanged;
        /// <summary>
        /// Raised from UpdateDevicesList on whatever thread read the pushed list: the background
        /// reader or a caller inside Read&lt;T&gt;. In both cases _locker is held at that moment,
        /// so a handler that sends on this channel from another thread will wait for it.
        /// </summary>
        public event Action<IRemoteChannel, TransmitterInfo[]> DevicesListChanged;

        #endregion

        #region IChannel

        /// <summary>
        /// Keeps the background loop in ReadAsync alive and lets KeepAliveCallback run. It is set
        /// to false only on a detected disconnect or a failed keep-alive.
        /// </summary>
        public bool IsAvailable { get; set; }
        public uint TransmitterId { get; set; }

        public byte UnitAddress { get; set; }

        public ChannelType ChannelType => ChannelType.TcpRequests;

        public int Retries { get; set; }
        /// <summary>
        /// The setters below clamp every value under 1000 ms, so assigning this -1 actually sets a
        /// 1000 ms socket timeout.
        /// </summary>
        public int InfiniteTimeout => -1;

        /// <summary>
        /// Maps straight onto the socket's ReceiveTimeout, which bounds each blocking Receive in
        /// Read and ReadBytes. For example, 500 becomes 1000, and 5000 stays 5000.
        /// </summary>
        public int ReadTimeout
        {
            get => _client.Client.ReceiveTimeout;
            set
            {
                if (value < 1000)
                {
                    value = 1000;
                }

                _client.Client.ReceiveTimeout = value;
            }
        }

        /// <summary>
        /// Same clamp as ReadTimeout, applied to the socket's SendTimeout.
        /// </summary>
        public int WriteTimeout
        {
            get => _client.Client.SendTimeout;
            set
            {
                if (value < 1000)
                {
                    value = 1000;
                }

                _client.Client.SendTimeout = value;
            }
        }

        /// <summary>
        /// Runs a polling loop on a separate task that picks up messages the server sends
        /// unprompted. It checks every millisecond, under _locker, whether bytes are waiting, and
        /// reads one whole message if so. Only a TransmittersList is acted on; any other message
        /// read here is dropped. An exception anywhere, including an unknown device status in
        /// UpdateDevicesList, ends the loop for good until the next Auth starts a new one.
        /// </summary>
        private Task ReadAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {

                    while (IsAvailable)
                    {
                        Thread.Sleep(1);

                        lock (_locker)
                        {
                            // The Available check keeps the loop from blocking inside Read while
                            // it holds _locker. A blocked Read would hold up WriteAndRead callers
                            // for up to the receive timeout.
                            if (_client.Available == 0)
                            {
                                continue;
                            }

                            if (Read() is TransmittersList temp)
                            {
                                UpdateDevicesList(temp);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Converts a pushed device list into TransmitterInfo objects and raises
        /// DevicesListChanged. An empty list returns early without raising the event. Every device
        /// under a transmitter gets that transmitter's mapped status. Devices with null Sections
        /// get an empty section list, and the subclass is always default(DeviceSubclass).
        /// </summary>
        private void UpdateDevicesList(TransmittersList transmittersList)
        {
            var transmitters = transmittersList.Transmitters;

            if (!transmitters.Any())
            {
                return;
            }

            var devicesList = new TransmitterInfo[transmitters.Length];

            for (var i = 0; i < transmitters.Length; i++)
            {
                // Any status outside the five mapped values throws ArgumentOutOfRangeException out
                // of this method, and no event is raised for the list.
                var status = transmitters[i].Status switch
                {
                    RemoteDevice.DeviceStatus.Offline => DeviceStatus.Offline,
                    RemoteDevice.DeviceStatus.Online => DeviceStatus.Online,
                    RemoteDevice.DeviceStatus.DownloadConfig => DeviceStatus.DownloadConfig,
                    RemoteDevice.DeviceStatus.UploadConfig => DeviceStatus.UploadConfig,
                    RemoteDevice.DeviceStatus.InConfigMode => DeviceStatus.InConfigMode,
                    _ => throw new ArgumentOutOfRangeException()
                };

                var transmitter = transmitters[i];

                devicesList[i] = new TransmitterInfo(
                    transmitter.TransmitterId,
                    transmitter.DeviceType,
                    transmitter.Description,
                    status,
                    transmitter.Version,
                    transmitter.InConfigModeUserId,
                    transmitter.UserFirstName,
                    transmitter.UserLastName,
                    transmitter.UserPatronymic,
                    transmitter.Devices.Select(x => new TcpDeviceInfo(x.TransmitterId, x.RsAddress, x.Number, x.Description, x.DeviceType, x.Version, status,
                        x.Sections?.Select(z => new SectionInfo(ToArmingState(z.ArmingState), (SectionInfo.SectionAlarmState)z.AlarmState, z.SectionNum, z.SectionName)).ToList() ?? new List<SectionInfo>(), default(DeviceSubclass)))
                );
            }

            // Exceptions thrown by subscribers are swallowed here, so a faulty handler cannot
            // break the read loop or the Read<T> call that triggered it.
            try
            {
                DevicesListChanged?.Invoke(this, devicesList);
            }
            catch (Exception)
            {
            }
        }

        // Состояние раздела под теми именами, по которым его показывает программа: Snyat - раздел отключён (не показывается),
        // Napriklad1 - снят, Postanovka - на охране, Napriklad2 - на охране частично
        private static SectionInfo.SectionArmingState ToArmingState(SectionInfoRemote.SectionArmingStateRemote state) => state switch
        {
            SectionInfoRemote.SectionArmingStateRemote.Disabled => SectionInfo.SectionArmingState.Snyat,
            SectionInfoRemote.SectionArmingStateRemote.Disarmed => SectionInfo.SectionArmingState.Napriklad1,
            SectionInfoRemote.SectionArmingStateRemote.Armed => SectionInfo.SectionArmingState.Postanovka,
            _ => SectionInfo.SectionArmingState.Napriklad2
        };

        /// <summary>
        /// Resets the Modbus buffer to empty and drains every byte already waiting on the socket.
        /// Any unread frame is lost with it, including a pushed device list. Write and the Modbus
        /// templates call this before each new exchange so a stale answer cannot be taken for the
        /// new one.
        /// </summary>
        public void DiscardInBuffer()
        {
            lock (_locker)
            {
                _bufferForModbusIsEmpty = true;
                // A 1-byte array marks the buffer as effectively empty. The next Read either
                // refills it from a ResponseFromDevice, or, if data were left in it, Write
                // replaces it.
                _bufferForModbus = new byte[1];

                while (_client.Client.Available > 0)
                {
                    _client.GetStream().ReadByte();
                }
            }
        }

        /// <summary>
        /// Serves the Modbus master's reads from the bytes of the last ResponseFromDevice, fetching
        /// a new one only when the buffer is marked empty. For example, a 7-byte response read as 3
        /// then 4 bytes: the first call copies 3 and keeps the remaining 4. The second call has
        /// count equal to the length, so it marks the buffer empty and zeroes it. The count
        /// argument is always returned, since partial reads are never served.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            // A null _client does not match this pattern and falls through. Only an existing
            // socket that reports Connected false is treated as a broken connection.
            if (_client is { Client: { Connected: false } })
            {
                if (IsAvailable)
                {
                    IsAvailable = false;
                    ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
                }

                throw new Exception("Соединение разорвано");
            }

            // Normally Write has already filled the buffer from its own response. This path runs
            // only when the master asks for more bytes after the buffer was drained.
            if (_bufferForModbusIsEmpty)
            {
                lock (_locker)
                {
                    var resp = Read<ResponseFromDevice>();

                    if (resp == null)
                    {
                        throw new TimeoutException();
                    }

                    RestartKeepAliveTimer();

                    if (resp.Data.Length == 0)
                    {
                        throw new TimeoutException();
                    }

                    // The buffer only grows here, so after this copy it can be longer than
                    // resp.Data. In that case the count == length test below is reached only by
                    // reading the whole enlarged array.
                    if (resp.Data.Length > _bufferForModbus.Length)
                    {
                        _bufferForModbus = new byte[resp.Data.Length];
                    }

                    Array.Copy(resp.Data, 0, _bufferForModbus, 0, resp.Data.Length);
                    _bufferForModbusIsEmpty = false;
                }
            }

            // Asking for more bytes than are buffered throws away everything, socket bytes
            // included, and reports a timeout rather than returning fewer bytes.
            if (_bufferForModbus.Length < count)
            {
                DiscardInBuffer();
                throw new TimeoutException();
            }

            Array.Copy(_bufferForModbus, 0, buffer, offset, count);

            if (count == _bufferForModbus.Length)
            {
                _bufferForModbusIsEmpty = true;

                for (var i = 0; i < _bufferForModbus.Length; i++)
                {
                    _bufferForModbus[i] = 0;
                }
            }
            else
            {
                // Skip(count).ToArray() leaves a new, shorter array holding only the unread tail.
                // The next Read therefore always copies from index 0.
                _bufferForModbus = _bufferForModbus.Skip(count).ToArray();
            }

            RestartKeepAliveTimer();

            return count;
        }
        /// <summary>
        /// Receives one complete RTU frame from the Modbus master and tunnels it to the device
        /// addressed by TransmitterId and UnitAddress. It waits for the matching
        /// ResponseFromDevice, whose data the following Read calls then return.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (_client is { Client: { Connected: false } })
            {
                if (IsAvailable)
                {
                    IsAvailable = false;
                    ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
                }

                throw new Exception("Соединение разорвано");
            }

            lock (_locker)
            {
                // Clears both the socket and any leftover Modbus bytes, so the response read below
                // belongs to this request.
                DiscardInBuffer();

                // Only the count bytes from offset are sent. The server-side timeout and the
                // _forced flag set by the calling public method go with every request.
                var req = new RequestToDevice(TransmitterId, UnitAddress, buffer.
                    Skip(offset).
                    Take(count).
                    ToArray(),
                    _defaultTimeoutOnServer,
                    _forced);

                Write(req);

                var resp = Read<ResponseFromDevice>();

                if (resp == null)
                {
                    throw new TimeoutException("Превышено время ожидания сообщения");
                }

                // The buffer is replaced and sized exactly to the response, so Read can detect the
                // end of the data by comparing count with its length.
                _bufferForModbus = new byte[resp.Data.Length];

                Array.Copy(resp.Data, _bufferForModbus, resp.Data.Length);

                // On a failed response the data has already been copied, but the buffer stays
                // marked empty from DiscardInBuffer. The next Read will therefore wait for a fresh
                // response instead of serving these bytes.
                if (!resp.Success)
                {
                    throw new DeviceBusyException(resp.FailMessage);
                }

                _bufferForModbusIsEmpty = false;
            }
        }

        /// <summary>
        /// Each batched extended request starts with this single byte. It holds whatever the most
        /// recent ReadExtend or WriteExtend call set, for every operation in the queue.
        /// </summary>
        private byte[] GetHead()
        {
            return new[] { (byte)_operationType };
        }

        /// <summary>
        /// Splits a response payload into the operations it holds and concatenates their Data in
        /// order. The per-operation framing is left to RegistersOperation.Parse.
        /// </summary>
        private byte[] ParseExtendRequest(IEnumerable<byte> req)
        {
            var responses = new List<byte>();

            var ops = RegistersOperation.Parse(req.ToArray());

            for (var i = 0; i < ops.Length; i++)
            {
                responses.AddRange(ops[i].Data);
            }

            return responses.ToArray();
        }

        /// <summary>
        /// Sends every queued ReadExtend operation and returns their combined data. The method is
        /// not an iterator, so all requests go out as soon as enumeration starts. Each operation
        /// counts 4 + 2 × RegistersCount toward _maxReqCount (264). Operations are packed into one
        /// request until the next one would not fit, and that one is split so its first part fills
        /// the request. At least one operation must be queued, because _operations[0] is read
        /// before any check.
        /// </summary>
        public IEnumerator<byte> GetEnumerator()
        {
            var response = new List<byte>(_operations.Count);
            var data = new List<byte>(GetHead());

            do
            {
                var op = _operations[0];
                // For example, an operation of 10 registers costs 4 + 20 = 24, so ten such
                // operations (240 in total) still fit in one request.
                var reg = 4 + 2 * op.RegistersCount;

                // Отправляем текущую последовательность
                if (_reqCount + reg > _maxReqCount)
                {
                    // Room left after the running total and the new part's own 4-unit header. For
                    // example, with _reqCount 240 and an operation of 50 registers (cost 104), dif
                    // is 264 − 240 − 4 = 20, and the operation is divided at 20.
                    var dif = _maxReqCount - _reqCount - 4;

                    _operations.RemoveAt(0);

                    var lst = op.Divide(dif);

                    // The remainder goes back to the front of the queue, so it opens the next
                    // request. The next request starts from a fresh header and _reqCount 0.
                    _operations.Insert(0, lst[1]);

                    data.AddRange(lst[0].ToBytes());

                    // Result blocks this thread until the answer arrives. If WriteAndRead returns
                    // null, the .Data access throws NullReferenceException.
                    response.AddRange(ParseExtendRequest(WriteAndRead<ResponseFromDevice>(new RequestToDevice(TransmitterId, UnitAddress, data.ToArray(), _defaultTimeoutOnServer, _forced)).Result.Data));
                    data.Clear();
                    data.AddRange(GetHead());
                    _reqCount = 0;
                }

                // Отправляем последнюю последовательность
                else if (_operations.Count == 1)
                {
                    // Reached only when the sole remaining operation fits in the current request,
                    // so this request also carries everything accumulated before it.
                    _operations.RemoveAt(0);
                    data.AddRange(op.ToBytes());

                    response.AddRange(ParseExtendRequest(WriteAndRead<ResponseFromDevice>(new RequestToDevice(TransmitterId, UnitAddress, data.ToArray(), _defaultTimeoutOnServer, _forced)).Result.Data));
                    data.Clear();
                    data.AddRange(GetHead());
                    _reqCount = 0;
                    break;
                }

                // Добавляем операцию в очередь
                else
                {
                    // The operation fits and more remain, so it is only appended, and its cost is
                    // added to the running total.
                    _operations.RemoveAt(0);
                    data.AddRange(op.ToBytes());
                    _reqCount += reg;
                }
            } while (_operations.Count > 0);

            return response.GetEnumerator();
        }

        /// <summary>
        /// Queues a register write, to be sent later by DoWrite. It also switches the header byte
        /// to Write for the whole queue. Returning this allows calls to be chained.
        /// </summary>
        public IChannelExtendedWriteOrDo WriteExtend(ushort startRegister, ushort registersCount, byte[] data)
        {
            _operationType = RegisterOperationTypes.Write;
            _operations.Add(new RegistersOperation(startRegister, registersCount, data));

            return this;
        }

        /// <summary>
        /// Sends the queued WriteExtend operations with the same packing and splitting rules as
        /// GetEnumerator. It waits for each response, but the response contents are not returned.
        /// It also reads _operations[0] first, so the queue must not be empty.
        /// </summary>
        public void DoWrite()
        {
            var req = new List<byte>(GetHead());
            do
            {
                var op = _operations[0];
                var reg = 4 + 2 * op.RegistersCount;
                if (_reqCount + reg > _maxReqCount)
                {
                    var dif = _maxReqCount - _reqCount - 4;

                    _operations.RemoveAt(0);

                    var lst = op.Divide(dif);

                    _operations.Insert(0, lst[1]);

                    req.AddRange(lst[0].ToBytes());
                    // Wait blocks the caller until the server answers or WriteAndRead gives up,
                    // before the next batch is built.
                    WriteAndRead<ResponseFromDevice>(new RequestToDevice(TransmitterId, UnitAddress, req.ToArray(), _defaultTimeoutOnServer, _forced)).Wait();
                    ParseExtendRequest(req);
                    req.Clear();
                    req.AddRange(GetHead());
                    _reqCount = 0;
                }
                else if (_operations.Count == 1)
                {
                    _operations.RemoveAt(0);
                    req.AddRange(op.ToBytes());
                    WriteAndRead<ResponseFromDevice>(new RequestToDevice(TransmitterId, UnitAddress, req.ToArray(), _defaultTimeoutOnServer, _forced)).Wait();
                    ParseExtendRequest(req);
                    req.Clear();
                    req.AddRange(GetHead());
                    _reqCount = 0;
                    break;
                }
                else
                {
                    _operations.RemoveAt(0);
                    req.AddRange(op.ToBytes());
                    _reqCount += reg;
                }
            } while (_operations.Count > 0);
        }

        /// <summary>
        /// Queues a register read and switches the header byte to Read. The data is fetched only
        /// when the returned object is enumerated.
        /// </summary>
        public IChannelExtendedRead ReadExtend(ushort startRegister, ushort registersCount)
        {
            _operationType = RegisterOperationTypes.Read;
            _operations.Add(new RegistersOperation(startRegister, registersCount));

            return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        /// <summary>
        /// Opens a new socket and performs the key exchange and login. It stores the endpoint and
        /// credentials so LoadDevicesList can repeat the whole sequence after a disconnect. The
        /// order matters. GetOpenKey is sent in plain form because _cipher is null at that point.
        /// The AES key and IV then go out RSA-encrypted as raw bytes. From then on every
        /// Write(IRemoteMessage) and Read encrypts and decrypts with _cipher. On success the
        /// background reader is (re)started.
        /// </summary>
        public async Task<bool> Auth(string ip, ushort port, string login, string password, Version appVersion)
        {
            _ip = ip;
            _port = port;
            _login = login;
            _password = password;
            _appVersion = appVersion;

            // Clearing the cipher makes the GetOpenKey request and its answer travel unencrypted.
            // A cipher left over from an earlier session would otherwise be applied.
            _cipher = null;

            // A fresh TcpClient replaces whatever socket the constructor or an earlier Auth set.
            // The short 1 s timeouts cover the connect phase only.
            _client = new TcpClient
            {
                ReceiveTimeout = 1000,
                SendTimeout = 1000
            };

            await _client.ConnectAsync(ip, port);

            // Goes through the clamping setters, giving 5000 ms socket timeouts for the exchanges
            // below.
            ReadTimeout = (int)_defaultTimeout.TotalMilliseconds;
            WriteTimeout = (int)_defaultTimeout.TotalMilliseconds;

            var resp = await WriteAndRead<GetOpenKeyAnswer>(new GetOpenKey());

            if (resp == null)
            {
                throw new Exception("Нет ответа от сервера");
            }

            var keyInfo = new RSAParameters
            {
                Exponent = resp.Exponent,
                Modulus = resp.Modulus
            };

            // The 1024-bit size given here is replaced by ImportParameters, which takes the key
            // size from the server's modulus. EncryptDataRsa then chunks according to that actual
            // size.
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                rsa.ImportParameters(keyInfo);



                // The AES key and IV are filled with random bytes sized by the cipher's KeyLength
                // and BlockSize, and are then sent to the server inside HiddenKey.
                _cipher = CipherEngine.Create(CipherAlgorithmTypes.Aes);

                var key = new byte[_cipher.KeyLength];
                var iv = new byte[_cipher.BlockSize];

                RandomNumberGenerator.Create().GetBytes(key);
                RandomNumberGenerator.Create().GetBytes(iv);

                _cipher.SetKey(key);
                _cipher.SetIv(iv);

                var reqData = RemoteMessageSerializer.SerializeToBytes(new HiddenKey(key, iv));

                // Encrypts the HiddenKey in chunks under the server's public key, since one RSA
                // block cannot hold the whole serialized message.
                reqData = EncryptDataRsa(rsa, reqData);

                // Uses the raw byte overloads because the outgoing payload is already
                // RSA-encrypted and must not also be AES-encrypted. The answer comes back
                // AES-encrypted with the new key.
                var respData = await WriteAndRead(reqData);

                var answer = RemoteMessageSerializer.DeserializeBytes<HiddenKeyAnswer>(_cipher.Decrypt(respData));

                if (answer == null)
                {
                    return false;
                }
            }

            // By now _cipher is set, so this login message, including the Base64-encoded password,
            // is AES-encrypted by Write. _kaTimeout is sent along with it.
            var auth = await WriteAndRead<AuthResult>(new Auth(login, Convert.ToBase64String(Encoding.UTF8.GetBytes(password)), _kaTimeout, appVersion, new Version(1, 0, 0, 0), RemoteAppPlatforms.Windows));

            if (auth == null)
            {
                throw new Exception("Соединение разорвано");
            }

            if (auth.Success)
            {
                IsAvailable = true;
                ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);

                // Any previous reader task is disposed before a new polling loop starts for this
                // connection.
                _asyncReader?.Dispose();
                _asyncReader = ReadAsync();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Fetches the device list on request, reconnecting first through Auth with the stored
        /// endpoint and credentials when there is no client or it is not connected. The mapping
        /// repeats UpdateDevicesList but returns the array instead of raising DevicesListChanged.
        /// An empty list, a missing answer, a failed login and any exception all give an empty
        /// array.
        /// </summary>
        public async Task<TransmitterInfo[]> LoadDevicesList()
        {
            try
            {
                // This pattern also matches a null _client, so a channel without a socket goes
                // through Auth too.
                if (_client is not { Client.Connected: true })
                {
                    if (!await Auth(_ip, _port, _login, _password, _appVersion))
                    {
                        return new TransmitterInfo[0];
                    }
                }

                var response = await WriteAndRead<TransmittersList>(new GetDevicesList());

                if (response == null || !response.Transmitters.Any())
                {
                    return new TransmitterInfo[0];
                }

                var transmitters = response.Transmitters;

                var devicesList = new TransmitterInfo[transmitters.Length];

                for (var i = 0; i < transmitters.Length; i++)
                {
                    var status = transmitters[i].Status switch
                    {
                        RemoteDevice.DeviceStatus.Offline => DeviceStatus.Offline,
                        RemoteDevice.DeviceStatus.Online => DeviceStatus.Online,
                        RemoteDevice.DeviceStatus.DownloadConfig => DeviceStatus.DownloadConfig,
                        RemoteDevice.DeviceStatus.UploadConfig => DeviceStatus.UploadConfig,
                        RemoteDevice.DeviceStatus.InConfigMode => DeviceStatus.InConfigMode,
                        _ => throw new ArgumentOutOfRangeException()
                    };

                    var transmitter = transmitters[i];

                    devicesList[i] = new TransmitterInfo(
                        transmitter.TransmitterId,
                        transmitter.DeviceType,
                        transmitter.Description,
                        status,
                        transmitter.Version,
                        transmitter.InConfigModeUserId,
                        transmitter.UserFirstName,
                        transmitter.UserLastName,
                        transmitter.UserPatronymic,
                        transmitter.Devices.Select(x => new TcpDeviceInfo(x.TransmitterId, x.RsAddress, x.Number, x.Description, x.DeviceType, x.Version, status,
                            x.Sections?.Select(z => new SectionInfo(ToArmingState(z.ArmingState), (SectionInfo.SectionAlarmState)z.AlarmState, z.SectionNum, z.SectionName)).ToList() ?? new List<SectionInfo>(), default(DeviceSubclass)))
                    );
                }

                return devicesList;
            }
            catch (Exception e)
            {
                return new TransmitterInfo[0];
            }
        }

        /// <summary>
        /// The *Forced methods set _forced to true under _locker before driving the Modbus master.
        /// Every RequestToDevice built during that call then carries true. The non-forced
        /// counterparts set it to false.
        /// </summary>
        public byte[] WriteReadOtherProtocolForced(byte unitAddress, byte[] reqData, int timeout)
        {
            lock (_locker)
            {
                _forced = true;
                return _master.ReadWriteInOtherProtocol(unitAddress, reqData, timeout);
            }
        }

        public ushort[] ReadForced(byte unitAddress, ushort startAddress, ushort amount)
        {
            lock (_locker)
            {
                _forced = true;
                return ReadTemplate<ushort>(unitAddress, startAddress, amount, _master.ReadHoldingRegisters);
            }
        }

        /// <summary>
        /// Public entry point that runs the forced multiple-register write, splitting it into
        /// chunks of MaxReadWriteValues.
        /// </summary>
        public void WriteForced(byte unitAddress, ushort startAddress, params ushort[] data)
        {
            WriteMultipleRegistersForced(unitAddress, startAddress, data);
        }

        public void WriteMultipleRegistersForced(byte unitAddress, ushort address, ushort[] data)
        {
            lock (_locker)
            {
                _forced = true;
                WriteMultipleRegistersTemplate(unitAddress, address, data);
            }
        }
        public void WriteSingleRegisterForced(byte unitAddress, ushort address, ushort data)
        {
            lock (_locker)
            {
                _forced = true;
                _master.WriteSingleRegister(unitAddress, address, data);
            }
        }

        /// <summary>
        /// Sets the target transmitter and unit for this and all later requests, since
        /// TransmitterId and UnitAddress are shared properties, and then queues the read.
        /// </summary>
        public IChannelExtendedRead ReadExtend(uint transmitterId, byte unitAddress, ushort startRegister, ushort registersCount)
        {
            TransmitterId = transmitterId;
            UnitAddress = unitAddress;
            return ReadExtend(startRegister, registersCount);
        }

        /// <summary>
        /// Same as the ReadExtend overload, but queues a write.
        /// </summary>
        public IChannelExtendedWriteOrDo WriteExtend(uint transmitterId, byte unitAddress, ushort startRegister, ushort registersCount, byte[] data)
        {
            TransmitterId = transmitterId;
            UnitAddress = unitAddress;
            return WriteExtend(startRegister, registersCount, data);
        }

        /// <summary>
        /// Being async void, this returns to the caller at the first await. The exception thrown on
        /// a null answer surfaces on the captured context instead of reaching the caller.
        /// </summary>
        public async void SendRequestToReloadConfig(uint transmitterId, byte unitAddress)
        {
            var response = await WriteAndRead<ReloadConfigurationFromDeviceAnswer>(new ReloadConfigurationFromDevice(transmitterId, unitAddress));

            if (response == null)
            {
                throw new Exception("Соединение разорвано");
            }
        }

        /// <summary>
        /// Sends one device command and waits up to the local read timeout for its answer. Like
        /// SendRequestToReloadConfig, the caller cannot await it or catch its exception.
        /// </summary>
        public async void SendCommandOnDevice(uint transmitterId, byte unitAddress, GuardV2CommandsParams.GuardCommands command, ushort attribute)
        {
            var response = await WriteAndRead<DoCommandOnDeviceAnswer>(new DoCommandOnDevice(transmitterId, unitAddress, command, attribute, _defaultTimeoutOnServer));

            if (response == null)
            {
                throw new Exception("Соединение разорвано");
            }
        }

        /// <summary>
        /// Runs one request/response exchange on a thread-pool task. _locker is held across
        /// discard, send and read, so no other thread's message can slip in between. Read&lt;T&gt;
        /// skips unrelated messages and applies pushed device lists while waiting. A null result
        /// means no T arrived within _defaultTimeout or the socket failed.
        /// </summary>
        private async Task<T> WriteAndRead<T>(IRemoteMessage write)
            where T : class, IRemoteMessage
        {
            return await Task.Factory.StartNew(() =>
            {
                lock (_locker)
                {
                    DiscardInBuffer();

                    Write(write);

                    return Read<T>();
                }
            });
        }

        /// <summary>
        /// Raw-byte exchange used only during the key exchange. Because the lambda returns
        /// ReadBytes' own task, StartNew yields Task&lt;Task&lt;byte[]&gt;&gt;, which is awaited
        /// twice.
        /// </summary>
        private async Task<byte[]> WriteAndRead(byte[] data)
        {
            return await await Task.Factory.StartNew(() =>
            {
                lock (_locker)
                {
                    DiscardInBuffer();

                    Write(data);

                    return ReadBytes();
                }
            });
        }

        /// <summary>
        /// Serializes a message, encrypts it when a session key exists, and sends it as one buffer:
        /// a 4-byte length followed by the payload. For example, a 100-byte encrypted payload
        /// becomes a 104-byte buffer whose first four bytes hold 100. The order of those four bytes
        /// is the machine's byte order, since BitConverter is used.
        /// </summary>
        private void Write(IRemoteMessage command)
        {
            // Sending restarts the keep-alive countdown, so a keep-alive goes out only after
            // _kaTimeout of silence.
            DiscardInBuffer();
            RestartKeepAliveTimer();

            var data = RemoteMessageSerializer.SerializeToBytes(command);

            if (_cipher != null)
            {
                data = _cipher.Encrypt(data);
            }

            var buffer = new byte[data.Length + 4];


            var lengthBytes = BitConverter.GetBytes(data.Length);



            // The send buffer only grows, to at least one full frame.
            if (_client.SendBufferSize < buffer.Length)
            {
                _client.SendBufferSize = buffer.Length;
            }

            Array.Copy(lengthBytes, buffer, 4);
            Array.Copy(data, 0, buffer, 4, data.Length);

            _client.Client.Send(buffer);
        }

        /// <summary>
        /// Frames already-prepared bytes with the same length prefix but applies no AES, unlike
        /// Write(IRemoteMessage). It also leaves the socket's waiting bytes alone.
        /// </summary>
        private void Write(byte[] data)
        {
            RestartKeepAliveTimer();

            var buffer = new byte[data.Length + 4];

            var lengthBytes = BitConverter.GetBytes(data.Length);

            if (_client.SendBufferSize < buffer.Length)
            {
                _client.SendBufferSize = buffer.Length;
            }

            Array.Copy(lengthBytes, buffer, 4);
            Array.Copy(data, 0, buffer, 4, data.Length);

            _client.Client.Send(buffer);
        }

        /// <summary>
        /// Reverses chunked RSA encryption: slices the data into blocks and concatenates the
        /// decrypted blocks. Callers must pass slices that line up with the encrypted block
        /// boundaries.
        /// </summary>
        private byte[] DecryptDataRsa(RSACryptoServiceProvider rsa, byte[] data, int dataLength)
        {
            var valueLength = rsa.KeySize / 8 - 12; // (размер ключа / 8) - 11 и -1 для верного округления чисел через Math.Cail

            // For example, with a 1024-bit key valueLength is 128 − 12 = 116, so 300 bytes give
            // ceil(300 / 116) = 3 cycles.
            var cycleCount = (int)Math.Ceiling(dataLength / (float)valueLength);

            using (var stream = new MemoryStream())
            {
                for (var i = 0; i < cycleCount; i++)
                {
                    var dat = new byte[dataLength - valueLength * i > valueLength ? valueLength : dataLength - valueLength * i];
                    Array.Copy(data, valueLength * i, dat, 0, dat.Length);

                    var encryptedData = rsa.Decrypt(dat, false);

                    stream.Write(encryptedData, 0, encryptedData.Length);
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Encrypts data of any length under the RSA public key by cutting it into blocks of at
        /// most valueLength bytes. Each block is encrypted on its own, and the ciphertexts are
        /// concatenated in order.
        /// </summary>
        private byte[] EncryptDataRsa(RSACryptoServiceProvider rsa, byte[] data)
        {
            var dataLength = data.Length;
            var valueLength = rsa.KeySize / 8 - 12; // (размер ключа / 8) - 11 и -1 для верного округления чисел через Math.Cail

            // For example, with a 1024-bit key a 300-byte message is cut into 116, 116 and 68
            // bytes. Each block becomes 128 bytes of ciphertext, giving 384 bytes in all.
            var cycleCount = (int)Math.Ceiling(data.Length / (float)valueLength);

            using (var stream = new MemoryStream())
            {
                for (var i = 0; i < cycleCount; i++)
                {
                    var dat = new byte[dataLength - valueLength * i > valueLength
                        ? valueLength
                        : dataLength - valueLength * i];

                    Array.Copy(data, valueLength * i, dat, 0, dat.Length);

                    // Passing false selects PKCS#1 v1.5 padding. Its 11 bytes of overhead are why
                    // each block must stay under the key size in bytes.
                    var encryptedData = rsa.Encrypt(dat, false);

                    stream.Write(encryptedData, 0, encryptedData.Length);
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads one length-prefixed frame without decrypting or deserializing it, for the
        /// key-exchange answer. It gives up with an empty array after 1000 unsuccessful attempts at
        /// the length, or 10 zero-byte receives of the body. It also returns an empty array on any
        /// exception, such as a socket receive timeout.
        /// </summary>
        private async Task<byte[]> ReadBytes()
        {
            return await Task.Factory.StartNew(() =>
            {
                try
                {
                    var sleepCount = 0;
                    var result = 0;

                    // Each Receive blocks for up to ReceiveTimeout, so 1000 attempts can take far
                    // longer than 1000 × 1 ms.
                    while (sleepCount < 1000)
                    {
                        result += _client.Client.Receive(_lengthBytes, result, _lengthBytes.Length - result, SocketFlags.None);

                        if (result >= _lengthBytes.Length)
                        {
                            break;
                        }

                        sleepCount++;
                        if (sleepCount >= 1000)
                        {
                            return new byte[0];
                        }

                        Thread.Sleep(1);
                    }

                    var length = BitConverter.ToInt32(_lengthBytes, 0);

                    var buffer = new byte[length];

                    result = 0;

                    // The body is read through the 1 MiB _bufTmp in pieces of at most its size, so
                    // bodies larger than 1 MiB still arrive complete.
                    while (result < length)
                    {
                        var receivedCount = _client.Client.Receive(_bufTmp, 0, Math.Min(length - result, _bufTmp.Length), SocketFlags.None);

                        if (receivedCount == 0)
                        {
                            sleepCount++;

                            if (sleepCount >= 10)
                            {
                                return new byte[0];
                            }

                            Thread.Sleep(1);
                            continue;
                        }

                        Array.Copy(_bufTmp, 0, buffer, result, receivedCount);

                        result += receivedCount;
                    }

                    RestartKeepAliveTimer();

                    return buffer;
                }
                catch (Exception ex)
                {
                }

                return new byte[0];
            });
        }

        /// <summary>
        /// Reads messages until one of type T arrives or _defaultTimeout (5 s) runs out, and
        /// returns default(T) on timeout. A null from Read, such as after a socket timeout, just
        /// repeats the loop. Messages of other types are discarded.
        /// </summary>
        private T Read<T>()
            where T: IRemoteMessage
        {
            var sw = Stopwatch.StartNew();

            try
            {
                IRemoteMessage command;

                while (sw.ElapsedMilliseconds < _defaultTimeout.TotalMilliseconds)
                {
                    command = Read();

                    if (command is T result)
                    {                        
                        return result;
                    }

                    // A pushed device list is applied right away, and it restarts the stopwatch,
                    // so each push extends the wait by a full 5 s.
                    if (command is TransmittersList devs)
                    {
                        sw.Restart();
                        UpdateDevicesList(devs);
                    }           
                }

                return default;
            }
            finally
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Reads one frame and turns it into a message: a 4-byte length, then the body,
        /// AES-decrypting when a session key exists, then decoding the text and deserializing it.
        /// It returns null if the length or body does not arrive within _defaultTimeout each. Any
        /// exception also gives null, including the SocketException from a Receive that exceeds
        /// ReceiveTimeout and a deserialization failure.
        /// </summary>
        private IRemoteMessage Read()
        {
            try
            {
                var result = 0;

                // The length is collected into a fresh 4-byte array each time, so a partial length
                // from an abandoned read cannot carry over.
                _lengthBytes = new byte[4];

                var sw = Stopwatch.StartNew();

                try
                {
                    while (sw.ElapsedMilliseconds < _defaultTimeout.TotalMilliseconds)
                    {
                        result += _client.Client.Receive(_lengthBytes, result, _lengthBytes.Length - result, SocketFlags.None);

                        if (result >= _lengthBytes.Length)
                        {
                            break;
                        }

                        Thread.Sleep(1);
                    }
                }
                finally
                {
                    sw.Stop();
                }

                // Fewer than 4 length bytes in 5 s means no message. The partial bytes read so far
                // are dropped along with it.
                if (result < _lengthBytes.Length)
                {
                    return null;
                }

                var length = BitConverter.ToInt32(_lengthBytes, 0);

                var buffer = (new byte[length]);

                result = 0;
                sw.Restart();

                try
                {
                    // Receive returns 0 when the peer has closed the connection. The loop then
                    // retries every millisecond until the 5 s limit and returns null.
                    while (result < length)
                    {
                        var receivedCount = _client.Client.Receive(_bufTmp, 0, Math.Min(length - result, _bufTmp.Length), SocketFlags.None);

                        if (receivedCount == 0)
                        {
                            if (sw.ElapsedMilliseconds >= _defaultTimeout.TotalMilliseconds)
                            {
                                return null;
                            }

                            Thread.Sleep(1);
                            continue;
                        }

                        Array.Copy(_bufTmp, 0, buffer, result, receivedCount);

                        result += receivedCount;
                    }
                }
                finally
                {
                    sw.Stop();
                }

                if (_cipher != null)
                {
                    buffer = _cipher.Decrypt(buffer);
                }

                var jsonString = RemoteMessageSerializer.Encoding.GetString(buffer, 0, buffer.Length);

                RestartKeepAliveTimer();

                // Successful receives restart the keep-alive countdown too, so incoming traffic
                // also postpones the next keep-alive.
                return RemoteMessageSerializer.Deserialize(jsonString);
            }
            catch (Exception ex)
            {
            }

            return null;
        }

        /// <summary>
        /// Timer callback that fires after _kaTimeout with no traffic. It sends a KeepAlive under
        /// _locker and waits up to 5 s for a KeepAlive reply. A reply restarts the countdown. No
        /// reply or any exception closes the socket, marks the channel unavailable, raises
        /// ConnectionStatusChanged and stops the timer.
        /// </summary>
        private void KeepAliveCallback(object state)
        {
            lock (_locker)
            {
                if (!IsAvailable)
                {
                    return;
                }

                try
                {
                    Write(new KeepAlive());

                    if ((Read<KeepAlive>()) != null)
                    {
                        RestartKeepAliveTimer();
                        return;
                    }
                }
                catch (Exception ex)
                {
                }

                // The IsAvailable check makes sure the close and the status event happen only
                // once, even if another path already marked the channel unavailable.
                if (IsAvailable)
                {
                    _client?.Close();
                    IsAvailable = false;
                    ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
                }

                // A due time and period of -1 disable the timer. It stays stopped until something
                // calls RestartKeepAliveTimer.
                _keepAliveTimer.Change(-1, -1);
            }
        }

        /// <summary>
        /// Re-arms the one-shot timer for _kaTimeout from now, without a repeat period. Each send
        /// and receive pushes the next keep-alive further out. The null check allows calls while
        /// the timer does not exist yet.
        /// </summary>
        private void RestartKeepAliveTimer()
        {
            _keepAliveTimer?.Change(_kaTimeout, TimeSpan.FromMilliseconds(-1));
        }

        /// <summary>
        /// Closes the socket and the timer. Once the socket is gone, the background reader's next
        /// Available access throws, which ends its loop.
        /// </summary>
        public void Dispose()
        {
            _client?.Dispose();

            _keepAliveTimer?.Dispose();
        }

        #endregion

        #region Закрытые члены

        #region Поля

        /// <summary>
        /// (65535 + 1) / 0xF8 = 65536 / 248 = 264 by integer division. This is the per-request
        /// budget that GetEnumerator and DoWrite fill.
        /// </summary>
        private readonly ushort _maxReqCount = (ushort)((ushort.MaxValue + 1) / 0xF8); // Поиск исходя из мануала 0xF8 регистров

        /// <summary>
        /// Pending ReadExtend/WriteExtend operations, consumed from the front by GetEnumerator or
        /// DoWrite.
        /// </summary>
        private readonly List<RegistersOperation> _operations = new();
        /// <summary>
        /// Running cost of the operations packed into the request being built. It is reset to 0
        /// after each send.
        /// </summary>
        private int _reqCount = 0;
        private RegisterOperationTypes _operationType;
        private TcpClient _client;
        /// <summary>
        /// The only lock in the class. Monitor locks are reentrant, so the nested locks in
        /// DiscardInBuffer and Read(byte[], int, int) do not deadlock when called from inside
        /// WriteAndRead or Write.
        /// </summary>
        private readonly object _locker = new();
        /// <summary>
        /// Idle time before a keep-alive is sent. It is also sent to the server in the Auth
        /// message.
        /// </summary>
        private readonly TimeSpan _kaTimeout = TimeSpan.FromSeconds(30);
        private readonly System.Threading.Timer _keepAliveTimer;

        /// <summary>
        /// Local limit for waiting on the length and on the body of each incoming message, and for
        /// Read&lt;T&gt;'s search for the expected type.
        /// </summary>
        private readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Wait time sent to the server inside each device request. The constructor replaces it
        /// only with a value above 5 s.
        /// </summary>
        private TimeSpan _defaultTimeoutOnServer = TimeSpan.FromSeconds(4);

        /// <summary>
        /// Null until Auth's key exchange. While null, Write(IRemoteMessage) and Read pass payloads
        /// through unencrypted.
        /// </summary>
        private ICipherEngine _cipher;

        private readonly ModbusSerialMaster _master;

        private Task _asyncReader;

        /// <summary>
        /// Holds the bytes of the last ResponseFromDevice until the Modbus master has read them
        /// all.
        /// </summary>
        private byte[] _bufferForModbus = new byte[256];

        /// <summary>
        /// True means Read must fetch a new ResponseFromDevice before it can serve bytes.
        /// </summary>
        private bool _bufferForModbusIsEmpty = true;


        /// <summary>
        /// Reusable 1 MiB receive scratch buffer, shared by Read and ReadBytes. Both use it only
        /// under _locker or from the key-exchange path.
        /// </summary>
        private readonly byte[] _bufTmp = new byte[1048576];

        private byte[] _lengthBytes = new byte[4];

        /// <summary>
        /// Copied into every RequestToDevice. The public Modbus methods set it under _locker just
        /// before driving the master.
        /// </summary>
        private bool _forced;

        private string _ip;
        private ushort _port;
        private string _login;
        private string _password;
        private Version _appVersion;

        #endregion

        #region Свойства

        /// <summary>
        /// Largest number of values sent to the Modbus master in one call. Longer reads and writes
        /// are split into chunks of this size.
        /// </summary>
        public ushort MaxReadWriteValues { get; set; } = 40;

        #endregion

        #region Конструкторы

        /// <summary>
        /// Wraps an already-created TcpClient, although Auth replaces it with its own socket. It
        /// creates the Modbus RTU master on top of this channel and starts the keep-alive
        /// countdown. For example, timeoutOnServer of 3 s leaves the server timeout at 4 s, while
        /// 10 s raises it to 10 s.
        /// </summary>
        public RemoteConfigurationChannel(TcpClient client, bool isAvailable, TimeSpan timeoutOnServer)
        {
            _client = client;
            _master = ModbusSerialMaster.CreateRtu(this);

            if (timeoutOnServer > _defaultTimeout)
            {
                _defaultTimeoutOnServer = timeoutOnServer;
            }

            IsAvailable = isAvailable;
            // Starts as a one-shot 30 s countdown. Traffic keeps pushing it back through
            // RestartKeepAliveTimer.
            _keepAliveTimer = new Timer(KeepAliveCallback, null, _kaTimeout, TimeSpan.FromMilliseconds(-1));
        }


        #endregion

        #region IChannelNet

        /// <summary>
        /// Splits a read larger than MaxReadWriteValues into successive calls and copies each chunk
        /// into one result array. For example, count 100 with the default 40 reads 40 at address,
        /// 40 at address + 40, and a tail of 20 at address + 80. Addresses above 65535 wrap because
        /// of the ushort cast.
        /// </summary>
        private T[] ReadTemplate<T>(byte unitAddress, ushort address, ushort count, Func<byte, ushort, ushort, T[]> readProc) where T : struct
        {
            DiscardInBuffer();

            if (count <= MaxReadWriteValues)
            {
                return readProc(unitAddress, address, count);
            }

            var result = new T[count];

            var i = 0;
            for (; i + MaxReadWriteValues <= count; i += MaxReadWriteValues)
            {
                Array.Copy(readProc(unitAddress, (ushort)(address + i), MaxReadWriteValues), 0, result, i, MaxReadWriteValues);
            }

            var tail = count - i;

            if (tail == 0)
            {
                return result;
            }

            Array.Copy(readProc(unitAddress, (ushort)(address + i), (ushort)tail), 0, result, i, tail);

            return result;
        }

        /// <summary>
        /// Passes an arbitrary request through the Modbus master with _forced false. The response
        /// comes back through this channel's Write and Read.
        /// </summary>
        public byte[] WriteReadOtherProtocol(byte unitAddress, byte[] reqData, int timeout)
        {
            lock (_locker)
            {
                _forced = false;
                return _master.ReadWriteInOtherProtocol(unitAddress, reqData, timeout);
            }
        }

        /// <summary>
        /// Reads holding registers in chunks, with _forced false for every underlying request.
        /// </summary>
        public ushort[] Read(byte unitAddress, ushort startAddress, ushort amount)
        {
            lock (_locker)
            {
                _forced = false;
                return ReadTemplate<ushort>(unitAddress, startAddress, amount, _master.ReadHoldingRegisters);
            }
        }

        public ushort[] ReadInputRegisters(byte unitAddress, ushort startAddress, ushort amount)
        {
            lock (_locker)
            {
                _forced = false;
                return ReadTemplate<ushort>(unitAddress, startAddress, amount, _master.ReadInputRegisters);
            }
        }

        public bool[] ReadCoils(byte unitAddress, ushort startAddress, ushort amount)
        {
            lock (_locker)
            {
                _forced = false;
                return ReadTemplate<bool>(unitAddress, startAddress, amount, _master.ReadCoils);
            }
        }

        public bool[] ReadInputs(byte unitAddress, ushort startAddress, ushort amount)
        {
            lock (_locker)
            {
                _forced = false;
                return ReadTemplate<bool>(unitAddress, startAddress, amount, _master.ReadInputs);
            }
        }

        /// <summary>
        /// Convenience form that forwards to WriteMultipleRegisters, so the chunking and _forced
        /// false apply.
        /// </summary>
        public void Write(byte unitAddress, ushort startAddress, params ushort[] data)
        {
            WriteMultipleRegisters(unitAddress, startAddress, data);
        }

        public void WriteMultipleRegisters(byte unitAddress, ushort address, ushort[] data)
        {
            lock (_locker)
            {
                _forced = false;
                WriteMultipleRegistersTemplate(unitAddress, address, data);
            }
        }

        public void WriteMultipleCoils(byte unitAddress, ushort startAddress, bool[] data)
        {
            lock (_locker)
            {
                _forced = false;
                WriteTemplate<bool>(unitAddress, startAddress, data, _master.WriteMultipleCoils);
            }
        }

        /// <summary>
        /// Splits a register write into chunks of MaxReadWriteValues at successive addresses. For
        /// example, 90 values with the default 40 go out as 40 at address, 40 at address + 40 and
        /// 10 at address + 80. The same tempData array is refilled for each full chunk, which works
        /// because each master call completes before the next fill.
        /// </summary>
        private void WriteMultipleRegistersTemplate(byte unitAddress, ushort address, ushort[] data)
        {
            DiscardInBuffer();

            if (data.Length <= MaxReadWriteValues)
            {
                _master.WriteMultipleRegisters(unitAddress, address, data);
                return;
            }

            var tempData = new ushort[MaxReadWriteValues];

            var i = 0;
            for (; i  + MaxReadWriteValues <= data.Length; i += MaxReadWriteValues)
            {
                Array.Copy(data, i, tempData, 0, MaxReadWriteValues);
                _master.WriteMultipleRegisters(unitAddress, (ushort)(address + i), tempData);
            }

            var tail = data.Length - i;

            if (tail == 0)
            {
                return;
            }

            tempData = new ushort[tail];

            Array.Copy(data, i, tempData, 0, tail);
            _master.WriteMultipleRegisters(unitAddress, (ushort)(address + i), tempData);
        }

        public void WriteSingleRegister(byte unitAddress, ushort address, ushort data)
        {
            lock (_locker)
            {
                _forced = false;
                _master.WriteSingleRegister(unitAddress, address, data);
            }
        }

        /// <summary>
        /// Generic version of the chunked write, used for coils. It splits data the same way as
        /// WriteMultipleRegistersTemplate but hands each chunk to writeProc.
        /// </summary>
        public void WriteTemplate<T>(byte unitAddress, ushort address, T[] data, Action<byte, ushort, T[]> writeProc)
            where T : struct
        {
            DiscardInBuffer();

            if (data.Length <= MaxReadWriteValues)
            {
                writeProc(unitAddress, address, data);
                return;
            }

            // Full chunks share this array. The tail gets its own array of exactly tail elements,
            // so the last call is not padded with stale values.
            var tempData = new T[MaxReadWriteValues];

            var i = 0;
            for (; i + MaxReadWriteValues <= data.Length; i += MaxReadWriteValues)
            {
                Array.Copy(data, i, tempData, 0, MaxReadWriteValues);
                writeProc(unitAddress, (ushort)(address + i), tempData);
            }

            var tail = data.Length - i;

            if (tail == 0)
            {
                return;
            }

            tempData = new T[tail];

            Array.Copy(data, i, tempData, 0, tail);
            writeProc(unitAddress, (ushort)(address + i), tempData);
        }

        /// <summary>
        /// Goes straight to the master without taking _locker or updating _forced. The
        /// RequestToDevice built in Write therefore carries the _forced value left by the previous
        /// call.
        /// </summary>
        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            _master.WriteSingleCoil(slaveAddress, coilAddress, value);
        }

        #endregion

        #endregion
    }
}
