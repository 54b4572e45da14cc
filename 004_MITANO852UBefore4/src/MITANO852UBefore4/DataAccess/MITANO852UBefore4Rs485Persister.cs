/*
 * Translates between a device's 16-bit register map and domain objects (GeneralInfo, CurrentState,
 * connection, sensor, key and PGM settings), using the single IModbusChannel given to the
 * constructor for every read and write. Each read fetches a block of registers, flattens it to
 * bytes with BitUtils.UShortsToBytes and walks it with a BinaryReader in a fixed field order. Each
 * write builds the same layout with a BinaryWriter, regroups it into registers and writes it at
 * the same start register. Multi-byte numbers are swapped between network and host order on every
 * pass, while strings, single bytes and IP bytes are copied as they are. Apart from the channel,
 * the only shared state is the MAC address pushed into StaticMemory, and the whole device can also
 * be saved to or loaded from XML files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano852U4.Configuration.Domain;

namespace Telmevio.Mitano852U4.Configuration.DataAccess
{
    /// <summary>
    /// Holds no state beyond the channel, and every method takes the device address as a parameter,
    /// so one instance can address several units on the same channel.
    /// </summary>
    public class MITANO852UBefore4Rs485Persister : IISTOK852UBefore4Rs485Persister
    {
        /// <summary>
        /// Transport used by every read and write; it is set once in the constructor and is never
        /// null afterwards.
        /// </summary>
        private readonly IModbusChannel _channel;

        /// <summary>
        /// Rejects a null channel up front, so later register calls cannot fail with a null
        /// reference.
        /// </summary>
        public MITANO852UBefore4Rs485Persister(IModbusChannel channel)
        {
            if (null == channel)
                throw new ArgumentNullException("channel");
            _channel = channel;
        }

        public IModbusChannel Channel
        {
            get { return _channel; }
        }

        /// <summary>
        /// Reads eight consecutive big-endian words as loop values and rejects any value above
        /// 1023. A returned array therefore always holds eight values in 0..1023, and the reader
        /// has advanced by 16 bytes.
        /// </summary>
        private static ushort[] ReadSensorValuesFromReader(BinaryReader r)
        {
            var sensors = new ushort[8];
            for (int i = 0; i < 8; i++)
            {
                // BinaryReader reads little-endian, so each word is swapped back to host order
                // before the range check.
                sensors[i] = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                if (1023 < sensors[i])
                    throw new FormatException(string.Format("Неверное значение АЦП шлейфа {0}.", i + 1));
            }
            return sensors;
        }

        /// <summary>
        /// Calls action once per bit, from least to most significant, with the bit index and
        /// whether that bit is set. For 0x05, indices 0 and 2 get true and the other six get false.
        /// This spreads one mask byte across eight per-loop flags.
        /// </summary>
        private static void ForEachBit(byte bits, Action<int, bool> action)
        {
            int b = 1;
            for (int i = 0; i < 8; i++)
            {
                action(i, 0 < (bits & b));
                b <<= 1;
            }
        }

        /// <summary>
        /// Inverse of ForEachBit: asks getBit for indices 0..7 and sets bit i when it returns true,
        /// so flags true for items 0 and 2 give 0x05.
        /// </summary>
        private static byte GetBits(Func<int, bool> getBit)
        {
            byte bits = 0;
            for (int i = 0; i < 8; i++) bits |= (byte)((getBit(i) ? 1 : 0) << i);
            return bits;
        }

        /// <summary>
        /// Reads count single bytes in order and hands each one to func with its index; used for
        /// per-loop byte arrays such as types and delays.
        /// </summary>
        private static void ReadBytes(BinaryReader reader, int count, Action<int, byte> func)
        {
            for (int i = 0; i < count; i++) func(i, reader.ReadByte());
        }

        /// <summary>
        /// Writes count bytes produced by getByteFunc for indices 0..count-1; it is the write-side
        /// twin of ReadBytes.
        /// </summary>
        private static void WriteBytes(BinaryWriter writer, int count, Func<int, byte> getByteFunc)
        {
            for (int i = 0; i < count; i++) writer.Write(getByteFunc(i));
        }

        /// <summary>
        /// Reads 26 registers starting at register 4 (52 bytes, registers 4..29) and decodes them
        /// in register order. The embedded current-state block is parsed along the way and returned
        /// through currentState, so one bus read fills both results.
        /// </summary>
        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState)
        {
            var data = BitUtils.UShortsToBytes(_channel.Read(address, 4, 26).ToList().ToArray());
            var result = new GeneralInfo();
            using (var ms = new MemoryStream(data))
            {
                var encoding = Encoding.ASCII;
                using (var reader = new BinaryReader(ms, encoding))
                {
                    // Registers 4-5 and 6-7 hold Id and Password as 32-bit big-endian values;
                    // WriteGeneralInfo stores them as the high word followed by the low word.
                    result.Id = BitUtils.NetworkToHostOrder(reader.ReadUInt32());
                    result.Password = BitUtils.NetworkToHostOrder(reader.ReadUInt32());
                    // Skips registers 8-9, which are not decoded here.
                    reader.ReadBytes(4);
                    result.Number = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    // Registers 11..18 are the same block ReadCurrentState fetches on its own, so
                    // this call consumes exactly those 16 bytes and leaves the reader at register
                    // 19.
                    currentState = ReadCurrentStateFromReader(reader);

                    // Register 19. WriteGeneralInfo builds it from the literal masks 0x01, 0x02,
                    // 0x04, 0x08, 0x40 and 0x80, so these flags only round-trip while the
                    // ControlOptions members carry the same bits.
                    var controlOptions = (ControlOptions)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.IsSupplyVoltageControled = controlOptions.HasFlag(ControlOptions.SupplyVoltageControled);
                    result.IsSupplyPresenceControled = controlOptions.HasFlag(ControlOptions.SupplyPresenceControled);
                    result.IsCaseOpeningControled = controlOptions.HasFlag(ControlOptions.CaseOpeningControled);
                    result.IsSoundAlertWhenArmDisarm = controlOptions.HasFlag(ControlOptions.SoundAlertWhenArmDisarm);
                    result.IsSoundAlertTamper = controlOptions.HasFlag(ControlOptions.SoundAlertTamper);
                    result.IsSoundAlertWhenNoConnection = controlOptions.HasFlag(ControlOptions.SoundAlertWhenNoConnection);
                    // Registers 20 and 22 are narrowed to byte, so a value above 255 keeps only
                    // its low 8 bits.
                    result.SupplyControlTimeSeconds = (byte)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    // Voltage is stored in tenths, so a register value of 126 becomes 12.6;
                    // WriteGeneralInfo multiplies by 10 and rounds for the reverse direction.
                    result.DischargeVoltage = (float)BitUtils.NetworkToHostOrder(reader.ReadUInt16()) / 10;
                    result.DischargeTimeSeconds = (byte)BitUtils.NetworkToHostOrder(reader.ReadUInt16());

                    result.GprsPingTimerSeconds = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.CsdPingTimerMinutes = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    // Skips register 25, the word ReadLastRecordIndex reads; WriteGeneralInfo also
                    // leaves this register untouched.
                    reader.ReadBytes(2);

                    // Register 26 packs the sensitivity into the low byte and five flags into bits
                    // 8..12. For example, 0x0305 gives sensitivity 5 with the enabled and silent
                    // flags set.
                    var jammDetectOptions = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.IsJammDetectEnabled = (jammDetectOptions & 0x100) > 0;
                    result.IsJammDetectSilent = (jammDetectOptions & 0x200) > 0;
                    result.IsJammDetectSirenaOn = (jammDetectOptions & 0x400) > 0;
                    result.IsJammDetectLampa1On = (jammDetectOptions & 0x800) > 0;
                    result.IsJammDetectLampa2On = (jammDetectOptions & 0x1000) > 0;
                    result.JammDetectSensivity = (ushort)(jammDetectOptions & 0xff);
                    result.SensorConfigurationAlarmCount = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.SensorConfigurationBlockTime = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.SensorConfigurationUnblockTime = BitUtils.NetworkToHostOrder(reader.ReadUInt16());

                }
            }
            return result;
        }

        /// <summary>
        /// Decodes the current-state block in this order: a BCD date-time, two skipped bytes,
        /// signal strength, bit error rate, supply voltage in tenths and a status word.
        /// ReadGeneralInfo and ReadCurrentState both call it, so they always agree on the layout.
        /// </summary>
        private static CurrentState ReadCurrentStateFromReader(BinaryReader reader)
        {
            var currentState = new CurrentState();
            // A missing date-time is treated as a format error instead of returning a state
            // without a time.
            var dt = reader.ReadDateTimeBcd(DateTimeKind.Local);
            if (null == dt) throw new FormatException("Не удалось прочитать дату и время (значение отсутствует).");
            currentState.DateTime = dt.Value;
            reader.ReadBytes(2);
            var gsmSignal = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            // A raw value of 99 maps to null for both signal strength and bit error rate; any
            // other value is kept as is, so 17 gives SignalStrength 17.
            currentState.SignalStrength = gsmSignal == 99 ? null : (byte?)gsmSignal;
            gsmSignal = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            currentState.BitErrorRate = gsmSignal == 99 ? null : (byte?)gsmSignal;
            // Uses the same tenths scaling as the discharge voltage: 118 gives 11.8.
            currentState.SupplyVoltage = (float)BitUtils.NetworkToHostOrder(reader.ReadUInt16()) / 10;
            var statusOptions = (StatusOptions)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            // Each flag is set when its bit is present in the status word; any other bits are
            // ignored.
            currentState.IsSupplyPresent = (statusOptions & StatusOptions.IsSupplyPresent) > 0;
            currentState.IsCaseOpen = (statusOptions & StatusOptions.IsTamperOpen) > 0;
            return currentState;
        }

        /// <summary>
        /// Reads only registers 11..18, the run-time part of the general block, instead of the full
        /// 26-register read.
        /// </summary>
        public CurrentState ReadCurrentState(byte address)
        {
            using (var ms = new MemoryStream(
                BitUtils.UShortsToBytes(_channel.Read(address, 11, 8).ToArray())))
            {
                var encoding = Encoding.ASCII;
                using (var reader = new BinaryReader(ms, encoding))
                {
                    return ReadCurrentStateFromReader(reader);
                }
            }
        }

        /// <summary>
        /// Fills ConnectionProperties from two separate register blocks: 89 registers at 30 for
        /// SIM, server and CSD settings, then 15 registers at 500 for Ethernet settings and the MAC
        /// address. These are two bus reads, and if the second one throws, nothing is returned.
        /// </summary>
        public ConnectionProperties ReadConnectionProperties(byte address)
        {
            // 89 registers are 178 bytes, exactly the sum of the fields decoded below, so every
            // byte of the block is consumed.
            var data = BitUtils.UShortsToBytes(_channel.Read(address, 30, 89).ToArray());
            var result = new ConnectionProperties();
            using (var ms = new MemoryStream(data))
            {
                var encoding = Encoding.ASCII;
                using (var reader = new BinaryReader(ms, encoding))
                {
                    // Booleans are single bytes, and BinaryReader treats any non-zero byte as
                    // true.
                    result.UseSim1 = reader.ReadBoolean();
                    result.UseSim2 = reader.ReadBoolean();
                    // These two bytes are skipped here, and WriteConnectionProperties writes zeros
                    // in their place.
                    reader.ReadBytes(2);
                    // Strings are fixed-width ASCII fields (30 bytes for APNs; 16 bytes for user
                    // names, passwords and CSD numbers) that are trimmed after reading. These
                    // widths must match the ones in WriteConnectionProperties.
                    result.Sim1Apn = reader.ReadAsciiString(30, encoding).Trim();
                    result.Sim2Apn = reader.ReadAsciiString(30, encoding).Trim();
                    result.Sim1UserName = reader.ReadAsciiString(16, encoding).Trim();
                    result.Sim2UserName = reader.ReadAsciiString(16, encoding).Trim();
                    result.Sim1Password = reader.ReadAsciiString(16, encoding).Trim();
                    result.Sim2Password = reader.ReadAsciiString(16, encoding).Trim();
                    reader.ReadBytes(2);
                    result.UsePrimaryServer = reader.ReadBoolean();
                    result.UseBackupServer = reader.ReadBoolean();
                    // IP addresses are four raw bytes taken in stored order with no byte-order
                    // swap, unlike the port words that follow.
                    result.PrimaryServerIp = new IPAddress(reader.ReadBytes(4));
                    result.PrimaryServerPort = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.UsePrimaryCsd = reader.ReadBoolean();
                    result.UseBackupCsd = reader.ReadBoolean();
                    result.BackupServerIp = new IPAddress(reader.ReadBytes(4));
                    result.BackupServerPort = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.PrimaryCsdNumber = reader.ReadAsciiString(16, encoding).Trim();
                    result.BackupCsdNumber = reader.ReadAsciiString(16, encoding).Trim();
                }
            }
            // The Ethernet fields use 22 of the 30 bytes read here; the remaining 8 bytes are not
            // decoded.
            data = BitUtils.UShortsToBytes(_channel.Read(address, 500, 15).ToArray());
            using (var ms = new MemoryStream(data))
            {
                var encoding = Encoding.ASCII;
                using (var reader = new BinaryReader(ms, encoding))
                {
                    result.UseEthernet = reader.ReadBoolean();
                    result.UseEthernetDhcp = reader.ReadBoolean();
                    reader.ReadBytes(2);
                    result.EthernetIp = new IPAddress(reader.ReadBytes(4));
                    result.EthernetMask = new IPAddress(reader.ReadBytes(4));
                    result.EthernetGetway = new IPAddress(reader.ReadBytes(4));
                    // The MAC address bytes are copied one by one, in stored order, into a fresh
                    // six-byte array.
                    result.MacAddr = new byte[6];
                    result.MacAddr[0] = reader.ReadByte();
                    result.MacAddr[1] = reader.ReadByte();
                    result.MacAddr[2] = reader.ReadByte();
                    result.MacAddr[3] = reader.ReadByte();
                    result.MacAddr[4] = reader.ReadByte();
                    result.MacAddr[5] = reader.ReadByte();
                    // Passes the MAC to StaticMemory as a side effect. WriteConnectionProperties
                    // does the same, so that store holds the MAC last read from or written to any
                    // device.
                    StaticMemory.SetMacAddr(result.MacAddr);
                }
            }
            return result;
        }

        /// <summary>
        /// Always returns twelve entries decoded from 24 registers at 120. Each entry takes four
        /// bytes: a type byte, a tries byte and a big-endian minutes word.
        /// </summary>
        public ConnectionConfiguration[] ReadConnectionConfigurations(byte address)
        {
            var data = BitUtils.UShortsToBytes(_channel.Read(address, 120, 24).ToArray());
            var result = new ConnectionConfiguration[12];
            for (int i = 0; i < 12; i++) result[i] = new ConnectionConfiguration();
            using (var ms = new MemoryStream(data))
            {
                var encoding = Encoding.ASCII;
                using (var reader = new BinaryReader(ms, encoding))
                {
                    //первый канал только первичный
                    result[0].ConnectionType = (ConnectionType)reader.ReadByte();
                    result[0].TriesCount = reader.ReadByte();
                    reader.ReadUInt16(); //резервируемое поле
                    // Entry 0 has no switch-back time, so its minutes are fixed at 0 whatever the
                    // device holds, and the writer stores 0 in that slot.
                    result[0].MinutesToSwitchToPrimaryChannel = 0;
                    for (int i = 1; i < 12; i++)
                    {
                        result[i].ConnectionType = (ConnectionType)reader.ReadByte();
                        result[i].TriesCount = reader.ReadByte();
                        // Only entries 1..11 carry a switch-back time read from the device.
                        result[i].MinutesToSwitchToPrimaryChannel = BitUtils.NetworkToHostOrder(reader.ReadUInt16());

                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Reads 29 registers at 150 (eight loop values followed by 42 bytes of per-loop settings)
        /// plus 4 registers at 310 for section numbers. It returns exactly eight
        /// SensorConfiguration objects.
        /// </summary>
        public SensorConfiguration[] ReadSensorConfigurations(byte address)
        {
            var data = BitUtils.UShortsToBytes(_channel.Read(address, 150, 29).ToList().ToArray());
            var result = new SensorConfiguration[8];
            for (int i = 0; i < 8; i++) result[i] = new SensorConfiguration();
            using (var ms = new MemoryStream(data))
            {
                var encoding = Encoding.ASCII;
                using (var reader = new BinaryReader(ms, encoding))
                {
                    // The first 16 bytes are the live loop values; any value above 1023 aborts the
                    // whole read with a FormatException.
                    var sensors = ReadSensorValuesFromReader(reader);
                    for (int i = 0; i < 8; i++) result[i].Value = sensors[i];
                    // Each mask byte carries one flag per loop, with bit 0 for the first element.
                    // The order of these calls must mirror WriteSensorConfigurations.
                    ForEachBit(reader.ReadByte(), (i, v) => result[i].IsMonitored = v);
                    ForEachBit(reader.ReadByte(), (i, v) => result[i].Monitor24Hours = v);
                    // Type bytes below SensorType.First or above 7 fall back to SensorType.Alarm,
                    // so an unknown byte such as 200 reads as Alarm.
                    ReadBytes(reader, 8, (i, v) => result[i].Type = v < (int)SensorType.First || 7 < v ? SensorType.Alarm : (SensorType)v);
                    ForEachBit(reader.ReadByte(), (i, v) => result[i].ControlOutputLamp1 = v);
                    ForEachBit(reader.ReadByte(), (i, v) => result[i].ControlOutputLamp2 = v);
                    ForEachBit(reader.ReadByte(), (i, v) => result[i].ControlOutputSiren = v);
                    ForEachBit(reader.ReadByte(), (i, v) => result[i].FastArming = v);
                    // Delays are stored as one whole byte per loop (0..255) and are kept as raw
                    // values.
                    ReadBytes(reader, 8, (i, v) => result[i].DelaySiren = v);
                    ReadBytes(reader, 8, (i, v) => result[i].DelayArming = v);
                    ReadBytes(reader, 8, (i, v) => result[i].DelayDisarming = v);
                    ForEachBit(reader.ReadByte(), (i, v) => result[i].BuzzerDisabled = v);
                    ForEachBit(reader.ReadByte(), (i, v) => result[i].MonitorLoopRecovery = v);
                    ForEachBit(reader.ReadByte(), (i, v) => result[i].IsBlockEnable = v);
                    ForEachBit(reader.ReadByte(), (i, v) => result[i].IsIndicationEnable = v);
                }
            }
            // Sections live in a separate block: 4 registers give 8 bytes, one per loop.
            using (var ms = new MemoryStream(BitUtils.UShortsToBytes(_channel.Read(address, 310, 4).ToArray())))
            {
                var encoding = Encoding.ASCII;
                using (var reader = new BinaryReader(ms, encoding))
                {
                    // Section bytes 1..17 are cast to RazdelType; 0 and anything above 17 become
                    // RazdelCommon.
                    ReadBytes(reader, 8, (i, v) => result[i].Razdel = v < 1 || 17 < v ? RazdelType.RazdelCommon : (RazdelType)v); //раздел1..8 
                }
            }
            return result;
        }

        /// <summary>
        /// Reads only the eight loop values (registers 150..157), without the settings that follow
        /// them.
        /// </summary>
        public ushort[] ReadSensors(byte address)
        {
            using (var ms = new MemoryStream(BitUtils.UShortsToBytes(_channel.Read(address, 150, 8).ToArray())))
            {
                using (var reader = new BinaryReader(ms, Encoding.ASCII))
                {
                    return ReadSensorValuesFromReader(reader);
                }
            }
        }

        /// <summary>
        /// Fills a caller-supplied array in place. Key codes and functions come from 125 registers
        /// at 180 (five registers per key), then section masks come from 25 registers at 315 (one
        /// register per key).
        /// </summary>
        public void ReadKeys(byte address, Key[] keys)
        {
            if (null == keys) throw new ArgumentNullException("keys");
            // The length must equal Key.Count because both blocks are decoded by index and every
            // element is written to.
            if (keys.Length != Key.Count) throw new ArgumentException("Кличестово элементов в массиве должно быть " + Key.Count + ".", "keys");
            using (var ms = new MemoryStream(BitUtils.UShortsToBytes(_channel.Read(address, 180, 125).ToArray())))
            {
                var encoding = Encoding.ASCII;
                using (var reader = new BinaryReader(ms, encoding))
                {
                    // Each key record takes 10 bytes: eight code bytes followed by one big-endian
                    // functions word.
                    for (int i = 0; i < Key.Count; i++) ReadKeyFromReader(reader, keys[i]);
                }
            }
            using (var ms = new MemoryStream(BitUtils.UShortsToBytes(_channel.Read(address, 315, 25).ToArray())))
            {
                var encoding = Encoding.ASCII;
                using (var reader = new BinaryReader(ms, encoding))
                {
                    for (int i = 0; i < Key.Count; i++)
                    {
                        // Bits 0..7 of the word map to Razdel1..Razdel8, so 0x0005 sets only
                        // Razdel1 and Razdel3; higher bits are ignored.
                        var razdels = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                        if ((razdels & 1) != 0)
                            keys[i].Razdel1 = true;
                        else
                            keys[i].Razdel1 = false;
                        if ((razdels & 2) != 0)
                            keys[i].Razdel2 = true;
                        else
                            keys[i].Razdel2 = false;
                        if ((razdels & 4) != 0)
                            keys[i].Razdel3 = true;
                        else
                            keys[i].Razdel3 = false;
                        if ((razdels & 8) != 0)
                            keys[i].Razdel4 = true;
                        else
                            keys[i].Razdel4 = false;
                        if ((razdels & 16) != 0)
                            keys[i].Razdel5 = true;
                        else
                            keys[i].Razdel5 = false;
                        if ((razdels & 32) != 0)
                            keys[i].Razdel6 = true;
                        else
                            keys[i].Razdel6 = false;
                        if ((razdels & 64) != 0)
                            keys[i].Razdel7 = true;
                        else
                            keys[i].Razdel7 = false;
                        if ((razdels & 128) != 0)
                            keys[i].Razdel8 = true;
                        else
                            keys[i].Razdel8 = false;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the single five-register record at 180 + 5 × keyIndex, so index 3 starts at
        /// register 195. Section flags are not read or set here.
        /// </summary>
        public Key ReadKey(byte address, int keyIndex)
        {
            using (var ms = new MemoryStream(BitUtils.UShortsToBytes(_channel.Read(address, (ushort)(180 + keyIndex * 5), 5).ToArray())))
            {
                var encoding = Encoding.ASCII;
                using (var reader = new BinaryReader(ms, encoding))
                {
                    var key = new Key();
                    ReadKeyFromReader(reader, key);
                    return key;
                }
            }
        }

        /// <summary>
        /// Reads recordsCount archive records of 15 input registers (30 bytes) each, starting at
        /// register 15 × recordIndex. For example, index 2 with a count of 3 reads registers
        /// 30..74.
        /// </summary>
        public IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount)
        {
            var data = BitUtils.UShortsToBytes(
                _channel.ReadInputRegisters(address, (ushort)(recordIndex * 15), (ushort)(recordsCount * 15)).ToArray());
            var items = new List<ArchiveItem>();
            for (int i = 0; i < recordsCount; i++)
            {
                var record = new byte[30];
                // Each record is copied out of the flat buffer at offset 30 × i, so ArchiveReader
                // sees exactly one record.
                Array.Copy(data, 30 * i, record, 0, 30);
                var archiveItem = ArchiveReader.Read(record, recordIndex + i);
                // Records that ArchiveReader returns as null are dropped, so the result can hold
                // fewer than recordsCount items. The kept items still carry their absolute index,
                // recordIndex + i.
                if (archiveItem != null) items.Add(archiveItem);
            }
            return items;
        }

        /// <summary>
        /// Register 25 holds a value one greater than the index returned, so a stored 10 gives
        /// index 9.
        /// </summary>
        public int ReadLastRecordIndex(byte address)
        {
            using (var ms = new MemoryStream(BitUtils.UShortsToBytes(_channel.Read(address, 25, 1).ToArray())))
            {
                var encoding = Encoding.ASCII;
                using (var reader = new BinaryReader(ms, encoding))
                {
                    return (ushort)(BitUtils.NetworkToHostOrder(reader.ReadUInt16()) - 1);
                }
            }
        }

        /// <summary>
        /// Reads one of two 37-register PGM blocks, at 340 for the first output or at 390 for the
        /// second. The block holds a control word, period, event mask, zone mask, phone flags and
        /// four 16-byte phone numbers.
        /// </summary>
        public PgmOut ReadPgm(byte unitAddress, bool first)
        {
            ushort pgmReg = first ? (ushort)340 : (ushort)390;
            var data = BitUtils.UShortsToBytes(_channel.Read(unitAddress, pgmReg, 37).ToArray());
            var result = new PgmOut();
            using (var ms = new MemoryStream(data))
            {
                var encoding = Encoding.ASCII;
                using (var reader = new BinaryReader(ms, encoding))
                {
                    // Control word layout: bit 0 is enabled, bit 1 is the output state and the
                    // high byte is the action code. WritePgmValue and WritePgmOut build the word
                    // the same way.
                    var value = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.Enabled = (value & 0x01) > 0;
                    result.Value = (value & 0x02) > 0;
                    result.Action = (PgmAction)((value >> 8) & 0xff);
                    result.PeriodSeconds = BitUtils.NetworkToHostOrder(reader.ReadUInt16());

                    value = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.TamperOpened = (value & 0x01) > 0;
                    result.Power220Failed = (value & 0x02) > 0;
                    result.BatteryDischarged = (value & 0x04) > 0;
                    result.CodeBruteforced = (value & 0x08) > 0;
                    result.RrtArrival = (value & 0x10) > 0;
                    result.ForcedDisarm = (value & 0x20) > 0;
                    result.Armed = (value & 0x40) > 0;
                    result.Disarmed = (value & 0x80) > 0;
                    // Only the low byte of the zone word is used, giving eight zone flags;
                    // ZoneAlert must hold at least eight elements.
                    ForEachBit((byte)(0xff & BitUtils.NetworkToHostOrder(reader.ReadUInt16())), (i, b) => result.ZoneAlert[i] = b);

                    // Bits 0..3 enable phones 1..4, and bits 8..11 set their one-second answer
                    // flags. For example, 0x0301 enables phone 1 and sets the answer flag for
                    // phones 1 and 2.
                    value = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    result.Phone1Enabled = (value & 0x01) > 0;
                    result.Phone2Enabled = (value & 0x02) > 0;
                    result.Phone3Enabled = (value & 0x04) > 0;
                    result.Phone4Enabled = (value & 0x08) > 0;
                    result.Phone1Answer1Sec = (value & 0x100) > 0;
                    result.Phone2Answer1Sec = (value & 0x200) > 0;
                    result.Phone3Answer1Sec = (value & 0x400) > 0;
                    result.Phone4Answer1Sec = (value & 0x800) > 0;
                    result.Phone1 = reader.ReadAsciiString(16, encoding).Trim();
                    result.Phone2 = reader.ReadAsciiString(16, encoding).Trim();
                    result.Phone3 = reader.ReadAsciiString(16, encoding).Trim();
                    result.Phone4 = reader.ReadAsciiString(16, encoding).Trim();
                }
            }
            return result;
        }

        /// <summary>
        /// Overwrites only the first register of the chosen PGM block, the control word. Period,
        /// event, zone and phone settings on the device stay as they are.
        /// </summary>
        public void WritePgmValue(byte unitAddress, bool first, bool closed, bool enabled, PgmAction action)
        {
            ushort pgmReg = first ? (ushort)340 : (ushort)390;
            ushort data = 0;
            data |= (ushort)(enabled ? 1 : 0);
            // closed goes into bit 1, the bit ReadPgm reports as Value.
            data |= (ushort)((closed ? 1 : 0) << 1);
            // The action is cast to byte before shifting, so only its low 8 bits land in the high
            // byte. For example, enabled, closed and action 3 give 0x0303.
            data |= (ushort)((byte)action << 8);
            _channel.WriteMultipleRegisters(unitAddress, pgmReg, new[] { data });
        }

        /// <summary>
        /// Reads one key record: eight code bytes stored in reverse order relative to Key.Id, then
        /// the functions word.
        /// </summary>
        private static void ReadKeyFromReader(BinaryReader r, Key key)
        {
            var keycode = new byte[8];
            for (int i = 0; i < 8; i++) keycode[i] = r.ReadByte();
            // Reversing here and again in WriteKeyToWriter keeps Key.Id in the same order across a
            // read-write round trip.
            Array.Reverse(keycode);
            key.Id = keycode;
            key.Functions = (KeyFunctions)BitUtils.NetworkToHostOrder(r.ReadUInt16());
            // A functions value with no matching KeyFunctions member is replaced by NotUsed
            // instead of being kept as an unnamed number.
            if (!Enum.IsDefined(typeof(KeyFunctions), key.Functions))
                key.Functions = KeyFunctions.NotUsed;

        }

        /// <summary>
        /// Starts a scan by writing the one-based slot number to register 305, so keyIndex 0 is
        /// sent as 1.
        /// </summary>
        public void StartScanKey(byte address, int keyIndex)
        {
            _channel.WriteMultipleRegisters(address, 305, new ushort[] { (ushort)(keyIndex + 1) });
        }


        /// <summary>
        /// Polls register 305 after StartScanKey. A value of 0 returns true, values 0x81..0x99 mean
        /// the key is already stored in another slot, and any other value returns false.
        /// </summary>
        public bool IsKeyScanned(byte address)
        {
            var res = _channel.Read(address, 305, 1)[0];
            if (0x81 <= res && res <= 0x99)
            {
                CancelKeyScanning(address);
                // The scan is cancelled before throwing, so register 305 is reset to 0 before the
                // caller sees the error. The slot number comes from the low five bits, so 0x83
                // reports slot 3.
                throw new InvalidOperationException(string.Format("Этот ключ уже записан в ячейку {0}.", res & 0x1f));
            }
            return 0 == res;
        }

        public void CancelKeyScanning(byte address)
        {
            // new ushort[1] holds a single zero, which is written to clear the scan register.
            _channel.WriteMultipleRegisters(address, 305, new ushort[1]);
        }

        /// <summary>
        /// Packs day, month, two-digit year (offset from 2000), hour, minute and second as BCD.
        /// These are written from register 11, where ReadCurrentStateFromReader starts decoding its
        /// date-time.
        /// </summary>
        public void WriteDateTime(byte address, DateTime dateTime)
        {
            var bcdBytes = BcdConverter.Encode(new[] { (byte)dateTime.Day, (byte)dateTime.Month, (byte)(dateTime.Year - 2000), (byte)dateTime.Hour, (byte)dateTime.Minute, (byte)dateTime.Second });
            var values = BitUtils.BytesToUShorts(bcdBytes);
            _channel.WriteMultipleRegisters(address, 11, values);
        }

        /// <summary>
        /// Writes the same two blocks ReadConnectionProperties reads, as two separate bus writes in
        /// this order: the SIM/server/CSD layout at register 30, then the Ethernet/MAC layout at
        /// register 500.
        /// </summary>
        public void WriteConnectionProperties(byte address, ConnectionProperties connectionProperties)
        {
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                var encoding = Encoding.ASCII;
                using (var writer = new BinaryWriter(ms, encoding))
                {
                    // Field order and widths here must match ReadConnectionProperties byte for
                    // byte; otherwise every later field shifts.
                    writer.Write(connectionProperties.UseSim1);
                    writer.Write(connectionProperties.UseSim2);
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    // These are fixed-width string fields: 30 bytes for APNs and 16 bytes for the
                    // rest.
                    writer.WriteAsciizString(connectionProperties.Sim1Apn, 30, encoding);
                    writer.WriteAsciizString(connectionProperties.Sim2Apn, 30, encoding);
                    writer.WriteAsciizString(connectionProperties.Sim1UserName, 16, encoding);
                    writer.WriteAsciizString(connectionProperties.Sim2UserName, 16, encoding);
                    writer.WriteAsciizString(connectionProperties.Sim1Password, 16, encoding);
                    writer.WriteAsciizString(connectionProperties.Sim2Password, 16, encoding);
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.Write(connectionProperties.UsePrimaryServer);
                    writer.Write(connectionProperties.UseBackupServer);
                    // Address bytes go out in stored order, while the port words are swapped to
                    // network order.
                    writer.Write(connectionProperties.PrimaryServerIp.GetAddressBytes());
                    writer.Write(BitUtils.HostToNetworkOrder(connectionProperties.PrimaryServerPort));
                    writer.Write(connectionProperties.UsePrimaryCsd);
                    writer.Write(connectionProperties.UseBackupCsd);
                    writer.Write(connectionProperties.BackupServerIp.GetAddressBytes());
                    writer.Write(BitUtils.HostToNetworkOrder(connectionProperties.BackupServerPort));
                    writer.WriteAsciizString(connectionProperties.PrimaryCsdNumber, 16, encoding);
                    writer.WriteAsciizString(connectionProperties.BackupCsdNumber, 16, encoding);
                }
                bytes = ms.ToArray();
            }
            var data = BitUtils.BytesToUShorts(bytes);
            // The 178 bytes become 89 registers, the same span the reader fetches.
            _channel.WriteMultipleRegisters(address, 30, data);

            using (var ms = new MemoryStream())
            {
                var encoding = Encoding.ASCII;
                using (var writer = new BinaryWriter(ms, encoding))
                {
                    writer.Write(connectionProperties.UseEthernet);
                    writer.Write(connectionProperties.UseEthernetDhcp);
                    writer.Write((byte)0);
                    writer.Write((byte)0);

                    writer.Write(connectionProperties.EthernetIp.GetAddressBytes());
                    writer.Write(connectionProperties.EthernetMask.GetAddressBytes());
                    writer.Write(connectionProperties.EthernetGetway.GetAddressBytes());
                    writer.Write(connectionProperties.MacAddr[0]);
                    writer.Write(connectionProperties.MacAddr[1]);
                    writer.Write(connectionProperties.MacAddr[2]);
                    writer.Write(connectionProperties.MacAddr[3]);
                    writer.Write(connectionProperties.MacAddr[4]);
                    writer.Write(connectionProperties.MacAddr[5]);
                    StaticMemory.SetMacAddr(connectionProperties.MacAddr);
                }
                bytes = ms.ToArray();
            }
            var shorts = BitUtils.BytesToUShorts(bytes);
            // Only 22 bytes (11 registers, 500..510) are written, fewer than the 15 registers the
            // reader fetches, so registers after the MAC are left unchanged.
            _channel.WriteMultipleRegisters(address, 500, shorts);
        }

        /// <summary>
        /// Writes twelve four-byte entries (48 bytes, 24 registers at 120); the array must hold at
        /// least twelve elements.
        /// </summary>
        public void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations)
        {
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                var encoding = Encoding.ASCII;
                using (var writer = new BinaryWriter(ms, encoding))
                {
                    //первый канал только первичный
                    writer.Write((byte)connectionConfigurations[0].ConnectionType);
                    writer.Write((byte)connectionConfigurations[0].TriesCount);
                    writer.Write((ushort)0); //резервируемое поле
                    for (int i = 1; i < 12; i++)
                    {
                        writer.Write((byte)connectionConfigurations[i].ConnectionType);
                        writer.Write((byte)connectionConfigurations[i].TriesCount);
                        // Minutes are cast to ushort and swapped to network order; entry 0's
                        // minutes are never sent.
                        writer.Write(BitUtils.HostToNetworkOrder((ushort)connectionConfigurations[i].MinutesToSwitchToPrimaryChannel));
                    }
                }
                bytes = ms.ToArray();
            }
            var data = BitUtils.BytesToUShorts(bytes);
            _channel.WriteMultipleRegisters(address, 120, data);
        }

        /// <summary>
        /// Writes the per-loop settings to register 158, just past the eight loop values at
        /// 150..157, then the section bytes to register 310. The array must hold at least eight
        /// elements.
        /// </summary>
        public void WriteSensorConfigurations(byte address, SensorConfiguration[] sensorConfigurations)
        {
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                var encoding = Encoding.ASCII;
                using (var writer = new BinaryWriter(ms, encoding))
                {
                    // Order and packing must match ReadSensorConfigurations: mask bytes come from
                    // GetBits and per-loop bytes from WriteBytes, 42 bytes in total.
                    writer.Write(GetBits(i => sensorConfigurations[i].IsMonitored));
                    writer.Write(GetBits(i => sensorConfigurations[i].Monitor24Hours));
                    WriteBytes(writer, 8, i => (byte)sensorConfigurations[i].Type);
                    writer.Write(GetBits(i => sensorConfigurations[i].ControlOutputLamp1));
                    writer.Write(GetBits(i => sensorConfigurations[i].ControlOutputLamp2));
                    writer.Write(GetBits(i => sensorConfigurations[i].ControlOutputSiren));
                    writer.Write(GetBits(i => sensorConfigurations[i].FastArming));
                    WriteBytes(writer, 8, i => sensorConfigurations[i].DelaySiren);
                    WriteBytes(writer, 8, i => sensorConfigurations[i].DelayArming);
                    WriteBytes(writer, 8, i => sensorConfigurations[i].DelayDisarming);
                    writer.Write(GetBits(i => sensorConfigurations[i].BuzzerDisabled));
                    writer.Write(GetBits(i => sensorConfigurations[i].MonitorLoopRecovery));
                    writer.Write(GetBits(i => sensorConfigurations[i].IsBlockEnable));
                    writer.Write(GetBits(i => sensorConfigurations[i].IsIndicationEnable));
                }
                bytes = ms.ToArray();
            }
            var data = BitUtils.BytesToUShorts(bytes);
            // The 42 bytes become 21 registers, 158..178.
            _channel.WriteMultipleRegisters(address, 158, data);

            using (var ms = new MemoryStream())
            {
                var encoding = Encoding.ASCII;
                using (var writer = new BinaryWriter(ms, encoding))
                {
                    // One section byte per loop gives 8 bytes, or 4 registers at 310.
                    WriteBytes(writer, 8, i => (byte)sensorConfigurations[i].Razdel);
                }
                bytes = ms.ToArray();
            }
            var shorts = BitUtils.BytesToUShorts(bytes);
            _channel.WriteMultipleRegisters(address, 310, shorts);
        }

        /// <summary>
        /// Writes all key records (five registers each) from register 180, then one section-mask
        /// register per key from 315. The array must hold at least Key.Count elements, since
        /// keys[i] is read for every i below that count.
        /// </summary>
        public void WriteKeys(byte address, Key[] keys)
        {
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                var encoding = Encoding.ASCII;
                using (var writer = new BinaryWriter(ms, encoding))
                {
                    for (int i = 0; i < Key.Count; i++)
                    {
                        WriteKeyToWriter(keys[i], writer);
                    }
                }
                bytes = ms.ToArray();
            }
            var shorts = BitUtils.BytesToUShorts(bytes);
            _channel.WriteMultipleRegisters(address, 180, shorts);

            using (var ms = new MemoryStream())
            {
                var encoding = Encoding.ASCII;
                using (var writer = new BinaryWriter(ms, encoding))
                {
                    ushort razdel1_8 = 0;
                    for (int i = 0; i < Key.Count; i++)
                    {
                        // The mask is reset for each key, so one key's sections never carry over
                        // into the next.
                        razdel1_8 = 0;
                        if (keys[i].Razdel1)
                            razdel1_8 |= 0x01;
                        if (keys[i].Razdel2)
                            razdel1_8 |= 0x02;
                        if (keys[i].Razdel3)
                            razdel1_8 |= 0x04;
                        if (keys[i].Razdel4)
                            razdel1_8 |= 0x08;
                        if (keys[i].Razdel5)
                            razdel1_8 |= 0x10;
                        if (keys[i].Razdel6)
                            razdel1_8 |= 0x20;
                        if (keys[i].Razdel7)
                            razdel1_8 |= 0x40;
                        if (keys[i].Razdel8)
                            razdel1_8 |= 0x80;
                        // Each mask is swapped to network order so ReadKeys decodes bit 0 as
                        // Razdel1.
                        writer.Write(BitUtils.HostToNetworkOrder(razdel1_8));
                    }
                }
                bytes = ms.ToArray();
            }
            var shorts1 = BitUtils.BytesToUShorts(bytes);
            _channel.WriteMultipleRegisters(address, 315, shorts1);
        }

        /// <summary>
        /// Writes one key record at 180 + 5 × index without touching the section masks, so index 4
        /// writes registers 200..204.
        /// </summary>
        public void WriteKey(byte address, int index, Key key)
        {
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                var encoding = Encoding.ASCII;
                using (var writer = new BinaryWriter(ms, encoding))
                {
                    WriteKeyToWriter(key, writer);
                }
                bytes = ms.ToArray();
            }
            var shorts = BitUtils.BytesToUShorts(bytes);
            _channel.WriteMultipleRegisters(address, (ushort)(180 + index * 5), shorts);
        }

        /// <summary>
        /// Writes a full PGM block in the layout ReadPgm decodes, at register 340 for the first
        /// output or 390 for the second.
        /// </summary>
        public void WritePgmOut(byte unitAddress, bool first, PgmOut pgmOut)
        {
            ushort pgmReg = first ? (ushort)340 : (ushort)390;
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                var encoding = Encoding.ASCII;
                using (var writer = new BinaryWriter(ms, encoding))
                {
                    ushort value = 0;
                    value |= (ushort)(pgmOut.Enabled ? 0x01 : 0);
                    value |= (ushort)(pgmOut.Value ? 0x02 : 0);
                    value |= (ushort)((byte)pgmOut.Action << 8);

                    writer.Write(BitUtils.HostToNetworkOrder(value));
                    writer.Write(BitUtils.HostToNetworkOrder(pgmOut.PeriodSeconds));

                    value = 0;
                    value |= (ushort)(pgmOut.TamperOpened ? 0x01 : 0);
                    value |= (ushort)(pgmOut.Power220Failed ? 0x02 : 0);
                    value |= (ushort)(pgmOut.BatteryDischarged ? 0x04 : 0);
                    value |= (ushort)(pgmOut.CodeBruteforced ? 0x08 : 0);
                    value |= (ushort)(pgmOut.RrtArrival ? 0x10 : 0);
                    value |= (ushort)(pgmOut.ForcedDisarm ? 0x20 : 0);
                    value |= (ushort)(pgmOut.Armed ? 0x40 : 0);
                    value |= (ushort)(pgmOut.Disarmed ? 0x80 : 0);

                    writer.Write(BitUtils.HostToNetworkOrder(value));
                    // ZoneAlert entries 0..7 are packed into the low byte, and the high byte stays
                    // 0.
                    writer.Write(BitUtils.HostToNetworkOrder((ushort)GetBits(i => pgmOut.ZoneAlert[i])));

                    value = 0;
                    value |= (ushort)(pgmOut.Phone1Enabled ? 0x01 : 0);
                    value |= (ushort)(pgmOut.Phone2Enabled ? 0x02 : 0);
                    value |= (ushort)(pgmOut.Phone3Enabled ? 0x04 : 0);
                    value |= (ushort)(pgmOut.Phone4Enabled ? 0x08 : 0);
                    value |= (ushort)(pgmOut.Phone1Answer1Sec ? 0x100 : 0);
                    value |= (ushort)(pgmOut.Phone2Answer1Sec ? 0x200 : 0);
                    value |= (ushort)(pgmOut.Phone3Answer1Sec ? 0x400 : 0);
                    value |= (ushort)(pgmOut.Phone4Answer1Sec ? 0x800 : 0);

                    writer.Write(BitUtils.HostToNetworkOrder(value));

                    // Four 16-byte phone fields complete the 74-byte (37-register) block.
                    writer.WriteAsciizString(pgmOut.Phone1, 16, encoding);
                    writer.WriteAsciizString(pgmOut.Phone2, 16, encoding);
                    writer.WriteAsciizString(pgmOut.Phone3, 16, encoding);
                    writer.WriteAsciizString(pgmOut.Phone4, 16, encoding);
                }
                bytes = ms.ToArray();
            }
            var shorts = BitUtils.BytesToUShorts(bytes);
            _channel.WriteMultipleRegisters(unitAddress, pgmReg, shorts);
        }

        /// <summary>
        /// Id is cloned before reversing, so the caller's key keeps its byte order; each key record
        /// written is 10 bytes.
        /// </summary>
        private static void WriteKeyToWriter(Key key, BinaryWriter writer)
        {
            var keycode = (byte[])key.Id.Clone();
            Array.Reverse(keycode);
            writer.Write(keycode);
            writer.Write(BitUtils.HostToNetworkOrder((ushort)key.Functions));
        }

        /// <summary>
        /// Register 2 receives 1 to enable programming mode or 0 to disable it.
        /// </summary>
        public void SetProgrammingMode(byte address, bool enabled)
        {
            _channel.WriteMultipleRegisters(address, 2, new[] { (ushort)(enabled ? 1 : 0) });
        }

        /// <summary>
        /// Writes general settings in the layout ReadGeneralInfo decodes, as separate writes: an
        /// optional address change, Id and password at 4, the number at 10, the control block at
        /// 19..24 and the jamming/sensor block at 26..29. Registers 8-9, 11..18 and 25 are not
        /// written.
        /// </summary>
        public void WriteGeneralInfo(DeviceMITANO852UBefore4 device)
        {
            ushort[] data;
            // The new address is written to register 3 at the old address. DeviceInfo.Address is
            // updated only after that write succeeds, so every later write here goes to the new
            // address.
            if (device.NewAddress != device.DeviceInfo.Address)
            {
                data = new ushort[] { device.NewAddress };
                _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 3, data);
                device.DeviceInfo.Address = device.NewAddress;
            }
            // Id and Password are each split into high and low words, so 0x00012345 becomes
            // 0x0001, 0x2345.
            data = new[] { (ushort)(device.GeneralInfo.Id >> 16), (ushort)(device.GeneralInfo.Id & 0xffff), (ushort)(device.GeneralInfo.Password >> 16), (ushort)(device.GeneralInfo.Password & 0xffff) };
            _channel.Write(device.DeviceInfo.Address, 4, data);
            data = new[] { device.GeneralInfo.Number };
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 10, data);

            // Bits 0x10 and 0x20 are always left clear.
            ushort value = (ushort)(
                (device.GeneralInfo.IsSupplyVoltageControled ? 0x01 : 0x00) |
                (device.GeneralInfo.IsSupplyPresenceControled ? 0x02 : 0x00) |
                (device.GeneralInfo.IsCaseOpeningControled ? 0x04 : 0x00) |
                (device.GeneralInfo.IsSoundAlertWhenArmDisarm ? 0x08 : 0x00) |
                (device.GeneralInfo.IsSoundAlertTamper ? 0x40 : 0x00) |
                (device.GeneralInfo.IsSoundAlertWhenNoConnection ? 0x80 : 0x00));
            // DischargeVoltage is scaled to tenths and rounded, so 12.57 becomes 126.
            data = new[] { value, (ushort)device.GeneralInfo.SupplyControlTimeSeconds, (ushort)Math.Round(device.GeneralInfo.DischargeVoltage * 10), device.GeneralInfo.DischargeTimeSeconds,
                device.GeneralInfo.GprsPingTimerSeconds,
                device.GeneralInfo.CsdPingTimerMinutes
                            };
            _channel.Write(device.DeviceInfo.Address, 19, data);

            // The sensitivity fills the low byte and the flags are ORed into bits 8..12, the
            // reverse of ReadGeneralInfo's split.
            value = device.GeneralInfo.JammDetectSensivity;
            if (device.GeneralInfo.IsJammDetectEnabled) value |= 0x100;
            if (device.GeneralInfo.IsJammDetectSilent) value |= 0x200;
            if (device.GeneralInfo.IsJammDetectSirenaOn) value |= 0x400;
            if (device.GeneralInfo.IsJammDetectLampa1On) value |= 0x800;
            if (device.GeneralInfo.IsJammDetectLampa2On) value |= 0x1000;
            data = new[] { value, device.GeneralInfo.SensorConfigurationAlarmCount, device.GeneralInfo.SensorConfigurationBlockTime, device.GeneralInfo.SensorConfigurationUnblockTime };
            _channel.Write(device.DeviceInfo.Address, 26, data);
        }

        /// <summary>
        /// Serializes the whole device object to XML, overwriting any existing file at fileName.
        /// </summary>
        public void SaveToFile(DeviceMITANO852UBefore4 device, string fileName)
        {
            using (var sw = new StreamWriter(fileName))
            {
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMITANO852UBefore4));
                xs.Serialize(sw, device);
            }
        }

        /// <summary>
        /// Tries the default root element first, then three alternative root names in turn, keeping
        /// the first serializer whose CanDeserialize accepts the file. The check uses a separate
        /// XmlReader on the same file, so the StreamReader is still at the start when Deserialize
        /// runs.
        /// </summary>
        public DeviceMITANO852UBefore4 LoadFromFile(string fileName)
        {
            using (var sr = new StreamReader(fileName))
            using (var xr = System.Xml.XmlReader.Create(fileName))
            {
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMITANO852UBefore4));

                if (!xs.CanDeserialize(xr))
                    xs = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMITANO852UBefore4), null, new Type[0], new System.Xml.Serialization.XmlRootAttribute("DeviceMITANO852U"), "");
                if (!xs.CanDeserialize(xr))
                    xs = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMITANO852UBefore4), null, new Type[0], new System.Xml.Serialization.XmlRootAttribute("DeviceSova200"), "");
                if (!xs.CanDeserialize(xr))
                    xs = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMITANO852UBefore4), null, new Type[0], new System.Xml.Serialization.XmlRootAttribute("DeviceMITANO852"), "");

                // If no root name matched, the last serializer tried is used anyway, and
                // Deserialize throws an InvalidOperationException.
                return (DeviceMITANO852UBefore4)xs.Deserialize(sr);
            }
        }

    }
}
