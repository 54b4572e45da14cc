/*
 * Reads and writes the configuration, live state and archive of a bridge device at a given bus
 * address through an injected channel, and saves or loads the whole device model as XML. Each read
 * pulls fixed register ranges, joins them into one byte array and parses it field by field with a
 * BinaryReader, so the ranges and the parse order must stay in step. Writes do the reverse: they
 * pack fields with a BinaryWriter, turn the bytes into registers and write them at the same
 * ranges. The two RS485 ports are set by mode registers 147 and 148; master slots are paged
 * through selector register 149, and slave tables sit in blocks from 1000 and 1500.
 * WriteGeneralInfo and WriteCurrentDateTime finish by calling WriteSaveConfig. Device clock values
 * are seconds counted from 1999-01-01 and are converted by the calendar helpers at the end.
 */
namespace Telmevio.SkzLoraBridge.Configuration.DataAccess
{
    using Telmevio.SkzLoraBridge.Configuration.Domain;
    using Telmevio.SkzLoraBridge.Configuration.Domain.Rs485;
    using Telmevio.Mitano.Configuration;
    using Telmevio.Mitano.Configuration.Domain;
    using Telmevio.Mitano.Configuration.Service;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml.Serialization;

    public class SkzLoraBridgeRs485Persister : ISkzLoraBridgeRs485Persister
    {
        /// <summary>
        /// Every register read and write in this class goes through this channel; the constructor
        /// guarantees it is not null.
        /// </summary>
        private readonly IModbusChannel _channel;

        /// <summary>
        /// Инфа об устройстве
        /// </summary>
        private readonly DeviceInfo _deviceInfo;

        /// <summary>
        /// Calendar helpers count years as offsets from this value, so offset 0 is 1999 and 2024 is
        /// offset 25; the leap test adds it back before checking divisibility by 4.
        /// </summary>
        private static uint _biasYear = 1999; /* we don't get time before the year 1999*/

        /// <summary>
        /// Days before the first of each month in a leap year, indexed by month minus one; for
        /// example, March gives 60.
        /// </summary>
        private static uint[] _lmos = {
            0, 31, 60, 91, 121, 152, 182, 213, 244, 274, 305, 335
        };

        /// <summary>
        /// The same cumulative table for a common year; for example, March gives 59.
        /// </summary>
        private static uint[] _mos = {
            0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334
        };

        /// <summary>
        /// A null channel throws at once; deviceInfo is stored as given.
        /// </summary>
        public SkzLoraBridgeRs485Persister(IModbusChannel channel, DeviceInfo deviceInfo)
        {
            this._channel = channel ?? throw new ArgumentNullException(nameof(channel));
            this._deviceInfo = deviceInfo;
        }

        public IModbusChannel Channel { get { return _channel; } }

        /// <summary>
        /// Calls action for bits 0 to 7, lowest first; for example, 0x05 gives (0,true), (1,false),
        /// (2,true) and then false for the rest.
        /// </summary>
        private static void ForEachBit(byte bits, Action<int, bool> action)
        {
            int bit = 0x01;
            for (int i = 0; i < 8; i++)
            {
                action(i, (bits & bit) > 0);
                bit <<= 1;
            }
        }

        /// <summary>
        /// Inverse of ForEachBit: bit i of the result is set when getBit(i) is true, so true for 0
        /// and 2 only yields 0x05.
        /// </summary>
        private static byte GetBits(Func<int, bool> getBit)
        {
            byte result = 0;

            for (int i = 0; i < 8; i++)
            {
                result = (byte)(result | ((getBit(i) ? 1 : 0) << i));
            }

            return result;
        }

        /// <summary>
        /// Reads count single bytes and passes each with its index; BinaryReader.ReadByte throws
        /// EndOfStreamException if the stream runs out first.
        /// </summary>
        private static void ReadBytes(BinaryReader reader, int count, Action<int, byte> func)
        {
            for (int i = 0; i < count; i++)
            {
                func(i, reader.ReadByte());
            }
        }

        /// <summary>
        /// Writes count bytes, asking getByteFunc for each index in order.
        /// </summary>
        private static void WriteBytes(BinaryWriter writer, int count, Func<int, byte> getByteFunc)
        {
            for (int i = 0; i < count; i++)
            {
                writer.Write(getByteFunc(i));
            }
        }

