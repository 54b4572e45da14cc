/*
 * Moves the settings and state of a security panel between domain objects and Modbus registers
 * reached through an IModbusChannel, and between a device object and XML files. A typical read
 * fetches a register range, turns the words into bytes with BitUtils.UShortsToBytes and parses
 * them in a fixed order with a BinaryReader, passing multi-byte fields through NetworkToHostOrder.
 * A typical write builds the matching byte image with a BinaryWriter, packs it with BytesToUShorts
 * and sends it with WriteMultipleRegisters at the same start register. Each read and its paired
 * write must therefore agree field for field, including padding bytes that are skipped on read and
 * written as zeros. The connection-property read and write both push the MAC address into the
 * shared StaticMemory, and WriteGeneralInfo changes the device address before its other writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano432Pe126.Configuration.Domain;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using DeviceInfo = Telmevio.Mitano.Configuration.Domain.DeviceInfo;
using ConnectionType = Telmevio.Mitano852U4.Configuration.Domain.ConnectionType;
using SensorType = Telmevio.Mitano852U4.Configuration.Domain.SensorType;
using PgmAction = Telmevio.Mitano852U4.Configuration.Domain.PgmAction;

namespace Telmevio.Mitano432Pe126.Configuration.DataAccess
{

    /// <summary>
    /// Keeps no state besides the channel. The start registers hard-coded in the methods form the
    /// device map: 2 programming mode, 3 address, 4–26 general info and state, 27 alarm words, 30
    /// SIM and server settings, 120 connection order, 150 sensor ADC values and settings, 180 keys,
    /// 305 key scanning, 310 sensor Razdel values, 315 key Razdel masks, 340 PGM output, 500
    /// Ethernet.
    /// </summary>
    public class MITANO432PEBefore126Rs485Persister : IISTOK432PEBefore126Rs485Persister 
    {
        /// <summary>
        /// Carries every register request made by this class; the constructor guarantees it is not
        /// null.
        /// </summary>
        private readonly IModbusChannel _channel;

        /// <summary>
        /// Rejects a null channel up front, so no later method has to check it.
        /// </summary>
        public MITANO432PEBefore126Rs485Persister(IModbusChannel channel)
        {
            if (channel == null)
            {
                throw new ArgumentNullException("channel");
            }
            _channel = channel;
        }


        /// <summary>
        /// Returns the same channel instance that was passed to the constructor.
        /// </summary>
        public IModbusChannel Channel => _channel;

        /// <summary>
        /// Consumes four 16-bit words (8 bytes) and returns them as ADC values for sensors 1–4,
        /// each converted with NetworkToHostOrder. A value above 1023 stops parsing with a
        /// FormatException that names the sensor; for example, a third word of 1024 reports sensor
        /// 3.
        /// </summary>
        private static ushort[] ReadSensorValuesFromReader(BinaryReader r)
        {
            var sensorsAdc = new ushort[4];
            for (int i = 0; i < 4; i++)
            {
                sensorsAdc[i] = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                if (1023 < sensorsAdc[i])
                {
                    throw new FormatException($"Неверное значение АЦП шлейфа {i + 1}.");
                }
            }

            return sensorsAdc;
        }

        /// <summary>
        /// Calls action once per bit, from the least significant upward, passing the bit index and
        /// whether that bit is set. Only the lowest count bits are visited. Example: bits 0x05 with
        /// count 4 gives (0,true), (1,false), (2,true), (3,false).
        /// </summary>
        private static void ForEachBit(byte bits, Action<int, bool> action, int count = 8)
        {
            var mask = 1;
            for (int i = 0; i < count; i++)
            {
                action((i), (bits & mask) > 0);
                mask <<= 1;
            }
        }

        /// <summary>
        /// Inverse of ForEachBit: asks getBit for indexes 0 to count-1 and sets bit i whenever it
        /// returns true. Bits at or above count stay 0. Example: getBit true for 0 and 2, with
        /// count 4, yields 0x05.
        /// </summary>
        private static byte GetBits(Func<int, bool> getBit, int count = 8)
        {
            byte result = 0;
            for (int i = 0; i < count; i++)
            {
                result |= (byte)((getBit(i) ? 1 : 0) << i);
            }

            return result;
        }

        /// <summary>
        /// Reads count single bytes in stream order and hands each one to func together with its
        /// index, so byte i becomes the value for sensor or slot i.
        /// </summary>
        private static void ReadBytes(BinaryReader reader, int count, Action<int, byte> func)
        {
            for (int i = 0; i < count; i++)
            {
                func(i, reader.ReadByte());
            }
        }

        /// <summary>
        /// Writes count single bytes produced by getByteFunc for indexes 0 to count-1. It serves
        /// both for per-sensor values and for zero padding blocks.
        /// </summary>
        private static void WriteBytes(BinaryWriter writer, int count, Func<int, byte> getByteFunc)
        {
            for (int i = 0; i < count; i++)
            {
                writer.Write(getByteFunc(i));
            }
        }

        /// <summary>
        /// Fetches registers 4–26 in a single 23-register request and also returns, through
        /// currentState, the live state embedded in that range. Layout: Id (4–5), Password (6–7),
        /// two skipped registers, Number (10), then the state block that ReadCurrentStateFromReader
        /// parses from 11. After it come the control word and four timing/voltage words, which
        /// WriteGeneralInfo writes at 19, then two skipped registers and the jamming word at 26.
        /// </summary>
        public GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState)
        {
            var words = _channel.Read(address, 4, 23);
            var bytes = BitUtils.UShortsToBytes(words.ToList().ToArray());

            var generalInfo = new GeneralInfo();
            Encoding encoding = Encoding.ASCII;
            using (MemoryStream memoryStream = new MemoryStream(bytes))
            using (BinaryReader r = new BinaryReader(memoryStream, encoding))
            {
                // Id and Password are 32-bit values spanning two registers each; WriteGeneralInfo
                // writes the high word to the lower register.
                generalInfo.Id = BitUtils.NetworkToHostOrder(r.ReadUInt32());
                generalInfo.Password = BitUtils.NetworkToHostOrder(r.ReadUInt32());
                // Registers 8–9 map to no property and are skipped; WriteGeneralInfo does not
                // write them either.
                r.ReadBytes(4);
                generalInfo.Number = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                // Parsing is positional, so the state block must be read right after Number; every
                // field that follows depends on the reader ending where the block ends.
                currentState = ReadCurrentStateFromReader(r);
                var controlOptions = (ControlOptions)BitUtils.NetworkToHostOrder(r.ReadUInt16());
                generalInfo.IsSupplyVoltageControled = controlOptions.HasFlag(ControlOptions.SupplyVoltageControled);
                generalInfo.IsSupplyPresenceControled = controlOptions.HasFlag(ControlOptions.SupplyPresenceControled);
                generalInfo.IsCaseOpeningControled = controlOptions.HasFlag(ControlOptions.CaseOpeningControled);
                generalInfo.IsSoundAlertWhenArmDisarm = controlOptions.HasFlag(ControlOptions.SoundAlertWhenArmDisarm);
                // The byte cast keeps only the low byte of the register; for example, 0x012C
                // becomes 0x2C.
                generalInfo.SupplyControlTimeSeconds = (byte)(BitUtils.NetworkToHostOrder(r.ReadUInt16()));
                // Stored in tenths: a raw 115 becomes 11.5f. WriteGeneralInfo multiplies by 10 and
                // rounds to restore the raw value.
                generalInfo.DischargeVoltage = (BitUtils.NetworkToHostOrder(r.ReadUInt16())) / 10.0f;
                generalInfo.DischargeTimeSeconds = (byte)BitUtils.NetworkToHostOrder(r.ReadUInt16());
                generalInfo.GprsPingTimerSeconds = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                // Registers 24–25 are skipped; ReadLastRecordIndex reads register 25 on its own.
                r.ReadBytes(4);
                // Register 26 packs the sensitivity in the low byte and four flags in bits 8–11.
                // Example: 0x0532 sets Enabled (0x0100) and SirenaOn (0x0400), clears Silent and
                // Lampa1On, and gives sensitivity 0x32 = 50.
                var jammDetectStatus = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                generalInfo.IsJammDetectEnabled = (jammDetectStatus & 0x0100) != 0;
                generalInfo.IsJammDetectSilent = (jammDetectStatus & 0x0200) != 0;
                generalInfo.IsJammDetectSirenaOn = (jammDetectStatus & 0x0400) != 0;
                generalInfo.IsJammDetectLampa1On = (jammDetectStatus & 0x0800) != 0;
                generalInfo.JammDetectSensivity = (ushort)(jammDetectStatus & 0xFF); //или & 255
            }

            return generalInfo;
        }

        /// <summary>
        /// Parses the state block in order: BCD date and time, two skipped bytes, signal strength,
        /// bit error rate, supply voltage in tenths and a status flag word. ReadGeneralInfo and
        /// ReadCurrentState both call it, so each must place the reader at the start of register
        /// 11's data. A missing date and time throws FormatException instead of returning a partial
        /// state.
        /// </summary>
        private static CurrentState ReadCurrentStateFromReader(BinaryReader reader)
        {
            CurrentState currentState = new CurrentState();

            //Дата и время.
            DateTime? dateTime = reader.ReadDateTimeBcd(DateTimeKind.Local);
            if (!dateTime.HasValue)
            {
                throw new FormatException("Не удалось прочитать дату и время (значение отсутствует).");
            }

            currentState.DateTime = dateTime.Value;
            // These two bytes are not used by the state, but they must be consumed to keep the
            // following fields aligned.
            reader.ReadBytes(2);

            //уровень сигнала.
            var rawSignal = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            // A raw 99 is treated as no value and mapped to null; any other value is stored as its
            // low byte.
            if (rawSignal == 99)
            {
                currentState.SignalStrength = null;
            }
            else
            {
                currentState.SignalStrength = (byte)rawSignal;
            }

            //уровень ошибок.
            rawSignal = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            if (rawSignal == 99)
            {
                currentState.BitErrorRate = null;
            }
            else
            {
                currentState.BitErrorRate = (byte)rawSignal;
            }

            // Also in tenths: a raw 124 yields 12.4f.
            currentState.SupplyVoltage = (BitUtils.NetworkToHostOrder(reader.ReadUInt16())) / 10.0f;

            //Статус.
            var statusOptions = (StatusOptions)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
            // Only the supply-present and tamper flags are decoded; all other bits of the status
            // word are ignored.
            currentState.IsSupplyPresent = (statusOptions & StatusOptions.IsSupplyPresent) != 0;
            currentState.IsCaseOpen = (statusOptions & StatusOptions.IsTamperOpen) != 0;

            return currentState;
        }

        /// <summary>
        /// Fetches only the 8 registers from 11 (11–18) that hold the state block, without
        /// rereading the rest of the general info.
        /// </summary>
        public CurrentState ReadCurrentState(byte address)
        {
            var words = _channel.Read(address, 11, 8);
            var bytes = BitUtils.UShortsToBytes(words.ToArray());

            Encoding encoding = Encoding.ASCII;
            using (MemoryStream memoryStream = new MemoryStream(bytes))
            using (BinaryReader reader = new BinaryReader(memoryStream, encoding))
            {
                return ReadCurrentStateFromReader(reader);
            }

        }


        /// <summary>
        /// Reads in two requests. The first takes 89 registers from 30 (178 bytes) holding the SIM,
        /// APN, server and CSD settings. The second takes 15 registers from 500 holding the
        /// Ethernet settings. Every byte offset here must match WriteConnectionProperties exactly.
        /// </summary>
        public ConnectionProperties ReadConnectionProperties(byte address)
        {
            var words = _channel.Read(address, 30, 89);
            var bytes = BitUtils.UShortsToBytes(words.ToArray());

            var connectionProperties = new ConnectionProperties();
            Encoding encoding = Encoding.ASCII;
            using (MemoryStream memoryStream = new MemoryStream(bytes))
            using (BinaryReader r = new BinaryReader(memoryStream, encoding))
            {
                // Two one-byte flags share register 30 and are followed by two padding bytes.
                connectionProperties.UseSim1 = r.ReadBoolean();
                connectionProperties.UseSim2 = r.ReadBoolean();
                r.ReadBytes(2);
                // Fixed-width ASCII fields: 30 bytes for each APN and 16 for each user name,
                // password and CSD number. Surrounding whitespace is trimmed from each.
                connectionProperties.Sim1Apn = r.ReadAsciiString(30, encoding).Trim();
                connectionProperties.Sim2Apn = r.ReadAsciiString(30, encoding).Trim();
                connectionProperties.Sim1UserName = r.ReadAsciiString(16, encoding).Trim();
                connectionProperties.Sim2UserName = r.ReadAsciiString(16, encoding).Trim();
                connectionProperties.Sim1Password = r.ReadAsciiString(16, encoding).Trim();
                connectionProperties.Sim2Password = r.ReadAsciiString(16, encoding).Trim();
                r.ReadBytes(2);
                connectionProperties.UsePrimaryServer = r.ReadBoolean();
                connectionProperties.UseBackupServer = r.ReadBoolean();
                // An IP address is taken as four raw bytes in stream order with no swapping; the
                // port that follows goes through NetworkToHostOrder.
                connectionProperties.PrimaryServerIp = new IPAddress(r.ReadBytes(4));
                connectionProperties.PrimaryServerPort = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                connectionProperties.UsePrimaryCsd = r.ReadBoolean();
                connectionProperties.UseBackupCsd = r.ReadBoolean();
                connectionProperties.BackupServerIp = new IPAddress(r.ReadBytes(4));
                connectionProperties.BackupServerPort = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                connectionProperties.PrimaryCsdNumber = r.ReadAsciiString(16, encoding).Trim();
                connectionProperties.BackupCsdNumber = r.ReadAsciiString(16, encoding).Trim();
            }

            // Only the first 22 of the 30 bytes read here are parsed: two flags, two padding
            // bytes, three IPv4 addresses and six MAC bytes.
            words = _channel.Read(address, 500, 15);
            bytes = BitUtils.UShortsToBytes(words.ToArray());

            using (MemoryStream memoryStream = new MemoryStream(bytes))
            using (BinaryReader r = new BinaryReader(memoryStream, encoding))
            {
                connectionProperties.UseEthernet = r.ReadBoolean();
                connectionProperties.UseEthernetDhcp = r.ReadBoolean();
                r.ReadBytes(2);
                connectionProperties.EthernetIp = new IPAddress(r.ReadBytes(4));
                connectionProperties.EthernetMask = new IPAddress(r.ReadBytes(4));
                connectionProperties.EthernetGetway = new IPAddress(r.ReadBytes(4));

                // A fresh six-byte array is allocated on every call, replacing any earlier
                // MacAddr.
                connectionProperties.MacAddr = new byte[6];
                connectionProperties.MacAddr[0] = r.ReadByte();
                connectionProperties.MacAddr[1] = r.ReadByte();
                connectionProperties.MacAddr[2] = r.ReadByte();
                connectionProperties.MacAddr[3] = r.ReadByte();
                connectionProperties.MacAddr[4] = r.ReadByte();
                connectionProperties.MacAddr[5] = r.ReadByte();

                // StaticMemory is also set by WriteConnectionProperties, so it holds the MAC from
                // whichever of the two ran last.
                StaticMemory.SetMacAddr(connectionProperties.MacAddr);
            }

            return connectionProperties;
        }

        /// <summary>
        /// Fetches 24 registers from 120, which is 48 bytes: twelve 4-byte entries, each made of
        /// connection type, try count and a minutes word. The minutes field of entry 0 is skipped
        /// and forced to 0, matching WriteConnectionConfigurations, which writes zeros there.
        /// </summary>
        public ConnectionConfiguration[] ReadConnectionConfigurations(byte address)
        {
            var words = _channel.Read(address, 120, 24);
            var bytes = BitUtils.UShortsToBytes(words.ToArray());

            // All entries are created first, so the parsing below can fill them by index.
            var connectionConfigurations = new ConnectionConfiguration[ConnectionConfiguration.Count];

            for (int i = 0; i < ConnectionConfiguration.Count; i++)
            {
                connectionConfigurations[i] = new ConnectionConfiguration();
            }

            Encoding encoding = Encoding.ASCII;
            using (MemoryStream memoryStream = new MemoryStream(bytes))
            using (BinaryReader r = new BinaryReader(memoryStream, encoding))
            {
                connectionConfigurations[0].ConnectionType = (ConnectionType)r.ReadByte();
                connectionConfigurations[0].TriesCount = r.ReadByte();
                // The last two bytes of entry 0 are read and discarded; entry 0 gets no
                // switch-back time.
                r.ReadUInt16();
                connectionConfigurations[0].MinutesToSwitchToPrimaryChannel = 0;
                for (int i = 1; i < ConnectionConfiguration.Count; i++)
                {
                    connectionConfigurations[i].ConnectionType = (ConnectionType)r.ReadByte();
                    connectionConfigurations[i].TriesCount = r.ReadByte();
                    // Only the minutes word is multi-byte and needs NetworkToHostOrder; the type
                    // and try count are single bytes.
                    connectionConfigurations[i].MinutesToSwitchToPrimaryChannel = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                }
            }

            return connectionConfigurations;
        }

        /// <summary>
        /// Joins three ranges into one buffer of 34 words (68 bytes) and parses it in the order the
        /// reads were made. The ranges are: 3 registers from 27 (alarm count, block and unblock
        /// times); 29 from 150 (ADC values, 8 skipped bytes, then the 21 registers from 158 that
        /// WriteSensorConfigurations writes); and 2 from 310 (a Razdel value per sensor). Only
        /// sensors 0–3 receive values. DeviceInfo.SoftwareVersion selects the layout of the
        /// indication bits, so it must be set before the call.
        /// </summary>
        public Domain.Sensors ReadSensorConfigurations(
            Domain.DeviceMITANO432PEBefore126 device)
        {
            byte address = device.DeviceInfo.Address;
            Sensors result = new Sensors();
            // Every slot gets a new object before parsing, because the lambdas below write into
            // the slots by index.
            for (int i = 0; i < SensorConfiguration.Count; i++)
            {
                result.SensorConfigurations[i] = new SensorConfiguration();
            }

            //Читаем параметры тревог с адреса 27.
            var words = _channel.Read(address, 27, 3).ToList();

            //Читаем параметры шлейфов с адреса 150.
            words.AddRange(_channel.Read(address, 150, 29));

            //Читаем разделы с 310.
            words.AddRange(_channel.Read(address, 310, 2));

            //Разбираем полученное.
            var bytes = BitUtils.UShortsToBytes(words.ToArray());
            Encoding encoding = Encoding.ASCII;

            using (MemoryStream memoryStream = new MemoryStream(bytes))
            using (BinaryReader r = new BinaryReader(memoryStream, encoding))
            {
                // The first 6 bytes are the three words from register 27;
                // WriteSensorConfigurations writes them back to 27 unchanged.
                result.SensorConfigurationAlarmCount = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.SensorConfigurationBlockTime = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.SensorConfigurationUnblockTime = BitUtils.NetworkToHostOrder(r.ReadUInt16());

                // Registers 150–153 hold the four ADC readings, each checked to be at most 1023.
                var bakSensorsAdc = ReadSensorValuesFromReader(r);

                for (int i = 0; i < 4; i++)
                {
                    result.SensorConfigurations[i].Value = bakSensorsAdc[i];
                }

                // Registers 154–157 are skipped; parsing resumes at 158, where the block that
                // WriteSensorConfigurations sends begins.
                r.ReadInt64();
                // Each flag byte holds one bit per sensor, with bit 0 for sensor 0. Example: 0x09
                // marks sensors 0 and 3 as monitored.
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].IsMonitored = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].Monitor24Hours = v, 4);
                // A type outside 1–7 is replaced by 1; for example, a raw 0 or 9 reads back as
                // type 1.
                ReadBytes(r, 4,
                    (i, v) => result.SensorConfigurations[i].Type =
                        (SensorType)(1 > v || v > 7
                            ? 1
                            : v));
                // Four reserved bytes follow the types; the writer fills the same slot with zeros.
                r.ReadInt32();
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].ControlOutputLamp1 = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].ControlOutputLamp2 = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].ControlOutputSiren = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].FastArming = v, 4);
                ReadBytes(r, 4, (i, v) => result.SensorConfigurations[i].DelaySiren = v);
                // Each four-byte delay block is followed by four reserved bytes, which are skipped
                // here and written as zeros.
                r.ReadInt32();

                ReadBytes(r, 4, (i, v) => result.SensorConfigurations[i].DelayArming = v);
                r.ReadInt32();

                ReadBytes(r, 4, (i, v) => result.SensorConfigurations[i].DelayDisarming = v);
                r.ReadInt32();

                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].BuzzerDisabled = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].MonitorLoopRecovery = v, 4);
                ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].IsBlockEnable = v, 4);
                if (device.DeviceInfo.SoftwareVersion <= new Version(1, 25, 0, 0))
                {
                    ForEachBit(r.ReadByte(), (i, v) => { if (i >= 4) result.SensorConfigurations[7 - i].IsIndicationEnable = v; });
                }
                else
                {
                    ForEachBit(r.ReadByte(), (i, v) => result.SensorConfigurations[i].IsIndicationEnable = v, 4);
                }
                // A Razdel value above 17 is read as 17; values 0–17 are kept as they are.
                ReadBytes(r, 4, (i, v) => result.SensorConfigurations[i].Razdel = (RazdelType)(0 > v || v > 17
                           ? 17
                           : v));

            }

            return result;
        }

        /// <summary>
        /// Fetches 8 registers from 150 but parses only the first four, the ADC values. A value
        /// above 1023 throws FormatException.
        /// </summary>
        public ushort[] ReadSensors(byte address)
        {
            var words = _channel.Read(address, 150, 8);

            using (var memoryStream = new MemoryStream(BitUtils.UShortsToBytes(words.ToArray())))
            using (var r = new BinaryReader(memoryStream, Encoding.ASCII))
            {
                return ReadSensorValuesFromReader(r);
            }
        }

        /// <summary>
        /// Fills the caller's Key objects in place, so the array must hold exactly Key.Count
        /// non-null keys. The first request takes 125 registers from 180, parsed five registers per
        /// key (8 ID bytes and a function word). The second takes 25 registers from 315, one Razdel
        /// mask word per key.
        /// </summary>
        public void ReadKeys(byte address, Key[] keys)
        {
            if (keys == null)
            {
                throw new ArgumentNullException("keys");
            }

            if (keys.Length != Key.Count)
            {
                throw new ArgumentException("Кличестово элементов в массиве должно быть " + Key.Count + ".", "keys");
            }

            var words = _channel.Read(address, 180, 125);
            var bytes = BitUtils.UShortsToBytes(words.ToArray());

            Encoding encoding = Encoding.ASCII;
            using (MemoryStream memoryStream = new MemoryStream(bytes))
            using (BinaryReader reader = new BinaryReader(memoryStream, encoding))
            {
                for (int i = 0; i < Key.Count; i++)
                {
                    ReadKeyFromReader(reader, keys[i]);
                }
            }

            words = _channel.Read(address, 315, 25);
            bytes = BitUtils.UShortsToBytes(words.ToArray());

            using (MemoryStream memoryStream = new MemoryStream(bytes))
            using (BinaryReader reader = new BinaryReader(memoryStream, encoding))
            {
                for (int i = 0; i < Key.Count; i++)
                {
                    // Bits 0–3 of the mask map to Razdel1–Razdel4 and higher bits are ignored.
                    // Example: 0x0005 sets Razdel1 and Razdel3 and clears the other two.
                    ushort par = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
                    if ((par & 1) != 0)
                    {
                        keys[i].Razdel1 = true;
                    }
                    else
                    {
                        keys[i].Razdel1 = false;
                    }
                    if ((par & 2) != 0)
                    {
                        keys[i].Razdel2 = true;
                    }
                    else
                    {
                        keys[i].Razdel2 = false;
                    }
                    if ((par & 4) != 0)
                    {
                        keys[i].Razdel3 = true;
                    }
                    else
                    {
                        keys[i].Razdel3 = false;
                    }
                    if ((par & 8) != 0)
                    {
                        keys[i].Razdel4 = true;
                    }
                    else
                    {
                        keys[i].Razdel4 = false;
                    }
                }
            }
        }

        /// <summary>
        /// Fetches a single five-register key record at 180 + keyIndex × 5; for example, index 2
        /// starts at 190. The Razdel mask at 315 is not read, so the returned Key keeps its default
        /// Razdel flags.
        /// </summary>
        public Key ReadKey(byte address, int keyIndex)
        {
            var words = _channel.Read(address, (ushort)(180 + keyIndex * 5), 5);
            var bytes = BitUtils.UShortsToBytes(words.ToArray());

            Encoding encoding = Encoding.ASCII;
            using (MemoryStream memoryStream = new MemoryStream(bytes))
            using (BinaryReader reader = new BinaryReader(memoryStream, encoding))
            {
                var result = new Key();
                ReadKeyFromReader(reader, result);
                return result;
            }
        }

        /// <summary>
        /// Reads archive records through ReadInputRegisters rather than Read, at 15 registers (30
        /// bytes) per record, starting at recordIndex × 15. Both start and count are cast to 16
        /// bits. Example: recordIndex 10 with recordsCount 3 requests 45 registers from 150 and
        /// decodes records 10, 11 and 12. Records for which ArchiveReader returns null are left
        /// out, so the result can be shorter than recordsCount.
        /// </summary>
        public IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount)
        {
            var words = _channel.ReadInputRegisters(address, (ushort)(recordIndex * 15), (ushort)(recordsCount * 15));
            var bytes = BitUtils.UShortsToBytes(words.ToArray());

            var result = new List<ArchiveItem>();
            for (int i = 0; i < recordsCount; i++)
            {
                var archiveRecordBytes = new byte[30];
                // The i-th 30-byte slice is copied out so ArchiveReader sees one record at a time;
                // it also receives the absolute record number.
                Array.Copy(bytes, 15 * 2 * i, archiveRecordBytes, 0, 15 * 2);
                var g = ArchiveReader.Read(archiveRecordBytes, recordIndex + i);
                if (g != null)
                {
                    result.Add(g);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the value of register 25 minus one; for example, 40 gives 39. A raw 0 wraps to
        /// 65535 because of the ushort cast.
        /// </summary>
        public int ReadLastRecordIndex(byte address)
        {
            var words = _channel.Read(address, 25, 1);
            var bytes = BitUtils.UShortsToBytes(words.ToArray());

            Encoding encoding = Encoding.ASCII;
            using (MemoryStream memoryStream = new MemoryStream(bytes))
            using (BinaryReader reader = new BinaryReader(memoryStream, encoding))
            {
                return (ushort)(BitUtils.NetworkToHostOrder(reader.ReadUInt16()) - 1);
            }
        }

        /// <summary>
        /// Fetches the PGM block: 37 registers from 340 (74 bytes). It holds the configuration
        /// word, period, alert mask, zone mask, phone flags and four 16-byte phone numbers.
        /// WritePgmOut writes the same layout at 340.
        /// </summary>
        public Domain.PgmOut ReadPgm(byte unitAddress)
        {
            const ushort address = 340;
            var words = _channel.Read(unitAddress, address, 37);
            var bytes = BitUtils.UShortsToBytes(words.ToArray());

            var result = new PgmOut();
            var encoding = Encoding.ASCII;

            using (var memoryStream = new MemoryStream(bytes))
            using (var r = new BinaryReader(memoryStream, encoding))
            {
                // Bit 0 is Enabled, bit 1 is Value and the high byte is the action code. Example:
                // 0x0303 reads as enabled, Value true, action 3.
                var compositeConfiguration = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.Enabled = (compositeConfiguration & 0x0001) > 0;
                result.Value = (compositeConfiguration & 0x0002) > 0;
                result.Action = (PgmAction)(byte)((compositeConfiguration >> 8) & 0xff);

                result.PeriodSeconds = BitUtils.NetworkToHostOrder(r.ReadUInt16());

                // Alert bits 0–7 map to the eight event flags in the order below; WritePgmOut uses
                // the same shifts.
                var alerts = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.TamperOpened = (alerts & 0x0001) > 0;
                result.Power220Failed = (alerts & 0x0002) > 0;
                result.BatteryDischarged = (alerts & 0x0004) > 0;
                result.CodeBruteforced = (alerts & 0x0008) > 0;
                result.RrtArrival = (alerts & 0x0010) > 0;
                result.ForcedDisarm = (alerts & 0x0020) > 0;
                result.Armed = (alerts & 0x0040) > 0;
                result.Disarmed = (alerts & 0x0080) > 0;

                // Only the low byte of the zone word is used: bit i sets ZoneAlert[i] for i from 0
                // to 7, so ZoneAlert needs at least eight elements.
                ForEachBit((byte)(BitUtils.NetworkToHostOrder(r.ReadUInt16()) & 0xff), (i, b) => result.ZoneAlert[i] = b);

                // Bits 0–3 enable phones 1–4, and bits 8–11 set the matching Answer1Sec flags.
                var phoneEnablesAndAnswers = BitUtils.NetworkToHostOrder(r.ReadUInt16());
                result.Phone1Enabled = (phoneEnablesAndAnswers & 0x0001) > 0;
                result.Phone2Enabled = (phoneEnablesAndAnswers & 0x0002) > 0;
                result.Phone3Enabled = (phoneEnablesAndAnswers & 0x0004) > 0;
                result.Phone4Enabled = (phoneEnablesAndAnswers & 0x0008) > 0;

                result.Phone1Answer1Sec = (phoneEnablesAndAnswers & 0x0100) > 0;
                result.Phone2Answer1Sec = (phoneEnablesAndAnswers & 0x0200) > 0;
                result.Phone3Answer1Sec = (phoneEnablesAndAnswers & 0x0400) > 0;
                result.Phone4Answer1Sec = (phoneEnablesAndAnswers & 0x0800) > 0;

                result.Phone1 = r.ReadAsciiString(16, encoding).Trim();
                result.Phone2 = r.ReadAsciiString(16, encoding).Trim();
                result.Phone3 = r.ReadAsciiString(16, encoding).Trim();
                result.Phone4 = r.ReadAsciiString(16, encoding).Trim();
            }

            return result;
        }

        /// <summary>
        /// Rewrites only register 340, the first word of the PGM block, and leaves the period,
        /// alerts, zones and phones unchanged. The encoding matches ReadPgm: enabled in bit 0,
        /// closed in bit 1 (read back as Value), action in the high byte. Enabled and closed with
        /// action 2 gives 0x0203.
        /// </summary>
        public void WritePgmValue(byte unitAddress, bool closed, bool enabled, PgmAction action)
        {
            const ushort addressForWrite = 340;

            ushort b = 0;
            b |= (ushort)(enabled ? 1 : 0);
            b |= (ushort)((closed ? 1 : 0) << 1);
            b |= (ushort)(((byte)action) << 8);

            _channel.WriteMultipleRegisters(unitAddress, addressForWrite, new[] { b });
        }

        /// <summary>
        /// Parses a 10-byte key record. The 8 ID bytes are reversed, so the last byte received
        /// becomes Id[0]. The low byte of the following word gives the function, and an undefined
        /// code falls back to KeyFunctions.NotUsed. WriteKeyToWriter reverses the ID again, so a
        /// read followed by a write keeps the device's byte order.
        /// </summary>
        private static void ReadKeyFromReader(BinaryReader r, Key key)
        {
            var r1 = new byte[8];
            for (var i = 0; i < 8; i++)
            {
                r1[i] = r.ReadByte();
            }

            Array.Reverse(r1);

            key.Id = r1;

            key.Functions = (KeyFunctions)(byte)(BitUtils.NetworkToHostOrder(r.ReadUInt16()));
            if (!Enum.IsDefined(typeof(KeyFunctions), key.Functions))
            {
                key.Functions = KeyFunctions.NotUsed;
            }
        }

        /// <summary>
        /// Sends the slot number one-based to register 305, so slot 0 is written as 1. Call
        /// IsKeyScanned afterwards to learn the outcome.
        /// </summary>
        public void StartScanKey(byte address, int keyIndex)
        {
            _channel.WriteMultipleRegisters(address, 305, new ushort[] { (ushort)(keyIndex + 1) }); //Запуск считывания перезатирает ID хранящийся в ключе.
        }

        /// <summary>
        /// Checks register 305. A value of 0 returns true. A value from 129 to 153 means the key is
        /// already stored in a slot: scanning is cancelled and an InvalidOperationException reports
        /// that slot from the low five bits (129 gives 1, 153 gives 25). Any other value returns
        /// false.
        /// </summary>
        public bool IsKeyScanned(byte address)
        {
            ushort readKeyIndex = _channel.Read(address, 305, 1).First();
            if (129 <= readKeyIndex && readKeyIndex <= 153)
            {
                CancelKeyScanning(address);
                throw new InvalidOperationException("Этот ключ уже записан в ячейку " + (readKeyIndex & 0x1f) + ".");
            }
            return readKeyIndex == 0;
        }

        /// <summary>
        /// Writes 0 to register 305, which is the value IsKeyScanned reports as true.
        /// </summary>
        public void CancelKeyScanning(byte address)
        {
            _channel.WriteMultipleRegisters(address, 305, new ushort[] { 0 });
        }

        /// <summary>
        /// Sends day, month, year minus 2000, hour, minute and second as BCD from register 11, the
        /// field that ReadCurrentStateFromReader decodes. The year offset is cast to a byte, so it
        /// must fall within 0–255.
        /// </summary>
        public void WriteDateTime(byte address, DateTime dateTime)
        {
            byte[] bcdDateTime = BcdConverter.Encode(new[] { (byte)(dateTime.Day),
                (byte)dateTime.Month,
                (byte)((dateTime.Year)-2000),
                (byte)dateTime.Hour,
                (byte)dateTime.Minute,
                (byte)dateTime.Second});

            ushort[] words = BitUtils.BytesToUShorts(bcdDateTime);

            _channel.WriteMultipleRegisters(address, 11, words);
        }

        /// <summary>
        /// Writes the same two blocks that ReadConnectionProperties reads: 178 bytes to registers
        /// 30–118 and 22 bytes (11 registers) to 500. All three Ethernet addresses and both server
        /// IP addresses must be non-null, and MacAddr must have at least six bytes.
        /// </summary>
        public void WriteConnectionProperties(
            byte address,
            ConnectionProperties connectionProperties)
        {
            {//Apn, каналы.
                var words = default(ushort[]);
                using (var memoryStream = new MemoryStream())
                {
                    Encoding encoding = Encoding.ASCII;
                    using (BinaryWriter writer = new BinaryWriter(memoryStream, encoding))
                    {
                        writer.Write(connectionProperties.UseSim1);
                        writer.Write(connectionProperties.UseSim2);

                        // Two padding bytes follow the two SIM flags, matching the two bytes
                        // skipped on read.
                        writer.Write((byte)0);
                        writer.Write((byte)0);

                        // These widths (30 and 16) must equal the ReadAsciiString widths on the
                        // read side, or every later field shifts.
                        writer.WriteAsciizString(connectionProperties.Sim1Apn, 30, encoding);
                        writer.WriteAsciizString(connectionProperties.Sim2Apn, 30, encoding);
                        writer.WriteAsciizString(connectionProperties.Sim1UserName, 16, encoding);
                        writer.WriteAsciizString(connectionProperties.Sim2UserName, 16, encoding);
                        writer.WriteAsciizString(connectionProperties.Sim1Password, 16, encoding);
                        writer.WriteAsciizString(connectionProperties.Sim2Password, 16, encoding);
                        writer.Write((byte)0);
                        writer.Write((byte)0);
                        writer.Write(connectionProperties.UsePrimaryServer);  //Используем gprs Server 1.
                        writer.Write(connectionProperties.UseBackupServer);  //Используем gprs Server 2.
                        // IP bytes are sent in address order; ports go through HostToNetworkOrder,
                        // mirroring the NetworkToHostOrder used on read.
                        writer.Write(connectionProperties.PrimaryServerIp.GetAddressBytes());  //IP-адрес 1го gpr сервера
                        writer.Write(BitUtils.HostToNetworkOrder(connectionProperties.PrimaryServerPort));  //Порт 1го сервера
                        writer.Write(connectionProperties.UsePrimaryCsd);  //Использовать входящий звонок первого сервера
                        writer.Write(connectionProperties.UseBackupCsd);  //Использовать входящий звонок второго сервера
                        writer.Write(connectionProperties.BackupServerIp.GetAddressBytes());  //IP-адрес 2го gpr сервер
                        writer.Write(BitUtils.HostToNetworkOrder(connectionProperties.BackupServerPort));  //Порт 2го сервера
                        writer.WriteAsciizString(connectionProperties.PrimaryCsdNumber, 16, encoding);
                        writer.WriteAsciizString(connectionProperties.BackupCsdNumber, 16, encoding);
                    }

                    // MemoryStream.ToArray still returns the data after the writer has closed the
                    // stream, so the words are taken once all fields are written.
                    words = BitUtils.BytesToUShorts(memoryStream.ToArray());
                }
                _channel.WriteMultipleRegisters(address, 30, words);
            }

            {//Ethernet.
                var words = default(ushort[]);
                using (var memoryStream = new MemoryStream())
                {
                    Encoding encoding = Encoding.ASCII;
                    using (BinaryWriter writer = new BinaryWriter(memoryStream, encoding))
                    {
                        writer.Write(connectionProperties.UseEthernet);
                        writer.Write(connectionProperties.UseEthernetDhcp);

                        // Two padding bytes after the Ethernet flags mirror the two bytes skipped
                        // on read.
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

                        // StaticMemory receives the MAC being written, just as the read path
                        // stores the MAC it reads.
                        StaticMemory.SetMacAddr(connectionProperties.MacAddr);
                    }

                    words = BitUtils.BytesToUShorts(memoryStream.ToArray());
                }
                _channel.WriteMultipleRegisters(address, 500, words);
            }
        }

        /// <summary>
        /// Writes twelve 4-byte entries (48 bytes, registers 120–143) in the layout that
        /// ReadConnectionConfigurations parses, so the array needs at least 12 elements.
        /// </summary>
        public void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations)
        {
            var words = default(ushort[]);
            using (var memoryStream = new MemoryStream())
            {
                Encoding encoding = Encoding.ASCII;
                using (BinaryWriter writer = new BinaryWriter(memoryStream, encoding))
                {
                    writer.Write((byte)connectionConfigurations[0].ConnectionType);
                    writer.Write(connectionConfigurations[0].TriesCount);
                    // Two zero bytes fill the minutes slot of entry 0, which the reader drops.
                    writer.Write((ushort)0);
                    for (int i = 1; i < 12; i++)
                    {
                        writer.Write((byte)connectionConfigurations[i].ConnectionType);
                        writer.Write(connectionConfigurations[i].TriesCount);
                        writer.Write(BitUtils.HostToNetworkOrder(connectionConfigurations[i].MinutesToSwitchToPrimaryChannel));
                    }
                }
                words = BitUtils.BytesToUShorts(memoryStream.ToArray());
            }
            _channel.WriteMultipleRegisters(address, 120, words);
        }

        /// <summary>
        /// Sends three writes: the 42-byte settings block to 158–178, the Razdel block to 310 and
        /// the three alarm words to 27. Registers 150–157 (ADC values and the skipped bytes) are
        /// never written. The first four SensorConfigurations must exist, and SoftwareVersion
        /// selects the indication layout as in ReadSensorConfigurations.
        /// </summary>
        public void WriteSensorConfigurations(
            Domain.DeviceMITANO432PEBefore126 device,
            Domain.Sensors sensors)
        {
            var sensorConfigurations = sensors.SensorConfigurations;
            byte address = device.DeviceInfo.Address;
            {
                var words = default(ushort[]);
                using (var memoryStream = new MemoryStream())
                {
                    Encoding encoding = Encoding.ASCII;
                    using (var writer = new BinaryWriter(memoryStream, encoding))
                    {
                        // Bit i of each flag byte carries sensor i, mirroring the ForEachBit calls
                        // on the read side.
                        writer.Write(GetBits(i => sensorConfigurations[i].IsMonitored, 4));
                        writer.Write(GetBits(i => sensorConfigurations[i].Monitor24Hours, 4));
                        WriteBytes(writer, 4, i => (byte)sensorConfigurations[i].Type);
                        // Zero bytes fill the reserved slots that the read side skips.
                        WriteBytes(writer, 4, i => (byte)0);
                        writer.Write(GetBits(i => sensorConfigurations[i].ControlOutputLamp1, 4));
                        writer.Write(GetBits(i => sensorConfigurations[i].ControlOutputLamp2, 4));
                        writer.Write(GetBits(i => sensorConfigurations[i].ControlOutputSiren, 4));
                        writer.Write(GetBits(i => sensorConfigurations[i].FastArming, 4));
                        WriteBytes(writer, 4, i => sensorConfigurations[i].DelaySiren);
                        WriteBytes(writer, 4, i => (byte)0);
                        WriteBytes(writer, 4, i => sensorConfigurations[i].DelayArming);
                        WriteBytes(writer, 4, i => (byte)0);
                        WriteBytes(writer, 4, i => sensorConfigurations[i].DelayDisarming);
                        WriteBytes(writer, 4, i => (byte)0);
                        writer.Write(GetBits(i => sensorConfigurations[i].BuzzerDisabled, 4));
                        writer.Write(GetBits(i => sensorConfigurations[i].MonitorLoopRecovery, 4));
                        writer.Write(GetBits(i => sensorConfigurations[i].IsBlockEnable, 4));
                        if (device.DeviceInfo.SoftwareVersion <= new Version(1, 25, 0, 0))
                        {
                            // In the old layout, bits 0–3 stay clear and bit i, for i from 4 to 7,
                            // carries sensor 7−i. Enabling only sensor 0 therefore gives 0x80.
                            writer.Write(GetBits(i => i >= 4 && sensorConfigurations[7 - i].IsIndicationEnable, 8));
                        }
                        else
                        {
                            writer.Write(GetBits(i => sensorConfigurations[i].IsIndicationEnable, 4));
                        }
                    }
                    words = BitUtils.BytesToUShorts(memoryStream.ToArray());
                }
                _channel.WriteMultipleRegisters(address, 158, words);
            }

            {
                var words = default(ushort[]);
                using (var memoryStream = new MemoryStream())
                {
                    Encoding encoding = Encoding.ASCII;
                    using (var writer = new BinaryWriter(memoryStream, encoding))
                    {
                        // Four Razdel bytes plus four zero bytes make eight bytes, written as four
                        // registers from 310.
                        WriteBytes(writer, 4, i => (byte)sensorConfigurations[i].Razdel);
                        WriteBytes(writer, 4, i => (byte)0);
                    }
                    words = BitUtils.BytesToUShorts(memoryStream.ToArray());
                }
                _channel.WriteMultipleRegisters(address, 310, words);

            }

            {
                // These three values are already words, so they go to registers 27–29 without byte
                // conversion.
                var words = new[]
                {
                    sensors.SensorConfigurationAlarmCount, 
                    sensors.SensorConfigurationBlockTime,
                    sensors.SensorConfigurationUnblockTime
                };
                _channel.WriteMultipleRegisters(address, 27, words);

            }
        }

        /// <summary>
        /// Writes Key.Count ID/function records from 180, then one Razdel mask word per key from
        /// 315. The keys array needs at least Key.Count non-null entries. An Id that is not 8 bytes
        /// long shifts every record after it.
        /// </summary>
        public void WriteKeys(byte address, Key[] keys)
        {
            {//идентификаторы и функции.
                var words = default(ushort[]);
                using (var memoryStream = new MemoryStream())
                {
                    Encoding encoding = Encoding.ASCII;
                    using (BinaryWriter writer = new BinaryWriter(memoryStream, encoding))
                    {
                        for (int i = 0; i < Key.Count; i++)
                        {
                            WriteKeyToWriter(keys[i], writer);
                        }
                    }

                    words = BitUtils.BytesToUShorts(memoryStream.ToArray());
                }

                _channel.WriteMultipleRegisters(address, 180, words);
            }

            {//разделы.
                var words = default(ushort[]);
                using (var memoryStream = new MemoryStream())
                {
                    Encoding encoding = Encoding.ASCII;
                    using (BinaryWriter writer = new BinaryWriter(memoryStream, encoding))
                    {
                        ushort composedRazdel;
                        for (int i = 0; i < Key.Count; i++)
                        {
                            // Razdel1–Razdel4 go into bits 0–3, the inverse of ReadKeys; for
                            // example, Razdel2 and Razdel4 give 0x000A.
                            composedRazdel = 0;
                            if (keys[i].Razdel1)
                            {
                                composedRazdel |= 0x01;
                            }
                            if (keys[i].Razdel2)
                            {
                                composedRazdel |= 0x02;
                            }
                            if (keys[i].Razdel3)
                            {
                                composedRazdel |= 0x04;
                            }
                            if (keys[i].Razdel4)
                            {
                                composedRazdel |= 0x08;
                            }
                            writer.Write(BitUtils.HostToNetworkOrder(composedRazdel));
                        }
                    }
                    words = BitUtils.BytesToUShorts(memoryStream.ToArray());
                }

                _channel.WriteMultipleRegisters(address, 315, words);
            }
        }

        /// <summary>
        /// Writes one key record at 180 + index × 5 and leaves that key's Razdel mask at 315
        /// unchanged.
        /// </summary>
        public void WriteKey(byte address, int index, Key key)
        {
            var words = default(ushort[]);
            using (var memoryStream = new MemoryStream())
            {
                Encoding encoding = Encoding.ASCII;
                using (BinaryWriter writer = new BinaryWriter(memoryStream, encoding))
                {
                    WriteKeyToWriter(key, writer);
                }

                words = BitUtils.BytesToUShorts(memoryStream.ToArray());
            }
            _channel.WriteMultipleRegisters(address, (ushort)(180 + index * 5), words);
        }

        /// <summary>
        /// Builds the full 74-byte block that ReadPgm parses and writes it at 340. Configuration,
        /// period, alerts, zones and all four phone numbers are replaced in a single request.
        /// </summary>
        public void WritePgmOut(byte unitAddress, PgmOut pgmOut)
        {
            const ushort address = 340;
            var words = default(ushort[]);

            using (var memoryStream = new MemoryStream())
            {
                var encoding = Encoding.ASCII;
                using (var writer = new BinaryWriter(memoryStream, encoding))
                {
                    ushort compositeConfiguration = 0;
                    compositeConfiguration |= (ushort)(pgmOut.Enabled ? 1 : 0);
                    compositeConfiguration |= (ushort)((pgmOut.Value ? 1 : 0) << 1);
                    compositeConfiguration |= (ushort)(((byte)pgmOut.Action) << 8);
                    writer.Write(BitUtils.HostToNetworkOrder(compositeConfiguration));
                    writer.Write(BitUtils.HostToNetworkOrder(pgmOut.PeriodSeconds));

                    ushort alerts = 0;
                    alerts |= (ushort)(pgmOut.TamperOpened ? 1 : 0);
                    alerts |= (ushort)((pgmOut.Power220Failed ? 1 : 0) << 1);
                    alerts |= (ushort)((pgmOut.BatteryDischarged ? 1 : 0) << 2);
                    alerts |= (ushort)((pgmOut.CodeBruteforced ? 1 : 0) << 3);
                    alerts |= (ushort)((pgmOut.RrtArrival ? 1 : 0) << 4);
                    alerts |= (ushort)((pgmOut.ForcedDisarm ? 1 : 0) << 5);
                    alerts |= (ushort)((pgmOut.Armed ? 1 : 0) << 6);
                    alerts |= (ushort)((pgmOut.Disarmed ? 1 : 0) << 7);
                    writer.Write(BitUtils.HostToNetworkOrder(alerts));

                    // ZoneAlert entries 0–7 become bits 0–7 of the low byte; the high byte is 0.
                    writer.Write(BitUtils.HostToNetworkOrder((ushort)GetBits(i => pgmOut.ZoneAlert[i])));

                    ushort phoneEnablesAndAnswers = 0;
                    phoneEnablesAndAnswers |= (ushort)(pgmOut.Phone1Enabled ? 1 : 0);
                    phoneEnablesAndAnswers |= (ushort)((pgmOut.Phone2Enabled ? 1 : 0) << 1);
                    phoneEnablesAndAnswers |= (ushort)((pgmOut.Phone3Enabled ? 1 : 0) << 2);
                    phoneEnablesAndAnswers |= (ushort)((pgmOut.Phone4Enabled ? 1 : 0) << 3);
                    phoneEnablesAndAnswers |= (ushort)((pgmOut.Phone1Answer1Sec ? 1 : 0) << 8);
                    phoneEnablesAndAnswers |= (ushort)((pgmOut.Phone2Answer1Sec ? 1 : 0) << 9);
                    phoneEnablesAndAnswers |= (ushort)((pgmOut.Phone3Answer1Sec ? 1 : 0) << 10);
                    phoneEnablesAndAnswers |= (ushort)((pgmOut.Phone4Answer1Sec ? 1 : 0) << 11);
                    writer.Write(BitUtils.HostToNetworkOrder(phoneEnablesAndAnswers));

                    writer.WriteAsciizString(pgmOut.Phone1, 16, encoding);
                    writer.WriteAsciizString(pgmOut.Phone2, 16, encoding);
                    writer.WriteAsciizString(pgmOut.Phone3, 16, encoding);
                    writer.WriteAsciizString(pgmOut.Phone4, 16, encoding);
                }
                words = BitUtils.BytesToUShorts(memoryStream.ToArray());
            }

            _channel.WriteMultipleRegisters(unitAddress, address, words);
        }

        /// <summary>
        /// Reverses a clone of Id so the key's own array keeps its order, then writes the function
        /// code as a word with a zero high byte.
        /// </summary>
        private static void WriteKeyToWriter(Key key, BinaryWriter writer)
        {
            var id = (byte[])key.Id.Clone();
            Array.Reverse(id);
            writer.Write(id);

            writer.Write(BitUtils.HostToNetworkOrder((ushort)(byte)key.Functions));
        }

        /// <summary>
        /// Register 2 takes 1 to turn programming mode on and 0 to turn it off.
        /// </summary>
        public void SetProgrammingMode(byte address, bool enabled)
        {
            _channel.WriteMultipleRegisters(address, 2, new ushort[] { (ushort)(enabled ? 1 : 0) });
        }

        /// <summary>
        /// Writes the general settings in several requests. An address change is sent first, to the
        /// old address. Registers 8–9, 11–18 and 24–25 are not written here; the date and time at
        /// 11 are written by WriteDateTime.
        /// </summary>
        public void WriteGeneralInfo(
            Domain.DeviceMITANO432PEBefore126 device)
        {
            ushort[] words;

            if (device.NewAddress != device.DeviceInfo.Address)
            {
                words = new ushort[] { (device.NewAddress) };
                _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 3, words);
                // DeviceInfo.Address is updated before the remaining writes; if this moved below
                // them, they would still be sent to the old address.
                device.DeviceInfo.Address = device.NewAddress;
            }


            // Id and Password are split into high and low words; for example, Id 0x00012345
            // becomes 0x0001 and 0x2345 at registers 4–5.
            words = new[]
                {(ushort)(device.GeneralInfo.Id >> 16),
                (ushort)(device.GeneralInfo.Id & 0xffff),
                (ushort)(device.GeneralInfo.Password >> 16),
                (ushort)(device.GeneralInfo.Password & 0xffff)};
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 4, words);

            words = new[] { device.GeneralInfo.Number };
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 10, words);

            ushort controlOption = (ushort)((device.GeneralInfo.IsSupplyVoltageControled ? 0x01 : 0x00) |
                (device.GeneralInfo.IsSupplyPresenceControled ? 0x02 : 0x00) |
                (device.GeneralInfo.IsCaseOpeningControled ? 0x04 : 0x00) |
                (device.GeneralInfo.IsSoundAlertWhenArmDisarm ? 0x08 : 0x00));

            // Registers 19–23 are written in the order ReadGeneralInfo parses them;
            // DischargeVoltage goes in tenths, so 11.5 is sent as 115.
            words = new[] { (ushort)controlOption ,
                    (ushort)device.GeneralInfo.SupplyControlTimeSeconds,
                    (ushort)(Math.Round(device.GeneralInfo.DischargeVoltage * 10.0f)),
                    (ushort)device.GeneralInfo.DischargeTimeSeconds, 
                    (ushort)device.GeneralInfo.GprsPingTimerSeconds};
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 19, words);


            // The sensitivity fills the low bits and the flags are OR-ed into bits 8–11.
            // ReadGeneralInfo reads back only the low byte as sensitivity.
            var jammDetectData = device.GeneralInfo.JammDetectSensivity;

            if (device.GeneralInfo.IsJammDetectEnabled)
            {
                jammDetectData |= 0x0100;
            }

            if (device.GeneralInfo.IsJammDetectSilent)
            {
                jammDetectData |= 0x0200;
            }

            if (device.GeneralInfo.IsJammDetectSirenaOn)
            {
                jammDetectData |= 0x0400;
            }

            if (device.GeneralInfo.IsJammDetectLampa1On)
            {
                jammDetectData |= 0x0800;
            }

            words = new[] { jammDetectData };
            _channel.WriteMultipleRegisters(device.DeviceInfo.Address, 26, words);
        }


        /// <summary>
        /// Serializes the whole device object to XML with XmlSerializer; the StreamWriter creates
        /// the file or overwrites an existing one.
        /// </summary>
        public void SaveToFile(Domain.DeviceMITANO432PEBefore126 device, string fileName)
        {
            using (var streamWriter = new StreamWriter(fileName))
            {
                var serializer = new XmlSerializer(typeof(Domain.DeviceMITANO432PEBefore126));
                serializer.Serialize(streamWriter, device);
            }
        }

        /// <summary>
        /// Reads a file written by SaveToFile back into a device object. Content that does not
        /// match the XmlSerializer layout of DeviceMITANO432PEBefore126 makes Deserialize throw
        /// InvalidOperationException.
        /// </summary>
        public Domain.DeviceMITANO432PEBefore126 LoadFromFile(string fileName)
        {
            using (var streamReader = new StreamReader(fileName))
            {
                var serializer = new XmlSerializer(typeof(Domain.DeviceMITANO432PEBefore126));
                return (Domain.DeviceMITANO432PEBefore126)serializer.Deserialize(streamReader);
            }
        }
    }
}
