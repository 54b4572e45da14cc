/*
 * Converts a device's settings, current state, keys, archive records and programmable outputs to
 * and from numbered registers accessed through an IRemoteChannel, and saves or loads a whole
 * DeviceMITANO850Rs as XML. Most read methods fetch one or more register ranges, join them with
 * BitUtils.UShortsToBytes into one byte array and parse it in sequence with a BinaryReader, so the
 * order of the ranges must match the order of the reads. Most write methods build bytes or words
 * the same way and write them back at the same start registers the matching read uses. The only
 * shared state is the channel given to the constructor, and key scanning runs as StartScanKey,
 * then polling IsKeyScanned, then CancelKeyScanning, all on register 305.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano850Rs.Configuration.Domain;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano850Rs.Configuration.DataAccess
{
    /// <summary>
    /// Every public method takes the unit address of the target device as its first argument and
    /// performs its own channel calls, so the instance holds no per-device state between calls.
    /// </summary>
    public class Mitano850RsTcpRemotePersister : IISTOK850RsTcpRemotePersister
    {
        /// <summary>
        /// Set once in the constructor and used by every device operation; the property below
        /// exposes the same instance.
        /// </summary>
        private readonly IRemoteChannel _channel;

        /// <summary>
        /// Fails at construction with ArgumentNullException when no channel is given, so later
        /// methods can use _channel without checking it.
        /// </summary>
        public Mitano850RsTcpRemotePersister(IRemoteChannel channel)
        {
            _channel = channel ?? throw new ArgumentNullException("channel");
        }

        public IRemoteChannel Channel
        {
            get
            {
                return _channel;
            }
        }

        /// <summary>
        /// Consumes 16 bytes, the eight sensor registers, converting each word with
        /// NetworkToHostOrder; ReadSensorConfigurations and ReadSensors both start their byte array
        /// with these registers at 150.
        /// </summary>
        static ushort[] ReadSensorValuesFromReader(BinaryReader r)
        {
            var values = new ushort[8];
            for (int i = 0; i < 8; i++)
            {
                values[i] = BitUtils.NetworkToHostOrder(r.ReadUInt16());
            }
            return values;
        }

        /// <summary>
        /// Calls the action once per bit from bit 0 upward, so bit i of the byte describes sensor
        /// or zone i; for example 0x05 reports true for indexes 0 and 2 and false for the other
        /// six.
        /// </summary>
        static void ForEachBit(byte bits, Action<int, bool> action)
        {
            int mask = 1;
            for (int i = 0; i < 8; i++)
            {
                action(i, (bits & mask) > 0);
                mask <<= 1;
            }
        }

        /// <summary>
        /// Inverse of ForEachBit: index i sets bit i, so true at indexes 0 and 2 and false
        /// elsewhere gives 0x05.
        /// </summary>
        static byte GetBits(Func<int, bool> getBit)
        {
            byte bits = 0;
            for (int i = 0; i < 8; i++)
            {
                bits |= (byte)((getBit(i) ? 1 : 0) << i);
            }
            return bits;
        }

        /// <summary>
        /// Reads exactly count single bytes and hands each to the callback together with its
        /// position, used for settings stored as one byte per sensor.
        /// </summary>
        static void ReadBytes(BinaryReader reader, int count, Action<int, byte> func)
        {
            for (int i = 0; i < count; i++)
            {
                func(i, reader.ReadByte());
            }
        }

        /// <summary>
        /// Writes exactly count bytes from the callback in index order, the byte-per-sensor
        /// counterpart of ReadBytes.
        /// </summary>
        static void WriteBytes(BinaryWriter writer, int count, Func<int, byte> getByteFunc)
        {
            for (int i = 0; i < count; i++)
            {
                writer.Write(getByteFunc(i));
            }
        }

        /// <summary>
        /// Fetches registers 11–13, 17–22 and 602–607; the first five words feed
        /// ReadCurrentStateFromReader, words 19–22 carry the control options and supply timing, and
        /// 602–607 hold the six section and zone numbers, the same registers WriteGeneralInfo
        /// writes.
        /// </summary>
        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState)
        {
            var readRegisters = _channel.Read(address, 11, 3).ToList();
            readRegisters.AddRange(_channel.Read(address, 17, 6));
            readRegisters.AddRange(_channel.Read(address, 602, 6));
            byte[] bytes = BitUtils.UShortsToBytes(readRegisters.ToArray());
            var result = new GeneralInfo();
            using (var stream = new MemoryStream(bytes))
            using (var r = new BinaryReader(stream, Encoding.ASCII))
            {
                // Must come first because the byte array starts with the date-time and status
                // registers; this call leaves the reader at register 19.
                currentState = ReadCurrentStateFromReader(r);

                // Decoded through the ControlOptions enum, while WriteGeneralInfo builds the same
                // word from literal bit values 0x0001 to 0x0080, so the enum members and those
                // literals must agree.
                var options = (ControlOptions) BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.IsSupplyVoltageControled = options.HasFlag(ControlOptions.SupplyVoltageControled);
                result.IsSupplyPresenceControled = options.HasFlag(ControlOptions.SupplyPresenceControled);
                result.IsCaseOpeningControled = options.HasFlag(ControlOptions.CaseOpeningControled);
                result.IsSoundAlertWhenArmDisarm = options.HasFlag(ControlOptions.SoundAlertWhenArmDisarm);
                result.IsSoundAlertWhenLowBattery = options.HasFlag(ControlOptions.SoundAlertLowBatteryLvl);
                result.IsSoundAlertAlarm220V = options.HasFlag(ControlOptions.SoundAlertAlarm220V);
                result.IsSoundAlertTamper = options.HasFlag(ControlOptions.SoundAlertTamper);
                result.IsSoundAlertWhenNoConnection = options.HasFlag(ControlOptions.SoundAlertWhenNoConnection);
                // Only the low byte of the register survives the byte cast, so a register value of
                // 300 would become 44.
                result.SupplyControlTimeSeconds = (byte)BitUtils.NetworkToHostOrder(r.ReadUInt16());
                // The register holds tenths of a volt: a raw 115 gives 11.5, and WriteGeneralInfo
                // multiplies by 10 and rounds to store it back.
                result.DischargeVoltage = (float)BitUtils.NetworkToHostOrder(r.ReadUInt16()) / 10;
                result.DischargeTimeSeconds = (byte)BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.IsSupplyPresenceSectionNum = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.IsSupplyPresenceZoneNum = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.IsSupplyVoltageSectionNum = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.IsSupplyVoltageZoneNum = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.IsCaseOpeningSectionNum = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.IsCaseOpeningZoneNum = BitUtils.NetworkToHostOrder(r.ReadUInt16());
            }
            return result;
        }

        /// <summary>
        /// Reads the BCD date-time from the start of the data, followed by the supply voltage in
        /// tenths of a volt and the status word; it throws FormatException when no date-time can be
        /// read, so callers get no partial state.
        /// </summary>
        static CurrentState ReadCurrentStateFromReader(BinaryReader reader)
        {
            var result = new CurrentState();
            DateTime? readDateTime = reader.ReadDateTimeBcd(DateTimeKind.Local);
            if (readDateTime == null)
            {
                throw new FormatException("Не удалось прочитать дату и время (значение отсутствует).");
            }
            result.DateTime = readDateTime.Value;
            result.SupplyVoltage = (float)BitUtils.NetworkToHostOrder(reader.ReadUInt16()) / 10;
            var statusOptions = (StatusOptions)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            result.IsSupplyPresent = (statusOptions & StatusOptions.IsSupplyPresent) != 0;
            result.IsCaseOpen = (statusOptions & StatusOptions.IsTamperOpen) != 0;
            return result;
        }

        /// <summary>
        /// Reads registers 11–13 and 17–18 only, skipping 14–16, which is exactly the data
        /// ReadCurrentStateFromReader consumes.
        /// </summary>
        public CurrentState ReadCurrentState(byte address)
        {
            var readRegisters = _channel.Read(address, 11, 3).ToList();
            readRegisters.AddRange(_channel.Read(address, 17, 2));
            byte[] bytes = BitUtils.UShortsToBytes(readRegisters.ToArray());
            using (var stream = new MemoryStream(bytes))
            using (var r = new BinaryReader(stream, Encoding.ASCII))
            {
                return ReadCurrentStateFromReader(r);
            }
        }

        /// <summary>
        /// Joins five ranges in the order parsed below: 150–178 for the sensor values and packed
        /// per-sensor settings, 27–29 for the alarm and blocking counters, 570–577 for the
        /// per-sensor zone numbers, 610–613 for recovery delays and 310–313 for razdel values.
        /// </summary>
        public SensorsGeneralInfo ReadSensorConfigurations(byte address)
        {
            byte[] b = BitUtils.UShortsToBytes(
                _channel.Read(address, 150, 29)
                .Concat(_channel.Read(address, 27, 3))
                .Concat(_channel.Read(address, 570, 8))
                .Concat(_channel.Read(address, 610, 4))
                .Concat(_channel.Read(address, 310, 4))
                .ToArray());
            var result = new SensorsGeneralInfo();
            using (var stream = new MemoryStream(b))
            using (var r = new BinaryReader(stream, Encoding.ASCII))
            {
                // The first 8 registers hold the sensor values; from register 158 on, the packed
                // setting bytes follow in the same order WriteSensorConfigurations writes them.
                var values = ReadSensorValuesFromReader(r);
                for (int i = 0; i < 8; i++)
                {
                    result.SensorConfigurations[i].Value = values[i];
                }
                ForEachBit(r.ReadByte(),
                    (i, v) => { result.SensorConfigurations[i].IsMonitored = v; });
                ForEachBit(r.ReadByte(),
                    (i, v) => { result.SensorConfigurations[i].Monitor24Hours = v; });
                // Types outside 1–7 are replaced by 1, so a stored 0 or 9 is read back as
                // SensorType 1 rather than an undefined enum value.
                ReadBytes(r, 8,
                    (i, v) => { result.SensorConfigurations[i].Type = (SensorType)(1 <= v && v <= 7 ? v : 1); });
                ForEachBit(r.ReadByte(),
                    (i, v) => { result.SensorConfigurations[i].ControlOutputLamp1 = v; });
                ForEachBit(r.ReadByte(),
                    (i, v) => { result.SensorConfigurations[i].ControlOutputLamp2 = v; });
                ForEachBit(r.ReadByte(),
                    (i, v) => { result.SensorConfigurations[i].ControlOutputSiren = v; });
                ForEachBit(r.ReadByte(),
                    (i, v) => { result.SensorConfigurations[i].FastArming = v; });
                ReadBytes(r, 8,
                    (i, v) => { result.SensorConfigurations[i].DelaySiren = v; });
                ReadBytes(r, 8,
                    (i, v) => { result.SensorConfigurations[i].DelayArming = v; });
                ReadBytes(r, 8,
                    (i, v) => { result.SensorConfigurations[i].DelayDisarming = v; });
                ForEachBit(r.ReadByte(),
                    (i, v) => { result.SensorConfigurations[i].BuzzerDisabled = v; });
                ForEachBit(r.ReadByte(),
                    (i, v) => { result.SensorConfigurations[i].MonitorLoopRecovery = v; });
                ForEachBit(r.ReadByte(),
                    (i, v) => { result.SensorConfigurations[i].IsBlockEnable = v; });
                ForEachBit(r.ReadByte(),
                    (i, v) => { result.SensorConfigurations[i].IsIndicationEnable = v; });
                // These three words come from registers 27–29, which follow the 29-register block
                // in the joined array.
                result.SensorConfigurationAlarmCount = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.SensorConfigurationBlockTime = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.SensorConfigurationUnblockTime = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                // One word per sensor from registers 570–577, each byte-swapped with
                // NetworkToHostOrder.
                for (int i = 0; i < 8; i++)
                {
                    result.SensorConfigurations[i].ZoneNumContactId = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                }
                ReadBytes(r, 8,
                    (i, v) => { result.SensorConfigurations[i].DelayRecoveryControl = v; });
                // Razdel values outside 1–17 become 17, so a stored 0 reads back as RazdelType 17.
                ReadBytes(r, 8,
                    (i, v) => { result.SensorConfigurations[i].Razdel = (RazdelType)(1 <= v && v <= 17 ? v : 17); });
            }
            return result;
        }

        /// <summary>
        /// Reads only the eight value registers 150–157, a smaller request than
        /// ReadSensorConfigurations for refreshing the values alone.
        /// </summary>
        public ushort[] ReadSensors(byte address)
        {
            byte[] b = BitUtils.UShortsToBytes(_channel.Read(address, 150, 8).ToArray());
            using (var stream = new MemoryStream(b))
            using (var r = new BinaryReader(stream, Encoding.ASCII))
            {
                return ReadSensorValuesFromReader(r);
            }
        }

        /// <summary>
        /// Fills the caller's existing Key objects in place; the array must be non-null and exactly
        /// Key.Count long, otherwise an exception is thrown before any channel call.
        /// </summary>
        public void ReadKeys(byte address, Key[] keys)
        {
            if (keys == null)
            {
                throw new ArgumentNullException("keys");
            }
            if (keys.Length != Key.Count)
            {
                throw new ArgumentException(String.Format("Кличестово элементов в массиве должно быть {0}.",
                    Key.Count), "keys");
            }

            // Registers 180–304 hold 25 records of five registers each (8 serial bytes plus a
            // 2-byte function word), and 315–339 hold one razdel flag word per key, so these fixed
            // counts assume Key.Count is 25.
            byte[] b = BitUtils.UShortsToBytes(
                _channel.Read(address, 180, 125)
                .Concat(_channel.Read(address, 315, 25))
                .ToArray());
            using (var stream = new MemoryStream(b))
            using (var r = new BinaryReader(stream, Encoding.ASCII))
            {
                for (int i = 0; i < Key.Count; i++)
                {
                    ReadKeyFromReader(r, keys[i]);
                }
                // The second loop starts after all key records, reading the flag words from
                // register 315 in key order; bits 0–7 map to Razdel1–Razdel8.
                for (int i = 0; i < Key.Count; i++)
                {
                    ushort razdels = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                    keys[i].Razdel1 = (razdels & 0x0001) != 0;
                    keys[i].Razdel2 = (razdels & 0x0002) != 0;
                    keys[i].Razdel3 = (razdels & 0x0004) != 0;
                    keys[i].Razdel4 = (razdels & 0x0008) != 0;
                    keys[i].Razdel5 = (razdels & 0x0010) != 0;
                    keys[i].Razdel6 = (razdels & 0x0020) != 0;
                    keys[i].Razdel7 = (razdels & 0x0040) != 0;
                    keys[i].Razdel8 = (razdels & 0x0080) != 0;
                }
            }
        }

        /// <summary>
        /// Each key takes five registers, so the record starts at 180 + keyIndex * 5: index 2 reads
        /// registers 190–194.
        /// </summary>
        public Key ReadKey(byte address, int keyIndex)
        {
            byte[] b = BitUtils.UShortsToBytes(_channel.ReadForced(address, (ushort)(180 + keyIndex * 5), 5).ToArray());
            using (var stream = new MemoryStream(b))
            using (var r = new BinaryReader(stream, Encoding.ASCII))
            {
                var key = new Key();
                ReadKeyFromReader(r, key);
                return key;
            }
        }

        /// <summary>
        /// Each archive record is 15 input registers, 30 bytes; recordIndex 4 with recordsCount 2
        /// reads registers 60–89 and parses bytes 0–29 and 30–59 as records 4 and 5.
        /// </summary>
        public IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount)
        {
            byte[] bytes = BitUtils.UShortsToBytes(
                _channel.ReadInputRegisters(address, (ushort)(recordIndex * 15), (ushort)(recordsCount * 15)).ToArray());
            var list = new List<ArchiveItem>();
            for (int i = 0; i < recordsCount; i++)
            {
                var arr = new byte[30];
                Array.Copy(bytes, 30 * i, arr, 0, 30);
                // The absolute record number is passed along; records for which ArchiveReader
                // returns null are left out, so the list can be shorter than recordsCount.
                ArchiveItem item = ArchiveReader.Read(arr, recordIndex + i);
                if (item != null)
                {
                    list.Add(item);
                }
            }
            return list;
        }

        /// <summary>
        /// Register 25 is read with a forced read and reduced by one; the subtraction is wrapped to
        /// ushort, so a stored 0 returns 65535 rather than -1.
        /// </summary>
        public int ReadLastRecordIndex(byte address)
        {
            byte[] b = BitUtils.UShortsToBytes(_channel.ReadForced(address, 25, 1).ToArray());
            using (var stream = new MemoryStream(b))
            using (var r = new BinaryReader(stream, Encoding.ASCII))
            {
                return (ushort)(BitUtils.NetworkToHostOrder(r.ReadUInt16()) - 1);
            }
        }

        /// <summary>
        /// The first output uses registers 340–343 and the second 390–393; WritePgmOut writes the
        /// same four-register layout back.
        /// </summary>
        public PgmOut ReadPgm(byte unitAddress, bool first)
        {
            ushort startAddress = (ushort)(first ? 340 : 390);
            byte[] b = BitUtils.UShortsToBytes(_channel.Read(unitAddress, startAddress, 4).ToArray());
            var result = new PgmOut();
            using (var stream = new MemoryStream(b))
            using (var r = new BinaryReader(stream, Encoding.ASCII))
            {
                // Bit 0 is the enabled flag, bit 1 the output value, and the high byte the action
                // code, the layout WritePgmValue and WritePgmOut build.
                var flags0 = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.Enabled = (flags0 & 0x0001) > 0;
                result.Value = (flags0 & 0x0002) > 0;
                result.Action = (PgmAction)((flags0 >> 8) & 0xff);
                result.PeriodSeconds = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                var flags1 = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.TamperOpened = (flags1 & 0x0001) > 0;
                result.Power220Failed = (flags1 & 0x0002) > 0;
                result.BatteryDischarged = (flags1 & 0x0004) > 0;
                result.CodeBruteforced = (flags1 & 0x0008) > 0;
                result.RrtArrival = (flags1 & 0x0010) > 0;
                result.ForcedDisarm = (flags1 & 0x0020) > 0;
                result.Armed = (flags1 & 0x0040) > 0;
                result.Disarmed = (flags1 & 0x0080) > 0;
                // The broken-zone byte comes first and the alert byte second; WritePgmOut places
                // the broken mask in the high byte before converting to network order so that it
                // lands first.
                byte zB1 = r.ReadByte();
                byte zA1 = r.ReadByte();
                ForEachBit(zB1, (i, b1) => { result.ZoneBroken[i] = b1; });
                ForEachBit(zA1, (i, b1) => { result.ZoneAlert[i] = b1; });
            }
            return result;
        }

        /// <summary>
        /// Writes only the first register of the output, the flags word with enabled in bit 0,
        /// closed in bit 1 and the action in the high byte, leaving period, event flags and zone
        /// masks unchanged on the device.
        /// </summary>
        public void WritePgmValue(byte unitAddress, bool first, bool closed, bool enabled, PgmAction action)
        {
            ushort address = (ushort)(first ? 340 : 390);
            ushort flags0 = 0;
            flags0 |= (ushort)((enabled ? 1 : 0) << 0);
            flags0 |= (ushort)((closed ? 1 : 0) << 1);
            flags0 |= (ushort)(((byte)action) << 8);
            _channel.Write(unitAddress, address, flags0);
        }

        /// <summary>
        /// The serial is stored on the device in reverse byte order, so reversing restores Key.Id;
        /// WriteKeyToWriter reverses a copy before writing.
        /// </summary>
        static void ReadKeyFromReader(BinaryReader r, Key key)
        {
            var serial = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                serial[i] = r.ReadByte();
            }
            Array.Reverse(serial);
            key.Id = serial;
            // Only the low byte of the function word is kept, and any value not defined in
            // KeyFunctions becomes NotUsed, so unknown device codes never reach the caller.
            key.Functions = (KeyFunctions)(byte)BitUtils.NetworkToHostOrder(r.ReadUInt16());
            if (!Enum.IsDefined(typeof(KeyFunctions), key.Functions))
            {
                key.Functions = KeyFunctions.NotUsed;
            }
        }

        /// <summary>
        /// Slots are written 1-based, so keyIndex 0 writes 1; writing 0 to the same register is how
        /// CancelKeyScanning stops the scan.
        /// </summary>
        public void StartScanKey(byte address, int keyIndex)
        {
            _channel.WriteForced(address, (ushort)305, (ushort)(keyIndex + 1));
        }

        /// <summary>
        /// Register 305 reads 0 once the key has been scanned, and any other value outside 129–153
        /// means scanning is still in progress.
        /// </summary>
        public bool IsKeyScanned(byte address)
        {
            ushort readValue = _channel.ReadForced(address, 305, 1)[0];
            // Values 129–153 report a duplicate key; the low five bits give the slot it already
            // occupies, so 133 reports slot 5, and scanning is cancelled before the exception is
            // thrown.
            if ((129 <= readValue) && (readValue <= 153))
            {
                CancelKeyScanning(address);
                throw new InvalidOperationException(String.Format("Этот ключ уже записан в ячейку {0}.", readValue & 0x1F));
            }
            return readValue == 0;
        }

        public void CancelKeyScanning(byte address)
        {
            _channel.WriteForced(address, (ushort)305, (ushort)0);
        }

        /// <summary>
        /// Writes seconds since 1970-01-01 counted from the local clock as a 4-byte value; Reverse
        /// swaps the order of the two words before they go to register 748.
        /// </summary>
        public void WriteConfigDateTime(byte address)
        {
            ushort[] values;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                var timeInSeconds = (uint)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
                writer.Write(timeInSeconds);
                values = BitUtils.BytesToUShortsWithoutOrder(stream.ToArray()).Reverse().ToArray();
            }
            _channel.WriteMultipleRegisters(address, 748, values);
        }

        /// <summary>
        /// Encodes day, month, two-digit year, hour, minute and second as BCD, so 2024 is sent as
        /// 24; these are the registers from 11 that ReadCurrentStateFromReader reads back.
        /// </summary>
        public void WriteDateTime(byte address, DateTime dateTime)
        {
            ushort[] values = BitUtils.BytesToUShorts(BcdConverter.Encode(new[] {
                (byte)dateTime.Day, (byte)dateTime.Month, (byte)(dateTime.Year - 2000), (byte)dateTime.Hour, (byte)dateTime.Minute, (byte)dateTime.Second }));
            _channel.WriteForced(address, (ushort)11, values);
        }

        /// <summary>
        /// Writes the same ranges ReadSensorConfigurations reads, except the value registers
        /// 150–157, which are only read in this class.
        /// </summary>
        public void WriteSensorConfigurations(byte address, SensorsGeneralInfo sensorConfigurations)
        {
            ushort[] values;
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.ASCII))
            {
                // This block starts at register 158 and must keep the byte order that
                // ReadSensorConfigurations parses after the eight sensor values: two flag bytes,
                // eight types, four flag bytes, three groups of eight delays, then four flag
                // bytes.
                w.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].IsMonitored));
                w.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].Monitor24Hours));
                WriteBytes(w, 8, i => (byte)sensorConfigurations.SensorConfigurations[i].Type);
                w.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].ControlOutputLamp1));
                w.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].ControlOutputLamp2));
                w.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].ControlOutputSiren));
                w.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].FastArming));
                WriteBytes(w, 8, i => sensorConfigurations.SensorConfigurations[i].DelaySiren);
                WriteBytes(w, 8, i => sensorConfigurations.SensorConfigurations[i].DelayArming);
                WriteBytes(w, 8, i => sensorConfigurations.SensorConfigurations[i].DelayDisarming);
                w.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].BuzzerDisabled));
                w.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].MonitorLoopRecovery));
                w.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].IsBlockEnable));
                w.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].IsIndicationEnable));
                values = BitUtils.BytesToUShorts(stream.ToArray());
            }
            _channel.Write(address, 158, values);
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.ASCII))
            {
                // Razdel bytes go to 310–313, eight bytes packed into four registers.
                WriteBytes(w, 8, i => (byte)sensorConfigurations.SensorConfigurations[i].Razdel);
                values = BitUtils.BytesToUShorts(stream.ToArray());
            }
            _channel.Write(address, 310, values);
            // Alarm count, block time and unblock time are written as plain words to registers
            // 27–29.
            values = new ushort[]
            {
                sensorConfigurations.SensorConfigurationAlarmCount,
                sensorConfigurations.SensorConfigurationBlockTime,
                sensorConfigurations.SensorConfigurationUnblockTime
            };
            _channel.Write(address, 27, values);
            // One zone number per sensor for registers 570–577, taken in sensor order.
            values = sensorConfigurations.SensorConfigurations.Select(s => s.ZoneNumContactId).ToArray();
            _channel.Write(address, 570, values);
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.ASCII))
            {
                WriteBytes(w, 8, i => sensorConfigurations.SensorConfigurations[i].DelayRecoveryControl);
                values = BitUtils.BytesToUShorts(stream.ToArray());
            }
            _channel.Write(address, 610, values);
        }

        /// <summary>
        /// Writes the key records to 180 and the razdel flag words to 315, the same two ranges
        /// ReadKeys reads; keys must hold Key.Count non-null entries, each with an Id.
        /// </summary>
        public void WriteKeys(byte address, Key[] keys)
        {
            ushort[] values;
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.ASCII))
            {
                for (int i = 0; i < Key.Count; i++)
                {
                    WriteKeyToWriter(keys[i], w);
                }
                values = BitUtils.BytesToUShorts(stream.ToArray());
            }
            _channel.Write(address, 180, values);
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.ASCII))
            {
                // Each key gets its own flag word with Razdel1–Razdel8 in bits 0–7, cleared at the
                // start of every iteration so no bits carry over from the previous key.
                ushort flags = 0;
                for (int i = 0; i < Key.Count; i++)
                {
                    flags = 0;
                    if (keys[i].Razdel1)
                    {
                        flags |= 0x0001;
                    }
                    if (keys[i].Razdel2)
                    {
                        flags |= 0x0002;
                    }
                    if (keys[i].Razdel3)
                    {
                        flags |= 0x0004;
                    }
                    if (keys[i].Razdel4)
                    {
                        flags |= 0x0008;
                    }
                    if (keys[i].Razdel5)
                    {
                        flags |= 0x0010;
                    }
                    if (keys[i].Razdel6)
                    {
                        flags |= 0x0020;
                    }
                    if (keys[i].Razdel7)
                    {
                        flags |= 0x0040;
                    }
                    if (keys[i].Razdel8)
                    {
                        flags |= 0x0080;
                    }
                    w.Write(BitUtils.HostToNetworkOrder(flags));
                }
                values = BitUtils.BytesToUShorts(stream.ToArray());
            }
            _channel.Write(address, 315, values);
        }

        /// <summary>
        /// Writes a single five-register record at 180 + index * 5, the same place ReadKey reads
        /// from.
        /// </summary>
        public void WriteKey(byte address, int index, Key key)
        {
            ushort[] values;
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.ASCII))
            {
                WriteKeyToWriter(key, w);
                values = BitUtils.BytesToUShorts(stream.ToArray());
            }
            _channel.Write(address, (ushort)(180 + index * 5), values);
        }

        /// <summary>
        /// Builds the four registers ReadPgm parses: flags word, period in seconds, event flags in
        /// bits 0–7, then the zone masks with broken zones in the high byte and alert zones in the
        /// low byte.
        /// </summary>
        public void WritePgmOut(byte unitAddress, bool first, PgmOut pgmOut)
        {
            ushort startAddress = (ushort)(first ? 340 : 390);
            ushort[] values;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.ASCII))
            {
                ushort flags0 = 0;
                flags0 |= (ushort)((pgmOut.Enabled ? 1 : 0) << 0);
                flags0 |= (ushort)((pgmOut.Value ? 1 : 0) << 1);
                flags0 |= (ushort)(((byte)pgmOut.Action) << 8);
                writer.Write(BitUtils.HostToNetworkOrder(flags0));
                writer.Write(BitUtils.HostToNetworkOrder(pgmOut.PeriodSeconds));
                ushort flags1 = 0;
                flags1 |= (ushort)((pgmOut.TamperOpened ? 1 : 0) << 0);
                flags1 |= (ushort)((pgmOut.Power220Failed ? 1 : 0) << 1);
                flags1 |= (ushort)((pgmOut.BatteryDischarged ? 1 : 0) << 2);
                flags1 |= (ushort)((pgmOut.CodeBruteforced ? 1 : 0) << 3);
                flags1 |= (ushort)((pgmOut.RrtArrival ? 1 : 0) << 4);
                flags1 |= (ushort)((pgmOut.ForcedDisarm ? 1 : 0) << 5);
                flags1 |= (ushort)((pgmOut.Armed ? 1 : 0) << 6);
                flags1 |= (ushort)((pgmOut.Disarmed ? 1 : 0) << 7);
                writer.Write(BitUtils.HostToNetworkOrder(flags1));
                ushort zones = (ushort)(GetBits(i => pgmOut.ZoneBroken[i]) << 8);
                zones |= GetBits(i => pgmOut.ZoneAlert[i]);
                writer.Write(BitUtils.HostToNetworkOrder(zones));
                values = BitUtils.BytesToUShorts(stream.ToArray());
            }
            _channel.Write(unitAddress, startAddress, values);
        }

        /// <summary>
        /// Clones the Id before reversing so the caller's Key.Id keeps its order; the function code
        /// follows as a network-order word.
        /// </summary>
        static void WriteKeyToWriter(Key key, BinaryWriter writer)
        {
            var serial = (byte[])key.Id.Clone();
            Array.Reverse(serial);
            writer.Write(serial);
            writer.Write(BitUtils.HostToNetworkOrder((ushort)key.Functions));
        }

        /// <summary>
        /// Register 2 is set to 1 to enable programming mode and 0 to disable it.
        /// </summary>
        public void SetProgrammingMode(byte address, bool enabled)
        {
            _channel.Write(address, 2, (ushort)(enabled ? 1 : 0));
        }

        /// <summary>
        /// If the address is changing, it is written to register 3 first and DeviceInfo.Address is
        /// updated, so the following writes go to the device under its new address.
        /// </summary>
        public void WriteGeneralInfo(DeviceMITANO850Rs device)
        {
            ushort[] values;

            if (device.NewAddress != device.DeviceInfo.Address)
            {
                values = new ushort[] { device.NewAddress };
                _channel.Write(device.DeviceInfo.Address, 3, values);
                device.DeviceInfo.Address = device.NewAddress;
            }

            // Bits 0x0001 to 0x0080 pack the same eight settings ReadGeneralInfo decodes, in the
            // same order.
            ushort controlOptions = (ushort)(
                (device.GeneralInfo.IsSupplyVoltageControled ? 0x0001 : 0)
                | (device.GeneralInfo.IsSupplyPresenceControled ? 0x0002 : 0)
                | (device.GeneralInfo.IsCaseOpeningControled ? 0x0004 : 0)
                | (device.GeneralInfo.IsSoundAlertWhenArmDisarm ? 0x0008 : 0)
                | (device.GeneralInfo.IsSoundAlertWhenLowBattery ? 0x0010 : 0)
                | (device.GeneralInfo.IsSoundAlertAlarm220V ? 0x0020 : 0)
                | (device.GeneralInfo.IsSoundAlertTamper ? 0x0040 : 0)
                | (device.GeneralInfo.IsSoundAlertWhenNoConnection ? 0x0080 : 0)
            );
            // Goes to registers 19–22; the discharge voltage is sent in tenths, so 11.5 becomes
            // 115.
            values = new ushort[]
            {
                controlOptions,
                device.GeneralInfo.SupplyControlTimeSeconds,
                (ushort)Math.Round(device.GeneralInfo.DischargeVoltage * 10.0f),
                device.GeneralInfo.DischargeTimeSeconds,
            };
            _channel.Write(device.DeviceInfo.Address, 19, values);
            values = new ushort[]
            {
                device.GeneralInfo.IsSupplyPresenceSectionNum,
                device.GeneralInfo.IsSupplyPresenceZoneNum,
                device.GeneralInfo.IsSupplyVoltageSectionNum,
                device.GeneralInfo.IsSupplyVoltageZoneNum,
                device.GeneralInfo.IsCaseOpeningSectionNum,
                device.GeneralInfo.IsCaseOpeningZoneNum,
            };
            _channel.Write(device.DeviceInfo.Address, 602, values);
        }

        /// <summary>
        /// Serializes the whole device object as XML; StreamWriter creates the file or overwrites
        /// an existing one.
        /// </summary>
        public void SaveToFile(DeviceMITANO850Rs device, string fileName)
        {
            using (var stream = new StreamWriter(fileName))
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMITANO850Rs));
                serializer.Serialize(stream, device);
            }
        }

        /// <summary>
        /// Deserializes a file written by SaveToFile and casts the result to DeviceMITANO850Rs.
        /// </summary>
        public DeviceMITANO850Rs LoadFromFile(string fileName)
        {
            using (var stream = new StreamReader(fileName))
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMITANO850Rs));
                object obj = serializer.Deserialize(stream);
                return (DeviceMITANO850Rs)obj;
            }
        }
    }
}