        /// <summary>
        /// Five register blocks are joined in this order: 2–32 (31 registers, 62 bytes: two IPv4
        /// addresses with ports and three fixed-width strings of 30, 10 and 10 bytes), 36–39 (8
        /// bytes of GPS), 49–50, 52–55 and 57–58. The reads below consume exactly these bytes, and
        /// WriteGeneralInfo writes the same blocks. Both RS485 ports and the current state are then
        /// read with further channel calls.
        /// </summary>
        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState state)
        {
            var bytes = _channel.Read(address, 2, 31).UShortsToBytes()
                                .Concat(_channel.Read(address, 36, 4).UShortsToBytes())
                                .Concat(_channel.Read(address, 49, 2).UShortsToBytes())
                                .Concat(_channel.Read(address, 52, 4).UShortsToBytes())
                                .Concat(_channel.Read(address, 57, 2).UShortsToBytes()).ToArray();

            var result = new GeneralInfo();

            using (var stream = new MemoryStream(bytes))
            {
                using (var reader = new BinaryReader(stream, Encoding.ASCII))
                {
                    // The four address bytes are used in register order, matching GetAddressBytes
                    // on the write side.
                    result.GeneralIpAddress = new System.Net.IPAddress(reader.ReadBytes(4).ToArray());
                    result.GeneralTcpPort = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.ReserveIpAddress = new System.Net.IPAddress(reader.ReadBytes(4).ToArray());
                    result.ReserveTcpPort = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.GsmApn = reader.ReadAsciiString(30, Encoding.ASCII);
                    result.GsmLogin = reader.ReadAsciiString(10, Encoding.ASCII);
                    result.GsmPassword = reader.ReadAsciiString(10, Encoding.ASCII);
                    result.GpsLatHi = reader.ReadSByte();
                    // The low part is three bytes; WriteGeneralInfo produces them by dropping the
                    // top byte of the uint after reversing it.
                    result.GpsLatLow = BitUtils.BytesToUint(reader.ReadBytes(3));
                    result.GpsLongHi = reader.ReadSByte();
                    result.GpsLongLow = BitUtils.BytesToUint(reader.ReadBytes(3));
                    result.BroadcastScanTimeSeconds = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.SendBroadcastIntervalSeconds = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.TransmitPower = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.SpreadingFactor = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.CodingRate = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.Bandwidth = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.Id = BitUtils.NetworkToHostOrder(reader.ReadUInt32());
                }
            }

            // Port configurations live behind mode registers 147 and 148; each call may issue many
            // more reads depending on the port's mode.
            result.Rs485Config2 = this.ReadRs485Config(address, 147);
            result.Rs485Config3 = this.ReadRs485Config(address, 148);

            state = this.ReadCurrentState(address);

            return result;
        }

        /// <summary>
        /// Bits 8–9 of the mode register select the mode. WriteGeneralInfo stores 0x100 for master
        /// and 0x200 ORed with the slave address, so 0x0205 yields mode bits 2 and slave address 5.
        /// Any other mode value, including 3, gives a disabled config.
        /// </summary>
        public Rs485Config ReadRs485Config(byte address, ushort generalRegNum)
        {
            var rs485GeneralConfig = _channel.Read(address, generalRegNum, 1).First();

            var mode = (Rs485Modes)((rs485GeneralConfig >> 8) & 0b00000011);

            if (mode == Rs485Modes.Master)
                return this.ReadMasterConfig(address, rs485GeneralConfig);
            else if (mode == Rs485Modes.Slave)
                return this.ReadSlaveConfig(address, rs485GeneralConfig);

            return new Rs485DisabledConfig();
        }

        /// <summary>
        /// For each slot the index is written to selector register 149 before the data is read, so
        /// this order must be kept. Registers 150–152 and 154–170 (20 registers, 40 bytes) are
        /// parsed; register 153 is left out. Slots that parse to null are dropped, so the list is
        /// compacted and slot positions are not kept.
        /// </summary>
        public Rs485MasterConfig ReadMasterConfig(byte address, ushort stateReg)
        {
            var requestDevices = new List<Rs485RequestDevice>();

            for (ushort i = 0; i < Rs485MasterConfig.MaxRequestDevicesCount; i++)
            {
                _channel.WriteSingleRegister(address, 149, i);

                var bytes = _channel.Read(address, 150, 3)
                                    .Concat(_channel.Read(address, 154, 17)).ToArray();

                using (var stream = new MemoryStream(bytes.UShortsToBytes()))
                {
                    using (var reader = new BinaryReader(stream, Encoding.ASCII))
                    {
                        var dev = Rs485RequestDevice.ParseFromReader(reader);

                        if (dev != null)
                            requestDevices.Add(dev);
                    }
                }
            }

            return new Rs485MasterConfig(requestDevices);
        }

