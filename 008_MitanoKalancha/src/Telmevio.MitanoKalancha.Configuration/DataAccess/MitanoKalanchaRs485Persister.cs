/*
 * Reads and writes a device's configuration and state over a Modbus-style register channel at a
 * given bus address, and saves or loads a whole device to and from XML. Each read method fetches
 * one or more register ranges, joins them into one byte array with UShortsToBytes, and parses it
 * in order with a BinaryReader. Each 16-bit field goes through NetworkToHostOrder. Each write
 * method builds bytes in the same layout with a BinaryWriter, packs them into words with
 * BytesToUShorts, and writes them back to the same start registers. Register gaps skipped on read
 * are filled with zero bytes on write, so the two sides stay aligned. ConnectionProperties reads
 * and writes also record the MAC address through the static StaticMemory.SetMacAddr.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.MitanoKalancha.Configuration.Domain;

namespace Telmevio.MitanoKalancha.Configuration.DataAccess
{
    /// <summary>
    /// The only instance state is the channel, so one persister can serve several units; the target
    /// is chosen per call by the address or unitAddress byte.
    /// </summary>
    public class MitanoKalanchaRs485Persister : IMitanoKalanchaRs485Persister
    {
        /// <summary>
        /// Every register read and write in this class goes through this channel.
        /// </summary>
        private readonly IModbusChannel _channel;

        /// <summary>
        /// The constructor rejects a null channel at construction time, so later calls never reach
        /// a null channel.
        /// </summary>
        public MitanoKalanchaRs485Persister(IModbusChannel channel)
        {
            if (channel == null) throw new ArgumentNullException("channel");
            _channel = channel;
        }

        #region Utilities

        public IModbusChannel Channel { get { return _channel; } }

        /// <summary>
        /// Consumes 16 bytes: eight consecutive 16-bit words in stream order, one per sensor, each
        /// passed through NetworkToHostOrder. It is shared by ReadSensorConfigurations and
        /// ReadSensors, which both start reading at register 150.
        /// </summary>
        private static ushort[] ReadSensorValuesFromReader(BinaryReader r)
        {
            var sensorValues = new ushort[8];
            for (int i = 0; i < 8; i++)
                sensorValues[i] = BitUtils.NetworkToHostOrder(r.ReadUInt16());
            return sensorValues;
        }

        /// <summary>
        /// Spreads one byte over eight slots, least significant bit first: bit i goes to index i.
        /// For example, 0x05 calls action(0,true), action(1,false), action(2,true) and false for
        /// the rest.
        /// </summary>
        private static void ForEachBit(byte bits, Action<int, bool> action)
        {
            // The mask starts at bit 0 and is shifted left once per pass, so it tests 1, 2, 4 …
            // 128.
            int bit = 1;
            for (int i = 0; i < 8; i++)
            {
                action(i, (bits & bit) > 0);
                bit <<= 1;
            }
        }

        /// <summary>
        /// Inverse of ForEachBit: index i sets bit i. For example, getBit true for 0 and 2 only
        /// gives 0x05, so a byte read with ForEachBit and written back with GetBits keeps its
        /// value.
        /// </summary>
        private static byte GetBits(Func<int, bool> getBit)
        {
            byte result = 0;
            for (int i = 0; i < 8; i++)
                result |= (byte)((getBit(i) ? 1 : 0) << i);
            return result;
        }

        /// <summary>
        /// Reads count single bytes and hands each to func with its position; it is used for the
        /// per-sensor byte arrays of eight entries.
        /// </summary>
        private static void ReadBytes(BinaryReader reader, int count, Action<int, byte> func)
        {
            for (int i = 0; i < count; i++) func(i, reader.ReadByte());
        }

        /// <summary>
        /// Write-side twin of ReadBytes: it emits count bytes produced by getByteFunc in index
        /// order.
        /// </summary>
        private static void WriteBytes(BinaryWriter writer, int count, Func<int, byte> getByteFunc)
        {
            for (int i = 0; i < count; i++) writer.Write(getByteFunc(i));
        }
        #endregion

        /// <summary>
        /// Gathers eight register ranges (30 registers, 60 bytes) into one buffer, then parses them
        /// in the exact order they were appended. The current-state part is read in the middle
        /// through ReadCurrentStateFromReader and returned through the out parameter.
        /// </summary>
        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState)
        {
            // Append order defines the parse order below: 4–5 Id, 10–13 Number and date/time,
            // 15–18 state words, 898 second supply voltage, 19–23 options and timers, 26–29
            // jamming and sensor settings, 602–607 section/zone numbers, 899–902 second-battery
            // settings. Registers 14 and 24–25 are left out.
            var r = _channel.Read(address, 4, 2).ToList();
            r.AddRange(_channel.Read(address, 10, 4));
            r.AddRange(_channel.Read(address, 15, 4));
            r.AddRange(_channel.Read(address, 898, 1));
            r.AddRange(_channel.Read(address, 19, 5));
            r.AddRange(_channel.Read(address, 26, 4));
            r.AddRange(_channel.Read(address, 602, 6));
            r.AddRange(_channel.Read(address, 899, 4));

            var b = BitUtils.UShortsToBytes(r.ToArray());
            var generalInfo = new GeneralInfo();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                // Id spans registers 4 and 5 and is read as one 32-bit value; WriteGeneralInfo
                // writes it back as high word then low word.
                generalInfo.Id = BitUtils.NetworkToHostOrder(reader.ReadUInt32());
                generalInfo.Number = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                // Consumes registers 11–13 (date/time), 15–18 and 898. This is the same sequence
                // ReadCurrentState fetches, so both callers share one parser.
                currentState = ReadCurrentStateFromReader(reader);

                // Register 19 holds the option bits tested below with HasFlag; WriteGeneralInfo
                // rebuilds this word from fixed bit values.
                ControlOptions controlOptions = (ControlOptions)BitUtils.NetworkToHostOrder(reader.ReadUInt16());

                generalInfo.IsSupplyVoltageControlled1 = controlOptions.HasFlag(ControlOptions.SupplyVoltageControlled1);
                generalInfo.IsSupplyVoltageControlled2 = controlOptions.HasFlag(ControlOptions.SupplyVoltageControlled2);
                generalInfo.IsSupplyPresenceControlled = controlOptions.HasFlag(ControlOptions.SupplyPresenceControlled);
                generalInfo.IsCaseOpeningControlled = controlOptions.HasFlag(ControlOptions.CaseOpeningControlled);
                generalInfo.IsSoundAlertWhenArmDisarm = controlOptions.HasFlag(ControlOptions.SoundAlertWhenArmDisarm);
                generalInfo.IsSoundAlertWhenLowBattery1 = controlOptions.HasFlag(ControlOptions.SoundAlertLowBatteryLvl1);
                generalInfo.IsSoundAlertWhenLowBattery2 = controlOptions.HasFlag(ControlOptions.SoundAlertLowBatteryLvl2);
                generalInfo.IsSoundAlertAlarm220V = controlOptions.HasFlag(ControlOptions.SoundAlertAlarm220V);
                generalInfo.IsSoundAlertTamper = controlOptions.HasFlag(ControlOptions.SoundAlertTamper);
                generalInfo.IsSoundAlertWhenNoConnection = controlOptions.HasFlag(ControlOptions.SoundAlertWhenNoConnection);
                generalInfo.NotArmedIfAlarm220V = controlOptions.HasFlag(ControlOptions.NotArmedIfAlarm220V);

                // Registers 20–23 follow. SupplyControlTimeSeconds and the discharge time are
                // stored as words but cast to byte, so only the low byte survives.
                generalInfo.SupplyControlTimeSeconds = (byte)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                // The voltage is stored in tenths: raw 125 becomes 12.5. WriteGeneralInfo
                // multiplies by 10 and rounds to restore the word.
                generalInfo.DischargeVoltage1 = BitUtils.NetworkToHostOrder(reader.ReadUInt16()) / 10f;
                generalInfo.DischargeTimeSeconds1 = (byte)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                generalInfo.GprsPingTimerSeconds = BitUtils.NetworkToHostOrder(reader.ReadUInt16());

                // Register 26 packs two things: the low byte is the sensitivity and bits 8–12 are
                // flags. For example, 0x0132 gives enabled true, the other flags false and
                // sensitivity 0x32.
                var jammDetectFlags = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                generalInfo.IsJammDetectEnabled = (jammDetectFlags & 256) != 0;
                generalInfo.IsJammDetectSilent = (jammDetectFlags & 512) != 0;
                generalInfo.IsJammDetectSirenaOn = (jammDetectFlags & 1024) != 0;
                generalInfo.IsJammDetectLampa1On = (jammDetectFlags & 2048) != 0;
                generalInfo.IsJammDetectLampa2On = (jammDetectFlags & 4096) != 0;
                generalInfo.JammDetectSensivity = (ushort)(jammDetectFlags & 255);

                // Registers 27–29 are plain words, written back unchanged at 27–29 by
                // WriteGeneralInfo.
                generalInfo.SensorConfigurationAlarmCount = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                generalInfo.SensorConfigurationBlockTime = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                generalInfo.SensorConfigurationUnblockTime = BitUtils.NetworkToHostOrder(reader.ReadUInt16());

                // The six words from registers 602–607, in the same order WriteGeneralInfo writes
                // them.
                generalInfo.IsSupplyPresenceSectionNum = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                generalInfo.IsSupplyPresenceZoneNum = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                generalInfo.IsSupplyVoltageSectionNum1 = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                generalInfo.IsSupplyVoltageZoneNum1 = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                generalInfo.IsCaseOpeningSectionNum = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                generalInfo.IsCaseOpeningZoneNum = BitUtils.NetworkToHostOrder(reader.ReadUInt16());

                // The last four words come from registers 899–902 and describe the second supply.
                // The voltage again uses the tenths scaling.
                generalInfo.DischargeVoltage2 = BitUtils.NetworkToHostOrder(reader.ReadUInt16()) / 10f;
                generalInfo.DischargeTimeSeconds2 = (byte)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                generalInfo.IsSupplyVoltageSectionNum2 = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                generalInfo.IsSupplyVoltageZoneNum2 = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            }

            return generalInfo;
        }

        /// <summary>
        /// Parses the current-state block. The reader must be positioned at the date/time bytes,
        /// followed by signal, BER, voltage 1, status and voltage 2 words, 16 bytes in total.
        /// </summary>
        private static CurrentState ReadCurrentStateFromReader(BinaryReader reader)
        {
            var result = new CurrentState();
            // A null result from the BCD date reader is treated as corrupt data and ends the whole
            // read with FormatException instead of returning a partial state.
            var dateTime = reader.ReadDateTimeBcd(DateTimeKind.Local);
            if (dateTime == null) throw new FormatException("Не удалось прочитать дату и время (значение отсутствует).");
            result.DateTime = dateTime.Value;

            // The value 99 in the signal or BER word is mapped to null. Any other value is cast to
            // byte, so a raw 300 would become 44.
            ushort signalStrength = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            if (signalStrength == 99)
                result.SignalStrength = null;
            else
                result.SignalStrength = (byte)signalStrength;
            ushort ber = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            if (ber == 99)
                result.BitErrorRate = null;
            else
                result.BitErrorRate = (byte)ber;
            // Tenths of a volt, as in GeneralInfo: raw 138 reads as 13.8.
            result.SupplyVoltage1 = BitUtils.NetworkToHostOrder(reader.ReadUInt16()) / 10f;
            // Only two status bits are taken from this word; all other bits are ignored.
            var statusOptions = (StatusOptions)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            result.IsSupplyPresent = (statusOptions & StatusOptions.IsSupplyPresent) != 0;
            result.IsCaseOpen = (statusOptions & StatusOptions.IsTamperOpen) != 0;
            result.SupplyVoltage2 = BitUtils.NetworkToHostOrder(reader.ReadUInt16()) / 10f;

            return result;
        }

        /// <summary>
        /// Fetches just the registers the current-state parser needs: 11–13, 15–18 and 898.
        /// Register 14 is skipped, exactly as in ReadGeneralInfo.
        /// </summary>
        public CurrentState ReadCurrentState(byte address)
        {
            var r = _channel.Read(address, 11, 3).ToList();
            r.AddRange(_channel.Read(address, 15, 4));
            r.AddRange(_channel.Read(address, 898, 1));

            var b = BitUtils.UShortsToBytes(r.ToArray());
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
                return ReadCurrentStateFromReader(reader);
        }

        /// <summary>
        /// Reads two separate blocks: the cellular and server settings from registers 30–102 and
        /// the Ethernet settings from 500–510. Each block is parsed from its own stream, so a
        /// layout change in one does not shift the other.
        /// </summary>
        public ConnectionProperties ReadConnectionProperties(byte address)
        {
            // Registers 31, 94 and 99 are skipped. WriteConnectionProperties fills those same
            // positions with zero bytes so the writes line up with these reads.
            var list = _channel.Read(address, 30, 1).ToList();
            list.AddRange(_channel.Read(address, 32, 62));
            list.AddRange(_channel.Read(address, 95, 4));
            list.AddRange(_channel.Read(address, 100, 3));

            var b = BitUtils.UShortsToBytes(list.ToArray());
            var result = new ConnectionProperties();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                result.UseSim1 = reader.ReadBoolean();
                result.UseSim2 = reader.ReadBoolean();
                // The 124 bytes from registers 32–93 hold two 30-byte APNs, then two 16-byte user
                // names and two 16-byte passwords. Trim removes padding spaces around the text.
                result.Sim1Apn = reader.ReadAsciiString(30, System.Text.Encoding.ASCII).Trim();
                result.Sim2Apn = reader.ReadAsciiString(30, System.Text.Encoding.ASCII).Trim();
                result.Sim1UserName = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.Sim2UserName = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.Sim1Password = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.Sim2Password = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.UsePrimaryServer = reader.ReadBoolean();
                result.UseBackupServer = reader.ReadBoolean();
                // Each IPv4 address is four raw bytes taken in stream order, followed by its port
                // word; register 95 holds the two server flags before them.
                result.PrimaryServerIp = new IPAddress(reader.ReadBytes(4));
                result.PrimaryServerPort = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                result.BackupServerIp = new IPAddress(reader.ReadBytes(4));
                result.BackupServerPort = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            }

            // Register 501 is skipped here, and the write side puts two zero bytes there.
            list = _channel.Read(address, 500, 1).ToList();
            list.AddRange(_channel.Read(address, 502, 9));

            b = BitUtils.UShortsToBytes(list.ToArray());
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                result.UseEthernet = reader.ReadBoolean();
                result.UseEthernetDhcp = reader.ReadBoolean();
                result.EthernetIp = new IPAddress(reader.ReadBytes(4));
                result.EthernetMask = new IPAddress(reader.ReadBytes(4));
                result.EthernetGetway = new IPAddress(reader.ReadBytes(4));
                // The MAC is the last six bytes, registers 508–510, copied byte by byte in stream
                // order.
                result.MacAddr = new byte[6];
                result.MacAddr[0] = reader.ReadByte();result.MacAddr[1] = reader.ReadByte();result.MacAddr[2] = reader.ReadByte();result.MacAddr[3] = reader.ReadByte();result.MacAddr[4] = reader.ReadByte();result.MacAddr[5] = reader.ReadByte();
                // The MAC just read is also pushed into StaticMemory, so that shared static value
                // follows the last device read.
                StaticMemory.SetMacAddr(result.MacAddr);
            }

            return result;
        }

        /// <summary>
        /// Parses 48 bytes from registers 120–143 as four-byte entries: a type byte, a tries byte
        /// and a minutes word.
        /// </summary>
        public ConnectionConfiguration[] ReadConnectionConfigurations(byte address)
        {
            // The extension form UShortsToBytes is used here; it produces the same byte buffer as
            // the static calls elsewhere.
            var b = _channel.Read(address, 120, 24).ToArray().UShortsToBytes();
            var result = new ConnectionConfiguration[ConnectionConfiguration.Count];
            // Every slot is filled before parsing, so the returned array never holds null entries.
            for (int i = 0; i < ConnectionConfiguration.Count; i++) result[i] = new ConnectionConfiguration();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                // Entry 0 has no switch-back time. Its word is read and discarded so the next
                // entry starts at byte 4, and its minutes are reported as 0.
                result[0].ConnectionType = (ConnectionType)reader.ReadByte();
                result[0].TriesCount = reader.ReadByte();
                // Reading the word also keeps the stream aligned; WriteConnectionConfigurations
                // writes zero in this place.
                reader.ReadUInt16();
                result[0].MinutesToSwitchToPrimaryChannel = 0;
                for (int i = 1; i < ConnectionConfiguration.Count; i++)
                {
                    result[i].ConnectionType = (ConnectionType)reader.ReadByte();
                    result[i].TriesCount = reader.ReadByte();
                    result[i].MinutesToSwitchToPrimaryChannel = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                }
            }
            return result;
        }

        /// <summary>
        /// Fetches 29 registers from 150 (58 bytes) plus four from 610 (8 bytes), and parses all 66
        /// bytes in one pass. A second read of registers 310–313 then supplies the section values.
        /// </summary>
        public SensorConfiguration[] ReadSensorConfigurations(byte address)
        {
            // The count is 8 words of sensor values plus 13 words of packed settings: 2 bit bytes,
            // 8 type bytes, 4 bit bytes, 24 delay bytes and 4 bit bytes.
            var list = _channel.Read(address, 150, 8 * 2 + 13).ToList();
            list.AddRange(_channel.Read(address, 610, 4));
            var b = BitUtils.UShortsToBytes(list.ToArray());
            var result = new SensorConfiguration[8];
            for (int i = 0; i < 8; i++) result[i] = new SensorConfiguration();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                // The first 16 bytes are the live sensor values; WriteSensorConfigurations starts
                // at 158 and does not write them.
                var sensorValues = ReadSensorValuesFromReader(reader);
                for (int i = 0; i < 8; i++) result[i].Value = sensorValues[i];

                // Each bit byte carries one flag for all eight sensors, with sensor i in bit i.
                ForEachBit(reader.ReadByte(), (i, v) => result[i].IsMonitored = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].Monitor24Hours = v);
                // Types outside 1–10 are replaced by 1, so a raw 0 or 0xFF reads as type 1.
                ReadBytes(reader, 8, (i, v) => result[i].Type = (SensorType)(byte)(1 <= v&& v <= 10 ? v : 1));
                ForEachBit(reader.ReadByte(), (i, v) => result[i].ControlOutputLamp1 = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].ControlOutputLamp2 = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].ControlOutputSiren = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].FastArming = v);
                // The three delay arrays each hold one byte per sensor, in siren, arming,
                // disarming order.
                ReadBytes(reader, 8, (i, v) => result[i].DelaySiren = v);
                ReadBytes(reader, 8, (i, v) => result[i].DelayArming = v);
                ReadBytes(reader, 8, (i, v) => result[i].DelayDisarming = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].BuzzerDisabled = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].MonitorLoopRecovery = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].IsBlockEnable = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].IsIndicationEnable = v);
                // These eight bytes are the ones fetched from registers 610–613 and appended last.
                ReadBytes(reader, 8, (i, v) => result[i].DelayRecoveryControl = v);
            }

            // Section numbers live apart at registers 310–313. Values outside 1–8 are replaced by
            // 17, so a raw 0 reads as RazdelType 17.
            list = _channel.Read(address, 310, 4).ToList();
            b = BitUtils.UShortsToBytes(list.ToArray());
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
                ReadBytes(reader, 8, (i, v) => result[i].Razdel = (RazdelType)(byte)(1 <= v && v <= 8 ? v : 17));
            return result;
        }

        /// <summary>
        /// Reads only the eight value registers from 150, without any configuration bytes.
        /// </summary>
        public ushort[] ReadSensors(byte address)
        {
            var b = _channel.Read(address, 150, 8).ToArray().UShortsToBytes();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII)) return ReadSensorValuesFromReader(reader);
        }

        /// <summary>
        /// Fills a caller-supplied array in place instead of returning a new one. The array must be
        /// non-null and exactly Key.Count long, and each element must already exist, because its
        /// fields are assigned directly.
        /// </summary>
        public void ReadKeys(byte address, Key[] keys)
        {
            if (keys == null) throw new ArgumentNullException("keys");
            if (keys.Length != Key.Count) throw new ArgumentException("Кличестово элементов в массиве должно быть " + Key.Count + ".", "keys");
            // Key records are five registers each (8 id bytes plus one functions word), packed
            // from register 180. That is the same stride ReadKey and WriteKey use.
            var b = _channel.Read(address, 180, 125).ToArray().UShortsToBytes();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
                for (int i = 0; i < Key.Count; i++) ReadKeyFromReader(reader, keys[i]);
            // A second block from 315 holds one word per key with its section bits.
            b = _channel.Read(address, 315, 25).ToArray().UShortsToBytes();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                for (int i = 0; i < Key.Count; i++)
                {
                    // Bits 0–7 map to Razdel1–Razdel8; for example, 0x0005 sets Razdel1 and
                    // Razdel3 only.
                    var razdelBits = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    keys[i].Razdel1 = (razdelBits & 1) != 0;
                    keys[i].Razdel2 = (razdelBits & 2) != 0;
                    keys[i].Razdel3 = (razdelBits & 4) != 0;
                    keys[i].Razdel4 = (razdelBits & 8) != 0;
                    keys[i].Razdel5 = (razdelBits & 16) != 0;
                    keys[i].Razdel6 = (razdelBits & 32) != 0;
                    keys[i].Razdel7 = (razdelBits & 64) != 0;
                    keys[i].Razdel8 = (razdelBits & 128) != 0;
                }
            }
        }

        /// <summary>
        /// Reads the eight-byte id at registers 306–309 into a new Key. Only Id is set; no
        /// functions word is read here.
        /// </summary>
        public Key ReadKeyTemplate(byte address)
        {
            var b = _channel.Read(address, 306, 4).ToArray().UShortsToBytes();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                var result = new Key();
                var id = new byte[8];
                for (var j = 0; j < 8; j++) id[j] = reader.ReadByte();
                // The device stores id bytes in the opposite order from Key.Id, so they are
                // reversed here as in ReadKeyFromReader.
                Array.Reverse(id);
                result.Id = id;
                return result;
            }
        }

        /// <summary>
        /// Reads the single five-register record for keyIndex; the index is zero-based.
        /// </summary>
        public Key ReadKey(byte address, int keyIndex)
        {
            // Start register is 180 + 5·keyIndex: index 3 reads 195–199.
            var b = _channel.Read(address, (ushort)(180 + keyIndex * 5), 5).ToArray().UShortsToBytes();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                var result = new Key();
                ReadKeyFromReader(reader, result);
                return result;
            }
        }

        /// <summary>
        /// Reads the bus device table as eight-byte entries and returns one entry per bus address,
        /// except the unit's own address, which is skipped.
        /// </summary>
        public IEnumerable<Rs485DeviceConfiguration> ReadRs485DeviceConfigurations(byte address, DevicesTypes currentType, ushort currentDevNumber)
        {
            // The expression evaluates to 64 registers, so the two reads cover 620–683 and
            // 684–747: 256 bytes, or room for 32 entries.
            const ushort count = 32 * 2 * 2 / 2;
            // The two range reads are concatenated before parsing, so one entry may straddle the
            // boundary between them.
            var b = _channel.Read(address, 620, count).Concat(_channel.Read(address, 620 + count, count)).ToArray().UShortsToBytes();
            var result = new List<Rs485DeviceConfiguration>();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                for (var j = 0; j < Rs485DeviceConfiguration.MaxCount; j++)
                {
                    // Entry layout: a flags/address byte, a type byte, a device-number word and
                    // four bytes that are skipped. Entry j stands for bus address j+1.
                    var flagsAndAddress = reader.ReadByte();
                    var curAddress = (byte)(j + 1);
                    // The unit's own slot is consumed but not returned, so the list has one entry
                    // fewer than MaxCount when address falls inside the table.
                    if (curAddress == address)
                    {
                        // Seven bytes are skipped here, and also in the 0xFF branch, so every
                        // entry takes eight bytes and the next entry stays aligned.
                        reader.ReadBytes(4 + 2 + 1);
                    }
                    else if (flagsAndAddress == 0xff)
                    {
                        reader.ReadBytes(4 + 2 + 1);
                        result.Add(new Rs485DeviceConfiguration(curAddress, false, 0, 0, false));
                    }
                    else
                    {
                        // Type byte, then device number; 0xFFFF in the number is reported as 0.
                        var t = (DevicesTypes)reader.ReadByte();
                        var devNum = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                        if (devNum == 0xffff) devNum = 0;
                        reader.ReadUInt32();
                        // The second constructor argument is true when bit 7 is clear.
                        // WriteRs485Config sets bit 7 when IsUsing is false.
                        var ignoreError = (flagsAndAddress & 128) == 0;
                        // Only the three listed device types are kept; any other type byte becomes
                        // 0, which also clears the flag and the device number.
                        if (t != DevicesTypes.MITANO850Rs && t != DevicesTypes.MITANODtr && t != DevicesTypes.BolidS2000PP) t = 0;
                        if (t == 0)
                        {
                            ignoreError = false;
                            devNum = 0;
                        }
                        result.Add(new Rs485DeviceConfiguration(curAddress, ignoreError, t, devNum, false));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads recordsCount archive records starting at recordIndex from input registers, not the
        /// holding registers used elsewhere. Each record is decoded from a 30-byte slice.
        /// </summary>
        public IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount)
        {
            // Start and count are the record position and count times ArchiveItem.ValuesCount;
            // both are cast to ushort.
            var b = _channel.ReadInputRegisters(address, (ushort)(recordIndex * ArchiveItem.ValuesCount), (ushort)(recordsCount * ArchiveItem.ValuesCount)).ToArray().UShortsToBytes();
            var result = new List<ArchiveItem>();
            for (var i = 0; i < recordsCount; i++)
            {
                // Slice i starts at byte 30·i; for example, record 2 is bytes 60–89 of the buffer.
                var rawRecord = new byte[30];
                Array.Copy(b, 30 * i, rawRecord, 0, 30);
                var item = ArchiveReader.Read(rawRecord, recordIndex + i);
                // ArchiveReader.Read gets the absolute index recordIndex + i. Records it returns
                // as null are dropped, so the list can be shorter than recordsCount.
                if (item != null) result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Register 25 holds a count, and the last index is that count minus one.
        /// </summary>
        public int ReadLastRecordIndex(byte address)
        {
            // A raw 10 gives 9. The ushort cast makes a raw 0 wrap to 65535 instead of returning
            // -1.
            var b = _channel.Read(address, 25, 1).ToArray().UShortsToBytes();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
                return (ushort)(BitUtils.NetworkToHostOrder(reader.ReadUInt16()) - 1);
        }

        /// <summary>
        /// Reads one 37-register (74-byte) block for one of two outputs; WritePgmOut writes the
        /// same block back.
        /// </summary>
        public PgmOut ReadPgm(byte unitAddress, bool first)
        {
            // The first output starts at 340 and the second at 390, so the blocks are 50 registers
            // apart.
            var start = (ushort)(first ? 340 : 390);
            var b = _channel.Read(unitAddress, start, 37).ToArray().UShortsToBytes();
            var result = new PgmOut();
            using (var ms = new MemoryStream(b))
            using (var reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                // Bit 0 is Enabled, bit 1 is Value and the high byte is the action code; for
                // example, 0x0303 gives enabled, value on and action 3.
                var f = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                result.Enabled = (f & 0x0001) > 0;
                result.Value = (f & 0x0002) > 0;
                // The action is the high byte of the same word, and WritePgmOut shifts it back
                // into the high byte.
                result.Action = (PgmAction)(byte)((f >> 8) & 0xff);
                result.PeriodSeconds = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                // The condition word uses bits 0–7, one event each, in the order assigned below.
                var condF = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                result.TamperOpened = (condF & (1 << 0)) > 0;
                result.Power220Failed = (condF & (1 << 1)) > 0;
                result.BatteryDischarged = (condF & (1 << 2)) > 0;
                result.CodeBruteforced = (condF & (1 << 3)) > 0;
                result.RrtArrival = (condF & (1 << 4)) > 0;
                result.ForcedDisarm = (condF & (1 << 5)) > 0;
                result.Armed = (condF & (1 << 6)) > 0;
                result.Disarmed = (condF & (1 << 7)) > 0;
                // Two single bytes follow: zone-broken bits first, then zone-alert bits, eight
                // zones each with zone i in bit i.
                ForEachBit(reader.ReadByte(), (i, v) => result.ZoneBroken[i] = v);
                ForEachBit(reader.ReadByte(), (i, v) => result.ZoneAlert[i] = v);
                // Bits 0–3 enable phones 1–4 and bits 8–11 set their one-second answer option; the
                // bits in between are ignored.
                var phF = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                result.Phone1Enabled = (phF & (1 << 0)) > 0;
                result.Phone2Enabled = (phF & (1 << 1)) > 0;
                result.Phone3Enabled = (phF & (1 << 2)) > 0;
                result.Phone4Enabled = (phF & (1 << 3)) > 0;
                result.Phone1Answer1Sec = (phF & (1 << 8)) > 0;
                result.Phone2Answer1Sec = (phF & (1 << 9)) > 0;
                result.Phone3Answer1Sec = (phF & (1 << 10)) > 0;
                result.Phone4Answer1Sec = (phF & (1 << 11)) > 0;
                // Four 16-byte phone fields complete the 74 bytes.
                result.Phone1 = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.Phone2 = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.Phone3 = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.Phone4 = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
            }
            return result;
        }

        /// <summary>
        /// Writes one word to the register just past the 37-register block: 340+37 = 377 or 390+37
        /// = 427. The word carries only bit 1, set from closed, so closed true writes 2 and false
        /// writes 0.
        /// </summary>
        public void WritePgmValue(byte unitAddress, bool first, bool closed, bool enabled, PgmAction action)
        {
            var currentFlagsAddress = (ushort)(first ? 377 : 427);
            ushort currentFlags = 0;
            currentFlags |= (ushort)((closed ? 1 : 0) << 1);
            _channel.WriteSingleRegister(unitAddress, currentFlagsAddress, currentFlags);
        }

        /// <summary>
        /// Parses one ten-byte key record: the eight id bytes, reversed into Key.Id, then a
        /// functions word.
        /// </summary>
        private static void ReadKeyFromReader(BinaryReader r, Key key)
        {
            var id = new byte[8];
            for (int j = 0; j < 8; j++) id[j] = r.ReadByte();
            Array.Reverse(id);
            key.Id = id;
            // Only the low byte of the functions word is kept, cast to KeyFunctions.
            key.Functions = (KeyFunctions)(byte)BitUtils.NetworkToHostOrder(r.ReadUInt16());
            // A code that is not a defined KeyFunctions value falls back to NotUsed, so later code
            // never sees an unknown value.
            if (!Enum.IsDefined(typeof(KeyFunctions), key.Functions)) key.Functions = KeyFunctions.NotUsed;
        }

        /// <summary>
        /// Starting a scan writes keyIndex+1 to register 305, so the slot number is one-based on
        /// the device. Poll with IsKeyScanned afterwards.
        /// </summary>
        public void StartScanKey(byte address, int keyIndex) { _channel.Write(address, 305, new[] { (ushort)(keyIndex + 1) }); }

        /// <summary>
        /// Polls the scan register. It returns true once the device has cleared it to 0, and false
        /// while any other ordinary value remains.
        /// </summary>
        public bool IsKeyScanned(byte address)
        {
            var val = _channel.Read(address, 305, 1)[0];
            // Values 0x81–0x99 mean the key is already stored. Scanning is cancelled first, then
            // the slot number from the low five bits is reported; for example, 0x83 reports cell
            // 3.
            if (0x81 <= val && val <= 0x99)
            {
                CancelKeyScanning(address);
                throw new InvalidOperationException(string.Format("Этот ключ уже записан в ячейку {0}.", val & 0x1f));
            }
            return val == 0;
        }

        /// <summary>
        /// Clears register 305 with a single-register write; 0 is also the value IsKeyScanned
        /// treats as finished.
        /// </summary>
        public void CancelKeyScanning(byte address) { _channel.WriteSingleRegister(address, 305, 0); }

        /// <summary>
        /// Writes the clock into registers starting at 11, the same place ReadCurrentState takes
        /// the date/time from.
        /// </summary>
        public void WriteDateTime(byte address, DateTime dateTime)
        {
            // Six BCD fields in day, month, two-digit year, hour, minute, second order; year 2024
            // is sent as 24. The byte cast wraps years outside 2000–2255.
            var byteArray = BcdConverter.Encode(new[] { (byte)dateTime.Day, (byte)dateTime.Month, (byte)(dateTime.Year - 2000), (byte)dateTime.Hour, (byte)dateTime.Minute, (byte)dateTime.Second });
            var buffer = byteArray.BytesToUShorts();
            _channel.Write(address, 11, buffer);
        }

        /// <summary>
        /// Splits the 32-bit value into high word then low word at registers 6–7; for example,
        /// 0x00012345 becomes {0x0001, 0x2345}.
        /// </summary>
        public void WriteTempPassword(byte address, uint password) { _channel.Write(address, 6, new ushort[] { (ushort)(password >> 16), (ushort)(password & 0xffff) }); }

        /// <summary>
        /// Writes the two blocks read by ReadConnectionProperties: registers 30–102 and then
        /// 500–510. It also pushes the MAC to StaticMemory.
        /// </summary>
        public void WriteConnectionProperties(byte address, ConnectionProperties connectionProperties)
        {
            ushort[] buffer;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    writer.Write(connectionProperties.UseSim1);
                    writer.Write(connectionProperties.UseSim2);
                    // These two zero bytes fill register 31, which the reader skips; without them
                    // every later field would shift by one register.
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.WriteAsciizString(connectionProperties.Sim1Apn, 30, System.Text.Encoding.ASCII);
                    writer.WriteAsciizString(connectionProperties.Sim2Apn, 30, System.Text.Encoding.ASCII);
                    writer.WriteAsciizString(connectionProperties.Sim1UserName, 16, System.Text.Encoding.ASCII);
                    writer.WriteAsciizString(connectionProperties.Sim2UserName, 16, System.Text.Encoding.ASCII);
                    writer.WriteAsciizString(connectionProperties.Sim1Password, 16, System.Text.Encoding.ASCII);
                    writer.WriteAsciizString(connectionProperties.Sim2Password, 16, System.Text.Encoding.ASCII);
                    // Zero bytes for register 94, the gap between the passwords and the server
                    // flags.
                    writer.Write((byte)0); writer.Write((byte)0);
                    writer.Write(connectionProperties.UsePrimaryServer);
                    writer.Write(connectionProperties.UseBackupServer);
                    // GetAddressBytes must return four bytes for the layout to hold, so these
                    // addresses need to be IPv4.
                    writer.Write(connectionProperties.PrimaryServerIp.GetAddressBytes());
                    writer.Write(BitUtils.HostToNetworkOrder(connectionProperties.PrimaryServerPort));
                    // Two false bytes fill register 99 between the primary port and the backup
                    // address.
                    writer.Write(false);
                    writer.Write(false);
                    writer.Write(connectionProperties.BackupServerIp.GetAddressBytes());
                    writer.Write(BitUtils.HostToNetworkOrder(connectionProperties.BackupServerPort));
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            // The first block is 146 bytes, 73 registers from 30 to 102, and must be written
            // before the second block.
            _channel.Write(address, 30, buffer);

            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    writer.Write(connectionProperties.UseEthernet);
                    writer.Write(connectionProperties.UseEthernetDhcp);
                    // Zero bytes for register 501; the addresses and MAC then land on 502–510.
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.Write(connectionProperties.EthernetIp.GetAddressBytes());
                    writer.Write(connectionProperties.EthernetMask.GetAddressBytes());
                    writer.Write(connectionProperties.EthernetGetway.GetAddressBytes());
                    writer.Write(connectionProperties.MacAddr[0]); writer.Write(connectionProperties.MacAddr[1]); writer.Write(connectionProperties.MacAddr[2]);
                    writer.Write(connectionProperties.MacAddr[3]); writer.Write(connectionProperties.MacAddr[4]); writer.Write(connectionProperties.MacAddr[5]);
                    // The MAC array must have at least six entries; the values written here also
                    // become the StaticMemory MAC.
                    StaticMemory.SetMacAddr(connectionProperties.MacAddr);
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.Write(address, 500, buffer);
        }

        /// <summary>
        /// Writes the four-byte entries at register 120, mirroring ReadConnectionConfigurations;
        /// the array must hold at least ConnectionConfiguration.Count entries.
        /// </summary>
        public void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations)
        {
            ushort[] buffer;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    writer.Write((byte)connectionConfigurations[0].ConnectionType);
                    writer.Write(connectionConfigurations[0].TriesCount);
                    // Entry 0 gets a zero word where the others carry their minutes, matching the
                    // value the reader discards.
                    writer.Write((ushort)0);
                    for (int i = 1; i < ConnectionConfiguration.Count; i++)
                    {
                        writer.Write((byte)connectionConfigurations[i].ConnectionType);
                        writer.Write(connectionConfigurations[i].TriesCount);
                        writer.Write(BitUtils.HostToNetworkOrder(connectionConfigurations[i].MinutesToSwitchToPrimaryChannel));
                    }
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.Write(address, 120, buffer);
        }

        /// <summary>
        /// Stores the current local time as whole seconds since 1970-01-01 in a per-address slot of
        /// four registers starting at 748.
        /// </summary>
        public void WriteConfigDateTime(byte address)
        {
            ushort[] tab;
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                // The uint cast drops the fractional seconds; BinaryWriter emits the value least
                // significant byte first.
                writer.Write((uint)DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                // The bytes are split into two words and their order is reversed, so the high word
                // goes first on the wire.
                tab = BitUtils.BytesToUShortsWithoutOrder(ms.ToArray()).Reverse().ToArray();
            }
            // The slot is 748 + 4·(address−1): address 3 writes 756–757, and two of its four
            // registers are filled.
            var startAddress = (ushort)(748 + (address - 1) * 4);
            _channel.WriteMultipleRegisters(address, startAddress, tab);
        }

        /// <summary>
        /// Writes three separate ranges: the packed flags and delays at 158, the sections at 310
        /// and the recovery delays at 610. The sensor values at 150–157 are left untouched.
        /// </summary>
        public void WriteSensorConfigurations(byte address, SensorConfiguration[] sensorConfigurations)
        {
            ushort[] buffer;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    // The byte order below mirrors the reader after its 16 value bytes: 2 bit
                    // bytes, 8 types, 4 bit bytes, 24 delay bytes and 4 bit bytes, 42 bytes in
                    // total.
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
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            // 158 = 150 + 8, so the 21 registers start right after the sensor values.
            _channel.Write(address, 158, buffer);

            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    WriteBytes(writer, 8, i => (byte)sensorConfigurations[i].Razdel);
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            // Section bytes are written as stored; the reader maps anything outside 1–8 to 17.
            _channel.Write(address, 310, buffer);

            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    WriteBytes(writer, 8, i => sensorConfigurations[i].DelayRecoveryControl);
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            // These recovery delays are the bytes the reader appends from register 610.
            _channel.Write(address, 610, buffer);
        }

        /// <summary>
        /// Writes all key records from register 180, then one section-bits word per key from 315.
        /// The array must hold at least Key.Count keys.
        /// </summary>
        public void WriteKeys(byte address, Key[] keys)
        {
            ushort[] buffer;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    // Each record is ten bytes, so key i lands at 180 + 5·i, the same stride
                    // ReadKey uses.
                    for (int i = 0; i < Key.Count; i++) WriteKeyToWriter(keys[i], writer);
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.Write(address, 180, buffer);
            ushort razdelBits;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    for (int i = 0; i < Key.Count; i++)
                    {
                        razdelBits = 0;
                        if (keys[i].Razdel1) razdelBits |= 1;
                        if (keys[i].Razdel2) razdelBits |= 2;
                        if (keys[i].Razdel3) razdelBits |= 4;
                        if (keys[i].Razdel4) razdelBits |= 8;
                        if (keys[i].Razdel5) razdelBits |= 16;
                        if (keys[i].Razdel6) razdelBits |= 32;
                        if (keys[i].Razdel7) razdelBits |= 64;
                        if (keys[i].Razdel8) razdelBits |= 128;
                        // Razdel1–Razdel8 set bits 0–7, the inverse of the decode in ReadKeys; for
                        // example, Razdel2 and Razdel4 give 0x000A.
                        writer.Write(BitUtils.HostToNetworkOrder(razdelBits));
                    }
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.Write(address, 315, buffer);
        }

        /// <summary>
        /// Overwrites a single key record at 180 + 5·index, leaving the section words at 315
        /// unchanged.
        /// </summary>
        public void WriteKey(byte address, int index, Key key)
        {
            ushort[] buffer;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    WriteKeyToWriter(key, writer);
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.Write(address, (ushort)(180 + index * 5), buffer);
        }

        /// <summary>
        /// Serializes a PgmOut into the same 74-byte block ReadPgm parses, at 340 or 390.
        /// </summary>
        public void WritePgmOut(byte unitAddress, bool first, PgmOut pgmOut)
        {
            var addr = (ushort)(first ? 340 : 390);
            ushort[] b;
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    ushort flags = 0;
                    flags |= (ushort)(pgmOut.Enabled ? 1 << 0 : 0);
                    flags |= (ushort)(pgmOut.Value ? 1 << 1 : 0);
                    // The action byte goes into the high byte and the two flags into bits 0–1.
                    flags |= (ushort)((byte)pgmOut.Action << 8);
                    writer.Write(BitUtils.HostToNetworkOrder(flags));

                    writer.Write(BitUtils.HostToNetworkOrder(pgmOut.PeriodSeconds));

                    ushort condF = 0;
                    condF |= (ushort)(pgmOut.TamperOpened ? 1 << 0 : 0);
                    condF |= (ushort)(pgmOut.Power220Failed ? 1 << 1 : 0);
                    condF |= (ushort)(pgmOut.BatteryDischarged ? 1 << 2 : 0);
                    condF |= (ushort)(pgmOut.CodeBruteforced ? 1 << 3 : 0);
                    condF |= (ushort)(pgmOut.RrtArrival ? 1 << 4 : 0);
                    condF |= (ushort)(pgmOut.ForcedDisarm ? 1 << 5 : 0);
                    condF |= (ushort)(pgmOut.Armed ? 1 << 6 : 0);
                    condF |= (ushort)(pgmOut.Disarmed ? 1 << 7 : 0);
                    writer.Write(BitUtils.HostToNetworkOrder(condF));

                    // Both zone bytes are packed into one word: ZoneBroken in the high byte,
                    // ZoneAlert in the low byte.
                    ushort dF = (ushort)(GetBits(i => pgmOut.ZoneBroken[i]) << 8);
                    dF |= GetBits(i => pgmOut.ZoneAlert[i]);
                    writer.Write(BitUtils.HostToNetworkOrder(dF));

                    ushort phF = 0;
                    phF |= (ushort)(pgmOut.Phone1Enabled ? 1 << 0 : 0);
                    phF |= (ushort)(pgmOut.Phone2Enabled ? 1 << 1 : 0);
                    phF |= (ushort)(pgmOut.Phone3Enabled ? 1 << 2 : 0);
                    phF |= (ushort)(pgmOut.Phone4Enabled ? 1 << 3 : 0);
                    phF |= (ushort)(pgmOut.Phone1Answer1Sec ? 1 << 8 : 0);
                    phF |= (ushort)(pgmOut.Phone2Answer1Sec ? 1 << 9 : 0);
                    phF |= (ushort)(pgmOut.Phone3Answer1Sec ? 1 << 10 : 0);
                    phF |= (ushort)(pgmOut.Phone4Answer1Sec ? 1 << 11 : 0);
                    writer.Write(BitUtils.HostToNetworkOrder(phF));
                    // Each phone field is written into a 16-byte slot, matching the 16-byte reads
                    // in ReadPgm.
                    writer.WriteAsciizString(pgmOut.Phone1, 16, System.Text.Encoding.ASCII);
                    writer.WriteAsciizString(pgmOut.Phone2, 16, System.Text.Encoding.ASCII);
                    writer.WriteAsciizString(pgmOut.Phone3, 16, System.Text.Encoding.ASCII);
                    writer.WriteAsciizString(pgmOut.Phone4, 16, System.Text.Encoding.ASCII);
                }
                b = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.Write(unitAddress, addr, b);
        }

        /// <summary>
        /// Writes the bus device table, sorted by bus address, in two writes: at most 16 entries at
        /// 620, then the rest after them, capped at MaxCount.
        /// </summary>
        public void WriteRs485Config(byte address, Rs485DeviceConfiguration[] config)
        {
            ushort[] buffer;
            int curCount = 0;
            // Sorting fixes the on-device order, so table position follows AddressRs485 and not
            // the caller's array order.
            var sortedConfig = config.OrderBy(x => x.AddressRs485).ToArray();
            using (var ms = new MemoryStream())
            {
                using (var dW = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    // 16 entries at eight bytes each fill 128 bytes, the 64 registers of the first
                    // range.
                    for (int i = 0; i < sortedConfig.Length && i < 16; i++)
                    {
                        // Bit 7 is set when IsUsing is false and the address is ORed into the same
                        // byte; address 5 not in use gives 0x85.
                        dW.Write((byte)((!sortedConfig[i].IsUsing ? 1 : 0) << 7 | sortedConfig[i].AddressRs485));
                        // Type 0 is written as 0xFF.
                        dW.Write((byte)(sortedConfig[i].Type != 0 ? (int)sortedConfig[i].Type : 0xff));
                        dW.Write(BitUtils.HostToNetworkOrder(sortedConfig[i].DeviceNumber));
                        // The four 0xFF bytes fill the part of each entry that
                        // ReadRs485DeviceConfigurations skips.
                        dW.Write(new byte[]{0xff,0xff,0xff,0xff});
                    }
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
                _channel.Write(address, 620, buffer);
                // curCount is the number of bytes already written; with 20 entries it is 128.
                curCount += buffer.Length * 2;
            }

            using (var ms = new MemoryStream())
            {
                using (var dW = new BinaryWriter(ms, System.Text.Encoding.ASCII))
                {
                    // The second pass resumes at entry curCount/8. With 20 entries it writes
                    // entries 16–19; with 10 entries it starts at 10 and writes no entries.
                    for (int i = curCount / 8; i < sortedConfig.Length && i < Rs485DeviceConfiguration.MaxCount; i++)
                    {
                        dW.Write((byte)((!sortedConfig[i].IsUsing ? 1 : 0) << 7 | sortedConfig[i].AddressRs485));
                        dW.Write((byte)(sortedConfig[i].Type != 0 ? (int)sortedConfig[i].Type : 0xff));
                        dW.Write(BitUtils.HostToNetworkOrder(sortedConfig[i].DeviceNumber));
                        dW.Write(new byte[] { 0xff, 0xff, 0xff, 0xff });
                    }
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
                // The start register is 620 + curCount/2, which is 684 after a full first block.
                _channel.Write(address, (ushort)(620 + curCount / 2), buffer);
            }
        }

        /// <summary>
        /// Writes the ten-byte record ReadKeyFromReader parses: the reversed id, then the functions
        /// code as a word.
        /// </summary>
        private static void WriteKeyToWriter(Key key, BinaryWriter writer)
        {
            // Cloning before the reverse keeps the caller's Key.Id in its original order.
            var id = (byte[])key.Id.Clone();
            Array.Reverse(id);
            writer.Write(id);
            // The functions value is narrowed to a byte before being widened into the word, so
            // only its low eight bits are stored.
            writer.Write(BitUtils.HostToNetworkOrder((ushort)(byte)key.Functions));
        }

        /// <summary>
        /// Register 2 receives 1 to enable and 0 to disable.
        /// </summary>
        public void SetProgrammingMode(byte address, bool enabled)
        {
            var k = new ushort[] { (ushort)(enabled ? 1 : 0) };
            _channel.Write(address, 2, k);
        }

        /// <summary>
        /// Writes general settings in register groups that match ReadGeneralInfo. If the address is
        /// being changed, that is done first and every later write goes to the new address.
        /// </summary>
        public void WriteGeneralInfo(DeviceMitanoKalancha device)
        {
            ushort[] k;
            // The new address is written through the old address to register 3. DeviceInfo.Address
            // is then updated so the remaining writes reach the unit under its new address.
            if (device.NewAddress != device.DeviceInfo.Address)
            {
                k = new ushort[] { device.NewAddress };
                _channel.Write(device.DeviceInfo.Address, 3, k);
                device.DeviceInfo.Address = device.NewAddress;
                // After a readdress, the configuration time is also stored, in the slot for
                // device.Address.
                WriteConfigDateTime(device.Address);
            }
            // The Id is split high word then low word into registers 4–5, matching the 32-bit
            // read.
            k = new ushort[] { (ushort)(device.GeneralInfo.Id >> 16), (ushort)(device.GeneralInfo.Id & 0xffff) };
            _channel.Write(device.DeviceInfo.Address, 4, k);
            k = new ushort[] { device.GeneralInfo.Number };
            _channel.Write(device.DeviceInfo.Address, 10, k);

            // The bits are fixed here: voltage 1 is 1, presence 2, case 4 and so on up to 0x400.
            // For example, voltage control 1 together with not-armed-on-220V gives 0x101.
            var controlOptions = (ushort)((device.GeneralInfo.IsSupplyVoltageControlled1 ? 1 : 0) |
                (device.GeneralInfo.IsSupplyPresenceControlled ? 2 : 0) | (device.GeneralInfo.IsCaseOpeningControlled ? 4 : 0) |
                (device.GeneralInfo.IsSoundAlertWhenArmDisarm ? 8 : 0) | (device.GeneralInfo.IsSoundAlertWhenLowBattery1 ? 0x10 : 0) |
                (device.GeneralInfo.IsSoundAlertAlarm220V ? 0x20 : 0) | (device.GeneralInfo.IsSoundAlertTamper ? 0x40 : 0) |
                (device.GeneralInfo.IsSoundAlertWhenNoConnection ? 0x80 : 0) | (device.GeneralInfo.NotArmedIfAlarm220V ? 0x100 : 0) |
                (device.GeneralInfo.IsSupplyVoltageControlled2 ? 0x200 : 0) | (device.GeneralInfo.IsSoundAlertWhenLowBattery2 ? 0x400 : 0));

            // Registers 19–23; the voltage is stored in tenths, so 12.46 becomes 125.
            k = new ushort[]
            {
                controlOptions, device.GeneralInfo.SupplyControlTimeSeconds, (ushort)Math.Round(device.GeneralInfo.DischargeVoltage1 * 10), device.GeneralInfo.DischargeTimeSeconds1, device.GeneralInfo.GprsPingTimerSeconds
            };
            _channel.Write(device.DeviceInfo.Address, 19, k);

            // The sensitivity occupies the low byte and the five flags are ORed into bits 8–12,
            // the inverse of ReadGeneralInfo's decode.
            ushort jammDetectFlags = device.GeneralInfo.JammDetectSensivity;
            if (device.GeneralInfo.IsJammDetectEnabled) jammDetectFlags |= 1 << 8;
            if (device.GeneralInfo.IsJammDetectSilent) jammDetectFlags |= 1 << 9;
            if (device.GeneralInfo.IsJammDetectSirenaOn) jammDetectFlags |= 1 << 10;
            if (device.GeneralInfo.IsJammDetectLampa1On) jammDetectFlags |= 1 << 11;
            if (device.GeneralInfo.IsJammDetectLampa2On) jammDetectFlags |= 1 << 12;

            k = new ushort[]
            {
                jammDetectFlags, device.GeneralInfo.SensorConfigurationAlarmCount, device.GeneralInfo.SensorConfigurationBlockTime, device.GeneralInfo.SensorConfigurationUnblockTime
            };
            _channel.Write(device.DeviceInfo.Address, 26, k);

            k = new ushort[]
            {
                device.GeneralInfo.IsSupplyPresenceSectionNum, device.GeneralInfo.IsSupplyPresenceZoneNum, device.GeneralInfo.IsSupplyVoltageSectionNum1, device.GeneralInfo.IsSupplyVoltageZoneNum1,
                device.GeneralInfo.IsCaseOpeningSectionNum, device.GeneralInfo.IsCaseOpeningZoneNum
            };
            _channel.Write(device.DeviceInfo.Address, 602, k);

            k = new ushort[]
            {
                (ushort)Math.Round(device.GeneralInfo.DischargeVoltage2 * 10), device.GeneralInfo.DischargeTimeSeconds2, device.GeneralInfo.IsSupplyVoltageSectionNum2, device.GeneralInfo.IsSupplyVoltageZoneNum2
            };
            // Registers 899–902 carry the second-supply settings, with the same tenths scaling for
            // voltage.
            _channel.Write(device.DeviceInfo.Address, 899, k);
        }

        /// <summary>
        /// Serializes the whole device as indented XML using the default root element name for
        /// DeviceMitanoKalancha.
        /// </summary>
        public void SaveToFile(DeviceMitanoKalancha device, string fileName)
        {
            using (XmlWriter xw = XmlWriter.Create(fileName, new XmlWriterSettings() { Indent = true }))
            {
                var xsr = new XmlSerializer(typeof(DeviceMitanoKalancha));
                xsr.Serialize(xw, device);
            }
        }

        /// <summary>
        /// Tries the default root name and then the alternative root names in turn, keeping the
        /// first serializer whose CanDeserialize accepts the file. If none matches, the last one is
        /// used and Deserialize throws.
        /// </summary>
        public DeviceMitanoKalancha LoadFromFile(string fileName)
        {
            // The file is opened twice: xr is used only for the CanDeserialize checks, and sr,
            // still at the start of the file, is given to Deserialize.
            using (var sr = new StreamReader(fileName))
            using (var xr = XmlReader.Create(fileName))
            {
                var xsr = new XmlSerializer(typeof(DeviceMitanoKalancha));
                // Each fallback builds a serializer that expects a different root element name and
                // an empty default namespace; the checks stop changing xsr once one succeeds.
                if (!xsr.CanDeserialize(xr)) xsr = new XmlSerializer(typeof(DeviceMitanoKalancha), null, new Type[0], new XmlRootAttribute("DeviceSova200"), "");
                if (!xsr.CanDeserialize(xr)) xsr = new XmlSerializer(typeof(DeviceMitanoKalancha), null, new Type[0], new XmlRootAttribute("DeviceMITANO852"), "");
                if (!xsr.CanDeserialize(xr)) xsr = new XmlSerializer(typeof(DeviceMitanoKalancha), null, new Type[0], new XmlRootAttribute("DeviceMITANO852UBefore4"), "");
                if (!xsr.CanDeserialize(xr)) xsr = new XmlSerializer(typeof(DeviceMitanoKalancha), null, new Type[0], new XmlRootAttribute("DeviceMITANO852UBefore5"), "");
                if (!xsr.CanDeserialize(xr)) xsr = new XmlSerializer(typeof(DeviceMitanoKalancha), null, new Type[0], new XmlRootAttribute("DeviceMitanoKalancha"), "");
                // Deserialization reads from the separate stream sr, so the position of xr after
                // the checks does not matter.
                return (DeviceMitanoKalancha)xsr.Deserialize(sr);
            }
        }
    }
}
