/*
 * Reads and writes the configuration and state of one device over a Modbus channel, addressing
 * each block by a fixed register offset and a per-call unit address. Reads fetch one or more
 * register ranges, concatenate them into a byte buffer and parse it in order with a BinaryReader.
 * 16-bit fields pass through NetworkToHostOrder on the way in and HostToNetworkOrder on the way
 * out. Writes build the same layouts and send each block as its own channel write. Key scanning
 * needs a call order: StartScanKey, then poll IsKeyScanned, with CancelKeyScanning to abort. The
 * file methods use XML serialization and never touch the channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano850Rs.Configuration.Domain;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano850Rs.Configuration.DataAccess
{
    /// <summary>
    /// Every public method except the file ones goes through the single channel given to the
    /// constructor. It holds no other state, so each call reads or writes the device afresh.
    /// </summary>
    public class Mitano850RsRs485Persister : IISTOK850RsRs485Persister
    {
        /// <summary>
        /// Start of the key table. Each key takes five registers, so the 125 registers read from
        /// here end at 305, which is SCAN_KEY_OFFSET.
        /// </summary>
        private const ushort KEY_OFFSET = 180;
        /// <summary>
        /// One flag word per key. The 25 registers read from here end at 340, which is PGM1_OFFSET.
        /// </summary>
        private const ushort KEY_FUNCTIONS_OFFSET = 315;
        /// <summary>
        /// Both output blocks have the same four-register layout. The output is chosen only by
        /// which of these two offsets is used.
        /// </summary>
        private const ushort PGM1_OFFSET = 340;
        private const ushort PGM2_OFFSET = 390;
        /// <summary>
        /// Not a register address. It is the shift count that puts a byte into the high half of a
        /// 16-bit word, as in the action byte of the output control word.
        /// </summary>
        private const int OFFSET = 8;
        /// <summary>
        /// One register used both as a command (key slot plus one) and as the status polled by
        /// IsKeyScanned.
        /// </summary>
        private const ushort SCAN_KEY_OFFSET = 305;
        /// <summary>
        /// Two registers that receive the 32-bit seconds count written by WriteConfigDateTime.
        /// </summary>
        private const ushort DATETIME_ORIGIN_OFFSET = 748;
        /// <summary>
        /// Eight registers from here make up the current-state block, so the general-info block
        /// starts at 11 + 8 = 19, GENERAL_INFO_OFFSET.
        /// </summary>
        private const ushort DATETIME_OFFSET = 11;
        /// <summary>
        /// Register 150 plus the eight sensor value words. The 42 bytes of per-sensor settings
        /// written by WriteSensorConfigurations start here.
        /// </summary>
        private const ushort SENSORS_CONFIGURATION_OFFSET = 158;
        /// <summary>
        /// Eight registers, one ZoneNumContactId per sensor.
        /// </summary>
        private const ushort DECODER_CONFIGURATION_OFFSET = 570;
        /// <summary>
        /// Four words: control options, supply control time, discharge voltage in tenths and
        /// discharge time.
        /// </summary>
        private const ushort GENERAL_INFO_OFFSET = 19;
        /// <summary>
        /// Six words holding the section and zone numbers for the supply presence, supply voltage
        /// and case opening checks.
        /// </summary>
        private const ushort GENERAL_INFO_OFFSET_2 = 602;

        private readonly IModbusChannel _channel;

        /// <summary>
        /// Rejects a null channel up front, so later methods can use _channel without checks.
        /// </summary>
        public Mitano850RsRs485Persister(IModbusChannel channel)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            _channel = channel;
        }

        public IModbusChannel Channel => _channel;

        /// <summary>
        /// Reads eight consecutive 16-bit words and converts each one from network order, one per
        /// sensor. The reader must be positioned at register 150's data.
        /// </summary>
        private static ushort[] ReadSensorValuesFromReader(BinaryReader r)
        {
            var result = new ushort[8];
            for (int i = 0; i < 8; i++)
            {
                result[i] = r.ReadUInt16().NetworkToHostOrder();
            }

            return result;
        }

        /// <summary>
        /// Calls action once per bit, least significant first, passing the bit index as the element
        /// index. For example, 0x05 reports true for indexes 0 and 2 and false for the other six.
        /// </summary>
        private static void ForEachBit(byte bits, Action<int, bool> action)
        {
            int mask = 1;
            for (int i = 0; i < 8; i++)
            {
                action.Invoke(i, (bits & mask) > 0);
                mask <<= 1;
            }
        }

        /// <summary>
        /// Inverse of ForEachBit: bit i is set when getBit(i) is true. For example, true only at
        /// indexes 1 and 3 gives 0x0A.
        /// </summary>
        private static byte GetBits(Func<int, bool> getBit)
        {
            byte result = 0;
            for (int i = 0; i < 8; i++)
            {
                result |= (byte)((getBit.Invoke(i) ? 1 : 0) << i);
            }

            return result;
        }

        /// <summary>
        /// Reads count single bytes in stream order and hands each one to func with its position.
        /// It is used for per-sensor byte arrays.
        /// </summary>
        private static void ReadBytes(BinaryReader reader, int count, Action<int, byte> func)
        {
            for (int i = 0; i < count; i++)
            {
                func.Invoke(i, reader.ReadByte());
            }
        }

        /// <summary>
        /// Writes count bytes produced by getByteFunc for indexes 0 to count-1. It is the
        /// write-side twin of ReadBytes.
        /// </summary>
        private static void WriteBytes(BinaryWriter writer, int count, Func<int, byte> getByteFunc)
        {
            for (int i = 0; i < count; i++)
            {
                writer.Write(getByteFunc.Invoke(i));
            }
        }

        /// <summary>
        /// Fills currentState as a side output and returns the general settings. Both come from one
        /// combined read, so the device is queried once for both.
        /// </summary>
        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState)
        {
            // Sixteen registers from 11 cover the 8 current-state words and the 8 words from
            // register 19. The six words from 602 are appended after them, so the parse below must
            // consume exactly 32 bytes before the section and zone fields.
            var data = _channel.Read(address, DATETIME_OFFSET, 16).Concat(_channel.Read(address, GENERAL_INFO_OFFSET_2, 6)).ToArray().UShortsToBytes();
            var result = new GeneralInfo();
            using (var ms = new MemoryStream(data))
            {
                using (var reader = new BinaryReader(ms, Encoding.ASCII))
                {
                    // Consumes the eight current-state registers, which leaves the reader at the
                    // data of register 19.
                    currentState = ReadCurrentStateFromReader(reader);
                    // The low bits of this word are the eight control flags. WriteGeneralInfo
                    // writes them with bit values 1 to 0x80, and those must stay in line with the
                    // ControlOptions values tested here for a round trip to keep each flag.
                    var controlOptions = (ControlOptions)(reader.ReadUInt16().NetworkToHostOrder());
                    result.IsSupplyVoltageControled = controlOptions.HasFlag(ControlOptions.SupplyVoltageControled);
                    result.IsSupplyPresenceControled = controlOptions.HasFlag(ControlOptions.SupplyPresenceControled);
                    result.IsCaseOpeningControled = controlOptions.HasFlag(ControlOptions.CaseOpeningControled);
                    result.IsSoundAlertWhenArmDisarm = controlOptions.HasFlag(ControlOptions.SoundAlertWhenArmDisarm);
                    result.IsSoundAlertWhenLowBattery = controlOptions.HasFlag(ControlOptions.SoundAlertLowBatteryLvl);
                    result.IsSoundAlertAlarm220V = controlOptions.HasFlag(ControlOptions.SoundAlertAlarm220V);
                    result.IsSoundAlertTamper = controlOptions.HasFlag(ControlOptions.SoundAlertTamper);
                    result.IsSoundAlertWhenNoConnection = controlOptions.HasFlag(ControlOptions.SoundAlertWhenNoConnection);
                    // The cast to byte keeps only the low eight bits of the word. For example, a
                    // raw 300 becomes 44.
                    result.SupplyControlTimeSeconds = (byte)reader.ReadUInt16().NetworkToHostOrder();
                    // Stored in tenths of a volt: a raw 125 gives 12.5f, and WriteGeneralInfo
                    // multiplies by 10 and rounds to store it back.
                    result.DischargeVoltage = reader.ReadUInt16().NetworkToHostOrder() / 10f;
                    result.DischargeTimeSeconds = (byte)reader.ReadUInt16().NetworkToHostOrder();
                    // These four words (registers 23 to 26) are skipped but still have to be
                    // consumed, so that the next field lines up with the first word read from
                    // register 602.
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                    reader.ReadBytes(2);
                    reader.ReadUInt16();
                    // The remaining six words are the block read from GENERAL_INFO_OFFSET_2, in
                    // the same order that WriteGeneralInfo writes them.
                    result.IsSupplyPresenceSectionNum = reader.ReadUInt16().NetworkToHostOrder();
                    result.IsSupplyPresenceZoneNum = reader.ReadUInt16().NetworkToHostOrder();
                    result.IsSupplyVoltageSectionNum = reader.ReadUInt16().NetworkToHostOrder();
                    result.IsSupplyVoltageZoneNum = reader.ReadUInt16().NetworkToHostOrder();
                    result.IsCaseOpeningSectionNum = reader.ReadUInt16().NetworkToHostOrder();
                    result.IsCaseOpeningZoneNum = reader.ReadUInt16().NetworkToHostOrder();
                }
            }

            return result;
        }

        /// <summary>
        /// Parses the eight-register block at DATETIME_OFFSET. It is shared by ReadCurrentState and
        /// ReadGeneralInfo, so both see the same layout.
        /// </summary>
        private static CurrentState ReadCurrentStateFromReader(BinaryReader reader)
        {
            var currentState = new CurrentState();
            // ReadDateTimeBcd gives a nullable value. A missing value aborts the whole read with
            // FormatException instead of producing a default time.
            var dateTime = reader.ReadDateTimeBcd(DateTimeKind.Local);
            if (dateTime == null)
            {
                throw new FormatException($"Не удалось прочитать дату и время (значение отсутствует).");
            }

            currentState.DateTime = dateTime.Value;
            // Three words between the date-time and the supply voltage are read only to advance
            // the reader.
            reader.ReadUInt16();
            reader.ReadUInt16();
            reader.ReadUInt16();
            // Tenths of a volt: a raw 231 becomes 23.1f.
            currentState.SupplyVoltage = reader.ReadUInt16().NetworkToHostOrder() / 10f;
            // Only the IsSupplyPresent and IsTamperOpen bits are used. Any other bits in the
            // status word are ignored.
            var statusOptions = (StatusOptions)(reader.ReadUInt16().NetworkToHostOrder());
            currentState.IsSupplyPresent = (statusOptions & StatusOptions.IsSupplyPresent) != 0;
            currentState.IsCaseOpen = (statusOptions & StatusOptions.IsTamperOpen) != 0;
            return currentState;
        }

        public CurrentState ReadCurrentState(byte address)
        {
            // Reads just the eight current-state registers, the first half of what ReadGeneralInfo
            // fetches.
            using (var ms = new MemoryStream(_channel.Read(address, DATETIME_OFFSET, 8).ToArray().UShortsToBytes()))
            {
                using (var reader = new BinaryReader(ms, Encoding.ASCII))
                {
                    return ReadCurrentStateFromReader(reader);
                }
            }
        }

        /// <summary>
        /// Collects every per-sensor setting from five separate register ranges into one
        /// SensorsGeneralInfo. The parse order below is fixed by the order in which the ranges are
        /// concatenated, not by their register addresses.
        /// </summary>
        public SensorsGeneralInfo ReadSensorConfigurations(byte address)
        {
            // The ranges total 48 registers (96 bytes): 29 from 150 (8 sensor words plus 42 bytes
            // of settings), 3 from 27, 8 from 570, 4 from 610 and 4 from 310. Reordering these
            // calls would shift every field after the change.
            var data = _channel.Read(address, 150, 29)
                .Concat(_channel.Read(address, 27, 3))
                .Concat(_channel.Read(address, DECODER_CONFIGURATION_OFFSET, 8))
                .Concat(_channel.Read(address, 610, 4))
                .Concat(_channel.Read(address, 310, 4))
                .ToArray().UShortsToBytes();
            var result = new SensorsGeneralInfo();
            using (var ms = new MemoryStream(data))
            {
                using (var reader = new BinaryReader(ms, Encoding.ASCII))
                {
                    // The first eight words are the same sensor values that ReadSensors returns.
                    var sensors = ReadSensorValuesFromReader(reader);
                    for (int i = 0; i < 8; i++)
                    {
                        result.SensorConfigurations[i].Value = sensors[i];
                    }

                    // Single-byte fields are read straight from the byte buffer. Within each
                    // register, their order depends on UShortsToBytes here and on BytesToUShorts
                    // in WriteSensorConfigurations, and those two conversions must mirror each
                    // other.
                    ForEachBit(reader.ReadByte(), (i, v) =>
                    {
                        result.SensorConfigurations[i].IsMonitored = v;
                    });
                    ForEachBit(reader.ReadByte(), (i, v) =>
                    {
                        result.SensorConfigurations[i].Monitor24Hours = v;
                    });
                    ReadBytes(reader, 8, (i, v) =>
                    {
                        // Any byte outside 1 to 7 is replaced with type 1. For example, a raw 0 or
                        // 9 reads back as 1, which WriteSensorConfigurations will then store.
                        result.SensorConfigurations[i].Type = (SensorType)(1 <= v && v <= 7 ? v : 1);
                    });
                    ForEachBit(reader.ReadByte(), (i, v) =>
                    {
                        result.SensorConfigurations[i].ControlOutputLamp1 = v;
                    });
                    ForEachBit(reader.ReadByte(), (i, v) =>
                    {
                        result.SensorConfigurations[i].ControlOutputLamp2 = v;
                    });
                    ForEachBit(reader.ReadByte(), (i, v) =>
                    {
                        result.SensorConfigurations[i].ControlOutputSiren = v;
                    });
                    ForEachBit(reader.ReadByte(), (i, v) =>
                    {
                        result.SensorConfigurations[i].FastArming = v;
                    });
                    ReadBytes(reader, 8, (i, v) =>
                    {
                        result.SensorConfigurations[i].DelaySiren = v;
                    });
                    ReadBytes(reader, 8, (i, v) =>
                    {
                        result.SensorConfigurations[i].DelayArming =  v;
                    });
                    ReadBytes(reader, 8, (i, v) =>
                    {
                        result.SensorConfigurations[i].DelayDisarming = v;
                    });
                    ForEachBit(reader.ReadByte(), (i, v) =>
                    {
                        result.SensorConfigurations[i].BuzzerDisabled = v;
                    });
                    ForEachBit(reader.ReadByte(), (i, v) =>
                    {
                        result.SensorConfigurations[i].MonitorLoopRecovery = v;
                    });
                    ForEachBit(reader.ReadByte(), (i, v) =>
                    {
                        result.SensorConfigurations[i].IsBlockEnable = v;
                    });
                    ForEachBit(reader.ReadByte(), (i, v) =>
                    {
                        result.SensorConfigurations[i].IsIndicationEnable = v;
                    });
                    // These three words come from register 27, the block WriteSensorConfigurations
                    // writes as alarm count, block time and unblock time.
                    result.SensorConfigurationAlarmCount = reader.ReadUInt16().NetworkToHostOrder();
                    result.SensorConfigurationBlockTime = reader.ReadUInt16().NetworkToHostOrder();
                    result.SensorConfigurationUnblockTime = reader.ReadUInt16().NetworkToHostOrder();
                    // Eight words from DECODER_CONFIGURATION_OFFSET, one per sensor in sensor
                    // order.
                    for (int i = 0; i < 8; i++)
                    {
                        result.SensorConfigurations[i].ZoneNumContactId = reader.ReadUInt16().NetworkToHostOrder();
                    }
                    // Eight bytes from register 610.
                    ReadBytes(reader, 8, (i, v) =>
                    {
                        result.SensorConfigurations[i].DelayRecoveryControl = (byte)v;
                    });
                    ReadBytes(reader, 8, (i, v) =>
                    {
                        // Bytes from register 310. Any value outside 1 to 17 falls back to 17, so
                        // a raw 0 reads as 17 while 5 stays 5.
                        result.SensorConfigurations[i].Razdel = (RazdelType)(1 <= v && v <= 17 ? v : 17);
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Reads only the eight sensor value words at register 150, which is a cheaper call than
        /// ReadSensorConfigurations.
        /// </summary>
        public ushort[] ReadSensors(byte address)
        {
            using (var ms = new MemoryStream(_channel.Read(address, 150, 8).ToArray().UShortsToBytes()))
            {
                using (var reader = new BinaryReader(ms, Encoding.ASCII))
                {
                    return ReadSensorValuesFromReader(reader);
                }
            }
        }

        /// <summary>
        /// Fills the caller's existing Key objects in place rather than returning new ones, so
        /// every element must be non-null.
        /// </summary>
        public void ReadKeys(byte address, Key[] keys)
        {
            if (keys == null)
            {
                throw new ArgumentNullException(nameof(keys));
            }

            // The array must match Key.Count exactly because the loops below index it from 0 to
            // Key.Count-1.
            if (keys.Length != Key.Count)
            {
                throw new ArgumentException("Кличестово элементов в массиве должно быть " + Key.Count + ".", nameof(keys));
            }

            // The 125 registers hold 25 five-register key records, and the 25 registers from
            // KEY_FUNCTIONS_OFFSET add one flag word per key. The records are parsed first, then
            // the flags.
            using (var ms = new MemoryStream(_channel.Read(address, KEY_OFFSET, 125).Concat(_channel.Read(address, KEY_FUNCTIONS_OFFSET, 25)).ToArray().UShortsToBytes()))
            {
                using (var reader = new BinaryReader(ms, Encoding.ASCII))
                {
                    // Each record takes 10 bytes: an 8-byte id and a 2-byte functions word.
                    for (int i = 0; i < Key.Count; i++)
                    {
                        ReadKeyFromReader(reader, keys[i]);
                    }
                    // Bits 0 to 7 of each flag word map to Razdel1 to Razdel8. For example, 0x05
                    // sets Razdel1 and Razdel3.
                    for (int i = 0; i < Key.Count; i++)
                    {
                        var flags = reader.ReadUInt16().NetworkToHostOrder();
                        keys[i].Razdel1 = (flags & 1) != 0;
                        keys[i].Razdel2 = (flags & 2) != 0;
                        keys[i].Razdel3 = (flags & 4) != 0;
                        keys[i].Razdel4 = (flags & 8) != 0;
                        keys[i].Razdel5 = (flags & 0x10) != 0;
                        keys[i].Razdel6 = (flags & 0x20) != 0;
                        keys[i].Razdel7 = (flags & 0x40) != 0;
                        keys[i].Razdel8 = (flags & 0x80) != 0;
                    }
                }
            }
        }

        /// <summary>
        /// keyIndex is not range-checked. The register is KEY_OFFSET + keyIndex * 5, so index 3
        /// reads registers 195 to 199.
        /// </summary>
        public Key ReadKey(byte address, int keyIndex)
        {
            using (var ms = new MemoryStream(_channel.Read(address, (ushort)(KEY_OFFSET + (keyIndex * 5)), 5).ToArray().UShortsToBytes()))
            {
                using (var reader = new BinaryReader(ms, Encoding.ASCII))
                {
                    var key = new Key();
                    ReadKeyFromReader(reader, key);
                    return key;
                }
            }
        }

        /// <summary>
        /// Archive records live in input registers, not holding registers, at 15 registers (30
        /// bytes) per record. The whole range is fetched in one read and then sliced.
        /// </summary>
        public IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount)
        {
            // The start register is recordIndex * 15. For example, record 4 with a count of 2
            // reads 30 registers starting at 60.
            var archiveData = _channel.ReadInputRegisters(address, (ushort)(recordIndex * 15), (ushort)(recordsCount * 15)).ToArray().UShortsToBytes();
            var records = new List<ArchiveItem>();
            for (int i = 0; i < recordsCount; i++)
            {
                // Each record gets its own 30-byte copy, so ArchiveReader sees only that record's
                // bytes.
                var recordBytes = new byte[30];
                Array.Copy(archiveData, 30 * i, recordBytes, 0, 30);
                // ArchiveReader receives the absolute record number. A null result is dropped, so
                // the returned list can be shorter than recordsCount.
                var record = ArchiveReader.Read(recordBytes, recordIndex + i);
                if (record != null)
                {
                    records.Add(record);
                }
            }

            return records;
        }

        /// <summary>
        /// Register 25 holds a count-like value, and the result is that value minus one.
        /// </summary>
        public int ReadLastRecordIndex(byte address)
        {
            using (var ms = new MemoryStream(_channel.Read(address, 25, 1).ToArray().UShortsToBytes()))
            {
                using (var reader = new BinaryReader(ms, Encoding.ASCII))
                {
                    // The subtraction happens in int and is then cast to ushort. A raw 10 gives 9,
                    // but a raw 0 wraps to 65535 instead of becoming -1.
                    return (ushort)(reader.ReadUInt16().NetworkToHostOrder() - 1);
                }
            }
        }

        /// <summary>
        /// first picks between the two output blocks. Both are four registers with the same layout,
        /// mirrored by WritePgmOut.
        /// </summary>
        public PgmOut ReadPgm(byte unitAddress, bool first)
        {
            var offset = (ushort)(first ? PGM1_OFFSET : PGM2_OFFSET);
            var data = _channel.Read(unitAddress, offset, 4).ToArray().UShortsToBytes();
            var result = new PgmOut();
            using (var ms = new MemoryStream(data))
            {
                using (var reader = new BinaryReader(ms, Encoding.ASCII))
                {
                    // Control word: bit 0 is Enabled, bit 1 is Value, and the high byte is the
                    // action. For example, 0x0203 gives Enabled, Value and action 2.
                    var coilValue = reader.ReadUInt16().NetworkToHostOrder();
                    result.Enabled = (coilValue & 1) > 0;
                    result.Value = (coilValue & 2) > 0;
                    result.Action = (PgmAction)(byte)((coilValue >> OFFSET) & 0xFF);
                    result.PeriodSeconds = reader.ReadUInt16().NetworkToHostOrder();
                    // Only the low eight bits of this word carry flags, in the same bit order that
                    // WritePgmOut uses.
                    var pgmOutFlags = reader.ReadUInt16().NetworkToHostOrder();
                    result.TamperOpened = (pgmOutFlags & 1) > 0;
                    result.Power220Failed = (pgmOutFlags & 2) > 0;
                    result.BatteryDischarged = (pgmOutFlags & 4) > 0;
                    result.CodeBruteforced = (pgmOutFlags & 8) > 0;
                    result.RrtArrival = (pgmOutFlags & 0x10) > 0;
                    result.ForcedDisarm = (pgmOutFlags & 0x20) > 0;
                    result.Armed = (pgmOutFlags & 0x40) > 0;
                    result.Disarmed = (pgmOutFlags & 0x80) > 0;
                    // The fourth word is read as two bytes, one zone bitmap each. ZoneBroken is
                    // the first byte in the buffer and ZoneAlert the second.
                    ForEachBit(reader.ReadByte(), (i, b) => { result.ZoneBroken[i] = b; });
                    ForEachBit(reader.ReadByte(), (i, b) => { result.ZoneAlert[i] = b; });
                }
            }

            return result;
        }

        /// <summary>
        /// Rewrites only the first word of the chosen output block. The period and event flags in
        /// the following registers are left as they are on the device.
        /// </summary>
        public void WritePgmValue(byte unitAddress, bool first, bool closed, bool enabled, PgmAction action)
        {
            var offset = (ushort)(first ? PGM1_OFFSET : PGM2_OFFSET);
            ushort value = 0;
            value |= (ushort)(enabled ? 1 : 0);
            value |= (ushort)((closed ? 1 : 0) << 1);
            // The action goes into the high byte. enabled with closed and action 3 gives 0x0001 |
            // 0x0002 | 0x0300 = 0x0303.
            value |= (ushort)(((byte)action) << OFFSET);
            _channel.Write(unitAddress, offset, new[] { value });
        }

        /// <summary>
        /// Parses one 10-byte key record and advances the reader by exactly that amount, which
        /// ReadKeys relies on to reach the next key.
        /// </summary>
        private static void ReadKeyFromReader(BinaryReader r, Key key)
        {
            var id = new byte[8];
            for (int j = 0; j < 8; j++)
            {
                id[j] = r.ReadByte();
            }

            // The id bytes are stored in the opposite order to Key.Id. WriteKeyToWriter reverses
            // them back before writing.
            Array.Reverse(id);
            key.Id = id;
            // Only the low byte of the functions word is kept. A value not defined in KeyFunctions
            // is replaced with NotUsed, so callers never see an unnamed function.
            key.Functions = (KeyFunctions)((byte)r.ReadUInt16().NetworkToHostOrder());
            if (!Enum.IsDefined(typeof(KeyFunctions), key.Functions))
            {
                key.Functions = KeyFunctions.NotUsed;
            }
        }

        /// <summary>
        /// Writes the slot number plus one, so that the zero written by CancelKeyScanning stays
        /// distinct from slot 0. For example, slot 0 writes 1.
        /// </summary>
        public void StartScanKey(byte address, int keyIndex)
        {
            _channel.Write(address, SCAN_KEY_OFFSET, new[] { (ushort)(keyIndex + 1) });
        }

        /// <summary>
        /// Poll this after StartScanKey. It returns true once the register reads 0 and false while
        /// the device is still waiting.
        /// </summary>
        public bool IsKeyScanned(byte address)
        {
            var value = _channel.Read(address, SCAN_KEY_OFFSET, 1)[0];
            // Values 129 to 153 mean the scanned key is already stored in another slot. The low
            // five bits give that slot: 129 gives 1, 153 gives 25.
            if (value >= 129 && value <= 153)
            {
                CancelKeyScanning(address);
                // Scanning is cancelled before throwing, so the device is not left waiting for a
                // key after the caller gets the exception.
                throw new InvalidOperationException($"Этот ключ уже записан в ячейку {value & 0x1F}.");
            }

            return value == 0;
        }

        /// <summary>
        /// Writes a single zero word to the scan register, which is the same value IsKeyScanned
        /// treats as finished.
        /// </summary>
        public void CancelKeyScanning(byte address)
        {
            _channel.Write(address, SCAN_KEY_OFFSET, new ushort[1]);
        }

        public void WriteConfigDateTime(byte address)
        {
            ushort[] data;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, Encoding.ASCII))
                {
                    // Seconds since 1970-01-01 counted from local time, truncated to a uint.
                    // BinaryWriter writes it as four little-endian bytes.
                    writer.Write((uint)DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                }

                // The four bytes become two words, and their order is then reversed before writing
                // to the two registers at DATETIME_ORIGIN_OFFSET.
                data = BitUtils.BytesToUShortsWithoutOrder(ms.ToArray()).Reverse().ToArray();
            }

            _channel.WriteMultipleRegisters(address, DATETIME_ORIGIN_OFFSET, data);
        }

        /// <summary>
        /// Sends the date and time as six BCD-encoded bytes, day first and the year as an offset
        /// from 2000, to the registers that ReadCurrentStateFromReader parses.
        /// </summary>
        public void WriteDateTime(byte address, DateTime dateTime)
        {
            var time = new[]
            {
                (byte) dateTime.Day,
                (byte) dateTime.Month,
                (byte) (dateTime.Year - 2000),
                (byte) dateTime.Hour,
                (byte) dateTime.Minute,
                (byte) dateTime.Second
            };
            // The six encoded bytes pack into three register words.
            var data = BitUtils.BytesToUShorts(BcdConverter.Encode(time));
            _channel.Write(address, DATETIME_OFFSET, data);
        }
        
        /// <summary>
        /// Writes the settings that ReadSensorConfigurations reads, in five separate writes to 158,
        /// 310, 27, 570 and 610. An exception from a later write leaves the earlier blocks already
        /// sent.
        /// </summary>
        public void WriteSensorConfigurations(byte address, SensorsGeneralInfo sensorConfigurations)
        {
            ushort[] data;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, Encoding.ASCII))
                {
                    // This byte layout must match the parse in ReadSensorConfigurations after the
                    // sensor values: two bitmaps, eight types, four bitmaps, three groups of eight
                    // delays and four bitmaps, 42 bytes in total.
                    writer.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].IsMonitored));
                    writer.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].Monitor24Hours));
                    WriteBytes(writer, 8, i => (byte)sensorConfigurations.SensorConfigurations[i].Type);
                    writer.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].ControlOutputLamp1));
                    writer.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].ControlOutputLamp2));
                    writer.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].ControlOutputSiren));
                    writer.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].FastArming));
                    WriteBytes(writer, 8, i => sensorConfigurations.SensorConfigurations[i].DelaySiren);
                    WriteBytes(writer, 8, i => sensorConfigurations.SensorConfigurations[i].DelayArming);
                    WriteBytes(writer, 8, i => sensorConfigurations.SensorConfigurations[i].DelayDisarming);
                    writer.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].BuzzerDisabled));
                    writer.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].MonitorLoopRecovery));
                    writer.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].IsBlockEnable));
                    writer.Write(GetBits(i => sensorConfigurations.SensorConfigurations[i].IsIndicationEnable));
                }

                data = ms.ToArray().BytesToUShorts();
            }

            // 42 bytes make 21 registers, starting right after the eight sensor value words at
            // 150.
            _channel.Write(address, SENSORS_CONFIGURATION_OFFSET, data);
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, Encoding.ASCII))
                {
                    // Eight bytes, one per sensor, stored at register 310 as four words.
                    WriteBytes(writer, 8, i => (byte)sensorConfigurations.SensorConfigurations[i].Razdel);
                    data = ms.ToArray().BytesToUShorts();
                }
            }

            // Register 310 is written directly. It is the block ReadSensorConfigurations reads
            // last.
            _channel.Write(address, 310, data);
            data = new[]
            {
                sensorConfigurations.SensorConfigurationAlarmCount, sensorConfigurations.SensorConfigurationBlockTime,
                sensorConfigurations.SensorConfigurationUnblockTime
            };
            // Three plain words written as register values, with no byte conversion, in the order
            // ReadSensorConfigurations reads them back.
            _channel.Write(address, 27, data);
            // One word per sensor, in sensor order.
            data = sensorConfigurations.SensorConfigurations.Select(s => s.ZoneNumContactId).ToArray();
            _channel.Write(address, DECODER_CONFIGURATION_OFFSET, data);
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, Encoding.ASCII))
                {
                    // Eight bytes, one per sensor, stored at register 610 as four words.
                    WriteBytes(writer, 8, i => sensorConfigurations.SensorConfigurations[i].DelayRecoveryControl);
                    data = ms.ToArray().BytesToUShorts();
                }
            }

            _channel.Write(address, 610, data);
        }

        /// <summary>
        /// Mirrors ReadKeys: all key records go to KEY_OFFSET first, then one flag word per key
        /// goes to KEY_FUNCTIONS_OFFSET.
        /// </summary>
        public void WriteKeys(byte address, Key[] keys)
        {
            ushort[] data;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, Encoding.ASCII))
                {
                    for (int i = 0; i < Key.Count; i++)
                    {
                        WriteKeyToWriter(keys[i], writer);
                    }
                }

                data = ms.ToArray().BytesToUShorts();
            }

            // With 10 bytes per key this is five registers per key, matching the stride used by
            // ReadKey and WriteKey.
            _channel.Write(address, KEY_OFFSET, data);

            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, Encoding.ASCII))
                {
                    ushort flags = 0;
                    for (int i = 0; i < Key.Count; i++)
                    {
                        // Reset for each key so one key's bits don't carry over into the next.
                        flags = 0;
                        if (keys[i].Razdel1)
                        {
                            flags |= 1;
                        }

                        if (keys[i].Razdel2)
                        {
                            flags |= 2;
                        }

                        if (keys[i].Razdel3)
                        {
                            flags |= 4;
                        }

                        if (keys[i].Razdel4)
                        {
                            flags |= 8;
                        }

                        if (keys[i].Razdel5)
                        {
                            flags |= 0x10;
                        }

                        if (keys[i].Razdel6)
                        {
                            flags |= 0x20;
                        }

                        if (keys[i].Razdel7)
                        {
                            flags |= 0x40;
                        }

                        if (keys[i].Razdel8)
                        {
                            flags |= 0x80;
                        }

                        // Bits 0 to 7 hold Razdel1 to Razdel8, the same mapping ReadKeys decodes.
                        writer.Write(flags.HostToNetworkOrder());
                    }
                }

                data = ms.ToArray().BytesToUShorts();
            }

            _channel.Write(address, KEY_FUNCTIONS_OFFSET, data);
        }

        /// <summary>
        /// Writes one five-register key record at KEY_OFFSET + index * 5. The key's flag word at
        /// KEY_FUNCTIONS_OFFSET is not written.
        /// </summary>
        public void WriteKey(byte address, int index, Key key)
        {
            ushort[] data;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, Encoding.ASCII))
                {
                    WriteKeyToWriter(key, writer);
                }

                data = ms.ToArray().BytesToUShorts();
            }

            _channel.Write(address, (ushort)(KEY_OFFSET + (index * 5)), data);
        }
        
        /// <summary>
        /// Writes the whole four-register block that ReadPgm parses. WritePgmValue, by contrast,
        /// changes only the first word.
        /// </summary>
        public void WritePgmOut(byte unitAddress, bool first, PgmOut pgmOut)
        {
            var offset = (ushort)(first ? PGM1_OFFSET : PGM2_OFFSET);
            ushort[] data;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, Encoding.ASCII))
                {
                    // Same control word as WritePgmValue: bit 0 enabled, bit 1 value, high byte
                    // action.
                    ushort coil = 0;
                    coil |= (ushort)(pgmOut.Enabled ? 1 : 0);
                    coil |= (ushort)((pgmOut.Value ? 1 : 0) << 1);
                    coil |= (ushort)(((byte)pgmOut.Action) << OFFSET);
                    writer.Write(coil.HostToNetworkOrder());
                    // The period word goes straight into the second register.
                    writer.Write(pgmOut.PeriodSeconds.HostToNetworkOrder());
                    ushort flags = 0;
                    flags |= (ushort)(pgmOut.TamperOpened ? 1 : 0);
                    flags |= (ushort)((pgmOut.Power220Failed ? 1 : 0) << 1);
                    flags |= (ushort)((pgmOut.BatteryDischarged ? 1 : 0) << 2);
                    flags |= (ushort)((pgmOut.CodeBruteforced ? 1 : 0) << 3);
                    flags |= (ushort)((pgmOut.RrtArrival ? 1 : 0) << 4);
                    flags |= (ushort)((pgmOut.ForcedDisarm ? 1 : 0) << 5);
                    flags |= (ushort)((pgmOut.Armed ? 1 : 0) << 6);
                    flags |= (ushort)((pgmOut.Disarmed ? 1 : 0) << 7);
                    writer.Write(flags.HostToNetworkOrder());
                    // ZoneBroken goes in the high byte and ZoneAlert in the low byte, which
                    // ReadPgm reads back as two separate bytes.
                    ushort zoneFlags = (ushort)(GetBits(i => pgmOut.ZoneBroken[i]) << OFFSET);
                    zoneFlags |= GetBits(i => pgmOut.ZoneAlert[i]);
                    writer.Write(zoneFlags.HostToNetworkOrder());
                }

                data = ms.ToArray().BytesToUShorts();
            }

            _channel.Write(unitAddress, offset, data);
        }
        
        /// <summary>
        /// Produces the 10-byte record that ReadKeyFromReader parses: the id in reversed order,
        /// then the functions value in one word.
        /// </summary>
        private static void WriteKeyToWriter(Key key, BinaryWriter writer)
        {
            // Reverses a clone, so the caller's Key.Id array is left unchanged.
            var id = (byte[])key.Id.Clone();
            Array.Reverse(id);
            writer.Write(id);
            // Only the low byte of Functions is kept, widened to a word.
            writer.Write(((ushort)(byte)key.Functions).HostToNetworkOrder());
        }
        
        /// <summary>
        /// Register 2 takes 1 to enable and 0 to disable.
        /// </summary>
        public void SetProgrammingMode(byte address, bool enabled)
        {
            _channel.Write(address, 2, new[] { (ushort)(enabled ? 1 : 0) });
        }

        /// <summary>
        /// Writes the device address first when it changes. It then writes the four general words
        /// at 19 and the six section and zone words at 602 to whatever address is current after
        /// that step.
        /// </summary>
        public void WriteGeneralInfo(DeviceMITANO850Rs device)
        {
            ushort[] data;
            // The change request goes to the old address. DeviceInfo.Address is updated afterwards
            // so the writes below reach the device at its new address.
            if (device.NewAddress != device.DeviceInfo.Address)
            {
                data = new ushort[] { device.NewAddress };
                _channel.Write(device.DeviceInfo.Address, 3, data);
                device.DeviceInfo.Address = device.NewAddress;
            }

            // Packs the eight flags into bits 0 to 7. For example, supply voltage control plus the
            // tamper sound gives 1 | 0x40 = 0x41.
            var controlOptionsValue = (ushort)((
                (device.GeneralInfo.IsSupplyVoltageControled ? 1 : 0) |
                (device.GeneralInfo.IsSupplyPresenceControled ? 2 : 0) |
                (device.GeneralInfo.IsCaseOpeningControled ? 4 : 0) |
                (device.GeneralInfo.IsSoundAlertWhenArmDisarm ? 8 : 0) |
                (device.GeneralInfo.IsSoundAlertWhenLowBattery ? 0x10 : 0) |
                (device.GeneralInfo.IsSoundAlertAlarm220V ? 0x20 : 0) |
                (device.GeneralInfo.IsSoundAlertTamper ? 0x40 : 0) |
                (device.GeneralInfo.IsSoundAlertWhenNoConnection ? 0x80 : 0)));
            // Voltage goes back to tenths with rounding, so 12.5f becomes 125. This reverses the
            // division in ReadGeneralInfo.
            data = new[]
            {
                controlOptionsValue,
                device.GeneralInfo.SupplyControlTimeSeconds,
                (ushort)Math.Round(device.GeneralInfo.DischargeVoltage * 10),
                device.GeneralInfo.DischargeTimeSeconds,
            };
            // These four words are the general-info fields ReadGeneralInfo reads right after the
            // current-state block.
            _channel.Write(device.DeviceInfo.Address, GENERAL_INFO_OFFSET, data);
            data = new[]
            {
                device.GeneralInfo.IsSupplyPresenceSectionNum,
                device.GeneralInfo.IsSupplyPresenceZoneNum,
                device.GeneralInfo.IsSupplyVoltageSectionNum,
                device.GeneralInfo.IsSupplyVoltageZoneNum,
                device.GeneralInfo.IsCaseOpeningSectionNum,
                device.GeneralInfo.IsCaseOpeningZoneNum,
            };
            // Six words in the same order ReadGeneralInfo reads them from this offset.
            _channel.Write(device.DeviceInfo.Address, GENERAL_INFO_OFFSET_2, data);
        }

        /// <summary>
        /// Serializes the whole device object to XML. StreamWriter replaces any existing file at
        /// fileName.
        /// </summary>
        public void SaveToFile(DeviceMITANO850Rs device, string fileName)
        {
            using (var file = new StreamWriter(fileName))
            {
                var serializer = new XmlSerializer(typeof(DeviceMITANO850Rs));
                serializer.Serialize(file, device);
            }
        }

        /// <summary>
        /// Rebuilds the device object from the XML written by SaveToFile. A missing file makes
        /// StreamReader throw before any parsing starts.
        /// </summary>
        public DeviceMITANO850Rs LoadFromFile(string fileName)
        {
            using (var file = new StreamReader(fileName))
            {
                var serializer = new XmlSerializer(typeof(DeviceMITANO850Rs));
                return (DeviceMITANO850Rs)serializer.Deserialize(file);
            }
        }
    }
}