        public Rs485SlaveConfig ReadSlaveConfig(byte address, ushort stateReg)
        {
            var loraDevices = new List<Rs485LoraDevice>();
            var loraParams = new List<Rs485LoraMessageParam>();

            byte[] bytes;

            // The device table occupies registers 1000–1299, fetched as three requests of 100
            // registers each, and is parsed as MaxLoraDevices consecutive entries.
            bytes = _channel.Read(address, 1000, 100).UShortsToBytes()
                            .Concat(_channel.Read(address, 1100, 100).UShortsToBytes())
                            .Concat(_channel.Read(address, 1200, 100).UShortsToBytes()).ToArray();

            using (var stream = new MemoryStream(bytes))
            {
                using (var reader = new BinaryReader(stream, Encoding.ASCII))
                {
                    for (ushort i = 0; i < Rs485SlaveConfig.MaxLoraDevices; i++)
                    {
                        var dev = Rs485LoraDevice.ParseFromReader(reader);

                        if (dev != null)
                            loraDevices.Add(dev);
                    }
                }
            }

            var regs = new List<ushort>();

            // The message parameter table is fetched as 32 requests of 96 registers from 1500, the
            // last starting at 4476, giving 3072 registers or 6144 bytes.
            for (var i = 0; i < 32; i++)
            {
                regs.AddRange(_channel.Read(address, (ushort)(1500 + i * 96), 96));
            }

            using (var stream = new MemoryStream(regs.ToArray().UShortsToBytes()))
            {
                using (var reader = new BinaryReader(stream, Encoding.ASCII))
                {
                    // Entries are parsed back to back from the shared stream; null results are
                    // skipped, but their bytes are still consumed, so later entries stay aligned.
                    for (ushort i = 0; i < Rs485SlaveConfig.MaxMsgParameters; i++)
                    {
                        var dev = Rs485LoraMessageParam.ParseFromReader(reader);

                        if (dev != null)
                            loraParams.Add(dev);
                    }
                }
            }

            // stateReg is the mode register read by ReadRs485Config; its low byte is the slave's
            // own RS address.
            return new Rs485SlaveConfig((byte)(stateReg & 0xFF), loraDevices, loraParams);
        }

        /// <summary>
        /// Sends one request on the other protocol and splits the reply into recordsCount records
        /// of ArchiveItem.ValuesCount each. recordIndex and startRecord are post-incremented per
        /// record, so the first record gets the values passed in. Records that read as null are
        /// left out.
        /// </summary>
        public IEnumerable<ArchiveItem> ReadArchive(byte address, uint startRecord, uint recordsCount, uint recordIndex)
        {
            var result = new List<ArchiveItem>();

            // The request is a fixed four-byte prefix, then the four bytes of startRecord, then
            // the count as one byte.
            var buf = new List<byte>(new byte[] { 0x28, 0x00, 0x08, 0x20 });

            // startRecord is passed through NetworkToHostOrder and then laid out by BitConverter
            // in host byte order.
            buf.AddRange(BitConverter.GetBytes(startRecord.NetworkToHostOrder()));
            // The count is truncated to one byte, so 300 is sent as 44.
            buf.Add((byte)recordsCount);

            // The first four bytes of the reply are dropped, so record i starts at byte i ×
            // ValuesCount of what remains.
            var bytes = _channel.WriteReadOtherProtocol(address, buf.ToArray(), 1000).Skip(4).ToArray();

            for (int i = 0; i < recordsCount; i++)
            {
                var dev = ArchiveReader.Read(bytes.ToArray(), i * ArchiveItem.ValuesCount, ArchiveItem.ValuesCount, recordIndex++, startRecord++);

                if (dev != null)
                    result.Add(dev);
            }

            return result;
        }

