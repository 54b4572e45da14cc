using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Modbus.Device;
using Modbus.IO;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Properties;

namespace Telmevio.Mitano.Configuration.Service
{
    public class ModBusMasterChannel : IModbusChannelExtended
    {
        protected IModbusMaster _master;
        protected IStreamResource _stream;
        public ushort MaxReadWriteValues { get; set; } = 40;

        private readonly List<ModbusMasterChannelExtendedAction> _actions;
        public enum ActionType : byte
        {
            Read = 24,
            Write = 23,
        }

        private readonly ushort _maxReqCount = 264;
        private int _reqCount;

        public ModBusMasterChannel(IStreamResource stream, int readTimeoutMilliseconds, bool isAvailable, ChannelType channelType)
        {
            if (readTimeoutMilliseconds < 1)
                throw new ArgumentException(Resources.CanNotBeLessThanOne, nameof(readTimeoutMilliseconds));

            _stream = stream;
            if (channelType == ChannelType.RTU_RS485)
                _master = ModbusSerialMaster.CreateRtu(_stream);
            else
                if (channelType == ChannelType.TCP_IP)
                _master = ModbusIpMaster.CreateIp(stream);
            _master.Transport.WriteTimeout = 1000;
            _master.Transport.ReadTimeout = readTimeoutMilliseconds;
            _master.Transport.Retries = 5;
            _master.Transport.WaitToRetryMilliseconds = 50;

            _actions = new List<ModbusMasterChannelExtendedAction>();
            IsAvailable = isAvailable;
            ChannelType = channelType;
        }

        protected ModBusMasterChannel(int readTimeoutMilliseconds, bool isAvailable, ChannelType channelType)
        {
            if (readTimeoutMilliseconds < 1)
                throw new ArgumentException(Resources.CanNotBeLessThanOne, nameof(readTimeoutMilliseconds));

            _actions = new List<ModbusMasterChannelExtendedAction>();
            IsAvailable = isAvailable;
            ChannelType = channelType;
        }

        public int Retries
        {
            get { return _master.Transport.Retries; }
            set { _master.Transport.Retries = value; }
        }

        public int ReadTimeout
        {
            get { return _master.Transport.ReadTimeout; }
            set { _master.Transport.ReadTimeout = value; }
        }

        public bool IsAvailable { get; set; }
        public ChannelType ChannelType { get; }
        public void Write(byte unitAddress, ushort address, ushort[] data)
        {
            var nOldTimeout = _master.Transport.ReadTimeout;
            _master.Transport.ReadTimeout = 2000;
            try
            {
                if (data.Length == 1)
                    _master.WriteSingleRegister(unitAddress, address, data[0]);
                else if (data.Length <= MaxReadWriteValues)
                    _master.WriteMultipleRegisters(unitAddress, address, data);
                else
                {
                    var valuesChunk = new ushort[MaxReadWriteValues];
                    int i = 0;
                    for (; i + MaxReadWriteValues <= data.Length; i += MaxReadWriteValues)
                    {
                        Array.Copy(data, i, valuesChunk, 0, MaxReadWriteValues);
                        _master.WriteMultipleRegisters(unitAddress, (ushort)(address + i), valuesChunk);
                    }

                    var remainingValues = data.Length - i;
                    if (remainingValues == 0)
                        return;
                    valuesChunk = new ushort[remainingValues];
                    Array.Copy(data, i, valuesChunk, 0, remainingValues);
                    _master.WriteMultipleRegisters(unitAddress, (ushort)(address + i), valuesChunk);
                }
            }
            finally
            {
                _master.Transport.ReadTimeout = nOldTimeout;
            }
        }

