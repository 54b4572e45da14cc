/*
 * Reads and writes a device's settings as blocks of 16-bit registers over the injected channel,
 * addressing each unit by its address byte. Each read method fetches one or more register ranges,
 * joins them in a fixed order and parses the combined buffer field by field with a BinaryReader,
 * so the order of the ranges must match the order of the reads that follow. Each write method
 * builds a byte buffer with a BinaryWriter in the same field order and sends it back to the same
 * register offsets, zero-filling gaps the reader skips. Key scanning uses a start, poll and cancel
 * cycle on register 305. The whole device object can also be saved to and loaded from an XML file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using Mitano.Enums.Devices;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano432Tm.Configuration.Domain;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano432Tm.Configuration.DataAccess {
    /// <summary>
    /// Its only field is the channel, so calls keep no state of their own between them. The MAC
    /// address is passed to StaticMemory.SetMacAddr on both reading and writing connection
    /// properties, which makes that shared static state follow the last call.
    /// </summary>
    public class MITANO432TMTcpRemotePersister : IISTOK432TMTcpRemotePersister {
        private readonly IRemoteChannel _channel;

        /// <summary>
        /// A null channel is rejected here, so every later call can use _channel without a check.
        /// </summary>
        public MITANO432TMTcpRemotePersister(IRemoteChannel channel) {
            if(channel == null) {
                throw new ArgumentNullException("channel");
            }
            _channel = channel;
        }

        /// <summary>
        /// Returns the same channel object the constructor received, typed as IModbusChannel.
        /// </summary>
        public IModbusChannel Channel {
            get { return _channel; }
        }

        /// <summary>
        /// Consumes eight bytes, four 16-bit values in order, and passes each through
        /// NetworkToHostOrder; both ReadSensorConfigurations and ReadSensors call it at the point
        /// where registers 150 to 153 start.
        /// </summary>
        private static ushort[] ReadSensorValuesFromReader(BinaryReader r) {
            var result = new ushort[4];
            for(var i = 0; i < result.Length; ++i) {
                result[i] = BitUtils.NetworkToHostOrder(r.ReadUInt16());
            }
            return result;
        }

        /// <summary>
        /// Calls action once per bit, lowest bit first, with the bit index and whether it is set.
        /// With bits 0x05 and count 4 the calls are (0,true), (1,false), (2,true), (3,false); bits
        /// above count are ignored.
        /// </summary>
        private static void ForEachBit(byte bits, Action<int, bool> action, int count = 8) {
            var mask = 1;
            for(var i = 0; i < count; ++i) {
                action(i, (bits & mask) > 0);
                mask = mask << 1;
            }
        }

        /// <summary>
        /// Inverse of ForEachBit: bit i of the result is set when getBit(i) is true. For count 4
        /// and getBit true at indexes 0 and 2 the result is 0x05. Count above 8 would shift bits
        /// out of the byte.
        /// </summary>
        private static byte GetBits(Func<int, bool> getBit, int count = 8) {
            byte result = 0;
            for(var i = 0; i < count; ++i) {
                result |= (byte)((getBit(i) ? 1 : 0) << i);
            }
            return result;
        }

        /// <summary>
        /// Reads count single bytes and hands each to func with its index, so per-sensor byte
        /// fields map byte i to sensor i.
        /// </summary>
        private static void ReadBytes(BinaryReader reader, int count, Action<int, byte> func) {
            for(var i = 0; i < count; ++i) {
                func(i, reader.ReadByte());
            }
        }

        /// <summary>
        /// Writes count bytes, asking getByteFunc for each index in order; lambdas returning 0 are
        /// used to fill padding bytes.
        /// </summary>
        private static void WriteBytes(BinaryWriter writer, int count, Func<int, byte> getByteFunc) {
            for(var i = 0; i < count; ++i) {
                writer.Write(getByteFunc(i));
            }
        }

        /// <summary>
        /// Fetches registers 4-5, 10-13, 15-23, 26 and 602-607 and parses them as one buffer: Id,
        /// Number, the current state block, the control options word, four power settings, the
        /// jamming word and six section/zone numbers. Registers 14, 24 and 25 are not fetched, so
        /// the buffer jumps over them.
        /// </summary>
        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState) {
            var reg = _channel.Read(address, 4, 2).ToList();
            reg.AddRange(_channel.Read(address, 10, 4));
            reg.AddRange(_channel.Read(address, 15, 9));
            reg.AddRange(_channel.Read(address, 26, 1));
            reg.AddRange(_channel.Read(address, 602, 6));
            // The parse below consumes two bytes per register fetched, so adding or removing a
            // range above without changing the reads shifts every later field.
            var buffer = BitUtils.UShortsToBytes(reg.ToArray());
            var result = new GeneralInfo();
            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                result.Id = BitUtils.NetworkToHostOrder(r.ReadUInt32());
                result.Number = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                // The current state sits between Number and the options word in this buffer and is
                // returned through the out parameter rather than stored in GeneralInfo.
                currentState = ReadCurrentStateFromReader(r);
                var options = (ControlOptions)BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.IsSupplyVoltageControled = options.HasFlag(ControlOptions.SupplyVoltageControled);
                result.IsSupplyPresenceControled = options.HasFlag(ControlOptions.SupplyPresenceControled);
                result.IsCaseOpeningControled = options.HasFlag(ControlOptions.CaseOpeningControled);
                result.IsSoundAlertWhenArmDisarm = options.HasFlag(ControlOptions.SoundAlertWhenArmDisarm);
                result.IsSoundAlertWhenLowBattery = options.HasFlag(ControlOptions.SoundAlertLowBatteryLvl);
                result.IsSoundAlertAlarm220V = options.HasFlag(ControlOptions.SoundAlertAlarm220V);
                result.IsSoundAlertTamper = options.HasFlag(ControlOptions.SoundAlertTamper);
                result.IsSoundAlertWhenNoConnection = options.HasFlag(ControlOptions.SoundAlertWhenNoConnection);
                result.NotArmedIfAlarm220V = options.HasFlag(ControlOptions.NotArmedIfAlarm220V);

                // The register is 16 bits but only its low byte is kept by the byte cast, as with
                // DischargeTimeSeconds two lines below.
                result.SupplyControlTimeSeconds = (byte)BitUtils.NetworkToHostOrder(r.ReadUInt16());
                // The register holds tenths of a volt: a raw 115 becomes 11.5. WriteGeneralInfo
                // multiplies by 10 and rounds to reverse this.
                result.DischargeVoltage = BitUtils.NetworkToHostOrder(r.ReadUInt16())/10f;
                result.DischargeTimeSeconds = (byte)BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.GprsPingTimerSeconds = BitUtils.NetworkToHostOrder(r.ReadUInt16());

                // One register carries both the sensitivity and four flags: the low byte is the
                // sensitivity and bits 8 to 11 are the flags. A raw 0x0305 gives sensitivity 5
                // with detection enabled and silent.
                var value = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.IsJammDetectEnabled = (value & 0x100) != 0;
                result.IsJammDetectSilent = (value & 0x200) != 0;
                result.IsJammDetectSirenaOn = (value & 0x400) != 0;
                result.IsJammDetectLampa1On = (value & 0x800) != 0;
                result.JammDetectSensivity = (ushort)(value & 0xff);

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
        /// Consumes fourteen bytes: the BCD date-time (written by WriteDateTime as six bytes, day
        /// to second) followed by four 16-bit words for signal strength, bit error rate, supply
        /// voltage and status.
        /// </summary>
        private static CurrentState ReadCurrentStateFromReader(BinaryReader reader) {
            var result = new CurrentState();
            var dateTime = reader.ReadDateTimeBcd(DateTimeKind.Local);
            // A missing date makes the whole read fail with FormatException instead of returning a
            // state with a default date.
            if(!dateTime.HasValue) {
                throw new FormatException("Не удалось прочитать дату и время (значение отсутствует).");
            }
            result.DateTime = dateTime.Value;

            var signalStrenght = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            // A raw value of 99 is mapped to null for both signal strength and bit error rate; any
            // other value is kept, truncated to a byte.
            if(signalStrenght == 99) {
                result.SignalStrength = null;
            }
            else {
                result.SignalStrength = (byte)signalStrenght;
            }

            signalStrenght = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            if(signalStrenght == 99) {
                result.BitErrorRate = null;
            }
            else {
                result.BitErrorRate = (byte)signalStrenght;
            }

            // Supply voltage is stored in tenths of a volt, like the discharge voltage.
            result.SupplyVoltage = BitUtils.NetworkToHostOrder(reader.ReadUInt16())/10f;
            var status = (StatusOptions)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            result.IsSupplyPresent = (status & StatusOptions.IsSupplyPresent) != 0;
            result.IsCaseOpen = (status & StatusOptions.IsTamperOpen) != 0;
            return result;
        }

        /// <summary>
        /// Fetches only the current-state registers 11-13 and 15-18 and parses them with the same
        /// routine ReadGeneralInfo uses, so both see identical field layouts.
        /// </summary>
        public CurrentState ReadCurrentState(byte address) {
            var reg = _channel.Read(address, 11, 3).ToList();
            reg.AddRange(_channel.Read(address, 15, 4));
            var buffer = BitUtils.UShortsToBytes(reg.ToArray());
            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                return ReadCurrentStateFromReader(r);
            }
        }

        /// <summary>
        /// Fetches registers 30, 32-93, 95-98, 100-102, 500 and 502-510; registers 31, 94, 99 and
        /// 501 are skipped. The layout matches the three blocks that WriteConnectionProperties
        /// sends to registers 30, 100 and 500.
        /// </summary>
        public ConnectionProperties ReadConnectionProperties(byte address) {
            var reg = _channel.Read(address, 30, 1).ToList();
            reg.AddRange(_channel.Read(address, 32, 62));
            reg.AddRange(_channel.Read(address, 95, 4));
            reg.AddRange(_channel.Read(address, 100, 3));
            reg.AddRange(_channel.Read(address, 500, 1));
            reg.AddRange(_channel.Read(address, 502, 9));
            var buffer = BitUtils.UShortsToBytes(reg.ToArray());
            var result = new ConnectionProperties();
            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                // Each flag occupies one byte, so two flags share one register; ReadBoolean treats
                // any nonzero byte as true.
                result.UseSim1 = r.ReadBoolean();
                result.UseSim2 = r.ReadBoolean();
                // Strings are fixed-width fields, 30 bytes for APNs and 16 for user names and
                // passwords, and Trim strips surrounding whitespace from the decoded text.
                result.Sim1Apn = r.ReadAsciiString(30, Encoding.ASCII).Trim();
                result.Sim2Apn = r.ReadAsciiString(30, Encoding.ASCII).Trim();
                result.Sim1UserName = r.ReadAsciiString(16, Encoding.ASCII).Trim();
                result.Sim2UserName = r.ReadAsciiString(16, Encoding.ASCII).Trim();
                result.Sim1Password = r.ReadAsciiString(16, Encoding.ASCII).Trim();
                result.Sim2Password = r.ReadAsciiString(16, Encoding.ASCII).Trim();
                result.UsePrimaryServer = r.ReadBoolean();
                result.UseBackupServer = r.ReadBoolean();
                // Four raw bytes give an IPv4 address in the order they appear in the registers;
                // WriteConnectionProperties writes GetAddressBytes back in the same order.
                result.PrimaryServerIp = new IPAddress(r.ReadBytes(4));
                result.PrimaryServerPort = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.BackupServerIp = new IPAddress(r.ReadBytes(4));
                result.BackupServerPort = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.UseEthernet = r.ReadBoolean();
                result.UseEthernetDhcp = r.ReadBoolean();
                result.EthernetIp = new IPAddress(r.ReadBytes(4));
                result.EthernetMask = new IPAddress(r.ReadBytes(4));
                result.EthernetGetway = new IPAddress(r.ReadBytes(4));
                // The six MAC bytes are read one at a time and the resulting array is then handed
                // to StaticMemory.SetMacAddr.
                result.MacAddr = new byte[6];
                result.MacAddr[0] = r.ReadByte();
                result.MacAddr[1] = r.ReadByte();
                result.MacAddr[2] = r.ReadByte();
                result.MacAddr[3] = r.ReadByte();
                result.MacAddr[4] = r.ReadByte();
                result.MacAddr[5] = r.ReadByte();
                StaticMemory.SetMacAddr(result.MacAddr);
            }


            return result;
        }

        /// <summary>
        /// Register 120 holds the type and tries count of the first configuration; registers
        /// 122-143 hold four bytes per further configuration (type, tries, minutes as a 16-bit
        /// value). Register 121 is not fetched, which is where the writer puts a zero word.
        /// </summary>
        public ConnectionConfiguration[] ReadConnectionConfigurations(byte address) {
            var reg = _channel.Read(address, 120, 1).ToList();
            reg.AddRange(_channel.Read(address, 122, 22));
            var buffer = BitUtils.UShortsToBytes(reg.ToArray());
            var result = new ConnectionConfiguration[ConnectionConfiguration.Count];
            for(var i = 0; i < ConnectionConfiguration.Count; i++) {
                result[i] = new ConnectionConfiguration();
            }
            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                result[0].ConnectionType = (ConnectionType)r.ReadByte();
                result[0].TriesCount = r.ReadByte();
                // The first configuration has no stored switch-back time, so it is set to zero
                // here.
                result[0].MinutesToSwitchToPrimaryChannel = 0;
                for(var i = 1; i < ConnectionConfiguration.Count; i++) {
                    result[i].ConnectionType = (ConnectionType)r.ReadByte();
                    result[i].TriesCount = r.ReadByte();
                    result[i].MinutesToSwitchToPrimaryChannel = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                }
            }
            return result;
        }

        /// <summary>
        /// Fetches every range holding per-sensor settings, four sensors throughout, and parses
        /// them in the order the ranges are listed; the code assumes Sensors already provides a
        /// SensorConfigurations array with at least four slots.
        /// </summary>
        public Sensors ReadSensorConfigurations(byte address) {
            var result = new Sensors();

            for(var i = 0; i < 4; ++i) {
                result.SensorConfigurations[i] = new SensorConfiguration();
            }

            // The ranges are read in this exact order, and 930 and 893 come last in that order
            // even though 893 is the lower register, because the parse ends with the archive flag
            // and then the telemetry period.
            var reg = _channel.Read(address, 27, 3).ToList();
            reg.AddRange(_channel.Read(address, 150, 4));
            reg.AddRange(_channel.Read(address, 158, 3));
            reg.AddRange(_channel.Read(address, 163, 4));
            reg.AddRange(_channel.Read(address, 169, 2));
            reg.AddRange(_channel.Read(address, 173, 2));
            reg.AddRange(_channel.Read(address, 177, 2));
            reg.AddRange(_channel.Read(address, 310, 2));
            reg.AddRange(_channel.Read(address, 610, 2));
            reg.AddRange(_channel.Read(address, 898, 32));
            reg.AddRange(_channel.Read(address, 930, 1));
            reg.AddRange(_channel.Read(address, 893, 1));
            var buffer = BitUtils.UShortsToBytes(reg.ToArray());
            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                result.SensorConfigurationAlarmCount = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.SensorConfigurationBlockTime = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.SensorConfigurationUnblockTime = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                var values = ReadSensorValuesFromReader(r);
                for(var i = 0; i < 4; ++i) {
                    result.SensorConfigurations[i].Value = values[i];
                }
                // Bit i of each flag byte belongs to sensor i; a byte of 0x09 marks sensors 0 and
                // 3 as monitored.
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].IsMonitored = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].Monitor24Hours = v, 4);
                // Type bytes from 1 to 8 are cast to SensorType; any other value, including 0,
                // becomes SensorType.First.
                ReadBytes(r, 4, (i, b) => result.SensorConfigurations[i].Type = 1 <= b && b <= 8 ? (SensorType)b : SensorType.First);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].ControlOutputLamp1 = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].ControlOutputLamp2 = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].ControlOutputSiren = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].FastArming = v, 4);
                ReadBytes(r, 4, (i, v) => result.SensorConfigurations[i].DelaySiren = v);
                ReadBytes(r, 4, (i, v) => result.SensorConfigurations[i].DelayArming = v);
                ReadBytes(r, 4, (i, v) => result.SensorConfigurations[i].DelayDisarming = v);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].BuzzerDisabled = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].MonitorLoopRecovery = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].IsBlockEnable = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].IsIndicationEnable = v, 4);
                // Section bytes from 1 to 4 are cast to RazdelType; any other value falls back to
                // RazdelType.RazdelCommon.
                ReadBytes(r, 4, (i, v) => result.SensorConfigurations[i].Razdel = 1 <= v && v <= 4 ? (RazdelType)v : RazdelType.RazdelCommon);
                ReadBytes(r, 4, (i, v) => result.SensorConfigurations[i].DelayRecoveryControl = v);
                // Each sensor takes sixteen bytes from registers 898-929: lower ADC raw value, its
                // float, upper ADC raw value, its float, and a four-byte data type text.
                for(var i = 0; i < 4; ++i) {
                    result.SensorConfigurations[i].AdcDown = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                    // The four float bytes are reversed before BitConverter.ToSingle, so on a
                    // little-endian host they are read as a big-endian float;
                    // WriteSensorConfigurations reverses them the same way.
                    result.SensorConfigurations[i].AdcDownValue = BitConverter.ToSingle(r.ReadBytes(4).Reverse().ToArray(), 0);
                    result.SensorConfigurations[i].AdcHigh = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                    result.SensorConfigurations[i].AdcHighValue = BitConverter.ToSingle(r.ReadBytes(4).Reverse().ToArray(), 0);
                    // Zero bytes are removed before decoding, so a short text padded with zeros by
                    // the writer comes back without padding.
                    result.SensorConfigurations[i].AdcDataType = Encoding.Default.GetString(r.ReadBytes(4).Where(x => x != 0).ToArray());
                }
                // Only a nonzero test is made here, which gives the same answer whichever byte
                // order the word has.
                result.WriteAnalogValuesToArchive = r.ReadUInt16() > 0;
                result.TelemetryPeriodMinutes = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                // A period of zero is replaced by one minute both in the result and on the device
                // itself, so this read can write register 893.
                if(result.TelemetryPeriodMinutes == 0) {
                    result.TelemetryPeriodMinutes = 1;
                    _channel.WriteSingleRegister(address, 893, 1);
                }

            }
            return result;
        }

        /// <summary>
        /// Fetches eight registers from 150 but parses only the first four values with
        /// ReadSensorValuesFromReader.
        /// </summary>
        public ushort[] ReadSensors(byte address) {
            var buffer = BitUtils.UShortsToBytes(_channel.Read(address, 150, 4 + 4).ToArray());
            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                return ReadSensorValuesFromReader(r);
            }
        }

        /// <summary>
        /// Fills the caller's array in place rather than returning a new one; the array must be
        /// non-null and exactly Key.Count long.
        /// </summary>
        public void ReadKeys(byte address, Key[] keys) {
            if(keys == null) {
                throw new ArgumentNullException("keys");
            }
            if(keys.Length != Key.Count) {
                throw new ArgumentException(String.Format("Кличестово элементов в массиве должно быть {0}.", Key.Count), "keys");
            }
            // Registers 180-304 hold five-register key records (8 id bytes and one function word),
            // which covers 25 records; the loop reads Key.Count of them in order.
            var buffer = BitUtils.UShortsToBytes(_channel.Read(address, 180, 125).ToArray());
            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                for(var i = 0; i < Key.Count; ++i) {
                    ReadKeyFromReader(r, keys[i]);
                }
            }
            // Registers 315-339 hold one word per key whose low four bits give sections 1 to 4;
            // bit 0x04 set means Razdel3.
            buffer = BitUtils.UShortsToBytes(_channel.Read(address, 315, 25).ToArray());
            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                for(var i = 0; i < Key.Count; ++i) {
                    var razdelReg = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                    keys[i].Razdel1 = (razdelReg & 0x01) != 0;
                    keys[i].Razdel2 = (razdelReg & 0x02) != 0;
                    keys[i].Razdel3 = (razdelReg & 0x04) != 0;
                    keys[i].Razdel4 = (razdelReg & 0x08) != 0;
                }
            }
        }

        /// <summary>
        /// Reads four registers from 306 as an eight-byte id with the byte order reversed, like a
        /// key record; Functions and sections stay at their defaults.
        /// </summary>
        public Key ReadKeyTemplate(byte address) {
            var buffer = BitUtils.UShortsToBytes(_channel.ReadForced(address, 306, 4).ToArray());
            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                var result = new Key();
                var idByteArray = new byte[8];
                for(var y = 0; y < 8; y++) {
                    idByteArray[y] = r.ReadByte();
                }
                Array.Reverse(idByteArray);
                result.Id = idByteArray;
                return result;
            }
        }

        /// <summary>
        /// Key slot n starts at register 180 + n*5, so index 2 reads registers 190-194. No range
        /// check is made on keyIndex.
        /// </summary>
        public Key ReadKey(byte address, int keyIndex) {
            var buffer = BitUtils.UShortsToBytes(_channel.ReadForced(address, (ushort)(180 + (keyIndex * 5)), 5).ToArray());
            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                var result = new Key();
                ReadKeyFromReader(r, result);
                return result;
            }
        }

        /// <summary>
        /// Archive records are read as input registers, fifteen per record (thirty bytes). The
        /// start register recordIndex*15 is cast to ushort, so it wraps once recordIndex exceeds
        /// 4369. Each thirty-byte slice is parsed with its absolute index recordIndex + i.
        /// </summary>
        public IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount) {
            var buffer = BitUtils.UShortsToBytes(_channel.ReadInputRegisters(address,
                (ushort)(recordIndex*15),
                (ushort)(recordsCount*15)).ToArray());
            var result = new List<ArchiveItem>();
            for(var i = 0; i < recordsCount; ++i) {
                var recordBytes = new byte[30];
                Array.Copy(buffer, 30*i, recordBytes, 0, 30);
                // Records that ArchiveReader.Read returns as null are dropped, so the result can
                // hold fewer than recordsCount items.
                var record = ArchiveReader.Read(recordBytes, recordIndex + i);
                if(record != null) {
                    result.Add(record);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the value of register 25 minus one, truncated to ushort: a raw 10 gives 9, and a
        /// raw 0 gives 65535 rather than -1.
        /// </summary>
        public int ReadLastRecordIndex(byte address) {
            var buffer = BitUtils.UShortsToBytes(_channel.Read(address, 25, 1).ToArray());
            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                return (ushort)(BitUtils.NetworkToHostOrder(r.ReadUInt16()) - 1);
            }
        }

        /// <summary>
        /// Reads registers 620-747, eight bytes per slot: a flag byte, a type byte, a 16-bit device
        /// number and four further bytes that are skipped. Slot i stands for bus address i + 1; the
        /// address comes from the slot position, not from the stored flag byte.
        /// </summary>
        public IEnumerable<Rs485DeviceConfiguration> ReadRs485DeviceConfigurations(byte address, DevicesTypes currentType, ushort currentDevNumber) {
            var reg = _channel.Read(address, 620, 32+32).Concat(_channel.Read(address, 684, 32+32)).ToList();
            var buffer = BitUtils.UShortsToBytes(reg.ToArray());
            var result = new List<Rs485DeviceConfiguration>();

            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                for(var i = 0; i < Rs485DeviceConfiguration.MaxCount; ++i) {
                    var valByte = r.ReadByte();
                    var addrByte = (byte)(i + 1);
                    // The slot matching the queried unit's own address is skipped after its
                    // remaining seven bytes are consumed, so that address never appears in the
                    // result.
                    if(addrByte == address) {
                        r.ReadBytes(7);
                        continue;
                    }
                    // A flag byte of 0xFF marks an empty slot, reported as not in use with Unknown
                    // type and device number 0.
                    if(valByte==0xFF) {
                        r.ReadBytes(7);
                        result.Add(new Rs485DeviceConfiguration(addrByte,false,DevicesTypes.Unknown,0,false));
                        continue;
                    }
                    var rs485Type = (DevicesTypes)r.ReadByte();//тип
                    var devNumber = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                    // A device number of 0xFFFF is reported as 0.
                    if(devNumber == 0xFFFF) {
                        devNumber = 0;
                    }
                    r.ReadUInt32();
                    // Bit 7 of the flag byte cleared means the slot is in use; WriteRs485Config
                    // sets that bit for unused entries.
                    var isUsing = (valByte & 0x80) == 0;
                    // Only three device types are kept; any other type byte is reported as
                    // Unknown, and Unknown entries are forced to not in use with device number 0.
                    if(rs485Type != DevicesTypes.MITANO850Rs && rs485Type != DevicesTypes.BolidS2000PP && rs485Type != DevicesTypes.MITANODtr) {
                        rs485Type = DevicesTypes.Unknown;
                    }
                    if(rs485Type==DevicesTypes.Unknown) {
                        isUsing = false;
                        devNumber = 0; 
                    }
                    result.Add(new Rs485DeviceConfiguration(addrByte, isUsing, rs485Type, devNumber,false));
                }
            }
            return result;
        }

        /// <summary>
        /// Reads 37 registers from 340: flags word, period, control word, zone-alert word, SMS word
        /// and four 16-byte phone strings, the same layout WritePgmOut writes.
        /// </summary>
        public PgmOut ReadPgm(byte unitAddress) {
            var reg = (ushort)340;
            var length = 18 + 9 + 4 + 1 + 5;
            var buffer = BitUtils.UShortsToBytes(_channel.Read(unitAddress, reg, (ushort)length).ToArray());
            var result = new PgmOut();
            using(var ms = new MemoryStream(buffer))
            using(var r = new BinaryReader(ms, Encoding.ASCII)) {
                // Bit 0 is Enabled, bit 1 is Value and the high byte is the action code.
                var regFlags = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.Enabled = (regFlags & 0x0001) > 0;
                result.Value = (regFlags & 0x0002) > 0;
                result.Action = (PgmAction)((byte)((regFlags >> 8) & 0xff));
                result.PeriodSeconds = BitUtils.NetworkToHostOrder(r.ReadUInt16());

                var ctrlReg = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.TamperOpened = (ctrlReg & 0x0001) > 0;
                result.Power220Failed = (ctrlReg & 0x0002) > 0;
                result.BatteryDischarged = (ctrlReg & 0x0004) > 0;
                result.CodeBruteforced = (ctrlReg & 0x0008) > 0;
                result.RrtArrival = (ctrlReg & 0x0010) > 0;
                result.ForcedDisarm = (ctrlReg & 0x0020) > 0;
                result.Armed = (ctrlReg & 0x0040) > 0;
                result.Disarmed = (ctrlReg & 0x0080) > 0;
                // Only the low byte of this register is used, bit i giving ZoneAlert[i] for
                // indexes 0 to 7.
                ForEachBit((byte)(BitUtils.NetworkToHostOrder(r.ReadUInt16()) & 0xff), (i, b) => result.ZoneAlert[i] = b);

                var smsReg = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.Phone1Enabled = (smsReg & 0x0001) > 0;
                result.Phone2Enabled = (smsReg & 0x0002) > 0;
                result.Phone3Enabled = (smsReg & 0x0004) > 0;
                result.Phone4Enabled = (smsReg & 0x0008) > 0;
                result.Phone1Answer1Sec = (smsReg & 0x0100) > 0;
                result.Phone2Answer1Sec = (smsReg & 0x0200) > 0;
                result.Phone3Answer1Sec = (smsReg & 0x0400) > 0;
                result.Phone4Answer1Sec = (smsReg & 0x0800) > 0;

                // Bits 0 to 3 of the SMS word enable phones 1 to 4 and bits 8 to 11 set their
                // one-second answer flags.
                result.Phone1 = r.ReadAsciiString(16, Encoding.ASCII).Trim();
                result.Phone2 = r.ReadAsciiString(16, Encoding.ASCII).Trim();
                result.Phone3 = r.ReadAsciiString(16, Encoding.ASCII).Trim();
                result.Phone4 = r.ReadAsciiString(16, Encoding.ASCII).Trim();
            }
            return result;
        }

        /// <summary>
        /// Writes register 377, the one right after the 37-register block that ReadPgm covers; only
        /// bit 1 is set from closed, the same bit Value uses in the PGM flags word, and all other
        /// bits are written as zero.
        /// </summary>
        public void WritePgmValue(byte unitAddress, bool closed) {
            var reg = (ushort)(340 + 18 + 9 + 4 + 1 + 5); //смещение полей Rs485PgmOutConfig
            ushort val = 0;
            val |= (ushort)((closed ? 1 : 0) << 1);
            _channel.WriteSingleRegisterForced(unitAddress, reg, val);
        }
        /// <summary>
        /// Consumes ten bytes: eight id bytes stored in reverse order and a function word of which
        /// only the low byte is kept.
        /// </summary>
        private static void ReadKeyFromReader(BinaryReader r, Key key) {
            var idByteArray = new byte[8];
            for(var y = 0; y < 8; y++) {
                idByteArray[y] = r.ReadByte();
            }
            Array.Reverse(idByteArray);
            key.Id = idByteArray;
            key.Functions = (KeyFunctions)(byte)BitUtils.NetworkToHostOrder(r.ReadUInt16());
            // A function byte outside the KeyFunctions values becomes NotUsed, so the result never
            // carries an undefined enum value.
            if(!Enum.IsDefined(typeof(KeyFunctions), key.Functions)) {
                key.Functions = KeyFunctions.NotUsed;
            }
        }

        /// <summary>
        /// Starts a scan for slot keyIndex by writing keyIndex + 1 to register 305; IsKeyScanned
        /// then polls the same register.
        /// </summary>
        public void StartScanKey(byte address, int keyIndex) {
            _channel.WriteMultipleRegistersForced(address, 305, new[] { (ushort)(keyIndex + 1) });
        }

        /// <summary>
        /// Polls register 305: zero means the scan finished and returns true, values 129 to 153
        /// mean the key is already in a slot, any other value returns false. For a raw 131 the scan
        /// is cancelled first and then the exception reports slot 131 &amp; 0x1f = 3.
        /// </summary>
        public bool IsKeyScanned(byte address) {
            var value = _channel.ReadForced(address, 305, 1)[0];
            if(129 <= value && value <= 129+24) {
                CancelKeyScanning(address);
                throw new InvalidOperationException(String.Format("Этот ключ уже записан в ячейку {0}.", (value & 0x1f)));
            }
            return value == 0;
        }

        /// <summary>
        /// Writes zero to register 305, the same value IsKeyScanned treats as finished.
        /// </summary>
        public void CancelKeyScanning(byte address) {
            _channel.WriteMultipleRegistersForced(address, 305, new ushort[]{ 0 });
        }

        /// <summary>
        /// Sends day, month, two-digit year, hour, minute and second, each passed through
        /// BcdConverter.Encode, to the three registers from 11 where the current state's date is
        /// read. The year offset is cast to a byte, so 2024 is sent as 24.
        /// </summary>
        public void WriteDateTime(byte address, DateTime dateTime) {
            var value = BitUtils.BytesToUShorts(
                BcdConverter.Encode(new byte[]{ (byte)(dateTime.Day), (byte)(dateTime.Month), (byte)((dateTime.Year-2000)), (byte)(dateTime.Hour), (byte)(dateTime.Minute), (byte)(dateTime.Second) }));
            _channel.WriteMultipleRegistersForced(address, 11, value);
        }

        /// <summary>
        /// Splits the 32-bit value across registers 6 and 7, high half first: 0x00012345 is sent as
        /// 0x0001 then 0x2345.
        /// </summary>
        public void WriteTempPassword(byte address, uint password) {
            _channel.Write(address, 6, new[] { (ushort)(password >> 16), (ushort)(password & 0xffff) });
        }

        /// <summary>
        /// Sends three separate blocks to registers 30, 100 and 500; the register 100 block holds
        /// the backup server address and port that ReadConnectionProperties reads from there.
        /// </summary>
        public void WriteConnectionProperties(byte address, ConnectionProperties connectionProperties) {
            ushort[] buffer;
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                w.Write(connectionProperties.UseSim1);
                w.Write(connectionProperties.UseSim2);
                // Two zero bytes fill register 31 so the APN strings start at register 32.
                w.Write((byte)0);
                w.Write((byte)0);
                w.WriteAsciizString(connectionProperties.Sim1Apn, 30, Encoding.ASCII);
                w.WriteAsciizString(connectionProperties.Sim2Apn, 30, Encoding.ASCII);
                w.WriteAsciizString(connectionProperties.Sim1UserName, 16, Encoding.ASCII);
                w.WriteAsciizString(connectionProperties.Sim2UserName, 16, Encoding.ASCII);
                w.WriteAsciizString(connectionProperties.Sim1Password, 16, Encoding.ASCII);
                w.WriteAsciizString(connectionProperties.Sim2Password, 16, Encoding.ASCII);
                // Two zero bytes fill register 94 so the server flags land in register 95.
                w.Write((byte)0);
                w.Write((byte)0);
                w.Write(connectionProperties.UsePrimaryServer);
                w.Write(connectionProperties.UseBackupServer);
                w.Write(connectionProperties.PrimaryServerIp.GetAddressBytes());
                w.Write(BitUtils.HostToNetworkOrder((ushort)connectionProperties.PrimaryServerPort));
                w.Write(connectionProperties.BackupServerIp.GetAddressBytes());
                w.Write(BitUtils.HostToNetworkOrder((ushort)connectionProperties.BackupServerPort));
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.WriteMultipleRegisters(address, 30, buffer);
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                w.Write(connectionProperties.BackupServerIp.GetAddressBytes());
                w.Write(BitUtils.HostToNetworkOrder((ushort)connectionProperties.BackupServerPort));
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.WriteMultipleRegisters(address, 100, buffer);
            // The third block fills registers 500 to 510: Ethernet flags, a zero pad for register
            // 501, IP, mask, gateway and six MAC bytes. MacAddr must hold at least six bytes.
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                w.Write(connectionProperties.UseEthernet);
                w.Write(connectionProperties.UseEthernetDhcp);
                w.Write((byte)0);
                w.Write((byte)0);
                w.Write(connectionProperties.EthernetIp.GetAddressBytes());
                w.Write(connectionProperties.EthernetMask.GetAddressBytes());
                w.Write(connectionProperties.EthernetGetway.GetAddressBytes());
                w.Write(connectionProperties.MacAddr[0]);
                w.Write(connectionProperties.MacAddr[1]);
                w.Write(connectionProperties.MacAddr[2]);
                w.Write(connectionProperties.MacAddr[3]);
                w.Write(connectionProperties.MacAddr[4]);
                w.Write(connectionProperties.MacAddr[5]);
                // The MAC is also handed to StaticMemory.SetMacAddr here, mirroring
                // ReadConnectionProperties.
                StaticMemory.SetMacAddr(connectionProperties.MacAddr);
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.WriteMultipleRegisters(address, 500, buffer);
        }

        /// <summary>
        /// The array must hold at least ConnectionConfiguration.Count items; the first entry's
        /// switch-back minutes are replaced by a zero word in register 121.
        /// </summary>
        public void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations) {
            ushort[] buffer;
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                w.Write((byte)connectionConfigurations[0].ConnectionType);
                w.Write(connectionConfigurations[0].TriesCount);
                w.Write((ushort)0);
                for(var i = 1; i < ConnectionConfiguration.Count; i++) {
                    w.Write((byte)connectionConfigurations[i].ConnectionType);
                    w.Write(connectionConfigurations[i].TriesCount);
                    w.Write(BitUtils.HostToNetworkOrder(connectionConfigurations[i].MinutesToSwitchToPrimaryChannel));
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.WriteMultipleRegisters(address, 120, buffer);
        }

        /// <summary>
        /// Sorts entries by address, then writes eight bytes per entry starting at register 620 in
        /// two blocks: up to 16 entries first, then the rest up to MaxCount after them.
        /// </summary>
        public void WriteRs485Config(byte address, Rs485DeviceConfiguration[] config) {
            ushort[] buffer;
            var len = 0;
            // ReadRs485DeviceConfigurations derives each address from the slot position, so
            // entries are ordered by address before being laid out.
            config = config.OrderBy(x => x.AddressRs485).ToArray();

            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                for(var i = 0; i < config.Length && i<16; ++i) {
                    // The flag byte carries the address in its low bits and bit 7 set when not in
                    // use: address 5 unused gives 0x85, in use gives 0x05.
                    w.Write((byte)(((!config[i].IsUsing) ? 1 : 0) << 7 |
                                   config[i].AddressRs485));
                    // Unknown type is written as 0xFF; the four trailing bytes are always 0xFF.
                    w.Write((byte)(config[i].Type != DevicesTypes.Unknown ? (byte)(config[i].Type) : 0xff));
                    w.Write(BitUtils.HostToNetworkOrder(config[i].DeviceNumber));
                    w.Write(new byte[]{ 0xff, 0xff, 0xff, 0xff });
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
                _channel.Write(address, 620, buffer);
                // len counts the bytes sent in the first block; with 16 entries it is 128.
                len+=buffer.Length*2;
            }
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                // The second block resumes at entry len/8 and register 620 + len/2. For 20 entries
                // it starts at entry 16 and register 684 and writes four entries.
                for(var i = (len / 8); i < config.Length && i < Rs485DeviceConfiguration.MaxCount; ++i) {
                    w.Write((byte)(((!config[i].IsUsing) ? 1 : 0) << 7 |
                                   config[i].AddressRs485));
                    w.Write((byte)(config[i].Type != DevicesTypes.Unknown ? (byte)(config[i].Type) : 0xff));
                    w.Write(BitUtils.HostToNetworkOrder(config[i].DeviceNumber));
                    w.Write(new byte[] { 0xff, 0xff, 0xff, 0xff });
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
                _channel.Write(address, (ushort)(620 + len / 2), buffer);
            }
        }

        /// <summary>
        /// Writes the per-sensor blocks to registers 158, 310, 610 and 898, then the archive flag
        /// to 930 and the telemetry period to 893. The sensor values at 150-157 are not written,
        /// and SensorConfigurations must hold at least four entries.
        /// </summary>
        public void WriteSensorConfigurations(byte address, Sensors sensors) {
            var sensorConfigurations = sensors.SensorConfigurations;
            ushort[] buffer;
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                w.Write(GetBits(i => sensorConfigurations[i].IsMonitored, 4));
                w.Write(GetBits(i => sensorConfigurations[i].Monitor24Hours, 4));
                WriteBytes(w, 4, i => (byte)sensorConfigurations[i].Type);
                // The zero runs fill registers 161-162, 167-168, 171-172 and 175-176, which
                // ReadSensorConfigurations does not fetch, keeping each field at the offset the
                // reader expects.
                WriteBytes(w, 4, i => 0);
                w.Write(GetBits(i => sensorConfigurations[i].ControlOutputLamp1, 4));
                w.Write(GetBits(i => sensorConfigurations[i].ControlOutputLamp2, 4));
                w.Write(GetBits(i => sensorConfigurations[i].ControlOutputSiren, 4));
                w.Write(GetBits(i => sensorConfigurations[i].FastArming, 4));
                WriteBytes(w, 4, i => sensorConfigurations[i].DelaySiren);
                WriteBytes(w, 4, i => 0);
                WriteBytes(w, 4, i => sensorConfigurations[i].DelayArming);
                WriteBytes(w, 4, i => 0);
                WriteBytes(w, 4, i => sensorConfigurations[i].DelayDisarming);
                WriteBytes(w, 4, i => 0);
                w.Write(GetBits(i => sensorConfigurations[i].BuzzerDisabled, 4));
                w.Write(GetBits(i => sensorConfigurations[i].MonitorLoopRecovery, 4));
                w.Write(GetBits(i => sensorConfigurations[i].IsBlockEnable, 4));
                w.Write(GetBits(i => sensorConfigurations[i].IsIndicationEnable, 4));
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.WriteMultipleRegisters(address, 150 + 8, buffer);
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                // Section bytes go to registers 310-311 and four zero bytes fill 312-313.
                WriteBytes(w, 4, i => (byte)sensorConfigurations[i].Razdel);
                WriteBytes(w, 4, i => 0);
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.WriteMultipleRegisters(address, 310, buffer);
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                // Recovery delays go to registers 610-611, again followed by four zero bytes.
                WriteBytes(w, 4, i => sensorConfigurations[i].DelayRecoveryControl);
                WriteBytes(w, 4, i => 0);
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.WriteMultipleRegisters(address, 610, buffer);
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                // Sixteen bytes per sensor, mirroring the reader: raw values in network order and
                // floats with their bytes reversed.
                for(var i = 0; i < 4; i++) {
                    w.Write(BitUtils.HostToNetworkOrder(sensorConfigurations[i].AdcDown));
                    w.Write(BitConverter.GetBytes(sensorConfigurations[i].AdcDownValue).Reverse().ToArray());
                    w.Write(BitUtils.HostToNetworkOrder(sensorConfigurations[i].AdcHigh));
                    w.Write(BitConverter.GetBytes(sensorConfigurations[i].AdcHighValue).Reverse().ToArray());

                    // The text is padded with zeros to four bytes; it must encode to at most four
                    // bytes, or the sensor's block grows past sixteen and later sensors shift.
                    var dtBytes = Encoding.Default.GetBytes(sensorConfigurations[i].AdcDataType).ToList();
                    for(var x = dtBytes.Count; x < 4; x++) {
                        dtBytes.Add(0);
                    }
                    w.Write(dtBytes.ToArray());
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.WriteMultipleRegisters(address, 898, buffer);
            _channel.WriteSingleRegister(address, 930, (ushort)(sensors.WriteAnalogValuesToArchive ? 1 : 0));
            // The period is written as given, including zero, which the next
            // ReadSensorConfigurations would turn into one.
            _channel.WriteSingleRegister(address, 893, sensors.TelemetryPeriodMinutes);
        }

        /// <summary>
        /// Writes Key.Count ten-byte records from register 180, then one section word per key from
        /// register 315. The array is not checked here, so it must hold at least Key.Count keys
        /// with non-null ids.
        /// </summary>
        public void WriteKeys(byte address, Key[] keys) {
            ushort[] buffer;
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                for(var i = 0; i < Key.Count; ++i) {
                    WriteKeyToWriter(keys[i], w);
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
                
            }

            _channel.WriteMultipleRegisters(address, 180, buffer);

            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                // Sections 1 to 4 map to bits 0x01 to 0x08; a key in sections 1 and 3 gives 0x05.
                ushort razdelBits = 0;
                for(var i = 0; i < Key.Count; i++) {
                    razdelBits = 0;
                    if(keys[i].Razdel1) {
                        razdelBits |= 0x01;
                    }
                    if(keys[i].Razdel2) {
                        razdelBits |= 0x02;
                    }
                    if(keys[i].Razdel3) {
                        razdelBits |= 0x04;
                    }
                    if(keys[i].Razdel4) {
                        razdelBits |= 0x08;
                    }
                    w.Write(BitUtils.HostToNetworkOrder(razdelBits));
                }
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.WriteMultipleRegisters(address, 315, buffer);
        }

        /// <summary>
        /// Writes a single ten-byte record to register 180 + index*5, the same slot ReadKey reads;
        /// the key's sections are not written.
        /// </summary>
        public void WriteKey(byte address, int index, Key key) {
            ushort[] buffer;
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                WriteKeyToWriter(key, w);
                buffer = BitUtils.BytesToUShorts(ms.ToArray());

            }

            _channel.WriteMultipleRegisters(address, (ushort)(180 + (index*5)), buffer);
        }

        /// <summary>
        /// Writes the 37-register layout ReadPgm reads, from register 340; Action is placed in the
        /// high byte of the flags word.
        /// </summary>
        public void WritePgmOut(byte unitAddress, PgmOut pgmOut) {
            var reg = (ushort)340;
            ushort[] buffer;
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms, Encoding.ASCII)) {
                ushort regFlags = 0;
                regFlags |= (ushort)(pgmOut.Enabled ? 1 : 0);
                regFlags |= (ushort)((pgmOut.Value ? 1 : 0) << 1);
                regFlags |= (ushort)((byte)(pgmOut.Action) << 8);
                w.Write(BitUtils.HostToNetworkOrder(regFlags));
                w.Write(BitUtils.HostToNetworkOrder(pgmOut.PeriodSeconds));

                ushort ctrlReg = 0;
                ctrlReg |= (ushort)(pgmOut.TamperOpened ? 1 : 0);
                ctrlReg |= (ushort)((pgmOut.Power220Failed ? 1 : 0) << 1);
                ctrlReg |= (ushort)((pgmOut.BatteryDischarged ? 1 : 0) << 2);
                ctrlReg |= (ushort)((pgmOut.CodeBruteforced ? 1 : 0) << 3);
                ctrlReg |= (ushort)((pgmOut.RrtArrival ? 1 : 0) << 4);
                ctrlReg |= (ushort)((pgmOut.ForcedDisarm ? 1 : 0) << 5);
                ctrlReg |= (ushort)((pgmOut.Armed ? 1 : 0) << 6);
                ctrlReg |= (ushort)((pgmOut.Disarmed ? 1 : 0) << 7);
                w.Write(BitUtils.HostToNetworkOrder(ctrlReg));
                // The eight zone-alert flags become the low byte of one word; ZoneAlert must hold
                // at least eight entries.
                w.Write(BitUtils.HostToNetworkOrder((ushort)GetBits(i => pgmOut.ZoneAlert[i], 8)));

                ushort smsReg = 0;
                smsReg |= (ushort)(pgmOut.Phone1Enabled ? 1 : 0);
                smsReg |= (ushort)((pgmOut.Phone2Enabled ? 1 : 0) << 1);
                smsReg |= (ushort)((pgmOut.Phone3Enabled ? 1 : 0) << 2);
                smsReg |= (ushort)((pgmOut.Phone4Enabled ? 1 : 0) << 3);
                smsReg |= (ushort)((pgmOut.Phone1Answer1Sec ? 1 : 0) << 8);
                smsReg |= (ushort)((pgmOut.Phone2Answer1Sec ? 1 : 0) << 9);
                smsReg |= (ushort)((pgmOut.Phone3Answer1Sec ? 1 : 0) << 10);
                smsReg |= (ushort)((pgmOut.Phone4Answer1Sec ? 1 : 0) << 11);
                w.Write(BitUtils.HostToNetworkOrder(smsReg));

                w.WriteAsciizString(pgmOut.Phone1, 16, Encoding.ASCII);
                w.WriteAsciizString(pgmOut.Phone2, 16, Encoding.ASCII);
                w.WriteAsciizString(pgmOut.Phone3, 16, Encoding.ASCII);
                w.WriteAsciizString(pgmOut.Phone4, 16, Encoding.ASCII);
                buffer = BitUtils.BytesToUShorts(ms.ToArray());
            }
            _channel.WriteMultipleRegisters(unitAddress, reg, buffer);
        }
        /// <summary>
        /// The id is cloned before reversing so the caller's Key.Id array keeps its order; only the
        /// low byte of Functions is sent, in a 16-bit word.
        /// </summary>
        private static void WriteKeyToWriter(Key key, BinaryWriter writer) {
            var keyId = (byte[])key.Id.Clone();
            Array.Reverse(keyId);
            writer.Write(keyId);
            writer.Write(BitUtils.HostToNetworkOrder((ushort)(byte)key.Functions));
        }

        /// <summary>
        /// Writes 2 to register 2, the same register SetProgrammingMode sets to 1 or 0.
        /// </summary>
        public void SaveConfig(byte address) { 
            _channel.WriteSingleRegister(address, 2, 2);
        }

        public void SetProgrammingMode(byte address, bool enabled) {
            _channel.WriteSingleRegister(address, 2, (ushort)(enabled ? 1 : 0));
        }

        /// <summary>
        /// Writes the current local time as whole seconds since 1970-01-01 to a four-register slot
        /// at 748 + (address - 1) * 4 on the unit itself: address 1 uses 748, address 3 uses 756.
        /// </summary>
        public void WriteConfigDateTime(byte address) {
            ushort[] buffer;
            using(var ms = new MemoryStream())
            using(var w = new BinaryWriter(ms)) {
                // DateTime.Now is local and the epoch has unspecified kind, so the count is local
                // wall-clock seconds, not UTC; the cast to uint drops the fraction.
                w.Write((uint)DateTime.Now.Subtract(new DateTime(1970,1,1)).TotalSeconds);
                // The two words produced from the four little-endian bytes are swapped, so the
                // high half of the seconds value goes first.
                buffer = BitUtils.BytesToUShortsWithoutOrder(ms.ToArray()).Reverse().ToArray();
            }
            _channel.WriteMultipleRegisters(address, (ushort)(748+(address-1)*4), buffer);
        }

        /// <summary>
        /// Sends identity, power, jamming, sensor alarm and section/zone settings in five writes.
        /// If the address changed, the new address is written to register 3 at the old address
        /// first and every later write goes to the new one.
        /// </summary>
        public void WriteGeneralInfo(DeviceMITANO432TM device) {
            if(device.NewAddress != device.DeviceInfo.Address) {
                var address = new ushort[]{ device.NewAddress };
                _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 3, address);
                // The device object is updated before the following writes so they reach the unit
                // under its new address; WriteConfigDateTime is then run for that address.
                device.DeviceInfo.Address = device.NewAddress;
                WriteConfigDateTime(device.DeviceInfo.Address);
            }
            // Id is split high half first into registers 4 and 5, the order ReadGeneralInfo reads
            // as one 32-bit value.
            var id = new[]{ (ushort)(device.GeneralInfo.Id >> 16), (ushort)(device.GeneralInfo.Id & 0xFFFF) };
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 4, id);
            var number = new[]{ device.GeneralInfo.Number };
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 10, number);
            var options = (ushort)((device.GeneralInfo.IsSupplyVoltageControled ? (ushort)ControlOptions.SupplyVoltageControled : 0) |
                                   (device.GeneralInfo.IsSupplyPresenceControled ? (ushort)ControlOptions.SupplyPresenceControled : 0) |
                                   (device.GeneralInfo.IsCaseOpeningControled ? (ushort)ControlOptions.CaseOpeningControled : 0) |
                                   (device.GeneralInfo.IsSoundAlertWhenArmDisarm ? (ushort)ControlOptions.SoundAlertWhenArmDisarm : 0) |
                                   (device.GeneralInfo.IsSoundAlertWhenLowBattery ? (ushort)ControlOptions.SoundAlertLowBatteryLvl : 0) |
                                   (device.GeneralInfo.IsSoundAlertAlarm220V ? (ushort)ControlOptions.SoundAlertAlarm220V : 0) |
                                   (device.GeneralInfo.IsSoundAlertTamper ? (ushort)ControlOptions.SoundAlertTamper : 0) |
                                   (device.GeneralInfo.IsSoundAlertWhenNoConnection ? (ushort)ControlOptions.SoundAlertWhenNoConnection : 0) |
                                   (device.GeneralInfo.NotArmedIfAlarm220V ? (ushort)ControlOptions.NotArmedIfAlarm220V : 0));
            // Registers 19 to 23 in order: options word, supply control time, discharge voltage in
            // tenths (11.5 V gives 115), discharge time and ping timer.
            var pwr = new[]{
                              options, 
                              device.GeneralInfo.SupplyControlTimeSeconds, 
                              (ushort)Math.Round(device.GeneralInfo.DischargeVoltage * 10), 
                              device.GeneralInfo.DischargeTimeSeconds,
                              device.GeneralInfo.GprsPingTimerSeconds
                          };
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 19, pwr);
            // Sensitivity fills the low byte and the flags set bits 8 to 11; a sensitivity above
            // 255 would overlap the flag bits.
            var jamResult = device.GeneralInfo.JammDetectSensivity;
            if(device.GeneralInfo.IsJammDetectEnabled) {
                jamResult |= 0x100;
            }
            if(device.GeneralInfo.IsJammDetectSilent) {
                jamResult |= 0x200;
            }
            if(device.GeneralInfo.IsJammDetectSirenaOn) {
                jamResult |= 0x400;
            }
            if(device.GeneralInfo.IsJammDetectLampa1On) {
                jamResult |= 0x800;
            }
            // Register 26 takes the jamming word and 27 to 29 take the sensor alarm count, block
            // and unblock times, which ReadSensorConfigurations reads back from 27.
            var controlSensor = new[] {
                jamResult,
                device.Sensors.SensorConfigurationAlarmCount,
                device.Sensors.SensorConfigurationBlockTime,
                device.Sensors.SensorConfigurationUnblockTime
            };
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 26, controlSensor);
            var massive = new[] {
                device.GeneralInfo.IsSupplyPresenceSectionNum,
                device.GeneralInfo.IsSupplyPresenceZoneNum,
                device.GeneralInfo.IsSupplyVoltageSectionNum,
                device.GeneralInfo.IsSupplyVoltageZoneNum,
                device.GeneralInfo.IsCaseOpeningSectionNum,
                device.GeneralInfo.IsCaseOpeningZoneNum
            };
            // Registers 602-607 receive the six section/zone numbers in the order ReadGeneralInfo
            // reads them.
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 602, massive);
        }

        /// <summary>
        /// Serializes the whole device object to XML, creating or overwriting the file.
        /// </summary>
        public void SaveToFile(DeviceMITANO432TM device, string fileName) {
            using(var writer = new StreamWriter(fileName)) {
                var serializer = new XmlSerializer(typeof(DeviceMITANO432TM));
                serializer.Serialize(writer, device);
            }
        }

        /// <summary>
        /// The file is opened twice: the XmlReader is only used to test the root element, and the
        /// separate StreamReader, still at the start, feeds the actual deserialization.
        /// </summary>
        public DeviceMITANO432TM LoadFromFile(string fileName) {
            using(var reader = new StreamReader(fileName))
            using(var xr = System.Xml.XmlReader.Create(fileName)) {
                var serializer = new XmlSerializer(typeof(DeviceMITANO432TM));
                // If the root element does not match the current type, a serializer expecting the
                // root DeviceMITANO432TMBefore126 is used instead; a file matching neither makes
                // Deserialize throw InvalidOperationException.
                if(!serializer.CanDeserialize(xr)) {
                    serializer = new XmlSerializer(typeof(DeviceMITANO432TM), null, new Type[]{ }, new XmlRootAttribute("DeviceMITANO432TMBefore126"), "");
                }
                return (DeviceMITANO432TM)serializer.Deserialize(reader);
            }
        }
    }
}