        /// <summary>
        /// Joins input registers 16–17 into one uint and converts it from network order.
        /// </summary>
        public uint ReadArchiveRecordsCount(byte address)
        {
            return BitConverter.ToUInt32(_channel.ReadInputRegisters(address, 16, 2).UShortsToBytes(), 0).NetworkToHostOrder();
        }

        /// <summary>
        /// Same layout as ReadArchiveRecordsCount, using input registers 18–19.
        /// </summary>
        public uint ReadArchiveLastWrited(byte address)
        {
            return BitConverter.ToUInt32(_channel.ReadInputRegisters(address, 18, 2).UShortsToBytes(), 0).NetworkToHostOrder();
        }

        /// <summary>
        /// The field order must match the register order collected by ReadCurrentState: two flag
        /// bytes and the battery word (registers 42–43), the device clock (45–46), the node count
        /// (60), one 14-byte block per node, then four status words (106–109).
        /// </summary>
        private CurrentState ReadCurrentStateFromReader(BinaryReader r)
        {
            var state = new CurrentState();

            state.IsPowerEnable = (r.ReadByte() > 0);
            state.IsBatteryCharging = (r.ReadByte() > 0);
            state.BatteryLvl = r.ReadUInt16().ToHostOrder();

            // ReadBytes has already consumed the four clock bytes before conversion, so when an
            // impossible date throws, the fallback keeps the following fields aligned.
            try
            {
                var d = DateTimeGetFromReader(r);
                state.CurrentDateTime = d;
            }
            catch (Exception)
            {
                state.CurrentDateTime = DateTime.MinValue;
            }

            var count = r.ReadUInt16().NetworkToHostOrder();

            // Each node block is uid (4 bytes), h (2), rssi (2), snr (2) and a timestamp (4),
            // matching the seven registers read per node.
            for (int i = 0; i < count; i++)
            {
                var uid = r.ReadUInt32().NetworkToHostOrder();
                var h = r.ReadUInt16().NetworkToHostOrder();
                var rssi = r.ReadInt16().NetworkToHostOrder();
                var snr = r.ReadUInt16().NetworkToHostOrder();


                // The node timestamp is read on a Unix base and then shifted by 29 years to the
                // device's 1999 base, so 86400 becomes 1999-01-02 00:00.
                var dd = DateTimeOffset.FromUnixTimeSeconds(r.ReadUInt32().NetworkToHostOrder());
                dd = dd.AddYears(29);
                var last = dd.DateTime;

                state.VisibleNodes.Add(new LoraNode(uid, h, rssi, snr, last));
            }

            state.CurrentLoraStatus = r.ReadUInt16().NetworkToHostOrder();
            state.PrevLoraStatus = r.ReadUInt16().NetworkToHostOrder();
            state.FindedInBroadcastDevices = r.ReadUInt16().NetworkToHostOrder();
            state.WorkingLoraChannelNum = r.ReadUInt16().NetworkToHostOrder();

            return state;
        }

        /// <summary>
        /// Register 44 is skipped between the two leading blocks. The count in register 60 decides
        /// how many node blocks are fetched: for each node its index is written to selector 61 and
        /// registers 62–68 are read, in that order. With two nodes this totals 23 registers (46
        /// bytes), exactly what ReadCurrentStateFromReader consumes.
        /// </summary>
        public CurrentState ReadCurrentState(byte address)
        {
            var regs = _channel.Read(address, 42, 2).ToList();
            regs.AddRange(_channel.Read(address, 45, 2));

            regs.AddRange(_channel.Read(address, 60, 1));
            var count = regs.Last();
            for (var i = 0; i < count; i++)
            {
                _channel.WriteSingleRegister(address, 61, (ushort)i);
                regs.AddRange(_channel.Read(address, 62, 7));
            }

            regs.AddRange(_channel.Read(address, 106, 4));

            using (var stream = new MemoryStream(regs.ToArray().UShortsToBytes()))
            {
                using (var reader = new BinaryReader(stream, Encoding.ASCII))
                {
                    return this.ReadCurrentStateFromReader(reader);
                }
            }
        }

        /// <summary>
        /// Called last by WriteCurrentDateTime and WriteGeneralInfo, after their data registers are
        /// written.
        /// </summary>
        private void WriteSaveConfig(byte address)
        {
            //записываем в регистр 300 число 23205
            _channel.WriteSingleRegister(address, 300, 23205);
        }