        public void WriteTemplate<T>(byte unitAddress, ushort address, T[] data, Action<byte, ushort, T[]> writeProc) 
            where T : struct
        {
            var nOldTimeout = _master.Transport.ReadTimeout;
            _master.Transport.ReadTimeout = 2000;
            try
            {
                if (data.Length <= MaxReadWriteValues)
                    writeProc(unitAddress, address, data);
                else
                {
                    var valuesChunk = new T[MaxReadWriteValues];
                    int i = 0;
                    for (; i + MaxReadWriteValues <= data.Length; i += MaxReadWriteValues)
                    {
                        Array.Copy(data, i, valuesChunk, 0, MaxReadWriteValues);
                        writeProc(unitAddress, (ushort)(address + i), valuesChunk);
                    }

                    var remainingValues = data.Length - i;
                    if (remainingValues == 0)
                        return;
                    valuesChunk = new T[remainingValues];
                    Array.Copy(data, i, valuesChunk, 0, remainingValues);
                    writeProc(unitAddress, (ushort)(address + i), valuesChunk);
                }
            }
            finally
            {
                _master.Transport.ReadTimeout = nOldTimeout;
            }
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            _master.WriteSingleCoil(slaveAddress, coilAddress, value);
        }

        public void Dispose()
        {
            if (_master == null)
                return;
            _master.Dispose();
            _master = null;
            _stream.Dispose();
            _stream = null;
        }

        private T[] ReadTemplate<T>(byte unitAddress, ushort address, ushort count, Func<byte, ushort, ushort, T[]> readProc) where T : struct
        {
            if (count <= MaxReadWriteValues)
            {
                return readProc(unitAddress, address, count);
            }
            else
            {
                var result = new T[count];
                int i = 0;
                for (; i + MaxReadWriteValues <= count; i += MaxReadWriteValues)
                {
                    Array.Copy(readProc(unitAddress, (ushort)(address + i), MaxReadWriteValues),
                        0, result, i, MaxReadWriteValues);
                }

                var remainingValues = count - i;
                if (remainingValues == 0)
                    return result;
                Array.Copy(readProc(unitAddress, (ushort)(address + i), (ushort)remainingValues),
                    0, result, i, remainingValues);
                return result;
            }
        }


        public ushort[] Read(byte unitAddress, ushort startAddress, ushort amount)
        {
            return ReadTemplate(unitAddress, startAddress, amount, _master.ReadHoldingRegisters);
        }

        public ushort[] ReadInputRegisters(byte unitAddress, ushort startAddress, ushort amount)
        {
            return ReadTemplate(unitAddress, startAddress, amount, _master.ReadInputRegisters);
        }

        public bool[] ReadCoils(byte unitAddress, ushort startAddress, ushort amount)
        {
            return ReadTemplate(unitAddress, startAddress, amount, _master.ReadCoils);
        }

        public bool[] ReadInputs(byte unitAddress, ushort startAddress, ushort amount)
        {
            return ReadTemplate(unitAddress, startAddress, amount, _master.ReadInputs);
        }

        public void WriteMultipleCoils(byte unitAddress, ushort startAddress, bool[] data)
        {
            WriteTemplate(unitAddress, startAddress, data, _master.WriteMultipleCoils);
        }

        public byte[] WriteReadOtherProtocol(byte unitAddress, byte[] reqData, int timeout)
        {
            return _master.ReadWriteInOtherProtocol(unitAddress, reqData, timeout);
        }

        public void WriteMultipleRegisters(byte unitAddress, ushort address, ushort[] data)
        {
            var nOldTimeout = _master.Transport.ReadTimeout;
            _master.Transport.ReadTimeout = 2000;
            try
            {
                if (data.Length <= MaxReadWriteValues)
                    _master.WriteMultipleRegisters(unitAddress, address, data);
                else
                {
                    var valuesChunk = new ushort[MaxReadWriteValues];
                    int i = 0;
                    for (; i + MaxReadWriteValues <= data.Length; i += MaxReadWriteValues)
                    {
                        Array.Copy(data, i, valuesChunk, 0, MaxReadWriteValues);
                        _master.WriteMultipleRegisters(unitAddress, (ushort)(address + i), valuesChunk);
                    }

                    var remainingValues = data.Length - i;
                    if (remainingValues == 0)
                        return;
                    valuesChunk = new ushort[remainingValues];
                    Array.Copy(data, i, valuesChunk, 0, remainingValues);
                    _master.WriteMultipleRegisters(unitAddress, (ushort)(address + i), valuesChunk);
                }
            }
            finally
            {
                _master.Transport.ReadTimeout = nOldTimeout;
            }
        }

