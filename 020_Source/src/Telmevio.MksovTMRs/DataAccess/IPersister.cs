/*
 * Moves device configuration and live readings between domain objects and a device reached through
 * an IModbusChannel, and saves or loads a whole Device as XML. Reads gather several register
 * blocks into one byte buffer and parse fields in a fixed order. Writes build the same byte
 * sequence and split it back into those blocks, so the read and write layouts must change
 * together. The start addresses of the configuration and clock registers depend on whether the
 * firmware version given to the constructor is below 1.5.0.0. ReadGeneralInfo also calls
 * ReadCurrentState, and WriteGeneralInfo resets the interpolation baselines after its writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.MksovTMRs.Configuration.Domain;
using Telmevio.MksovTMRs.Configuration.ViewModel;

namespace Telmevio.MksovTMRs.Configuration.DataAccess
{
    public interface IPersister
    {
        IModbusChannel Channel { get; }
        GeneralInfo ReadGeneralInfo(byte address, out CurrentState state);
        CurrentState ReadCurrentState(byte address);
        void WriteGeneralInfo(Device device);
        void WriteCurrentDateTime(Device device);
        IEnumerable<ArchiveItem> ReadArchive(byte address, uint startRecord, uint recordsCount, uint recordIndex);
        uint ReadArchiveRecordsCount(byte address);
        uint ReadArchiveLastWrited(byte address);
        void SaveToFile(Device device, string fileName);
        Device LoadFromFile(string fileName);
    }

    /// <summary>
    /// Holds only the channel and the firmware version, so one instance can serve any slave address
    /// passed to its methods.
    /// </summary>
    public class Persister : IPersister
    {
        private readonly IModbusChannel _channel;
        private readonly Version _swVersion;
        /// <summary>
        /// Firmware at or above this version uses the newer map, with configuration at 2, 83 and
        /// 159 and the clock at 153. Older firmware uses 3, 166 and 187, with the clock at 181.
        /// Block 300 is the same for both.
        /// </summary>
        private readonly Version _changeRegsVersion = Version.Parse("1.5.0.0");

        public Persister(IModbusChannel channel, Version swVersion)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
            _swVersion = swVersion;
        }

        public IModbusChannel Channel => _channel;

        /// <summary>
        /// Widths 50, 30 and 30 must match WriteSimSettings so every later field keeps its offset;
        /// together they fill 110 bytes, that is 55 registers per SIM.
        /// </summary>
        private void ReadSimSettings(BinaryReader r, SimSettings settings)
        {
            settings.Apn = r.ReadAsciiString(50);
            settings.Login = r.ReadAsciiString(30);
            settings.Password = r.ReadAsciiString(30);
        }

        /// <summary>
        /// Three 16-bit values, mode code first, in the order WriteAnalogSettings emits them.
        /// </summary>
        private void ReadAnalogSettings(BinaryReader r, AnalogChannelSettings settings)
        {
            settings.Mode = (AnalogChannelMode)r.ReadUInt16Rev();
            settings.InterpolationMin = r.ReadUInt16Rev();
            settings.InterpolationMax = r.ReadUInt16Rev();
        }

        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState state)
        {
            List<ushort> registers;
            // Both maps total 131 registers (42+70+10+9 or 97+15+10+9), exactly the 262 bytes
            // parsed below: 4 for address and GSM mode, 220 for two SIM blocks, 20 for ten
            // settings and 18 for three analog channels.
            if (_swVersion >= _changeRegsVersion)
            {
                registers = _channel.Read(address, 2, 42).ToList();
                registers.AddRange(_channel.Read(address, 83, 70));
                registers.AddRange(_channel.Read(address, 159, 10));
                registers.AddRange(_channel.Read(address, 300, 9));
            }
            else
            {
                registers = _channel.Read(address, 3, 97).ToList();
                registers.AddRange(_channel.Read(address, 166, 15));
                registers.AddRange(_channel.Read(address, 187, 10));
                registers.AddRange(_channel.Read(address, 300, 9));
            }
            // Blocks are concatenated before parsing because fields cross block edges; in the
            // newer map the first 42 registers (84 bytes) end inside Sim1Settings.
            var bytes = BitUtils.UShortsToBytes(registers.ToArray());

            var generalInfo = new GeneralInfo();
            using (var stream = new MemoryStream(bytes))
            using (var r = new BinaryReader(stream, Encoding.ASCII))
            {
                generalInfo.Rs485Address = r.ReadUInt16Rev();
                generalInfo.GsmMode = (GsmModes)r.ReadUInt16Rev();
                ReadSimSettings(r, generalInfo.Sim1Settings);
                ReadSimSettings(r, generalInfo.Sim2Settings);
                generalInfo.MaxClientMsgWaitTimeSec = r.ReadUInt16Rev();
                generalInfo.MaxClientConnectWaitTimeMin = r.ReadUInt16Rev();
                generalInfo.SimRetryCount = r.ReadUInt16Rev();
                generalInfo.ServerPort = r.ReadUInt16Rev();
                generalInfo.Rs485BaudRate = r.ReadUInt16Rev();
                generalInfo.Rs485DataBits = r.ReadUInt16Rev();
                generalInfo.Rs485Parity = r.ReadUInt16Rev();
                generalInfo.Rs485StopBits = r.ReadUInt16Rev();
                generalInfo.Rs485RetryCount = r.ReadUInt16Rev();
                generalInfo.Rs485WaitRespMs = r.ReadUInt16Rev();
                ReadAnalogSettings(r, generalInfo.Analog1);
                ReadAnalogSettings(r, generalInfo.Analog2);
                ReadAnalogSettings(r, generalInfo.Analog3);
            }
            // Ten coils from three ranges (0-2, 10-15, 30) are consumed in this exact order by the
            // running index i; WriteGeneralInfo writes them back to the same ranges.
            var coils = _channel.ReadCoils(address, 0, 3)
                .Concat(_channel.ReadCoils(address, 10, 6))
                .Concat(_channel.ReadCoils(address, 30, 1)).ToList();
            int i = 0;
            generalInfo.Sim1Settings.Use = coils[i++];
            generalInfo.Sim2Settings.Use = coils[i++];
            generalInfo.Rs485SendTimeoutError = coils[i++];
            generalInfo.Analog1.Use = coils[i++];
            // The Origin copy keeps the interpolation flag as read from the device;
            // WriteGeneralInfo sets it again after writing.
            generalInfo.Analog1.UseInterpolationOrigin = generalInfo.Analog1.UseInterpolation = coils[i++];
            generalInfo.Analog2.Use = coils[i++];
            generalInfo.Analog2.UseInterpolationOrigin = generalInfo.Analog2.UseInterpolation = coils[i++];
            generalInfo.Analog3.Use = coils[i++];
            generalInfo.Analog3.UseInterpolationOrigin = generalInfo.Analog3.UseInterpolation = coils[i++];
            generalInfo.Discrete1.Use = coils[i++];

            // Live state needs further requests after the configuration, so if one of them throws,
            // the method ends without returning generalInfo.
            state = ReadCurrentState(address);

            return generalInfo;
        }

        /// <summary>
        /// Fields of 22, 16 and 16 bytes, 54 per SIM; changing a width shifts every later field of
        /// CurrentState.
        /// </summary>
        private void ReadCurrentSimInfo(BinaryReader r, SimCurrentInfo info)
        {
            info.CCID = r.ReadAsciiString(22);
            info.OperatorName = r.ReadAsciiString(16);
            info.LastIpAddress = r.ReadAsciiString(16);
        }

        public CurrentState ReadCurrentState(byte address)
        {
            // The 86 input registers at 1 and the 6 at 200 give 184 bytes, exactly enough for
            // every field up to AnalogChannel3ValueInter. The six clock registers come last, from
            // the holding map chosen by firmware version, the same address WriteCurrentDateTime
            // writes.
            var registers = 
                _channel.ReadInputRegisters(address, 1, 86)
                    .Concat(_channel.ReadInputRegisters(address, 200, 6)).ToList();
            registers.AddRange(_swVersion < _changeRegsVersion ? _channel.Read(address, 181, 6) : _channel.Read(address, 153, 6));
            var bytes = BitUtils.UShortsToBytes(registers.ToArray());

            CurrentState state = new CurrentState();
            using (var stream = new MemoryStream(bytes))
            using (var r = new BinaryReader(stream, Encoding.ASCII))
            {
                state.GsmStatus = r.ReadUInt16Rev();
                state.LastGsmError = r.ReadUInt16Rev();
                state.GsmLvlPercentage = r.ReadUInt16Rev();
                state.CurrentSimNum = r.ReadUInt16Rev();
                ReadCurrentSimInfo(r, state.Sim1Info);
                ReadCurrentSimInfo(r, state.Sim2Info);
                state.ClientsConnectedCount = r.ReadUInt16Rev();
                // All three 16-byte address slots are consumed to keep later offsets fixed, but
                // only the first ClientsConnectedCount are kept: a count of 1 keeps slot 0, and a
                // count of 3 or more keeps all three.
                for (int i = 0; i < 3; i++)
                {
                    var addr = r.ReadAsciiString(16);
                    if (i < state.ClientsConnectedCount)
                    {
                        state.ClientsIpAddresses.Add(addr);
                    }
                }
                state.SecsFromLastGsmRequest = r.ReadUInt32Rev();
                state.PowerVoltage = r.ReadUInt16Rev();
                state.AnalogChannel1Value = r.ReadUInt16Rev();
                state.AnalogChannel1ValueInter = r.ReadUInt16Rev();
                state.AnalogChannel2Value = r.ReadUInt16Rev();
                state.AnalogChannel2ValueInter = r.ReadUInt16Rev();
                state.AnalogChannel3Value = r.ReadUInt16Rev();
                state.AnalogChannel3ValueInter = r.ReadUInt16Rev();
                // Clock registers are ordered hour, minute, second, day, month, then years since
                // 2000.
                var hours = r.ReadUInt16Rev();
                var minutes = r.ReadUInt16Rev();
                var seconds = r.ReadUInt16Rev();
                var days = r.ReadUInt16Rev();
                var months = r.ReadUInt16Rev();
                var years = r.ReadUInt16Rev();
                // If the registers do not form a valid date, for example month 0, the constructor
                // throws. The exception is swallowed and CurrentDateTime stays DateTime.MinValue.
                state.CurrentDateTime = DateTime.MinValue;
                try
                {
                    state.CurrentDateTime = new DateTime(years + 2000, months, days, hours, minutes, seconds);
                }
                catch
                {
                }
            }
            // Two single discrete-input reads at addresses 0 and 100; First takes the one value
            // each returns.
            state.IsDeviceOpened = _channel.ReadInputs(address, 0, 1).First();
            state.DiscreteChannel1Value = _channel.ReadInputs(address, 100, 1).First();

            return state;
        }

        public void WriteCurrentDateTime(Device device)
        {
            // Local time one second ahead is sent. Fields go out in the order ReadCurrentState
            // parses them, with the year as an offset, so 2024 is sent as 24.
            var dt = DateTime.Now.AddSeconds(1);
            byte[] bytes;
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.ASCII))
            {
                w.WriteUInt16(dt.Hour);
                w.WriteUInt16(dt.Minute); 
                w.WriteUInt16(dt.Second); 
                w.WriteUInt16(dt.Day);
                w.WriteUInt16(dt.Month);
                w.WriteUInt16(dt.Year - 2000);
                bytes = stream.ToArray();
            }
            var regs = BitUtils.BytesToUShorts(bytes);
            _channel.Write(device.DeviceInfo.Address, (ushort)(_swVersion < _changeRegsVersion ? 181 : 153), regs);
        }

        /// <summary>
        /// Uses the same widths as ReadSimSettings so the written layout matches the read layout.
        /// </summary>
        private void WriteSimSettings(BinaryWriter w, SimSettings settings)
        {
            w.WriteAsciizString(settings.Apn, 50);
            w.WriteAsciizString(settings.Login, 30);
            w.WriteAsciizString(settings.Password, 30);
        }

        private void WriteAnalogSettings(BinaryWriter w, AnalogChannelSettings settings)
        {
            w.WriteUInt16((ushort)settings.Mode);
            w.WriteUInt16(settings.InterpolationMin);
            w.WriteUInt16(settings.InterpolationMax);
        }

        public void WriteGeneralInfo(Device device)
        {
            var info = device.GeneralInfo;
            byte[] bytes;
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.ASCII))
            {
                // Fields are written in the same order ReadGeneralInfo reads them, producing the
                // 131 registers split below.
                w.WriteUInt16(info.Rs485Address);
                w.WriteUInt16((ushort)info.GsmMode);
                WriteSimSettings(w, info.Sim1Settings);
                WriteSimSettings(w, info.Sim2Settings);
                w.WriteUInt16(info.MaxClientMsgWaitTimeSec);
                w.WriteUInt16(info.MaxClientConnectWaitTimeMin);
                w.WriteUInt16(info.SimRetryCount);
                w.WriteUInt16(info.ServerPort);
                w.WriteUInt16(info.Rs485BaudRate);
                w.WriteUInt16(info.Rs485DataBits);
                w.WriteUInt16(info.Rs485Parity);
                w.WriteUInt16(info.Rs485StopBits);
                w.WriteUInt16(info.Rs485RetryCount);
                w.WriteUInt16(info.Rs485WaitRespMs);
                WriteAnalogSettings(w, info.Analog1);
                WriteAnalogSettings(w, info.Analog2);
                WriteAnalogSettings(w, info.Analog3);
                bytes = stream.ToArray();
            }
            var regs = BitUtils.BytesToUShorts(bytes);
            // The split mirrors the read blocks; the 9 registers left after the three blocks go to
            // 300 in both maps.
            if (_swVersion >= _changeRegsVersion)
            {
                _channel.Write(device.DeviceInfo.Address, 2, regs.Take(42).ToArray());
                regs = regs.Skip(42).ToArray();
                _channel.Write(device.DeviceInfo.Address, 83, regs.Take(70).ToArray());
                regs = regs.Skip(70).ToArray();
                _channel.Write(device.DeviceInfo.Address, 159, regs.Take(10).ToArray());
                regs = regs.Skip(10).ToArray();
            }
            else
            {
                _channel.Write(device.DeviceInfo.Address, 3, regs.Take(97).ToArray());
                regs = regs.Skip(97).ToArray();
                _channel.Write(device.DeviceInfo.Address, 166, regs.Take(15).ToArray());
                regs = regs.Skip(15).ToArray();
                _channel.Write(device.DeviceInfo.Address, 187, regs.Take(10).ToArray());
                regs = regs.Skip(10).ToArray();
            }
            _channel.Write(device.DeviceInfo.Address, 300, regs.ToArray());
            // Coils go to the same three ranges ReadGeneralInfo reads, in the same order.
            _channel.WriteMultipleCoils(device.DeviceInfo.Address, 0,
                new[] { info.Sim1Settings.Use, info.Sim2Settings.Use, info.Rs485SendTimeoutError });
            _channel.WriteMultipleCoils(device.DeviceInfo.Address, 10,
                new[] {
                    info.Analog1.Use, info.Analog1.UseInterpolation,
                    info.Analog2.Use, info.Analog2.UseInterpolation,
                    info.Analog3.Use, info.Analog3.UseInterpolation
                });
            _channel.WriteMultipleCoils(device.DeviceInfo.Address, 30,
                new[] {
                    info.Discrete1.Use
                });
            // Baselines are updated only after every write call above has returned, so a throwing
            // write leaves them at their earlier values.
            info.Analog1.UseInterpolationOrigin = info.Analog1.UseInterpolation;
            info.Analog2.UseInterpolationOrigin = info.Analog2.UseInterpolation;
            info.Analog3.UseInterpolationOrigin = info.Analog3.UseInterpolation;
        }

        // Архив: запрос 28 00 08 20 <первая запись> <количество>, записи по 28 байт
        public IEnumerable<ArchiveItem> ReadArchive(byte address, uint startRecord, uint recordsCount, uint recordIndex)
        {
            var result = new List<ArchiveItem>();
            var request = new List<byte>(new byte[] { 0x28, 0x00, 0x08, 0x20 });
            // The start record passes through NetworkToHostOrder before BitConverter turns it into
            // four bytes. Only the low byte of recordsCount is sent, so callers keep it within
            // 0-255.
            request.AddRange(BitConverter.GetBytes(startRecord.NetworkToHostOrder()));
            request.Add((byte)recordsCount);
            // The first four response bytes are dropped; the rest holds records back to back, each
            // ArchiveItem.ValuesCount long.
            var bytes = _channel.WriteReadOtherProtocol(address, request.ToArray(), 1000).Skip(4).ToArray();
            for (int i = 0; i < recordsCount; i++)
            {
                // Post-increment gives each record the current index and number before advancing:
                // startRecord 10, recordIndex 0 and three records give (0, 10), (1, 11) and (2,
                // 12). Null results are dropped, so the list can be shorter than recordsCount.
                var item = ArchiveReader.Read(bytes, i * ArchiveItem.ValuesCount, ArchiveItem.ValuesCount, recordIndex++, startRecord++);
                if (item != null)
                    result.Add(item);
            }
            return result;
        }

        // Число записей архива и номер последней: входные регистры 87-90, после текущего состояния (1-86)
        public uint ReadArchiveRecordsCount(byte address)
        {
            // Two registers become four bytes, read as a uint and then passed through
            // NetworkToHostOrder; ReadArchiveLastWrited does the same for registers 89-90.
            return BitConverter.ToUInt32(_channel.ReadInputRegisters(address, 87, 2).UShortsToBytes(), 0).NetworkToHostOrder();
        }

        public uint ReadArchiveLastWrited(byte address)
        {
            return BitConverter.ToUInt32(_channel.ReadInputRegisters(address, 89, 2).UShortsToBytes(), 0).NetworkToHostOrder();
        }

        // Конфигурация в XML файле
        public void SaveToFile(Device device, string fileName)
        {
            // StreamWriter creates or overwrites the file, and XmlSerializer writes the whole
            // Device graph.
            using (var sw = new StreamWriter(fileName))
            {
                var ser = new XmlSerializer(typeof(Device));
                ser.Serialize(sw, device);
            }
        }

        public Device LoadFromFile(string fileName)
        {
            // A missing file or malformed XML makes this throw; nothing is caught here.
            using (var stream = new StreamReader(fileName))
            {
                var ser = new XmlSerializer(typeof(Device));
                return ser.Deserialize(stream) as Device;
            }
        }
    }
}