        /// <summary>
        /// Записать текущее системное время
        /// </summary>
        public void WriteCurrentDateTime(DeviceSkzLoraBridge device)
        {
            ushort[] regs;
            // Local time is encoded as seconds since 1999-01-01 and written to registers 45–46,
            // the same registers that ReadCurrentState parses as the device clock.
            var d = DateTime.Now;
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.ASCII))
                {
                    writer.Write(DateTimeGetSecs(d).HostToNetworkOrder());
                }

                regs = stream.ToArray().BytesToUShorts();
            }

            _channel.Write(device.DeviceInfo.Address, 45, regs);

            WriteSaveConfig(device.DeviceInfo.Address);
        }

        /// <summary>
        /// Writes 14 registers at 1000: seven fixed values followed by the current local day,
        /// month, two-digit year (2024 gives 24), hour, minute, second and millisecond. It then
        /// reads seven input registers from 29 into general.SerialNumber.
        /// </summary>
        public void UpdateSerialNumber(byte address, GeneralInfo general)
        {
            ushort[] regs = new ushort[] { 2, 7, 0, 1, 6, 0, 8, 0, 0, 0, 0, 0, 0, 0 };

            regs[7] = (ushort)DateTime.Now.Day;
            regs[8] = (ushort)DateTime.Now.Month;
            regs[9] = (ushort)(DateTime.Now.Year - 2000);
            regs[10] = (ushort)DateTime.Now.Hour;
            regs[11] = (ushort)DateTime.Now.Minute;
            regs[12] = (ushort)DateTime.Now.Second;
            regs[13] = (ushort)DateTime.Now.Millisecond;

            _channel.WriteMultipleRegisters(address, 1000, regs);

            general.SerialNumber = _channel.ReadInputRegisters(address, 29, 7);
        }

        public void WriteServiceModeRegisters(DeviceSkzLoraBridge device)
        {
            // Writes the single register 50 from ServiceModeEnable in network order.
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 50, new[] {device.GeneralInfo.ServiceModeEnable.HostToNetworkOrder()});
        }

        /// <summary>
        /// Mirrors ReadMasterConfig: for every slot up to MaxRequestDevicesCount the selector 149
        /// is set first and then data is written from register 150. Used slots are zero-padded to
        /// 42 bytes (21 registers); padding only lengthens, so longer data is written as it is.
        /// Slots beyond the list are cleared with 21 zero registers.
        /// </summary>
        private void WriteMasterConfig(byte address, Rs485MasterConfig config)
        {
            for (ushort i = 0; i < Rs485MasterConfig.MaxRequestDevicesCount; i++)
            {
                _channel.WriteSingleRegister(address, 149, i);

                if (config.RequestDevices.Count > i)
                {
                    var dev = config.RequestDevices[i];
                    ushort[] regs;

                    using (var stream = new MemoryStream())
                    {
                        using (var writer = new BinaryWriter(stream, Encoding.ASCII))
                        {
                            
                            writer.Write(dev.RsAddress.HostToNetworkOrder());
                            writer.Write(dev.DeviceId.HostToNetworkOrder());

                            writer.Write((ushort)2);

                            writer.Write(dev.RequestIntervalSeconds.HostToNetworkOrder());
                            writer.Write(dev.RequestAnswerTimeoutSeconds.HostToNetworkOrder());

                            for (var j = 0; j < dev.RequestRegisters.Count; j++)
                            {
                                writer.Write(dev.RequestRegisters[j].StartRegister.HostToNetworkOrder());
                                writer.Write(dev.RequestRegisters[j].Count.HostToNetworkOrder());
                                writer.Write(dev.RequestRegisters[j].Command.HostToNetworkOrder());
                            }
                        }

                        var buf = stream.ToArray().ToList();

                        if (buf.Count < 42)
                            buf.AddRange(Enumerable.Repeat((byte)0, 42 - buf.Count));

                        regs = buf.ToArray().BytesToUShorts();
                    }

                    _channel.WriteMultipleRegisters(address, 150, regs);
                }
                else
                {
                    _channel.WriteMultipleRegisters(address, 150, new ushort[21]);
                }
            }
        }

        /// <summary>
        /// Writes the device table at 1000 in one request and the message parameter table at 1500
        /// in another, padding unused slots up to MaxLoraDevices and MaxMsgParameters with three
        /// zero words each.
        /// </summary>
        private void WriteSlaveConfig(byte address, Rs485SlaveConfig config)
        {
            ushort[] regs;

            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.ASCII))
                {
                    for (int i = 0; i < Rs485SlaveConfig.MaxLoraDevices; i++)
                    {
                        if (i < config.LoraDevices.Count)
                        {
                            writer.Write(config.LoraDevices[i].RsAddress.HostToNetworkOrder());
                            writer.Write(config.LoraDevices[i].DeviceId.HostToNetworkOrder());
                        }
                        else
                        {
                            writer.Write((ushort)0);
                            writer.Write((ushort)0);
                            writer.Write((ushort)0);
                        }
                    }
                }
                regs = stream.ToArray().BytesToUShorts();
            }

            _channel.WriteMultipleRegisters(address, 1000, regs);

            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.ASCII))
                {
                    for (int i = 0; i < Rs485SlaveConfig.MaxMsgParameters; i++)
                    {
                        if (i < config.MessagesParams.Count)
                        {
                            var p = config.MessagesParams[i];
                            // The register address word carries flags: bit 13 marks Direct byte
                            // order and the Size goes into bits 14–15. For example, address 0x0010
                            // with Direct order and Size 2 gives 0x0010 | 0x2000 | 0x8000 =
                            // 0xA010. Size bits above these two are lost in the ushort cast.
                            var v = p.RegisterAddress;

                            if (p.Order == Rs485LoraMessageParam.LoraMessageParamBytesOrder.Direct)
                                v |= 0x2000;

                            v |= (ushort)((ushort)p.Size << 14);

                            writer.Write(v.HostToNetworkOrder());
                            writer.Write(p.OffsetBytesCnt.HostToNetworkOrder());
                            writer.Write(p.LoraMessageType.HostToNetworkOrder());
                        }
                        else
                        {
                            writer.Write((ushort)0);
                            writer.Write((ushort)0);
                            writer.Write((ushort)0);
                        }
                    }
                }
                regs = stream.ToArray().BytesToUShorts();
            }

            _channel.WriteMultipleRegisters(address, 1500, regs);
        }

        /// <summary>
        /// Writes the same five blocks that ReadGeneralInfo reads, at 2, 36, 49, 52 and 57, each
        /// packed in the reader's field order. Each port's detailed config is written before its
        /// mode register. Both ports use the same selector and data registers in WriteMasterConfig
        /// and WriteSlaveConfig; only the mode register, 147 or 148, differs.
        /// </summary>
        public void WriteGeneralInfo(DeviceSkzLoraBridge device)
        {
            ushort[] regs;

            var generalInfo = device.GeneralInfo;

            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.ASCII))
                {

                    writer.Write(generalInfo.GeneralIpAddress.GetAddressBytes());
                    writer.Write(generalInfo.GeneralTcpPort.HostToNetworkOrder());

                    writer.Write(generalInfo.ReserveIpAddress.GetAddressBytes());
                    writer.Write(generalInfo.ReserveTcpPort.HostToNetworkOrder());

                    // Fixed widths of 30, 10 and 10 bytes match the ReadAsciiString sizes, keeping
                    // the block at 62 bytes (31 registers).
                    writer.WriteAsciizString(generalInfo.GsmApn, 30, Encoding.ASCII);
                    writer.WriteAsciizString(generalInfo.GsmLogin, 10, Encoding.ASCII);
                    writer.WriteAsciizString(generalInfo.GsmPassword, 10, Encoding.ASCII);
                }

                regs = stream.ToArray().BytesToUShorts();
            }

            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 2, regs);

            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.ASCII))
                {
                    writer.Write(generalInfo.GpsLatHi);
                    // On a little-endian host, 0x00123456 gives bytes 56 34 12 00; reversed this
                    // is 00 12 34 56, and skipping one byte leaves 12 34 56, the three-byte form
                    // read back by BytesToUint.
                    writer.Write(BitConverter.GetBytes(generalInfo.GpsLatLow).Reverse().Skip(1).ToArray());
                    writer.Write(generalInfo.GpsLongHi);
                    writer.Write(BitConverter.GetBytes(generalInfo.GpsLongLow).Reverse().Skip(1).ToArray());
                }

                regs = stream.ToArray().BytesToUShorts();
            }

            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 36, regs);

            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.ASCII))
                {
                    writer.Write(generalInfo.BroadcastScanTimeSeconds.HostToNetworkOrder());
                    writer.Write(generalInfo.SendBroadcastIntervalSeconds.HostToNetworkOrder());
                }

                regs = stream.ToArray().BytesToUShorts();
            }

            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 49, regs);

            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.ASCII))
                {
                    writer.Write(generalInfo.TransmitPower.HostToNetworkOrder());
                    writer.Write(generalInfo.SpreadingFactor.HostToNetworkOrder());
                    writer.Write(generalInfo.CodingRate.HostToNetworkOrder());
                    writer.Write(generalInfo.Bandwidth.HostToNetworkOrder());
                }

                regs = stream.ToArray().BytesToUShorts();
            }

            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 52, regs);

            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.ASCII))
                {
                    // The four bytes of Id are reversed, so on a little-endian host they go out
                    // most significant first.
                    writer.Write(BitConverter.GetBytes(generalInfo.Id).Reverse().ToArray());
                }

                regs = stream.ToArray().BytesToUShorts();
            }

            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 57, regs);

            // The mode check comes before the type checks. A config that matches none of these
            // branches leaves register 147 unwritten.
            if (device.GeneralInfo.Rs485Config2.Mode == Rs485Modes.Disabled)
                _channel.WriteSingleRegister(device.DeviceInfo.Address, 147, 0);
            else if (device.GeneralInfo.Rs485Config2 is Rs485MasterConfig)
            {
                this.WriteMasterConfig(device.DeviceInfo.Address, device.GeneralInfo.Rs485Config2 as Rs485MasterConfig);
                _channel.WriteSingleRegister(device.DeviceInfo.Address, 147, 0x100);
            }
            else if (device.GeneralInfo.Rs485Config2 is Rs485SlaveConfig)
            {
                var cfg = device.GeneralInfo.Rs485Config2 as Rs485SlaveConfig;
                this.WriteSlaveConfig(device.DeviceInfo.Address, cfg);
                // The mode bits go into bits 8–9 and the slave address into the low byte; address
                // 5 gives 0x0205.
                _channel.WriteSingleRegister(device.DeviceInfo.Address, 147, (ushort)(0x200 | cfg.RsAddress));
            }

            // Same handling as port 2, using mode register 148.
            if (device.GeneralInfo.Rs485Config3.Mode == Rs485Modes.Disabled)
                _channel.WriteSingleRegister(device.DeviceInfo.Address, 148, 0);
            else if (device.GeneralInfo.Rs485Config3 is Rs485MasterConfig)
            {
                this.WriteMasterConfig(device.DeviceInfo.Address, device.GeneralInfo.Rs485Config3 as Rs485MasterConfig);
                _channel.WriteSingleRegister(device.DeviceInfo.Address, 148, 0x100);
            }
            else if (device.GeneralInfo.Rs485Config3 is Rs485SlaveConfig)
            {
                var cfg = device.GeneralInfo.Rs485Config3 as Rs485SlaveConfig;
                this.WriteSlaveConfig(device.DeviceInfo.Address, cfg);
                _channel.WriteSingleRegister(device.DeviceInfo.Address, 148, (ushort)(0x200 | cfg.RsAddress));
            }

            //записываем в регистр 300 число 23205
            this.WriteSaveConfig(device.DeviceInfo.Address);
        }

        /// <summary>
        /// StreamWriter creates the file or overwrites an existing one; the whole device model goes
        /// through XmlSerializer.
        /// </summary>
        public void SaveToFile(DeviceSkzLoraBridge device, string fileName)
        {
            //TextWriter для работы с текстовым файлом
            using (var fileStream = new StreamWriter(fileName))
            {
                //Создаем объект XmlSerializer, в который передаем тип класса нашего объекта
                var formatter = new XmlSerializer(typeof(DeviceSkzLoraBridge));
                //Вызываем метод Serialize для сериализации, которая записывает сериализованные данные в файл
                formatter.Serialize(fileStream, device);
            }
        }

        /// <summary>
        /// Reverses SaveToFile; XmlSerializer throws InvalidOperationException when the file does
        /// not hold a matching document.
        /// </summary>
        public DeviceSkzLoraBridge LoadFromFile(string fileName)
        {
            using (var fs = new StreamReader(fileName))
            {
                var formatter = new XmlSerializer(typeof(DeviceSkzLoraBridge));   //Создаем объект формат
                return (DeviceSkzLoraBridge)formatter.Deserialize(fs);
            }
        }

        /// <summary>
        /// Picks the cumulative month table for a year offset. Any year divisible by 4 counts as
        /// leap, except offset 0 (1999), which is always common.
        /// </summary>
        private static uint[] DaysInYear(uint year)
        {
            if ((((year + _biasYear) & 3) > 0) || (year == 0))
            {
                return _mos;
            }
            return _lmos;
        }

        /// <summary>
        /// Returns the leap days in the years before this one plus the days before month mon;
        /// callers add 365 per preceding year themselves. For offset 6 (2005): 2004/4 − 1998/4 =
        /// 501 − 499 = 2 leap days (2000 and 2004).
        /// </summary>
        private static uint Daysto32(uint year, uint mon)
        {
            uint days;

            /* leap year? */
            if ((((year + _biasYear) & 3) > 0) || (year == 0))
            {
                days = _mos[mon];
            }
            else
            {
                days = _lmos[mon];
            }

            /* How many leap days before year? */
            return ((year + _biasYear - 1) / 4 - (_biasYear - 1) / 4 + days);
        }

        /// <summary>
        /// Encodes the fields of t as written, regardless of its Kind. For 2000-03-01 00:00: year
        /// offset 1 is leap, so the days are 60 − 1 + 365 + 1 = 425, giving 36,720,000 seconds. For
        /// 1999-01-01 the subtraction wraps the uint, and adding the day brings it back to 0.
        /// </summary>
        private uint DateTimeGetSecs(DateTime t)
        {
            uint secs;

            /* number of days in this year */
            var mon = (uint)(t.Month - 1);
            var year = (uint)t.Year - _biasYear;

            secs = Daysto32(year, mon) - 1;
            secs += 365 * year;                 /* and from preceding years */
            secs += (uint)t.Day;

            return ((uint)(3600 * t.Hour + 60 * t.Minute + t.Second)
                + secs * (uint)(24 * 3600));
        }

        /// <summary>
        /// The four bytes arrive most significant first and are reversed for BitConverter, which
        /// assumes a little-endian host here.
        /// </summary>
        private static DateTime DateTimeGetFromReader(BinaryReader r)
        {
            return DateTimeGetFromSecs(BitConverter.ToUInt32(r.ReadBytes(4).Reverse().ToArray(), 0));
        }

        /// <summary>
        /// Inverse of DateTimeGetSecs: 36,720,000 gives day 425 and time 00:00:00. The estimate 425
        /// / 365 = 1 is lowered by the loop until the year's first day (365 here) is no later than
        /// daynum, leaving 60 days into 2000. The month scan then stops at March, whose start (60)
        /// is not above it, giving 2000-03-01.
        /// </summary>
        private static DateTime DateTimeGetFromSecs(uint secs)
        {
            uint i;
            var daynum = (uint)0;

            /* divide by 24 hours in a day */
            daynum += (secs / (24 * 3600));

            secs %= (24 * 3600);        /* partial day */

            /* divide by 3600 secs ph */
            var hour = secs / 3600;
            secs %= 3600;

            /* divide by 60 */
            var min = secs / 60;
            /* remainder is secs */
            var sec = secs % 60;

            /* year is daynum / 365 (will be off by num of leap years from bias) */
            var year = daynum / 365;

            /* number of days we are off from our bias biased estimate */
            while (daynum < (i = (Daysto32(year, 0) + 365 * year)))
            {
                // daynum / 365 can only overshoot, because leap days push later year starts
                // forward, so the loop only steps downward.
                year--;
            }
            daynum -= i;

            /* adjust back */
            var centyear = year + _biasYear;

            var daysinyear = DaysInYear(year);

            /* Find the month that it is in.
             * Stop when yearday falls between the month we are checking
             * and the month before.
             */
            var month = (uint)12;
            while (daynum < daysinyear[--month]) ;

            // daynum is zero-based within the month, so one is added; offset 0 of January gives
            // the 1st.
            var monthday = daynum - daysinyear[month] + 1;

            return new DateTime((int)centyear, (int)month + 1, (int)monthday,
                                (int)hour, (int)min, (int)sec);
        }
    }
}
