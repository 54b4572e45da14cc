/*
 * Reads and writes a device's configuration through an IRemoteChannel, translating between domain
 * objects and blocks of 16-bit registers at fixed addresses. Each read method fetches one or more
 * register ranges, joins them, flattens them into bytes and parses them in order with a
 * BinaryReader. The order of reads and of reader calls must therefore match the register layout
 * exactly. Each write method serializes the same fields with a BinaryWriter into the matching byte
 * layout, packs the bytes into registers and writes them to the same start address the read uses.
 * Per-sensor and per-zone flags are bit-packed with ForEachBit and GetBits, where bit 0 stands for
 * index 0; the class also saves a device object to XML and loads it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.MitanoKalancha.Configuration.Domain;
using Mitano.Enums.Devices;

namespace Telmevio.MitanoKalancha.Configuration.DataAccess
{
    /// <summary>
    /// Keeps no state but the channel. Each method issues its own reads or writes, and methods that
    /// cover several ranges touch them one range at a time, in the order written.
    /// </summary>
    public class MitanoKalanchaTcpRemotePersister : IMitanoKalanchaTcpRemotePersister
    {
        /// <summary>
        /// All register traffic goes through this channel; it is set once in the constructor and
        /// never replaced.
        /// </summary>
        private readonly IRemoteChannel _channel;

        public MitanoKalanchaTcpRemotePersister(IRemoteChannel channel)
        {
            // Rejecting a null channel here means no other method needs its own check before using
            // _channel.
            if (channel == null)
                throw new ArgumentNullException(nameof(channel));

            _channel = channel;
        }

        /// <summary>
        /// Получает канал связи с устройством.
        /// </summary>
        public IRemoteChannel Channel => _channel;

        #region Helper methods

        /// <summary>
        /// Reads eight consecutive 16-bit values, one per sensor, converting each with
        /// NetworkToHostOrder, and consumes 16 bytes. ReadSensorConfigurations and ReadSensors both
        /// call it at the start of the block at register 0x0096.
        /// </summary>
        private static ushort[] ReadSensorValuesFromReader(BinaryReader r)
        {
            var values = new ushort[8];
            for (var i = 0; i < 8; i++)
                values[i] = r.ReadUInt16().NetworkToHostOrder();
            return values;
        }

        /// <summary>
        /// Calls action once per bit, lowest bit first, passing the index 0 to 7 and whether that
        /// bit is set. Example: 0x05 yields true for indices 0 and 2 and false for the other six.
        /// </summary>
        private static void ForEachBit(byte bits, Action<int, bool> action)
        {
            var mask = 0x01;
            for (var i = 0; i < 8; i++)
            {
                action(i, (bits & mask) > 0);
                mask <<= 1;
            }
        }

        /// <summary>
        /// Inverse of ForEachBit: bit i of the result is set when getBit(i) returns true. Example:
        /// true only for indices 0 and 3 gives 0x09.
        /// </summary>
        private static byte GetBits(Func<int, bool> getBit)
        {
            byte bits = 0;
            for (var i = 0; i < 8; i++)
                bits |= (byte)((getBit(i) ? 1 : 0) << i);
            return bits;
        }

        /// <summary>
        /// Reads count single bytes in order and passes each one with its index to func; used for
        /// the per-sensor byte arrays.
        /// </summary>
        private static void ReadBytes(BinaryReader reader, int count, Action<int, byte> func)
        {
            for (var i = 0; i < count; i++)
                func(i, reader.ReadByte());
        }

        /// <summary>
        /// Writes count bytes in index order, taking each from getByteFunc; the write-side
        /// counterpart of ReadBytes.
        /// </summary>
        private static void WriteBytes(BinaryWriter writer, int count, Func<int, byte> getByteFunc)
        {
            for (var i = 0; i < count; i++)
                writer.Write(getByteFunc(i));
        }

        #endregion

        /// <summary>
        /// Считывает общую информацию об устройстве.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        /// <param name="currentState">Текущее состояние.</param>
        /// <returns>Общая информация об устройстве.</returns>
        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState)
        {
            // Collects eight register ranges in a fixed order, and the parse below consumes them
            // strictly in sequence, so a change in any range's length or position shifts every
            // later field. 0x0004 holds the ID, 0x000A to 0x000D the number and date, 0x000F to
            // 0x0012 and 0x0382 the rest of the current state, and 0x0013, 0x001A, 0x025A and
            // 0x0383 the settings that WriteGeneralInfo writes back. Register 0x000E is not read.
            var responseData = _channel.Read(address, startAddress: 0x0004, amount: 2).ToList();
            responseData.AddRange(_channel.Read(address, startAddress: 0x000A, amount: 4));
            responseData.AddRange(_channel.Read(address, startAddress: 0x000F, amount: 4));
            responseData.AddRange(_channel.Read(address, startAddress: 0x0382, amount: 1));
            responseData.AddRange(_channel.Read(address, startAddress: 0x0013, amount: 5));
            responseData.AddRange(_channel.Read(address, startAddress: 0x001A, amount: 4));
            responseData.AddRange(_channel.Read(address, startAddress: 0x025A, amount: 6));
            responseData.AddRange(_channel.Read(address, startAddress: 0x0383, amount: 4));

            var b = responseData.ToArray().UShortsToBytes();

            var result = new GeneralInfo();
            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                // The ID spans registers 0x0004 and 0x0005 and is read as one 32-bit value.
                // WriteGeneralInfo writes it back as the high word followed by the low word.
                result.Id = reader.ReadUInt32().NetworkToHostOrder();
                result.Number = reader.ReadUInt16().NetworkToHostOrder();
                // The reader now stands at register 0x000B. ReadCurrentStateFromReader consumes
                // the date and the next five values, which is why the ranges at 0x000F and 0x0382
                // come at this point in the read sequence.
                currentState = ReadCurrentStateFromReader(reader);

                // The options word from 0x0013 is decoded through the ControlOptions flags.
                // WriteGeneralInfo packs the same properties using explicit bit values.
                var controlOptions = (ControlOptions)reader.ReadUInt16().NetworkToHostOrder();
                result.IsSupplyVoltageControlled1 = controlOptions.HasFlag(ControlOptions.SupplyVoltageControlled1);
                result.IsSupplyVoltageControlled2 = controlOptions.HasFlag(ControlOptions.SupplyVoltageControlled2);
                result.IsSupplyPresenceControlled = controlOptions.HasFlag(ControlOptions.SupplyPresenceControlled);
                result.IsCaseOpeningControlled = controlOptions.HasFlag(ControlOptions.CaseOpeningControlled);
                result.IsSoundAlertWhenArmDisarm = controlOptions.HasFlag(ControlOptions.SoundAlertWhenArmDisarm);
                result.IsSoundAlertWhenLowBattery1 = controlOptions.HasFlag(ControlOptions.SoundAlertLowBatteryLvl1);
                result.IsSoundAlertWhenLowBattery2 = controlOptions.HasFlag(ControlOptions.SoundAlertLowBatteryLvl2);
                result.IsSoundAlertAlarm220V = controlOptions.HasFlag(ControlOptions.SoundAlertAlarm220V);
                result.IsSoundAlertTamper = controlOptions.HasFlag(ControlOptions.SoundAlertTamper);
                result.IsSoundAlertWhenNoConnection = controlOptions.HasFlag(ControlOptions.SoundAlertWhenNoConnection);
                result.NotArmedIfAlarm220V = controlOptions.HasFlag(ControlOptions.NotArmedIfAlarm220V);
                // These time values are 16-bit registers narrowed to a byte, so only the low eight
                // bits are kept; a raw 300 would become 44.
                result.SupplyControlTimeSeconds = (byte)reader.ReadUInt16().NetworkToHostOrder();
                // Voltages are stored in tenths: a register value of 123 becomes 12.3.
                result.DischargeVoltage1 = reader.ReadUInt16().NetworkToHostOrder() / 10.0f;
                result.DischargeTimeSeconds1 = (byte)reader.ReadUInt16().NetworkToHostOrder();
                result.GprsPingTimerSeconds = reader.ReadUInt16().NetworkToHostOrder();

                // Глушилка
                var jammDetect = reader.ReadUInt16().NetworkToHostOrder();
                // The word packs a sensitivity in its low byte and five switches in bits 8 to 12.
                // Example: 0x0305 gives enabled and silent set, the other three switches clear,
                // and a sensitivity of 5.
                result.IsJammDetectEnabled = (jammDetect & 0x0100) != 0;
                result.IsJammDetectSilent = (jammDetect & 0x0200) != 0;
                result.IsJammDetectSirenaOn = (jammDetect & 0x0400) != 0;
                result.IsJammDetectLampa1On = (jammDetect & 0x0800) != 0;
                result.IsJammDetectLampa2On = (jammDetect & 0x1000) != 0;
                result.JammDetectSensivity = (ushort)(jammDetect & 0xFF);

                // These three registers follow the jamming word at 0x001B to 0x001D.
                // WriteGeneralInfo writes them in the same order.
                result.SensorConfigurationAlarmCount = reader.ReadUInt16().NetworkToHostOrder();
                result.SensorConfigurationBlockTime = reader.ReadUInt16().NetworkToHostOrder();
                result.SensorConfigurationUnblockTime = reader.ReadUInt16().NetworkToHostOrder();

                // Six section and zone numbers come from 0x025A to 0x025F, in the order
                // WriteGeneralInfo writes them.
                result.IsSupplyPresenceSectionNum = reader.ReadUInt16().NetworkToHostOrder();
                result.IsSupplyPresenceZoneNum = reader.ReadUInt16().NetworkToHostOrder();
                result.IsSupplyVoltageSectionNum1 = reader.ReadUInt16().NetworkToHostOrder();
                result.IsSupplyVoltageZoneNum1 = reader.ReadUInt16().NetworkToHostOrder();
                result.IsCaseOpeningSectionNum = reader.ReadUInt16().NetworkToHostOrder();
                result.IsCaseOpeningZoneNum = reader.ReadUInt16().NetworkToHostOrder();
                // The last four registers come from 0x0383. They mirror the first-supply fields
                // above for the second supply, again with the voltage in tenths.
                result.DischargeVoltage2 = reader.ReadUInt16().NetworkToHostOrder() / 10.0f;
                result.DischargeTimeSeconds2 = (byte)reader.ReadUInt16().NetworkToHostOrder();
                result.IsSupplyVoltageSectionNum2 = reader.ReadUInt16().NetworkToHostOrder();
                result.IsSupplyVoltageZoneNum2 = reader.ReadUInt16().NetworkToHostOrder();
            }

            return result;
        }

        /// <summary>
        /// Parses the current-state block: a BCD date filling three registers, then signal
        /// strength, bit error rate, first supply voltage, a status word and second supply voltage.
        /// It throws FormatException when the date cannot be decoded, so a caller never receives a
        /// state without a date.
        /// </summary>
        private static CurrentState ReadCurrentStateFromReader(BinaryReader reader)
        {
            var result = new CurrentState();

            var date = reader.ReadDateTimeBcd(DateTimeKind.Local);
            if (!date.HasValue)
                throw new FormatException("Не удалось прочитать дату и время (значение отсутствует).");
            result.DateTime = date.Value;
            var ushortValue = reader.ReadUInt16().NetworkToHostOrder();
            // A raw 99 becomes null for both signal strength and bit error rate. Any other value
            // is narrowed to a byte, so 300 would turn into 44.
            if (ushortValue == 99)
                result.SignalStrength = null;
            else
                result.SignalStrength = (byte)ushortValue;
            ushortValue = reader.ReadUInt16().NetworkToHostOrder();
            if (ushortValue == 99)
                result.BitErrorRate = null;
            else
                result.BitErrorRate = (byte)ushortValue;
            // Tenths of a volt, as in ReadGeneralInfo: 124 gives 12.4.
            result.SupplyVoltage1 = reader.ReadUInt16().NetworkToHostOrder() / 10.0f;
            // Only two status bits are decoded here; the remaining bits of the word are ignored.
            var statusOptions = (StatusOptions)reader.ReadUInt16().NetworkToHostOrder();
            result.IsSupplyPresent = ((statusOptions & StatusOptions.IsSupplyPresent) != 0);
            result.IsCaseOpen = ((statusOptions & StatusOptions.IsTamperOpen) != 0);
            result.SupplyVoltage2 = reader.ReadUInt16().NetworkToHostOrder() / 10.0f;
            return result;
        }

        /// <summary>
        /// Считывает текущее состояние устройства.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        /// <returns>Информация о текущем состоянии устройства.</returns>
        public CurrentState ReadCurrentState(byte address)
        {
            // Reads the same current-state registers that ReadGeneralInfo uses: the date at 0x000B
            // to 0x000D, the four registers from 0x000F and the single register at 0x0382, eight
            // registers or 16 bytes in all. Register 0x000E is skipped.
            var responseData = _channel.Read(address, startAddress: 0x000B, amount: 3).ToList();
            responseData.AddRange(_channel.Read(address, startAddress: 0x000F, amount: 4));
            responseData.AddRange(_channel.Read(address, startAddress: 0x0382, amount: 1));

            using (var stream = new MemoryStream(responseData.ToArray().UShortsToBytes()))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                return ReadCurrentStateFromReader(reader);
            }
        }

        /// <summary>
        /// Считывает текущие свойства соединения устройства.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        /// <returns>Текущие свойства соединения устройства.</returns>
        public ConnectionProperties ReadConnectionProperties(byte address)
        {
            // 0x001E holds the two SIM flags as two bytes, and 0x001F is skipped. The 62 registers
            // from 0x0020 hold 124 bytes of strings: two 30-byte APNs, two 16-byte user names and
            // two 16-byte passwords. 0x005F to 0x0062 hold the server flags, the primary IP and
            // its port, 0x0063 is skipped, and 0x0064 to 0x0066 hold the backup IP and port.
            var responseData = _channel.Read(address, startAddress: 0x001E, amount: 0x0001).ToList();
            responseData.AddRange(_channel.Read(address, startAddress: 0x0020, amount: 0x003E));
            responseData.AddRange(_channel.Read(address, startAddress: 0x005F, amount: 0x0004));
            responseData.AddRange(_channel.Read(address, startAddress: 0x0064, amount: 0x0003));
            var b = responseData.ToArray().UShortsToBytes();

            var result = new ConnectionProperties();
            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                // Each boolean is a single byte, and ReadBoolean treats any nonzero byte as true.
                result.UseSim1 = reader.ReadBoolean();
                result.UseSim2 = reader.ReadBoolean();
                // Each string is read at its fixed width, and Trim removes surrounding white space
                // from the result.
                result.Sim1Apn = reader.ReadAsciiString(30, System.Text.Encoding.ASCII).Trim();
                result.Sim2Apn = reader.ReadAsciiString(30, System.Text.Encoding.ASCII).Trim();
                result.Sim1UserName = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.Sim2UserName = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.Sim1Password = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.Sim2Password = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.UsePrimaryServer = reader.ReadBoolean();
                result.UseBackupServer = reader.ReadBoolean();
                // The four IP bytes are used in stored order, so stored bytes a, b, c, d become
                // the address a.b.c.d. The port that follows is converted with NetworkToHostOrder.
                result.PrimaryServerIp = new IPAddress(reader.ReadBytes(4));
                result.PrimaryServerPort = reader.ReadUInt16().NetworkToHostOrder();
                result.BackupServerIp = new IPAddress(reader.ReadBytes(4));
                result.BackupServerPort = reader.ReadUInt16().NetworkToHostOrder();
            }

            // Ethernet settings live in a separate area. 0x01F4 holds the two Ethernet flags and
            // 0x01F5 is skipped. The nine registers from 0x01F6 hold 18 bytes: IP, mask and
            // gateway at four bytes each, then a six-byte MAC.
            responseData = _channel.Read(address, startAddress: 0x01F4, amount: 0x0001).ToList();
            responseData.AddRange(_channel.Read(address, startAddress: 0x01F6, amount: 0x0009));
            b = responseData.ToArray().UShortsToBytes();

            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                result.UseEthernet = reader.ReadBoolean();
                result.UseEthernetDhcp = reader.ReadBoolean();
                result.EthernetIp = new IPAddress(reader.ReadBytes(4));
                result.EthernetMask = new IPAddress(reader.ReadBytes(4));
                result.EthernetGetway = new IPAddress(reader.ReadBytes(4));
                // The MAC is copied byte by byte in stored order into a new six-byte array.
                result.MacAddr = new byte[6];
                result.MacAddr[0] = reader.ReadByte();
                result.MacAddr[1] = reader.ReadByte();
                result.MacAddr[2] = reader.ReadByte();
                result.MacAddr[3] = reader.ReadByte();
                result.MacAddr[4] = reader.ReadByte();
                result.MacAddr[5] = reader.ReadByte();

                // The MAC just read is also passed to StaticMemory.SetMacAddr.
                // WriteConnectionProperties does the same with the MAC it writes.
                StaticMemory.SetMacAddr(result.MacAddr);
            }

            return result;
        }

        /// <summary>
        /// Считывает текущие конфигурации соединений.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        /// <returns>Текущие конфигурации соединений.</returns>
        public ConnectionConfiguration[] ReadConnectionConfigurations(byte address)
        {
            // 0x18 registers are 48 bytes. They are parsed as consecutive four-byte entries: a
            // type byte, a tries byte and a 16-bit minutes value.
            var responseData = _channel.Read(address, startAddress: 0x0078, amount: 0x0018);
            var b = responseData.ToArray().UShortsToBytes();

            // Every slot is filled with an object first, so the parse below can set fields on each
            // slot without null checks.
            var connections = new ConnectionConfiguration[ConnectionConfiguration.Count];
            for (var i = 0; i < ConnectionConfiguration.Count; i++)
                connections[i] = new ConnectionConfiguration();

            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                // Entry 0 has the same four-byte shape, but its minutes word is read and discarded
                // and its minutes are forced to 0. WriteConnectionConfigurations writes 0 in that
                // position.
                connections[0].ConnectionType = (ConnectionType)reader.ReadByte();
                connections[0].TriesCount = reader.ReadByte();
                reader.ReadUInt16();
                connections[0].MinutesToSwitchToPrimaryChannel = 0;
                for (var i = 1; i < ConnectionConfiguration.Count; i++)
                {
                    connections[i].ConnectionType = (ConnectionType)reader.ReadByte();
                    connections[i].TriesCount = reader.ReadByte();
                    // The remaining entries keep their minutes, converted from network order.
                    connections[i].MinutesToSwitchToPrimaryChannel = reader.ReadUInt16().NetworkToHostOrder();
                }
            }

            return connections;
        }

        /// <summary>
        /// Считывает текущие конфигурации шлейфов.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        /// <returns>Текущие конфигурации шлейфов.</returns>
        public SensorConfiguration[] ReadSensorConfigurations(byte address)
        {
            // The 0x1D registers (58 bytes) from 0x0096 hold the eight sensor values (16 bytes)
            // followed by 42 bytes of settings. The four registers from 0x0262 append eight
            // DelayRecoveryControl bytes, which the parse reads last.
            var responseData = _channel.Read(address, startAddress: 0x0096, amount: 0x0000001D).ToList();
            responseData.AddRange(_channel.Read(address, startAddress: 0x0262, amount: 0x00000004));
            var b = responseData.ToArray().UShortsToBytes();

            // The result always has eight entries, one per sensor, each created before parsing.
            var result = new SensorConfiguration[8];
            for (var i = 0; i < 8; i++)
                result[i] = new SensorConfiguration();

            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                var bValues = ReadSensorValuesFromReader(reader);
                for (var i = 0; i < 8; i++)
                    result[i].Value = bValues[i];

                // Flag fields carry one bit per sensor, bit i for sensor i, and byte fields carry
                // one byte per sensor. This field order must match WriteSensorConfigurations,
                // which writes the same fields from 0x009E.
                ForEachBit(reader.ReadByte(), (i, v) => result[i].IsMonitored = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].Monitor24Hours = v);
                // Type bytes outside 1 to 10 are replaced with 1, so a raw 0 or 0xFF reads as type
                // 1.
                ReadBytes(reader, 8, (i, v) => result[i].Type = (SensorType)((byte)(v < 1 || v > 10 ? 1 : v)));
                ForEachBit(reader.ReadByte(), (i, v) => result[i].ControlOutputLamp1 = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].ControlOutputLamp2 = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].ControlOutputSiren = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].FastArming = v);
                ReadBytes(reader, 8, (i, v) => result[i].DelaySiren = v);
                ReadBytes(reader, 8, (i, v) => result[i].DelayArming = v);
                ReadBytes(reader, 8, (i, v) => result[i].DelayDisarming = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].BuzzerDisabled = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].MonitorLoopRecovery = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].IsBlockEnable = v);
                ForEachBit(reader.ReadByte(), (i, v) => result[i].IsIndicationEnable = v);
                ReadBytes(reader, 8, (i, v) => result[i].DelayRecoveryControl = v);
            }

            // Sections come from their own four-register block at 0x0136, one byte per sensor.
            b = _channel.Read(address, startAddress: 0x0136, amount: 0x00000004).ToArray().UShortsToBytes();
            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                // Section bytes outside 1 to 8 are mapped to 17; for example, a raw 0 or 9 becomes
                // 17.
                ReadBytes(reader, 8, (i, v) => result[i].Razdel = (RazdelType)(v < 1 || v > 8 ? 17 : v));
            }

            return result;
        }

        /// <summary>
        /// Считывает новые значения шлейфов.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        /// <returns>Новые значения шлейфов.</returns>
        public ushort[] ReadSensors(byte address)
        {
            // Reads only the eight value registers at the start of the block that
            // ReadSensorConfigurations parses, 16 bytes in all.
            var b = _channel.Read(address, startAddress: 0x0096, amount: 0x0008).ToArray().UShortsToBytes();
            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                return ReadSensorValuesFromReader(reader);
            }
        }

        /// <summary>
        /// Считывает состояние ключей.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        public void ReadKeys(byte address, Key[] keys)
        {
            // The caller supplies the array, which must hold exactly Key.Count elements. Its Key
            // objects are filled in place rather than replaced, so none of them may be null.
            if (keys == null)
                throw new ArgumentNullException(nameof(keys));
            if (keys.Length != Key.Count)
                throw new ArgumentException($"Кличестово элементов в массиве должно быть {Key.Count}.", nameof(keys));

            // The 0x7D registers (250 bytes) from 0x00B4 hold consecutive five-register key
            // records, each with eight ID bytes and a functions word. This range covers 25
            // records.
            var b = _channel.Read(address, startAddress: 0x00B4, amount: 0x007D).ToArray().UShortsToBytes();

            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                for (var i = 0; i < Key.Count; i++)
                    ReadKeyFromReader(reader, keys[i]);
            }

            // Section masks are a separate block at 0x013B, one register per key; this range holds
            // 25 registers.
            b = _channel.Read(address, startAddress: 0x013B, amount: 0x0019).ToArray().UShortsToBytes();

            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                for (var i = 0; i < Key.Count; i++)
                {
                    // Bits 0 to 7 map to Razdel1 through Razdel8, so 0x05 sets Razdel1 and
                    // Razdel3. The high byte is ignored.
                    var value = reader.ReadUInt16().NetworkToHostOrder();
                    keys[i].Razdel1 = ((value & 0x01) != 0);
                    keys[i].Razdel2 = ((value & 0x02) != 0);
                    keys[i].Razdel3 = ((value & 0x04) != 0);
                    keys[i].Razdel4 = ((value & 0x08) != 0);
                    keys[i].Razdel5 = ((value & 0x10) != 0);
                    keys[i].Razdel6 = ((value & 0x20) != 0);
                    keys[i].Razdel7 = ((value & 0x40) != 0);
                    keys[i].Razdel8 = ((value & 0x80) != 0);
                }
            }
        }

        /// <summary>
        /// Считывает информацию о шаблонном ключе.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        /// <returns>Информация о шаблонном ключе.</returns>
        public Key ReadKeyTemplate(byte address)
        {
            // Reads the eight template ID bytes at 0x0132 to 0x0135 with ReadForced. Unlike a key
            // record, there is no functions word here, so the method does not set Functions.
            var b =
                _channel.ReadForced(address, startAddress: 0x0132, amount: 0x0004).ToArray().UShortsToBytes();

            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                var key = new Key();
                var idBytes = new byte[8];
                for (var i = 0; i < 8; i++)
                    idBytes[i] = reader.ReadByte();
                // IDs are stored in reverse byte order relative to Key.Id, so the bytes are
                // flipped after reading, just as ReadKeyFromReader does.
                Array.Reverse(idBytes);
                key.Id = idBytes;

                return key;
            }
        }

        /// <summary>
        /// Считывает информацию о ключе.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        /// <param name="keyIndex">Номер ключа.</param>
        /// <returns>Информация о ключе.</returns>
        public Key ReadKey(byte address, int keyIndex)
        {
            // Key records are five registers apart starting at 0x00B4, and keyIndex is zero-based:
            // index 2 starts at 0x00B4 + 10 = 0x00BE. WriteKey uses the same formula.
            var b = _channel.ReadForced(address, startAddress: (ushort)(0x00B4 + keyIndex * 0x0005), amount: 0x0005)
                .ToArray()
                .UShortsToBytes();

            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                var key = new Key();
                ReadKeyFromReader(reader, key);
                return key;
            }
        }

        /// <summary>
        /// Decodes the bus device table into one entry per row, leaving out the row for the
        /// device's own address.
        /// </summary>
        public IEnumerable<Rs485DeviceConfiguration> ReadRs485DeviceConfigurations(byte address, DevicesTypes currentType, ushort currentDevNumber)
        {
            const ushort dataSize = 64;
            // Reads the table from 0x026C in two 64-register requests, 128 registers or 256 bytes,
            // which is 32 rows of eight bytes.
            var responseData = _channel.Read(address, startAddress: 0x026C, amount: dataSize)
                .Concat(_channel.Read(address, startAddress: (ushort)(0x026C + dataSize), amount: dataSize));
            var b = responseData.ToArray().UShortsToBytes();

            var result = new List<Rs485DeviceConfiguration>();
            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                // Row i describes bus address i + 1. Each row is a flags-and-address byte, a type
                // byte, a 16-bit device number and four bytes that are skipped.
                for (var i = 0; i < 0x20; i++)
                {
                    var flagsAndAddress = reader.ReadByte();
                    var rowAddress = (byte)(i + 1);
                    // The row for the queried device's own address is consumed but not listed, so
                    // the result has at most 31 entries.
                    if (rowAddress == address)
                    {
                        reader.ReadBytes(7);
                        continue;
                    }
                    // A first byte of 0xFF marks an empty row. It is still listed, as not in use
                    // with type 0 and number 0.
                    if (flagsAndAddress == 0xFF)
                    {
                        reader.ReadBytes(7);
                        result.Add(new Rs485DeviceConfiguration(rowAddress, false, 0, 0, false));
                        continue;
                    }
                    var type = (DevicesTypes)reader.ReadByte();
                    var devNumber = reader.ReadUInt16().NetworkToHostOrder();
                    // A device number of 0xFFFF is read as 0.
                    if (devNumber == 0xFFFF) devNumber = 0;
                    reader.ReadUInt32();
                    // Bit 7 of the first byte being set means not in use. WriteRs485Config sets
                    // the bit the same way when IsUsing is false.
                    var isUsing = (flagsAndAddress & 0x80) == 0;
                    // Only three device types are kept. Any other type becomes 0 and is marked not
                    // in use, and its number survives only when it is 0x8000 or above. Example: an
                    // unrecognized type with number 0x0012 yields 0, while with 0x8012 the number
                    // stays.
                    if (type != DevicesTypes.MITANO850Rs && type != DevicesTypes.MITANODtr && type != DevicesTypes.BolidS2000PP)
                        type = 0;
                    if (type == 0)
                    {
                        isUsing = false;
                        if (devNumber < 0x8000)
                            devNumber = 0;
                    }
                    result.Add(new Rs485DeviceConfiguration(rowAddress, isUsing, type, devNumber));
                }
            }

            return result;
        }

        /// <summary>
        /// Reads a run of archive records and decodes each with ArchiveReader.
        /// </summary>
        public IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount)
        {
            // Records are read as input registers. Both start and length are scaled by
            // ArchiveItem.ValuesCount, so record 3 starts at register 3 * ValuesCount.
            var b = _channel.ReadInputRegisters(address, (ushort)(recordIndex * ArchiveItem.ValuesCount), (ushort)(recordsCount * ArchiveItem.ValuesCount))
                .ToArray()
                .UShortsToBytes();

            var result = new List<ArchiveItem>();
            for (var i = 0; i < recordsCount; i++)
            {
                // Each record is cut out as a 30-byte slice at offset 30 * i and decoded with its
                // absolute index recordIndex + i. Records for which ArchiveReader.Read returns
                // null are left out, so the result can be shorter than recordsCount.
                var recordData = new byte[30];
                Array.Copy(b, 30 * i, recordData, 0, 30);
                var archiveItem = ArchiveReader.Read(recordData, recordIndex + i);
                if (archiveItem != null)
                    result.Add(archiveItem);
            }
            return result;
        }

        public int ReadLastRecordIndex(byte address)
        {
            // Register 0x0019 holds a count, and the last index is one less. The difference is
            // cast to ushort, so a count of 10 gives 9 and a count of 0 gives 65535.
            var b = _channel.ReadForced(address, startAddress: 0x0019, amount: 0x0001)
                .ToArray()
                .UShortsToBytes();

            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                return (ushort)(reader.ReadUInt16().NetworkToHostOrder() - 1);
            }
        }

        public PgmOut ReadPgm(byte unitAddress, bool first)
        {
            // Each of the two outputs has a 37-register block at 0x0154 or 0x0186. The block holds
            // a mode word, a period, an event word, two zone bytes, a phone word and four 16-byte
            // phone numbers, 74 bytes in all.
            var startAddress = (ushort)(first ? 0x0154 : 0x0186);
            var b = _channel.Read(unitAddress, startAddress, 37).ToArray().UShortsToBytes();
            var result = new PgmOut();
            using (var stream = new MemoryStream(b))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII))
            {
                // Bit 0 is Enabled, bit 1 is Value and the high byte is the action code.
                // WritePgmOut packs the same word.
                var value = reader.ReadUInt16().NetworkToHostOrder();
                result.Enabled = (value & 0x01) > 0;
                result.Value = (value & 0x02) > 0;
                result.Action = (PgmAction)((value >> 8) & 0xFF);
                result.PeriodSeconds = reader.ReadUInt16().NetworkToHostOrder();
                value = reader.ReadUInt16().NetworkToHostOrder();

                // Event flags occupy bits 0 to 7 in the order listed; for example, 0x0041 sets
                // TamperOpened and Armed.
                result.TamperOpened = (value & 0x0001) > 0;
                result.Power220Failed = (value & 0x0002) > 0;
                result.BatteryDischarged = (value & 0x0004) > 0;
                result.CodeBruteforced = (value & 0x0008) > 0;
                result.RrtArrival = (value & 0x0010) > 0;
                result.ForcedDisarm = (value & 0x0020) > 0;
                result.Armed = (value & 0x0040) > 0;
                result.Disarmed = (value & 0x0080) > 0;

                // ZoneBroken and ZoneAlert each take one byte, bit i for zone i, so both indexers
                // must accept indices 0 to 7.
                ForEachBit(reader.ReadByte(), (i, v) => result.ZoneBroken[i] = v);
                ForEachBit(reader.ReadByte(), (i, v) => result.ZoneAlert[i] = v);

                // Bits 0 to 3 enable phones 1 to 4, and bits 8 to 11 set their one-second answer
                // flags; 0x0101 enables phone 1 with its answer flag.
                value = reader.ReadUInt16().NetworkToHostOrder();
                result.Phone1Enabled = (value & 0x0001) > 0;
                result.Phone2Enabled = (value & 0x0002) > 0;
                result.Phone3Enabled = (value & 0x0004) > 0;
                result.Phone4Enabled = (value & 0x0008) > 0;
                result.Phone1Answer1Sec = (value & 0x0100) > 0;
                result.Phone2Answer1Sec = (value & 0x0200) > 0;
                result.Phone3Answer1Sec = (value & 0x0400) > 0;
                result.Phone4Answer1Sec = (value & 0x0800) > 0;
                result.Phone1 = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.Phone2 = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.Phone3 = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
                result.Phone4 = reader.ReadAsciiString(16, System.Text.Encoding.ASCII).Trim();
            }

            return result;
        }

        public void WritePgmValue(byte unitAddress, bool first, bool closed)
        {
            // The value register sits right after each 37-register block: 0x0154 + 37 = 0x0179 and
            // 0x0186 + 37 = 0x01AB.
            var address = (ushort)(first ? 0x0179 : 0x01ab);
            ushort b = 0;
            // Only bit 1 is ever set, so closed writes 2 and open writes 0, and bit 0 stays clear.
            b |= (ushort)((closed ? 1 : 0) << 1);
            _channel.WriteSingleRegisterForced(unitAddress, address, b);
        }

        #region Write methods

        /// <summary>
        /// Reads one five-register key record: eight ID bytes, reversed into Key.Id, then a word
        /// whose low byte is the functions code. A code that KeyFunctions does not define becomes
        /// KeyFunctions.NotUsed. WriteKeyToWriter produces the same layout.
        /// </summary>
        private static void ReadKeyFromReader(BinaryReader r, Key key)
        {
            var id = new byte[8];
            for (var j = 0; j < 8; j++)
                id[j] = r.ReadByte();
            Array.Reverse(id);
            key.Id = id;
            key.Functions = (KeyFunctions)(byte)r.ReadUInt16().NetworkToHostOrder();
            if (!Enum.IsDefined(typeof(KeyFunctions), key.Functions))
                key.Functions = KeyFunctions.NotUsed;
        }

        public void StartScanKey(byte address, int keyIndex)
        {
            // Writes keyIndex + 1 to register 0x0131, so the register takes one-based slot numbers
            // and index 0 writes 1. IsKeyScanned and CancelKeyScanning use the same register.
            _channel.WriteForced(address, startAddress: 0x0131, data: new[] { (ushort)(keyIndex + 1) });
        }

        public bool IsKeyScanned(byte address)
        {
            // Polls register 0x0131 once. A value of 0 returns true, and any value outside 0x81 to
            // 0x99 other than 0 returns false.
            var responseData = _channel.ReadForced(address, startAddress: 0x0131, amount: 0x0001);
            var value = responseData[0];
            // Values 0x81 to 0x99 report that the key is already stored. Scanning is cancelled
            // first, then the exception reports the slot from the low five bits; 0x83 gives 3.
            if (value >= 0x81 && value <= 0x99)
            {
                CancelKeyScanning(address);
                throw new InvalidOperationException(string.Format("Этот ключ уже записан в ячейку {0}.", value & 0x1F));
            }
            return (value == 0);
        }

        public void CancelKeyScanning(byte address)
        {
            // Writing 0 stops scanning, and 0 is also the value IsKeyScanned treats as done.
            _channel.WriteSingleRegisterForced(address, startAddress: 0x0131, data: 0);
        }

        public void WriteDateTime(byte address, DateTime dateTime)
        {
            // Six values are BCD-encoded in the order day, month, year, hour, minute, second, and
            // Year - 2000 keeps only the last two year digits. The six bytes become three
            // registers written at 0x000B, the same place ReadCurrentStateFromReader reads the
            // date from.
            var dataBytes = BcdConverter.Encode(new[]
            {
                                   (byte)dateTime.Day,
                                   (byte)dateTime.Month,
                                   (byte)(dateTime.Year - 2000),
                                   (byte)dateTime.Hour,
                                   (byte)dateTime.Minute,
                                   (byte)dateTime.Second
                               });
            var data = dataBytes.BytesToUShorts();

            _channel.WriteForced(address, startAddress: 0x000B, data: data);
        }

        public void WriteTempPassword(byte address, uint password)
        {
            // Splits the 32-bit value into two registers, high word first, written at 0x0006;
            // 0x00012345 becomes 0x0001 and 0x2345.
            var data = new[] { (ushort)(password >> 16), (ushort)(password & 0xFFFF) };
            _channel.WriteForced(address, startAddress: 0x0006, data: data);
        }

        public void WriteConnectionProperties(byte address, ConnectionProperties connectionProperties)
        {
            // Write GPRS settings.
            ushort[] data;
            // Builds one contiguous image from 0x001E to 0x0066, 146 bytes or 73 registers,
            // matching the ranges ReadConnectionProperties reads. Zero or false bytes fill the
            // registers that the read skips.
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                writer.Write(connectionProperties.UseSim1);
                writer.Write(connectionProperties.UseSim2);
                // Two zero bytes fill register 0x001F, so the strings start at 0x0020.
                writer.Write((byte)0);
                writer.Write((byte)0);
                // Strings go into fixed-width fields, 30 bytes for APNs and 16 for names and
                // passwords. Together they take 124 bytes, ending at 0x005D.
                writer.WriteAsciizString(connectionProperties.Sim1Apn, 30, System.Text.Encoding.ASCII);
                writer.WriteAsciizString(connectionProperties.Sim2Apn, 30, System.Text.Encoding.ASCII);
                writer.WriteAsciizString(connectionProperties.Sim1UserName, 16, System.Text.Encoding.ASCII);
                writer.WriteAsciizString(connectionProperties.Sim2UserName, 16, System.Text.Encoding.ASCII);
                writer.WriteAsciizString(connectionProperties.Sim1Password, 16, System.Text.Encoding.ASCII);
                writer.WriteAsciizString(connectionProperties.Sim2Password, 16, System.Text.Encoding.ASCII);
                // Two zero bytes fill 0x005E, so the server flags land at 0x005F.
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write(connectionProperties.UsePrimaryServer);
                writer.Write(connectionProperties.UseBackupServer);
                // The layout reserves four bytes for each IP, the size GetAddressBytes returns for
                // an IPv4 address.
                writer.Write(connectionProperties.PrimaryServerIp.GetAddressBytes());
                writer.Write(connectionProperties.PrimaryServerPort.HostToNetworkOrder());
                // Two false bytes fill 0x0063, so the backup IP lands at 0x0064.
                writer.Write(false);
                writer.Write(false);
                writer.Write(connectionProperties.BackupServerIp.GetAddressBytes());
                writer.Write(connectionProperties.BackupServerPort.HostToNetworkOrder());

                data = stream.ToArray().BytesToUShorts();
            }
            _channel.Write(address, startAddress: 0x001E, data: data);

            // Write Ethernet settings.
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                // The Ethernet image starts at 0x01F4: two flags, two zero bytes for 0x01F5, then
                // IP, mask, gateway and six MAC bytes, 22 bytes or 11 registers.
                writer.Write(connectionProperties.UseEthernet);
                writer.Write(connectionProperties.UseEthernetDhcp);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write(connectionProperties.EthernetIp.GetAddressBytes());
                writer.Write(connectionProperties.EthernetMask.GetAddressBytes());
                writer.Write(connectionProperties.EthernetGetway.GetAddressBytes());
                // MacAddr must hold at least six bytes; they are written in order, as
                // ReadConnectionProperties reads them.
                writer.Write(connectionProperties.MacAddr[0]);
                writer.Write(connectionProperties.MacAddr[1]);
                writer.Write(connectionProperties.MacAddr[2]);
                writer.Write(connectionProperties.MacAddr[3]);
                writer.Write(connectionProperties.MacAddr[4]);
                writer.Write(connectionProperties.MacAddr[5]);

                StaticMemory.SetMacAddr(connectionProperties.MacAddr);

                data = stream.ToArray().BytesToUShorts();
            }
            _channel.Write(address, startAddress: 0x01F4, data: data);
        }

        public void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations)
        {
            ushort[] data;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                // Первое связь - не для работы с устройствами.
                writer.Write((byte)connectionConfigurations[0].ConnectionType);
                writer.Write(connectionConfigurations[0].TriesCount);
                // Entry 0 always gets a zero minutes word, which ReadConnectionConfigurations
                // discards when it reads.
                writer.Write((ushort)0);
                // The remaining entries each take four bytes: type, tries and minutes converted
                // with HostToNetworkOrder. The array must hold at least
                // ConnectionConfiguration.Count elements.
                for (var i = 1; i < ConnectionConfiguration.Count; i++)
                {
                    writer.Write((byte)connectionConfigurations[i].ConnectionType);
                    writer.Write(connectionConfigurations[i].TriesCount);
                    writer.Write(connectionConfigurations[i].MinutesToSwitchToPrimaryChannel.HostToNetworkOrder());
                }
                data = stream.ToArray().BytesToUShorts();
            }
            _channel.Write(address, startAddress: 0x0078, data: data);
        }

        public void WriteConfigDateTime(byte address)
        {
            ushort[] data;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Takes the current local time, not UTC, as whole seconds since the Unix epoch in
                // a uint. BinaryWriter writes it little-endian, and after it is split into
                // registers the register order is reversed.
                writer.Write((uint)DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                data = stream.ToArray().BytesToUShortsWithoutOrder().Reverse().ToArray();
            }
            // The target is 0x02EC plus four registers per bus address counted from 1: address 1
            // writes at 0x02EC and address 3 at 0x02F4.
            _channel.WriteMultipleRegisters(address, (ushort)(0x02EC + (address - 1) * 4), data);
        }

        public void WriteSensorConfigurations(byte address, SensorConfiguration[] sensorConfigurations)
        {
            ushort[] data;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                // Writes the 42 setting bytes from 0x009E, which is 0x0096 plus the eight value
                // registers, so the sensor values are not overwritten. The field order matches
                // ReadSensorConfigurations, and the array must hold at least eight entries.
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

                data = stream.ToArray().BytesToUShorts();
            }
            _channel.Write(address, startAddress: 0x009E, data: data);

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                // Sections go to 0x0136 as one byte per sensor, each enum value cast directly to a
                // byte.
                WriteBytes(writer, 8, i => (byte)sensorConfigurations[i].Razdel);

                data = stream.ToArray().BytesToUShorts();
            }
            _channel.Write(address, startAddress: 0x0136, data: data);

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                // DelayRecoveryControl is written separately to 0x0262, where
                // ReadSensorConfigurations reads it.
                WriteBytes(writer, 8, i => sensorConfigurations[i].DelayRecoveryControl);

                data = stream.ToArray().BytesToUShorts();
            }
            _channel.Write(address, startAddress: 0x0262, data: data);
        }

        /// <summary>
        /// Записывает ключи в прибор.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        /// <param name="keys">Ключи для записи.</param>
        public void WriteKeys(byte address, Key[] keys)
        {
            ushort[] data;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                // Serializes Key.Count ten-byte records and writes them in one call from 0x00B4.
                // keys must hold at least Key.Count entries, and none of them may be null.
                for (var i = 0; i < Key.Count; i++)
                    WriteKeyToWriter(keys[i], writer);

                data = stream.ToArray().BytesToUShorts();
            }
            _channel.Write(address, startAddress: 0x00B4, data: data);

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                ushort value = 0;
                for (var i = 0; i < Key.Count; i++)
                {
                    // The mask is reset for each key. Razdel1 to Razdel8 set bits 0 to 7, the
                    // inverse of ReadKeys, with one register per key from 0x013B.
                    value = 0;
                    if (keys[i].Razdel1) value |= 0x01;
                    if (keys[i].Razdel2) value |= 0x02;
                    if (keys[i].Razdel3) value |= 0x04;
                    if (keys[i].Razdel4) value |= 0x08;
                    if (keys[i].Razdel5) value |= 0x10;
                    if (keys[i].Razdel6) value |= 0x20;
                    if (keys[i].Razdel7) value |= 0x40;
                    if (keys[i].Razdel8) value |= 0x80;
                    writer.Write(value.HostToNetworkOrder());
                }

                data = stream.ToArray().BytesToUShorts();
            }
            _channel.Write(address, startAddress: 0x013B, data: data);
        }

        /// <summary>
        /// Записывает ключ в прибор.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        /// <param name="key">Ключ для записи.</param>
        public void WriteKey(byte address, int index, Key key)
        {
            ushort[] data;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                WriteKeyToWriter(key, writer);
                data = stream.ToArray().BytesToUShorts();
            }
            // index is zero-based, as in ReadKey, so index 2 writes at 0x00BE. Only the ID and
            // functions are written; the key's section mask at 0x013B is not touched.
            _channel.Write(address, startAddress: (ushort)(0x00B4 + index * 5), data: data);
        }

        public void WritePgmOut(byte unitAddress, bool first, PgmOut pgmOut)
        {
            // Writes the same 37-register layout that ReadPgm reads, to 0x0154 or 0x0186.
            var startAddress = (ushort)(first ? 0x0154 : 0x0186);
            ushort[] data;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                ushort value = 0;
                // Enabled is bit 0, Value is bit 1 and the action code is the high byte; Enabled
                // with action 3 gives 0x0301.
                value |= (ushort)(pgmOut.Enabled ? 1 : 0);
                value |= (ushort)((pgmOut.Value ? 1 : 0) << 1);
                value |= (ushort)(((byte)pgmOut.Action) << 8);
                writer.Write(value.HostToNetworkOrder());
                writer.Write(pgmOut.PeriodSeconds.HostToNetworkOrder());

                value = 0;
                value |= (ushort)(pgmOut.TamperOpened ? 1 : 0);
                value |= (ushort)((pgmOut.Power220Failed ? 1 : 0) << 1);
                value |= (ushort)((pgmOut.BatteryDischarged ? 1 : 0) << 2);
                value |= (ushort)((pgmOut.CodeBruteforced ? 1 : 0) << 3);
                value |= (ushort)((pgmOut.RrtArrival ? 1 : 0) << 4);
                value |= (ushort)((pgmOut.ForcedDisarm ? 1 : 0) << 5);
                value |= (ushort)((pgmOut.Armed ? 1 : 0) << 6);
                value |= (ushort)((pgmOut.Disarmed ? 1 : 0) << 7);
                writer.Write(value.HostToNetworkOrder());

                // ZoneBroken goes into the high byte and ZoneAlert into the low byte of one word.
                // ReadPgm reads this word as two bytes, ZoneBroken first.
                value = (ushort)(GetBits(i => pgmOut.ZoneBroken[i]) << 8);
                value |= GetBits(i => pgmOut.ZoneAlert[i]);
                writer.Write(value.HostToNetworkOrder());

                value = 0;
                value |= (ushort)(pgmOut.Phone1Enabled ? 1 : 0);
                value |= (ushort)((pgmOut.Phone2Enabled ? 1 : 0) << 1);
                value |= (ushort)((pgmOut.Phone3Enabled ? 1 : 0) << 2);
                value |= (ushort)((pgmOut.Phone4Enabled ? 1 : 0) << 3);
                value |= (ushort)((pgmOut.Phone1Answer1Sec ? 1 : 0) << 8);
                value |= (ushort)((pgmOut.Phone2Answer1Sec ? 1 : 0) << 9);
                value |= (ushort)((pgmOut.Phone3Answer1Sec ? 1 : 0) << 10);
                value |= (ushort)((pgmOut.Phone4Answer1Sec ? 1 : 0) << 11);
                writer.Write(value.HostToNetworkOrder());

                // Phone numbers are fixed 16-byte fields, 64 bytes in all, completing the 74-byte
                // block.
                writer.WriteAsciizString(pgmOut.Phone1, 16, System.Text.Encoding.ASCII);
                writer.WriteAsciizString(pgmOut.Phone2, 16, System.Text.Encoding.ASCII);
                writer.WriteAsciizString(pgmOut.Phone3, 16, System.Text.Encoding.ASCII);
                writer.WriteAsciizString(pgmOut.Phone4, 16, System.Text.Encoding.ASCII);
                data = stream.ToArray().BytesToUShorts();
            }
            _channel.Write(unitAddress, startAddress, data);
        }

        public void WriteRs485Config(byte address, Rs485DeviceConfiguration[] config)
        {
            ushort[] data;
            var offset = 0;
            // Entries are sorted by bus address and then written by position as eight-byte rows:
            // flags and address, type, device number, and four 0xFF bytes.
            var cfg = config.OrderBy(x => x.AddressRs485).ToArray();
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                // The first write takes at most 16 rows, 128 bytes or 64 registers, the same size
                // as the first request in ReadRs485DeviceConfigurations.
                for (var i = 0; i < cfg.Length && i < 16; i++)
                {
                    // Bit 7 is set when the entry is not in use, and the address fills the low
                    // bits; address 5 not in use gives 0x85.
                    writer.Write((byte)(((!cfg[i].IsUsing) ? 1 : 0) << 7 | cfg[i].AddressRs485));
                    // Type 0 is stored as 0xFF, which ReadRs485DeviceConfigurations treats as an
                    // empty row only when it appears in the first byte.
                    writer.Write((byte)(cfg[i].Type != 0 ? (int)cfg[i].Type : 0xFF));
                    writer.Write(cfg[i].DeviceNumber.HostToNetworkOrder());
                    writer.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                }
                data = stream.ToArray().BytesToUShorts();
                _channel.Write(address, 0x026C, data);
                // offset counts the bytes already written, so 16 rows give 128.
                offset += data.Length * 2;
            }
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII))
            {
                // The second batch resumes at row offset / 8 and register 0x026C + offset / 2, up
                // to Rs485DeviceConfiguration.MaxCount rows. After 16 rows it starts at row 16,
                // register 0x02AC. With fewer than 16 entries, the loop adds no rows.
                for (var i = offset / 8; i < cfg.Length && i < Rs485DeviceConfiguration.MaxCount; i++)
                {
                    writer.Write((byte)(((!cfg[i].IsUsing) ? 1 : 0) << 7 | cfg[i].AddressRs485));
                    writer.Write((byte)(cfg[i].Type != 0 ? (int)cfg[i].Type : 0xFF));
                    writer.Write(cfg[i].DeviceNumber.HostToNetworkOrder());
                    writer.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                }
                data = stream.ToArray().BytesToUShorts();
                _channel.Write(address, (ushort)(0x026C + offset / 2), data);
            }
        }

        private static void WriteKeyToWriter(Key key, BinaryWriter writer)
        {
            // The ID is cloned before it is reversed so that the caller's Key.Id is not flipped in
            // place. The functions code is then written as a word with the code in the low byte.
            var writeId = (byte[])key.Id.Clone();
            Array.Reverse(writeId);
            writer.Write(writeId);
            writer.Write(((ushort)(byte)key.Functions).HostToNetworkOrder());
        }

        /// <summary>
        /// Устанавливает или отменяет режим программирования устройства.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        /// <param name="enabled">Если true - устанавливает режим программирования устройства, если false - выходит из режима программирования.</param>
        public void SetProgrammingMode(byte address, bool enabled)
        {
            // Register 0x0002 takes commands: 1 enters programming mode, 0 leaves it, and
            // SaveConfig writes 2 to it.
            _channel.Write(address, startAddress: 0x0002, data: new[] { (ushort)(enabled ? 1 : 0) });
        }

        /// <summary>
        /// Сохраняет конфигурацию во flash-памяти.
        /// </summary>
        /// <param name="address">Адрес прибора.</param>
        public void SaveConfig(byte address)
        {
            // Uses WriteSingleRegister, whereas SetProgrammingMode writes the same register
            // through Write.
            _channel.WriteSingleRegister(address, startAddress: 0x0002, data: 2);
        }

        /// <summary>
        /// Записывает общую информацию об устройстве.
        /// </summary>
        /// <param name="device">Устройство.</param>
        public void WriteGeneralInfo(DeviceMitanoKalancha device)
        {
            ushort[] data;
            // When the address changes, the new one is written to 0x0003 at the old address and
            // DeviceInfo.Address is updated. Every later write in this method then goes to the new
            // address, and WriteConfigDateTime is called with device.Address.
            if (device.NewAddress != device.DeviceInfo.Address)
            {
                // Записывает новый адрес прибора.
                data = new ushort[] { device.NewAddress };
                _channel.Write(device.DeviceInfo.Address, startAddress: 0x0003, data: data);
                device.DeviceInfo.Address = device.NewAddress;
                WriteConfigDateTime(device.Address);
            }
            // Записывает ID.
            data = new[] { (ushort)(device.GeneralInfo.Id >> 16), (ushort)(device.GeneralInfo.Id & 0x0000FFFF) };
            // The ID is written as high word then low word at 0x0004, matching the 32-bit read in
            // ReadGeneralInfo.
            _channel.Write(device.DeviceInfo.Address, startAddress: 0x0004, data: data);

            // Записывает номер.
            data = new[] { device.GeneralInfo.Number };
            _channel.Write(device.DeviceInfo.Address, startAddress: 0x000A, data: data);

            // Each option has an explicit bit from 0 to 10; only the first supply-voltage check
            // and supply-presence check set gives 0x0003.
            var controlOptions = (ushort)(
                                 (device.GeneralInfo.IsSupplyVoltageControlled1 ? 0x0001 : 0) |
                                 (device.GeneralInfo.IsSupplyPresenceControlled ? 0x0002 : 0) |
                                 (device.GeneralInfo.IsCaseOpeningControlled ? 0x0004 : 0) |
                                 (device.GeneralInfo.IsSoundAlertWhenArmDisarm ? 0x0008 : 0) |
                                 (device.GeneralInfo.IsSoundAlertWhenLowBattery1 ? 0x0010 : 0) |
                                 (device.GeneralInfo.IsSoundAlertAlarm220V ? 0x0020 : 0) |
                                 (device.GeneralInfo.IsSoundAlertTamper ? 0x0040 : 0) |
                                 (device.GeneralInfo.IsSoundAlertWhenNoConnection ? 0x0080 : 0) |
                                 (device.GeneralInfo.NotArmedIfAlarm220V ? 0x0100 : 0) |
                                 (device.GeneralInfo.IsSupplyVoltageControlled2 ? 0x0200 : 0) |
                                 (device.GeneralInfo.IsSoundAlertWhenLowBattery2 ? 0x0400 : 0));
            // Five registers from 0x0013: the options, supply control time, first discharge
            // voltage in tenths (12.3 rounds to 123), first discharge time and ping timer.
            data = new[]
            {
                       controlOptions,
                       device.GeneralInfo.SupplyControlTimeSeconds,
                       (ushort)Math.Round(device.GeneralInfo.DischargeVoltage1 * 10),
                       device.GeneralInfo.DischargeTimeSeconds1,
                       device.GeneralInfo.GprsPingTimerSeconds
                   };
            _channel.Write(device.DeviceInfo.Address, startAddress: 0x0013, data: data);

            // Глушилка
            var jammDetect = device.GeneralInfo.JammDetectSensivity;
            // The switches are ORed onto the sensitivity in bits 8 to 12, the inverse of the parse
            // in ReadGeneralInfo, which expects the sensitivity to fit in the low byte.
            if (device.GeneralInfo.IsJammDetectEnabled) jammDetect |= 0x0100;
            if (device.GeneralInfo.IsJammDetectSilent) jammDetect |= 0x0200;
            if (device.GeneralInfo.IsJammDetectSirenaOn) jammDetect |= 0x0400;
            if (device.GeneralInfo.IsJammDetectLampa1On) jammDetect |= 0x0800;
            if (device.GeneralInfo.IsJammDetectLampa2On) jammDetect |= 0x1000;
            data = new[]
            {
                jammDetect,
                device.GeneralInfo.SensorConfigurationAlarmCount,
                device.GeneralInfo.SensorConfigurationBlockTime,
                device.GeneralInfo.SensorConfigurationUnblockTime
            };
            _channel.Write(device.DeviceInfo.Address, startAddress: 0x001A, data: data);

            data = new[]
                   {
                       device.GeneralInfo.IsSupplyPresenceSectionNum,
                       device.GeneralInfo.IsSupplyPresenceZoneNum,
                       device.GeneralInfo.IsSupplyVoltageSectionNum1,
                       device.GeneralInfo.IsSupplyVoltageZoneNum1,
                       device.GeneralInfo.IsCaseOpeningSectionNum,
                       device.GeneralInfo.IsCaseOpeningZoneNum
                   };
            // The six section and zone numbers go to 0x025A, in the order ReadGeneralInfo reads
            // them.
            _channel.Write(device.DeviceInfo.Address, startAddress: 0x025A, data: data);

            data = new[]
                   {
                       (ushort)Math.Round(device.GeneralInfo.DischargeVoltage2 * 10),
                       device.GeneralInfo.DischargeTimeSeconds2,
                       device.GeneralInfo.IsSupplyVoltageSectionNum2,
                       device.GeneralInfo.IsSupplyVoltageZoneNum2
                   };
            // The four second-supply values go to 0x0383, with the voltage rounded from tenths as
            // above.
            _channel.Write(device.DeviceInfo.Address, startAddress: 0x0383, data: data);
        }

        #endregion

        /// <summary>
        /// Serializes the whole device object with XmlSerializer into an indented XML file;
        /// LoadFromFile reads it back.
        /// </summary>
        public void SaveToFile(DeviceMitanoKalancha device, string fileName)
        {
            // сохраняем объект в xml-файл
            using (var writer = System.Xml.XmlWriter.Create(fileName, new System.Xml.XmlWriterSettings() { Indent = true }))
            {
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMitanoKalancha));
                xs.Serialize(writer, device);
            }
        }

        /// <summary>
        /// Tests the root element with CanDeserialize on one reader, trying the default root and
        /// then several other root names with an empty namespace. The first serializer that fits is
        /// kept, and if none fits, the last one is used. Deserialization then runs on a second,
        /// separate reader of the same file, starting from its beginning.
        /// </summary>
        public DeviceMitanoKalancha LoadFromFile(string fileName)
        {
            // открываем поток для чтения
            using (var reader = new StreamReader(fileName))
            using (var xr = System.Xml.XmlReader.Create(fileName))
            {
                // создаем объект XmlSerializer
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMitanoKalancha));
                if (!xs.CanDeserialize(xr))
                    xs = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMitanoKalancha), null, new Type[0], new System.Xml.Serialization.XmlRootAttribute("DeviceSova200"), "");
                if (!xs.CanDeserialize(xr))
                    xs = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMitanoKalancha), null, new Type[0], new System.Xml.Serialization.XmlRootAttribute("DeviceMITANO852"), "");
                if (!xs.CanDeserialize(xr))
                    xs = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMitanoKalancha), null, new Type[0], new System.Xml.Serialization.XmlRootAttribute("DeviceMITANO852UBefore4"), "");
                if (!xs.CanDeserialize(xr))
                    xs = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMitanoKalancha), null, new Type[0], new System.Xml.Serialization.XmlRootAttribute("DeviceMITANO852UBefore5"), "");
                if (!xs.CanDeserialize(xr))
                    xs = new System.Xml.Serialization.XmlSerializer(typeof(DeviceMitanoKalancha), null, new Type[0], new System.Xml.Serialization.XmlRootAttribute("DeviceMitanoKalancha"), "");
                // десериализуем объект
                return (DeviceMitanoKalancha)xs.Deserialize(reader);
            }
        }
    }
}