        public void WriteSingleRegister(byte unitAddress, ushort address, ushort data)
        {
            var nOldTimeout = _master.Transport.ReadTimeout;
            _master.Transport.ReadTimeout = 2000;
            try
            {
                _master.WriteSingleRegister(unitAddress, address, data);
            }
            finally
            {
                _master.Transport.ReadTimeout = nOldTimeout;
            }
        }

        public IChannelExtendedRead ReadExtend(byte unitAddress, ushort startRegister, ushort registersCount)
        {
            _unitAddress = unitAddress;
            ReadExtend(startRegister, registersCount);
            return this;
        }

        public IChannelExtendedWrite WriteExtend(byte unitAddress, ushort startRegister, ushort registersCount, byte[] data)
        {
            _unitAddress = unitAddress;
            WriteExtend(startRegister, registersCount, data);
            return this;
        }

        private ActionType _actionType;
        public IChannelExtendedRead ReadExtend(ushort startRegister, ushort registersCount)
        {
            lock (_actions)
            {
                _actionType = ActionType.Read;
                _actions.Add(new ModbusMasterChannelExtendedAction(startRegister, registersCount, null));
                return this;
            }
        }

        public IChannelExtendedWriteOrDo WriteExtend(ushort startRegister, ushort registersCount, byte[] data)
        {
            lock (_actions)
            {
                _actionType = ActionType.Write;
                _actions.Add(new ModbusMasterChannelExtendedAction(startRegister, registersCount, data));
                return this;
            }
        }

        public void DoWrite()
        {
            var result = new List<byte>(_actions.Count);
            var ownReq = new List<byte>(GetHead());
            do
            {
                var item = _actions[0];
                var currentActionRequestLength = 4 + 2 * item.RegistersCount;
                if (_reqCount + currentActionRequestLength > _maxReqCount)
                {
                    var bytesToTake = _maxReqCount - _reqCount - 4;
                    _actions.RemoveAt(0);
                    var divided = item.Divide(bytesToTake);
                    _actions.Insert(0, divided[1]);
                    ownReq.AddRange(divided[0].ToBytes());
                    result.AddRange(DoExtendRequest(ownReq));
                    ownReq.Clear();
                    ownReq.AddRange(GetHead());
                    _reqCount = 0;
                }
                else
                if (_actions.Count == 1)
                {
                    _actions.RemoveAt(0);
                    ownReq.AddRange(item.ToBytes());

                    result.AddRange(DoExtendRequest(ownReq));
                    ownReq.Clear();
                    ownReq.AddRange(GetHead());
                    _reqCount = 0;

                    break;
                }
                else
                {
                    _actions.RemoveAt(0);
                    ownReq.AddRange(item.ToBytes());
                    _reqCount += currentActionRequestLength;
                }
            }
            while (_actions.Count > 0);
        }

        private byte[] GetHead()
        {
            return new byte[] { 0x29, // function extend
                                0x0,  // stub
                                0x0, // stub
                                (byte)_actionType };
        }

        private byte _unitAddress;
        private byte[] DoExtendRequest(IEnumerable<byte> req)
        {
            var enumerable = req.ToArray();
            var countReversedBytes = enumerable.Length + 2;
            var actuall = BitConverter.GetBytes(countReversedBytes).Take(2).Reverse().ToArray();
            enumerable[1] = actuall[0];
            enumerable[2] = actuall[1];

            var result = WriteReadOtherProtocol(_unitAddress, enumerable, ReadTimeout);

            var resultSequence = new List<byte>();
            var parsed = ModbusMasterChannelExtendedAction.Parse(result);
            for (var i = 0; i < parsed.Length; i++)
            {
                if (parsed[i].Data != null)
                    resultSequence.AddRange(parsed[i].Data);
            }
            return resultSequence.ToArray();
        }

        public IEnumerator<byte> GetEnumerator()
        {
            var result = new List<byte>(_actions.Count);
            var ownReq = new List<byte>(GetHead());
            do
            {
                var item = _actions[0];
                var currentActionRequestLength = 4 + 2 * item.RegistersCount;
                if (_reqCount + currentActionRequestLength > _maxReqCount)
                {
                    var bytesToTake = _maxReqCount - _reqCount - 4;
                    _actions.RemoveAt(0);
                    var divided = item.Divide(bytesToTake);
                    _actions.Insert(0, divided[1]);
                    ownReq.AddRange(divided[0].ToBytes());
                    result.AddRange(DoExtendRequest(ownReq));
                    ownReq.Clear();
                    ownReq.AddRange(GetHead());
                    _reqCount = 0;
                }
                else
                if (_actions.Count == 1)
                {
                    _actions.RemoveAt(0);
                    ownReq.AddRange(item.ToBytes());

                    result.AddRange(DoExtendRequest(ownReq));
                    ownReq.Clear();
                    ownReq.AddRange(GetHead());
                    _reqCount = 0;

                    break;
                }
                else
                {
                    _actions.RemoveAt(0);
                    ownReq.AddRange(item.ToBytes());
                    _reqCount += currentActionRequestLength;
                }
            }
            while (_actions.Count > 0);
            return result.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            var result = new List<string>(_actions.Count);
            var ownReq = new List<ModbusMasterChannelExtendedAction>();
            if (_actions.Count == 0)
                return string.Empty;
            var savedActions = new List<ModbusMasterChannelExtendedAction>(_actions);
            var savedReqCount = _reqCount;
            do
            {
                var item = _actions[0];
                var currentActionRequestLength = 4 + 2 * item.RegistersCount;
                if (_reqCount + currentActionRequestLength > _maxReqCount)
                {
                    var bytesToTake = (_maxReqCount - _reqCount - 4) / 2;
                    var remainRegCount = item.RegistersCount - bytesToTake;
                    _actions.RemoveAt(0);
                    _actions.Insert(0, new ModbusMasterChannelExtendedAction(
                                           (ushort) (item.StartRegister + remainRegCount),
                                           (byte) remainRegCount));
                    item = new ModbusMasterChannelExtendedAction(item.StartRegister, (byte) bytesToTake);
                    ownReq.Add(item);
                    _reqCount += 4 + 2 * item.RegistersCount;
                    result.Add($"Begin Read (AllBytesCount={_reqCount})");
                    for (int i = 0; i < ownReq.Count; i++)
                    {
                        result.Add($"\tStart: {ownReq[i].StartRegister:#####}  RegCount: {ownReq[i].RegistersCount:###}");
                    }
                    result.Add("End Read");
                    ownReq.Clear();
                    _reqCount = 0;
                }
                else
                    if (_actions.Count == 1)
                {
                    _actions.RemoveAt(0);
                    ownReq.Add(item);
                    _reqCount += 4 + 2 * item.RegistersCount;
                    result.Add($"Begin Read (AllBytesCount={_reqCount})");
                    for (int i = 0; i < ownReq.Count; i++)
                    {
                        result.Add($"\tStart: {ownReq[i].StartRegister:#####}  RegCount: {ownReq[i].RegistersCount:###}");
                    }
                    result.Add("End Read");
                    ownReq.Clear();
                    _reqCount = 0;

                    break;
                }
                else
                {
                    _actions.RemoveAt(0);
                    ownReq.Add(item);
                    _reqCount += currentActionRequestLength;
                }
            }
            while (_actions.Count > 0);
            _actions.Clear();
            _actions.AddRange(savedActions);
            _reqCount = savedReqCount;
            return string.Join("\r\n", result);
        }
    }
}
