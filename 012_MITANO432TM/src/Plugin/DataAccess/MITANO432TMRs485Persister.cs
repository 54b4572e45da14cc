/*
 * Reads and writes the settings, state, keys, archive and connected-device table of a
 * MITANO-432-TM unit through the one channel passed to the constructor; that channel is the only
 * state the class keeps. Each read fetches one or more fixed register ranges, joins them into a
 * byte buffer with BitUtils.UShortsToBytes and walks it with a BinaryReader, converting 16-bit
 * fields with NetworkToHostOrder. Each write serializes with a BinaryWriter in the same field
 * order and sends the words with BytesToUShorts, so a read method and its write counterpart must
 * keep matching layouts. The private helpers ForEachBit/GetBits, ReadBytes/WriteBytes and
 * ReadKeyFromReader/WriteKeyToWriter hold the per-sensor and per-key layouts that both directions
 * share. WriteGeneralInfo must send a changed unit address before anything else, and the whole
 * device object can also be saved to or loaded from an XML file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Mitano432Tm.Configuration.Domain;
using Telmevio.Mitano852U4.Configuration.DataAccess;
using System.Xml.Serialization;
using System.Net;
using Mitano.Enums.Devices;

namespace Telmevio.Mitano432Tm.Configuration.DataAccess
{
	/// <summary>
	/// Чтение и запись настроек устройства MITANO-432-TM.
	/// </summary>
	public class MITANO432TMRs485Persister : IISTOK432TMRs485Persister
	{
		#region Приватные поля

		/// <summary>
		/// Set once in the constructor and never null afterwards; every register read and write in
		/// this class goes through it.
		/// </summary>
		private readonly IModbusChannel _channel = null;

		#endregion

		#region Конструктор

		/// <summary>
		/// Инициализация новым экземпляром.
		/// </summary>
		/// <param name="channel">Модбас-поток обмена по которому с устройствами.</param>
		public MITANO432TMRs485Persister(IModbusChannel channel)
		{
			// Rejecting null here means no method needs its own null check on the channel.
			if (channel == null)
				throw new ArgumentNullException("channel");

			//Инициализация
			_channel = channel;
		}

		#endregion

		/// <summary>
		/// Exposes the same channel instance that this persister uses.
		/// </summary>
		public IModbusChannel Channel
		{
			get { return _channel; }
		}

		#region Приватные методы

		/// <summary>
		/// Чтение значений сенсоров из потока.
		/// </summary>
		/// <param name="r">Бинарный ридер, из которого чаитать значения.</param>
		/// <returns></returns>
		private static ushort[] ReadSensorValuesFromReader(BinaryReader r)
		{
			// Consumes exactly four 16-bit values (8 bytes), one per sensor. ReadSensors and
			// ReadSensorConfigurations both call it, so the reader must already be positioned at
			// register 150 data.
			ushort[] res = new ushort[4];
			for (int i = 0; i < 4; i++)
				res[i] = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			return res;
		}

		/// <summary>
		/// Выполнить указанную функцию по каждому биту указанного целого значения.
		/// </summary>
		/// <param name="bits">Значение, биты которого нужно обработать.</param>
		/// <param name="action">Функция-обработчик бита.</param>
		/// <param name="count">Количество бит, которое нужно обработать.</param>
		private static void ForEachBit(byte bits, Action<int, bool> action, int count = 8)
		{
			// The mask starts at bit 0 and moves left, so bit i goes to index i. Example: bits
			// 0b0101 with count 4 calls action(0,true), (1,false), (2,true), (3,false); higher
			// bits are ignored.
			byte mask = 1;
			for (int i = 0; i < count; i++)
			{
				action(i, (bits & mask) > 0);
				mask <<= 1;
			}
		}

		/// <summary>
		/// Выполнить указанную функцию по каждому биту указанного целого значения.
		/// </summary>
		/// <param name="getBit">Функция, которая возвращает значание бита по его индексу.</param>
		/// <param name="count">Количество бит, которое нужно обработать.</param>
		private static byte GetBits(Func<int, bool> getBit, int count = 8)
		{
			// Inverse of ForEachBit: index i sets bit i. Example: getBit returning true, false,
			// true, true for indexes 0..3 gives 0b1101 = 13, and the upper four bits stay zero.
			byte res = 0;
			for (int i = 0; i < count; i++)
				res |= (byte)((getBit(i) ? 1 : 0) << i);
			return res;
		}

		/// <summary>
		/// Выполнить указанную функцию по каждому биту указанного целого значения.
		/// </summary>
		/// <param name="reader">Бинарный ридер, из которого чаитать значения.</param>
		/// <param name="count">Количество байт, которое нужно обработать.</param>
		/// <param name="func">Функция, которая обрабатывает значения.</param>
		private static void ReadBytes(BinaryReader reader, int count, Action<int, byte> func)
		{
			// Consumes exactly count bytes and passes each with its index, so the caller's lambda
			// decides which sensor field receives it.
			for (int i = 0; i < count; i++)
				func(i, reader.ReadByte());
		}

		/// <summary>
		/// Выполнить указанную функцию по каждому биту указанного целого значения.
		/// </summary>
		/// <param name="writer">Бинарный райтер, куда записать.</param>
		/// <param name="count">Количество байт, которое нужно обработать.</param>
		/// <param name="getByteFunc">Функция, которая возвращает записываемый байт.</param>
		private static void WriteBytes(BinaryWriter writer, int count, Func<int, byte> getByteFunc)
		{
			// Writes exactly count bytes in index order; used for both real per-sensor values and
			// the zero-filled reserved gaps.
			for (int i = 0; i < count; i++)
				writer.Write(getByteFunc(i));
		}

		#endregion

		#region IISTOK432TMPersister

		/// <summary>
		/// Reads registers 4-26 and 602-607 and appends them into one buffer, so the reader passes
		/// from register 26 straight into register 602; the order of the reads below must match
		/// that joined layout of 29 registers (58 bytes).
		/// </summary>
		public GeneralInfo ReadGeneralInfo(byte address, out CurrentState currentState)
		{
			// 4-26
			List<ushort> ushorts = _channel.Read(address, 4, 23).ToList();
			// 602-607
			ushorts.AddRange(_channel.Read(address, 602, 6));

			byte[] bytes = BitUtils.UShortsToBytes(ushorts.ToArray());
			GeneralInfo res = new GeneralInfo();
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
				{
					// The Id spans registers 4-5, high word first, matching how WriteGeneralInfo
					// splits it.
					res.Id = BitUtils.NetworkToHostOrder(reader.ReadUInt32());
					// Skips registers 6-9; WriteTempPassword writes into registers 6-7 of this
					// range.
					reader.ReadBytes(8);
					res.Number = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					// Registers 11-18 hold the current state; the shared helper parses them so the
					// layout matches ReadCurrentState.
					currentState = ReadCurrentStateFromReader(reader);
					// Register 19 is a bit set. WriteGeneralInfo builds the same word from literal
					// masks 0x1 to 0x100, so the ControlOptions values must agree with those masks
					// for a round trip.
					var opts = (ControlOptions)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					res.IsSupplyVoltageControled = opts.HasFlag(ControlOptions.SupplyVoltageControled);
					res.IsSupplyPresenceControled = opts.HasFlag(ControlOptions.SupplyPresenceControled);
					res.IsCaseOpeningControled = opts.HasFlag(ControlOptions.CaseOpeningControled);
					res.IsSoundAlertWhenArmDisarm = opts.HasFlag(ControlOptions.SoundAlertWhenArmDisarm);
					res.IsSoundAlertWhenLowBattery = opts.HasFlag(ControlOptions.SoundAlertLowBatteryLvl);
					res.IsSoundAlertAlarm220V = opts.HasFlag(ControlOptions.SoundAlertAlarm220V);
					res.IsSoundAlertTamper = opts.HasFlag(ControlOptions.SoundAlertTamper);
					res.IsSoundAlertWhenNoConnection = opts.HasFlag(ControlOptions.SoundAlertWhenNoConnection);
					res.NotArmedIfAlarm220V = opts.HasFlag(ControlOptions.NotArmedIfAlarm220V);
					// Only the low byte survives the cast: a register value of 300 becomes 44.
					res.SupplyControlTimeSeconds = (byte)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					// Stored in tenths of a volt: 123 reads as 12.3. WriteGeneralInfo multiplies
					// by 10 and rounds.
					res.DischargeVoltage = BitUtils.NetworkToHostOrder(reader.ReadUInt16()) / 10f;
					res.DischargeTimeSeconds = (byte)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					res.GprsPingTimerSeconds = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					// Skips registers 24-25; register 25 is the one ReadLastRecordIndex reads
					// separately.
					reader.ReadBytes(4);
					// Register 26 packs four flags in bits 8-11 and the sensitivity in the low
					// byte. Example: 0x0532 gives enabled (0x100), siren (0x400) and sensitivity
					// 0x32 = 50.
					ushort jammOpts = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					res.IsJammDetectEnabled = (jammOpts & 0x0100) != 0x0000;
					res.IsJammDetectSilent = (jammOpts & 0x0200) != 0x0000;
					res.IsJammDetectSirenaOn = (jammOpts & 0x0400) != 0x0000;
					res.IsJammDetectLampa1On = (jammOpts & 0x0800) != 0x0000;
					res.JammDetectSensivity = (ushort)(jammOpts & 0xff);
					// These six values come from registers 602-607, the second read appended to
					// the buffer.
					res.IsSupplyPresenceSectionNum = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					res.IsSupplyPresenceZoneNum = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					res.IsSupplyVoltageSectionNum = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					res.IsSupplyVoltageZoneNum = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					res.IsCaseOpeningSectionNum = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					res.IsCaseOpeningZoneNum = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
				}
			}

			return res;
		}

		/// <summary>
		/// Parses registers 11-18 in the order date/time, two skipped bytes, signal strength, bit
		/// error rate, supply voltage and status. A missing date throws FormatException, which
		/// aborts both ReadCurrentState and ReadGeneralInfo.
		/// </summary>
		private static CurrentState ReadCurrentStateFromReader(BinaryReader reader)
		{
			CurrentState res = new CurrentState();
			DateTime? time = reader.ReadDateTimeBcd(DateTimeKind.Local);
			if (!time.HasValue)
				throw new FormatException("Не удалось прочитать дату и время (значение отсутствует).");
			res.DateTime = time.Value;
			reader.ReadBytes(2); //Две неизвестных-неиспользуемых байта
			ushort signalStrength = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
			// A value of 99 means the level is not known and is stored as null; any other value is
			// cut to its low byte.
			if (signalStrength == 99)
				res.SignalStrength = null;
			else
				res.SignalStrength = (byte)signalStrength;
			signalStrength = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
			if (signalStrength == 99)
				res.BitErrorRate = null;
			else
				res.BitErrorRate = (byte)signalStrength;
			// Tenths of a volt, same scaling as the discharge voltage.
			res.SupplyVoltage = BitUtils.NetworkToHostOrder(reader.ReadUInt16()) / 10f;
			StatusOptions status = (StatusOptions)BitUtils.NetworkToHostOrder(reader.ReadUInt16());
			// Each status bit is tested on its own, so other bits set in the register have no
			// effect.
			res.IsSupplyPresent = (status & StatusOptions.IsSupplyPresent) != (StatusOptions)0;
			res.IsCaseOpen = (status & StatusOptions.IsTamperOpen) != (StatusOptions)0;
			return res;
		}

		/// <summary>
		/// Reads only the 8 registers of the state block (11-18) and parses them with the shared
		/// helper.
		/// </summary>
		public CurrentState ReadCurrentState(byte address)
		{
			// 11-18
			byte[] bytes = BitUtils.UShortsToBytes(_channel.Read(address, 11, 8).ToArray());
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
					return ReadCurrentStateFromReader(reader);
			}
		}

		/// <summary>
		/// Fills one object from two separate reads: GPRS and server settings from registers
		/// 30-102, then Ethernet settings from registers 500-514.
		/// </summary>
		public ConnectionProperties ReadConnectionProperties(byte address)
		{
			// 30-102
			byte[] bytes = BitUtils.UShortsToBytes(_channel.Read(address, 30, 73).ToArray());
			ConnectionProperties res = new ConnectionProperties();
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
				{
					// ReadBoolean treats any non-zero byte as true.
					res.UseSim1 = reader.ReadBoolean();
					res.UseSim2 = reader.ReadBoolean();
					reader.ReadBytes(2);
					// Fixed-width text fields of 30 and 16 bytes; WriteConnectionProperties writes
					// them with the same widths, and Trim removes the padding spaces.
					res.Sim1Apn = reader.ReadAsciiString(30, ep).Trim();
					res.Sim2Apn = reader.ReadAsciiString(30, ep).Trim();
					res.Sim1UserName = reader.ReadAsciiString(16, ep).Trim();
					res.Sim2UserName = reader.ReadAsciiString(16, ep).Trim();
					res.Sim1Password = reader.ReadAsciiString(16, ep).Trim();
					res.Sim2Password = reader.ReadAsciiString(16, ep).Trim();
					reader.ReadBytes(2);
					res.UsePrimaryServer = reader.ReadBoolean();
					res.UseBackupServer = reader.ReadBoolean();
					// Four bytes in wire order form an IPv4 address directly, with no byte
					// swapping.
					res.PrimaryServerIp = new IPAddress(reader.ReadBytes(4));
					res.PrimaryServerPort = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					// Two bytes between the primary port and the backup address are read and
					// discarded, which places the backup address at registers 100-101 and its port
					// at register 102.
					reader.ReadBoolean();
					reader.ReadBoolean();
					res.BackupServerIp = new IPAddress(reader.ReadBytes(4));
					res.BackupServerPort = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
				}
			}

			// 500-514
			bytes = BitUtils.UShortsToBytes(_channel.Read(address, 500, 15).ToArray());
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
				{
					// The second buffer starts again at offset 0 for register 500.
					res.UseEthernet = reader.ReadBoolean();
					res.UseEthernetDhcp = reader.ReadBoolean();
					reader.ReadBytes(2);
					res.EthernetIp = new IPAddress(reader.ReadBytes(4));
					res.EthernetMask = new IPAddress(reader.ReadBytes(4));
					res.EthernetGetway = new IPAddress(reader.ReadBytes(4));
					// The MAC is copied byte by byte in wire order into a new six-byte array.
					res.MacAddr = new byte[6];
					res.MacAddr[0] = reader.ReadByte();
					res.MacAddr[1] = reader.ReadByte();
					res.MacAddr[2] = reader.ReadByte();
					res.MacAddr[3] = reader.ReadByte();
					res.MacAddr[4] = reader.ReadByte();
					res.MacAddr[5] = reader.ReadByte();
					// Сохранение mac для RR-протокола.
					StaticMemory.SetMacAddr(res.MacAddr);
				}
			}

			return res;
		}

		/// <summary>
		/// Each entry takes 4 bytes (type, tries count, 16-bit minutes), read in order from
		/// register 120; all entries are created first so the loop only fills fields.
		/// </summary>
		public ConnectionConfiguration[] ReadConnectionConfigurations(byte address)
		{
			byte[] bytes = BitUtils.UShortsToBytes(_channel.Read(address, 120, 24).ToArray());
			ConnectionConfiguration[] res = new ConnectionConfiguration[ConnectionConfiguration.Count];
			for (int i = 0; i < ConnectionConfiguration.Count; i++)
				res[i] = new ConnectionConfiguration();
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
				{
					res[0].ConnectionType = (ConnectionType)reader.ReadByte();
					res[0].TriesCount = reader.ReadByte();
					// The first entry has no switch-back time: its last two bytes are skipped and
					// its minutes are forced to 0.
					reader.ReadUInt16();
					res[0].MinutesToSwitchToPrimaryChannel = 0;
					for (int i = 1; i < ConnectionConfiguration.Count; i++)
					{
						res[i].ConnectionType = (ConnectionType)reader.ReadByte();
						res[i].TriesCount = reader.ReadByte();
						res[i].MinutesToSwitchToPrimaryChannel = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					}
				}
			}

			return res;
		}

		/// <summary>
		/// Joins seven register ranges in this exact order: 27-29, 150-178, 310-311, 610-611,
		/// 898-929, 930, 893. The parse below follows this joined order, not address order, so
		/// register 893 is read last.
		/// </summary>
		public Sensors ReadSensorConfigurations(byte address)
		{
			Sensors res = new Sensors();
			for (int i = 0; i < 4; i++)
				res.SensorConfigurations[i] = new SensorConfiguration();

			// 27-29
			List<ushort> ushorts = _channel.Read(address, 27, 3).ToList();
			// 150-178
			ushorts.AddRange(_channel.Read(address, 150, 29));
			// 310-311
			ushorts.AddRange(_channel.Read(address, 310, 2));
			// 610-611
			ushorts.AddRange(_channel.Read(address, 610, 2));
			// 898-929
			ushorts.AddRange(_channel.Read(address, 898, 32));
			// 930
			ushorts.AddRange(_channel.Read(address, 930, 1));
			// 893
			ushorts.AddRange(_channel.Read(address, 893, 1));

			byte[] bytes = BitUtils.UShortsToBytes(ushorts.ToArray());
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
				{
					// Registers 27-29; WriteGeneralInfo writes these three values, not
					// WriteSensorConfigurations.
					res.SensorConfigurationAlarmCount = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					res.SensorConfigurationBlockTime = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					res.SensorConfigurationUnblockTime = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					ushort[] values = ReadSensorValuesFromReader(reader);
					for (int i = 0; i < 4; i++)
						res.SensorConfigurations[i].Value = values[i];
					// Skips registers 154-157; what follows from register 158 matches the block
					// WriteSensorConfigurations sends to 158.
					reader.ReadInt64();
					// Each flag byte carries sensors 0-3 in bits 0-3.
					ForEachBit(reader.ReadByte(), (i, v) => res.SensorConfigurations[i].IsMonitored = v, 4);
					ForEachBit(reader.ReadByte(), (i, v) => res.SensorConfigurations[i].Monitor24Hours = v, 4);
					// Types outside 1..8 are read as 1: a stored 0 or 9 both become type 1.
					ReadBytes(reader, 4, (i, v) => res.SensorConfigurations[i].Type = (SensorType)(v < 1 || v > 8 ? 1 : v));
					// Four reserved bytes, written back as zeros.
					reader.ReadInt32();
					ForEachBit(reader.ReadByte(), (i, v) => res.SensorConfigurations[i].ControlOutputLamp1 = v, 4);
					ForEachBit(reader.ReadByte(), (i, v) => res.SensorConfigurations[i].ControlOutputLamp2 = v, 4);
					ForEachBit(reader.ReadByte(), (i, v) => res.SensorConfigurations[i].ControlOutputSiren = v, 4);
					ForEachBit(reader.ReadByte(), (i, v) => res.SensorConfigurations[i].FastArming = v, 4);
					ReadBytes(reader, 4, (i, v) => res.SensorConfigurations[i].DelaySiren = v);
					reader.ReadInt32();
					ReadBytes(reader, 4, (i, v) => res.SensorConfigurations[i].DelayArming = v);
					reader.ReadInt32();
					ReadBytes(reader, 4, (i, v) => res.SensorConfigurations[i].DelayDisarming = v);
					reader.ReadInt32();
					ForEachBit(reader.ReadByte(), (i, v) => res.SensorConfigurations[i].BuzzerDisabled = v, 4);
					ForEachBit(reader.ReadByte(), (i, v) => res.SensorConfigurations[i].MonitorLoopRecovery = v, 4);
					ForEachBit(reader.ReadByte(), (i, v) => res.SensorConfigurations[i].IsBlockEnable = v, 4);
					ForEachBit(reader.ReadByte(), (i, v) => res.SensorConfigurations[i].IsIndicationEnable = v, 4);
					// Section values outside 1..4 are mapped to 17: a stored 0 becomes 17, while 3
					// stays 3.
					ReadBytes(reader, 4, (i, v) => res.SensorConfigurations[i].Razdel = (RazdelType)(v < 1 || v > 4 ? 17 : v));
					ReadBytes(reader, 4, (i, v) => res.SensorConfigurations[i].DelayRecoveryControl = v);

					// Registers 898-929 hold 16 bytes per sensor: low ADC code, its float value,
					// high ADC code, its float value and a 4-byte unit text.
					for (int i = 0; i < 4; i++)
					{
						res.SensorConfigurations[i].AdcDown = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
						// The float is stored big-endian; reversing the four bytes gives the
						// little-endian order BitConverter reads on a little-endian host.
						res.SensorConfigurations[i].AdcDownValue = BitConverter.ToSingle(reader.ReadBytes(4).Reverse().ToArray(), 0);
						res.SensorConfigurations[i].AdcHigh = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
						res.SensorConfigurations[i].AdcHighValue = BitConverter.ToSingle(reader.ReadBytes(4).Reverse().ToArray(), 0);
						// Zero bytes are dropped before decoding with Encoding.Default, so a unit
						// text shorter than four bytes loses its padding.
						res.SensorConfigurations[i].AdcDataType = System.Text.Encoding.Default.GetString(reader.ReadBytes(4).Where(x => x != 0).ToArray());
					}
					// Register 930 is read without byte-order conversion, but only a non-zero test
					// is done, so the order does not change the result.
					res.WriteAnalogValuesToArchive = reader.ReadUInt16() > 0;
					res.TelemetryPeriodMinutes = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					// A period of zero is replaced by 1 and register 893 is written with 1
					// immediately, so this read can change the device.
					if (res.TelemetryPeriodMinutes == 0)//исправление связанное с ошибкой в прошивке
					{
						res.TelemetryPeriodMinutes = 1;//записывается значение шага телеметрии 1 мин
						_channel.WriteSingleRegister(address, 893, 1);
					}

				}
			}

			return res;
		}

		/// <summary>
		/// Reads registers 150-157, but only the first four registers (one value per sensor) are
		/// parsed.
		/// </summary>
		public ushort[] ReadSensors(byte address)
		{
			// 150-157
			byte[] bytes = BitUtils.UShortsToBytes(_channel.Read(address, 150, 8).ToArray());
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
					return ReadSensorValuesFromReader(reader);
			}
		}

		/// <summary>
		/// The caller supplies exactly Key.Count already created Key objects, which are filled in
		/// place. Each key takes 5 registers from 180, and its section word comes from a second
		/// block at 315.
		/// </summary>
		public void ReadKeys(byte address, Key[] keys)
		{
			if (keys == null)
				throw new ArgumentNullException("keys");
			if (keys.Length != Key.Count)
				throw new ArgumentException("Кличестово элементов в массиве должно быть " + Key.Count + ".", "keys");

			// 180-304
			byte[] bytes = BitUtils.UShortsToBytes(_channel.Read(address, 180, 125).ToArray());
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
					for (int i = 0; i < Key.Count; i++)
						ReadKeyFromReader(reader, keys[i]);
			}

			// 315-339
			bytes = BitUtils.UShortsToBytes(_channel.Read(address, 315, 25).ToArray());
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
					for (int i = 0; i < Key.Count; i++)
					{
						ushort functions = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
						// Bits 0-3 map to sections 1-4. Example: 0b0101 sets Razdel1 and Razdel3
						// and clears Razdel2 and Razdel4.
						if ((functions & 0b0001) != 0)
							keys[i].Razdel1 = true;
						else
							keys[i].Razdel1 = false;
						if ((functions & 0b0010) != 0)
							keys[i].Razdel2 = true;
						else
							keys[i].Razdel2 = false;
						if ((functions & 0b0100) != 0)
							keys[i].Razdel3 = true;
						else
							keys[i].Razdel3 = false;
						if ((functions & 0b1000) != 0)
							keys[i].Razdel4 = true;
						else
							keys[i].Razdel4 = false;
					}
			}

		}

		/// <summary>
		/// Key i starts at register 180 + i*5: index 2 reads registers 190-194. Only the id and
		/// functions are filled; the section flags from register 315 are not read here.
		/// </summary>
		public Key ReadKey(byte address, int keyIndex)
		{
			// 180-184
			byte[] bytes = BitUtils.UShortsToBytes(_channel.Read(address, (ushort)(180 + keyIndex * 5), 5).ToArray());
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
				{
					Key res = new Key();
					ReadKeyFromReader(reader, res);
					return res;
				}
			}
		}

		/// <summary>
		/// Registers 306-309 hold 8 id bytes, reversed the same way as stored keys; Functions and
		/// section flags keep their defaults.
		/// </summary>
		public Key ReadKeyTemplate(byte address)
		{
			// 306-309
			byte[] bytes = BitUtils.UShortsToBytes(_channel.Read(address, 306, 4).ToArray());
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
				{
					Key res = new Key();
					byte[] id = new byte[8];
					for (int j = 0; j < 8; j++)
						id[j] = reader.ReadByte();
					Array.Reverse(id);
					res.Id = id;
					return res;
				}
			}
		}

		/// <summary>
		/// Archive records are read from input registers, 15 registers (30 bytes) each, and record
		/// n starts at register n*15. Example: recordIndex 3 and recordsCount 2 read registers
		/// 45-74 and cut them into two 30-byte records. A record for which ArchiveReader.Read
		/// returns null is skipped, so fewer items than recordsCount can be returned.
		/// </summary>
		public IEnumerable<ArchiveItem> ReadArchive(byte address, int recordIndex, int recordsCount)
		{
			byte[] bytes = BitUtils.UShortsToBytes(_channel.ReadInputRegisters(address, (ushort)(recordIndex * 15), (ushort)(recordsCount * 15)).ToArray());
			List<ArchiveItem> res = new List<ArchiveItem>();
			for (int i = 0; i < recordsCount; i++)
			{
				byte[] b = new byte[30];
				Array.Copy(bytes, 30 * i, b, 0, 30);

				ArchiveItem item = ArchiveReader.Read(b, recordIndex + i);
				if (item != null)
					res.Add(item);
			}

			return res;
		}

		/// <summary>
		/// Returns register 25 minus one, truncated to 16 bits: a stored 10 gives 9, and a stored 0
		/// gives 65535.
		/// </summary>
		public int ReadLastRecordIndex(byte address)
		{
			byte[] bytes = BitUtils.UShortsToBytes(_channel.Read(address, 25, 1).ToArray());
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
					return (ushort)(BitUtils.NetworkToHostOrder(reader.ReadUInt16()) - 1);
			}
		}

		/// <summary>
		/// Reads 128 registers as two reads of 64 (620-683 and 684-747) and parses 8 bytes per
		/// slot. The RS-485 address of a slot is its position plus one, not the low bits of its
		/// first byte. The slot equal to this unit's own address is skipped and left out of the
		/// result.
		/// </summary>
		public IEnumerable<Rs485DeviceConfiguration> ReadRs485DeviceConfigurations(byte address, DevicesTypes currentType, ushort currentDevNumber)
		{
			// 620-747
			byte[] bytes = BitUtils.UShortsToBytes(_channel.Read(address, 620, 64).Concat(_channel.Read(address, 684, 64)).ToArray());
			List<Rs485DeviceConfiguration> res = new List<Rs485DeviceConfiguration>();

			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
					for (int i = 0; i < Rs485DeviceConfiguration.MaxCount; i++)
					{
						// The first byte of a slot is a flag/address byte; 0xFF marks an empty
						// slot, which is returned as an unused entry with type 0 and number 0.
						byte ab = reader.ReadByte();
						byte ra = (byte)(i + 1);
						if (ra == address)
						{
							reader.ReadBytes(7);
						}
						else if (ab == 0xff)
						{
							reader.ReadBytes(7);
							res.Add(new Rs485DeviceConfiguration(ra, false, 0, 0));
						}
						else
						{
							DevicesTypes t = (DevicesTypes)reader.ReadByte();
							ushort dn = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
							// A device number of 0xFFFF is treated as none and becomes 0.
							if (dn == 0xffff)
								dn = 0;
							// Four trailing bytes are read and discarded; WriteRs485Config fills
							// them with 0xFF.
							uint ns = reader.ReadUInt32();
							// Bit 7 clear means in use, matching WriteRs485Config, which sets bit
							// 7 for unused entries. Example: 0x03 is in use, 0x83 is not.
							bool b = (ab & 0b1000_0000) == 0;
							if (t != DevicesTypes.MITANO850Rs
									&& t != DevicesTypes.BolidS2000PP
									&& t != DevicesTypes.MITANODtr)
								t = 0;
							// Only the three listed types are kept; any other type is reported as
							// type 0, not in use, with number 0.
							if (t == 0)
							{
								b = false;
								dn = 0;
							}
							//8 - ИСТОК-8-02/08-24М, 36 - Територия ИСТОК-08, 14 - Ритм-02 исполнение 1.2
							//если тип не соответствует вышеуказанным, то не подключены, устанавливаем номер 0 и признак подключения 0
							res.Add(new Rs485DeviceConfiguration(ra, b, t, dn));
						}
					}
			}

			return res;
		}

		/// <summary>
		/// Registers 340-376 (74 bytes): a control word, a period, an event word, two zone bytes, a
		/// phone-option word and four 16-byte phone strings.
		/// </summary>
		[Obsolete]
		public PgmOut ReadPgm(byte unitAddress)
		{
			// 340-376
			ushort address = 340;
			ushort registersCount = 37;
			byte[] bytes = BitUtils.UShortsToBytes(_channel.Read(unitAddress, address, registersCount).ToArray());
			PgmOut pgmOut = new PgmOut();
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryReader reader = new BinaryReader(stream, ep))
				{
					ushort value = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					// Bit 0 is enabled, bit 1 the output value, and the high byte the action:
					// 0x0301 gives enabled, value off and action 3.
					pgmOut.Enabled = (value & 0b0000_0000_0000_0001) > 0;
					pgmOut.Value = (value & 0b0000_0000_0000_0010) > 0;
					pgmOut.Action = (PgmAction)(byte)((value >> 8) & 0xff);
					pgmOut.PeriodSeconds = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					value = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					pgmOut.TamperOpened = (value & 0b0000_0000_0000_0001) > 0;
					pgmOut.Power220Failed = (value & 0b0000_0000_0000_0010) > 0;
					pgmOut.BatteryDischarged = (value & 0b0000_0000_0000_0100) > 0;
					pgmOut.CodeBruteforced = (value & 0b0000_0000_0000_1000) > 0;
					pgmOut.RrtArrival = (value & 0b0000_0000_0001_0000) > 0;
					pgmOut.ForcedDisarm = (value & 0b0000_0000_0010_0000) > 0;
					pgmOut.Armed = (value & 0b0000_0000_0100_0000) > 0;
					pgmOut.Disarmed = (value & 0b0000_0000_1000_0000) > 0;
					// All eight bits of each byte map to zones 0-7; the zone-broken byte comes
					// before the zone-alert byte.
					ForEachBit(reader.ReadByte(), (i, b) => pgmOut.ZoneBroken[i] = b);
					ForEachBit(reader.ReadByte(), (i, b) => pgmOut.ZoneAlert[i] = b);
					value = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					// Bits 0-3 enable phones 1-4 and bits 8-11 set their one-second answer option.
					pgmOut.Phone1Enabled = (value & 0b0000_0000_0000_0001) > 0;
					pgmOut.Phone2Enabled = (value & 0b0000_0000_0000_0010) > 0;
					pgmOut.Phone3Enabled = (value & 0b0000_0000_0000_0100) > 0;
					pgmOut.Phone4Enabled = (value & 0b0000_0000_0000_1000) > 0;
					pgmOut.Phone1Answer1Sec = (value & 0b0000_0001_0000_0000) > 0;
					pgmOut.Phone2Answer1Sec = (value & 0b0000_0010_0000_0000) > 0;
					pgmOut.Phone3Answer1Sec = (value & 0b0000_0100_0000_0000) > 0;
					pgmOut.Phone4Answer1Sec = (value & 0b0000_1000_0000_0000) > 0;
					pgmOut.Phone1 = reader.ReadAsciiString(16, ep).Trim();
					pgmOut.Phone2 = reader.ReadAsciiString(16, ep).Trim();
					pgmOut.Phone3 = reader.ReadAsciiString(16, ep).Trim();
					pgmOut.Phone4 = reader.ReadAsciiString(16, ep).Trim();
				}
			}
			return pgmOut;
		}

		/// <summary>
		/// Writes only register 340 with the same bit layout ReadPgm parses from the first word.
		/// Register values are passed as numbers here, so no byte-order conversion is applied.
		/// </summary>
		[Obsolete]
		public void WritePgmValue(byte unitAddress, bool closed, bool enabled, PgmAction action)
		{
			ushort address = 340;
			ushort value = 0;
			value |= (ushort)(enabled ? 1 : 0);
			value |= (ushort)((closed ? 1 : 0) << 1);
			value |= (ushort)(((byte)action) << 8);
			_channel.WriteMultipleRegisters(unitAddress, address, new ushort[] { value });
		}

		/// <summary>
		/// Reads the 8 id bytes and reverses them, so Key.Id holds them in the opposite order from
		/// the device; WriteKeyToWriter reverses them back. Functions come from the low byte of the
		/// next word, and any undefined value becomes NotUsed.
		/// </summary>
		private static void ReadKeyFromReader(BinaryReader r, Key key)
		{
			byte[] id = new byte[8];
			for (int j = 0; j < 8; j++)
				id[j] = r.ReadByte();
			Array.Reverse(id);
			key.Id = id;
			key.Functions = (KeyFunctions)(byte)BitUtils.NetworkToHostOrder(r.ReadUInt16());
			if (!Enum.IsDefined(typeof(KeyFunctions), key.Functions))
				key.Functions = KeyFunctions.NotUsed;
		}

		/// <summary>
		/// Stores keyIndex + 1 in register 305, so index 0 sends 1 and a value of 0 can mean no
		/// scan is pending.
		/// </summary>
		public void StartScanKey(byte address, int keyIndex)
		{
			_channel.WriteMultipleRegisters(address, 305, new ushort[] { (ushort)(keyIndex + 1) });
		}

		/// <summary>
		/// A value of 0x81 to 0x99 in register 305 means the key is already stored: scanning is
		/// cancelled first and the cell number from the low five bits is reported (0x85 gives cell
		/// 5). Zero returns true, and every other value returns false, meaning the scan is still
		/// running.
		/// </summary>
		public bool IsKeyScanned(byte address)
		{
			ushort value = _channel.Read(address, 305, 1)[0];
			if (value >= 0b1000_0001 && value <= 0b1001_1001)
			{
				CancelKeyScanning(address);
				throw new InvalidOperationException(string.Format("Этот ключ уже записан в ячейку {0}.",
						value & 0b1_1111));
			}
			return value == 0;
		}

		/// <summary>
		/// Writing 0 to register 305 clears any pending scan request.
		/// </summary>
		public void CancelKeyScanning(byte address)
		{
			_channel.WriteMultipleRegisters(address, 305, new ushort[] { 0 });
		}

		/// <summary>
		/// Sends day, month, year minus 2000, hour, minute and second as six BCD bytes, that is 3
		/// registers from 11, the same place ReadCurrentStateFromReader reads the date.
		/// </summary>
		public void WriteDateTime(byte address, DateTime dateTime)
		{
			byte[] reg = BcdConverter.Encode(new byte[] {
				(byte)dateTime.Day,
				(byte)dateTime.Month,
				(byte)(dateTime.Year - 2000),
				(byte)dateTime.Hour,
				(byte)dateTime.Minute,
				(byte)dateTime.Second
			});
			ushort[] data = BitUtils.BytesToUShorts(reg);
			_channel.WriteMultipleRegisters(address, 11, data);
		}

		/// <summary>
		/// Register 6 gets the high word and register 7 the low word: 0x00012345 becomes {0x0001,
		/// 0x2345}.
		/// </summary>
		public void WriteTempPassword(byte address, uint password)
		{
			_channel.Write(address, 6, new ushort[] { (ushort)(password >> 16), (ushort)(password & 0xffff) });
		}

		#region Запись конфигурации в устройство

		/// <summary>
		/// Sends three blocks in order: registers 30 onward, then 100-102, then 500 onward. The
		/// second block must follow the first because it overwrites registers 100-101 and places
		/// the backup address and port where ReadConnectionProperties reads them.
		/// </summary>
		public void WriteConnectionProperties(byte address, ConnectionProperties connectionProperties)
		{
			// 30-102
			byte[] bytes;
			ushort[] values;
			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
				{
					writer.Write(connectionProperties.UseSim1);
					writer.Write(connectionProperties.UseSim2);
					writer.Write((byte)0x00);
					writer.Write((byte)0x00);
					// Each string is written into a fixed width of 30 or 16 bytes, matching the
					// widths the read side uses.
					writer.WriteAsciizString(connectionProperties.Sim1Apn, 30, ep);
					writer.WriteAsciizString(connectionProperties.Sim2Apn, 30, ep);
					writer.WriteAsciizString(connectionProperties.Sim1UserName, 16, ep);
					writer.WriteAsciizString(connectionProperties.Sim2UserName, 16, ep);
					writer.WriteAsciizString(connectionProperties.Sim1Password, 16, ep);
					writer.WriteAsciizString(connectionProperties.Sim2Password, 16, ep);
					writer.Write((byte)0x00);
					writer.Write((byte)0x00);
					writer.Write(connectionProperties.UsePrimaryServer);
					writer.Write(connectionProperties.UseBackupServer);
					// The layout expects 4-byte IPv4 addresses; a 16-byte IPv6 address would shift
					// every later field.
					writer.Write(connectionProperties.PrimaryServerIp.GetAddressBytes());
					// Ports are converted to network order before BinaryWriter writes them, so
					// BytesToUShorts produces the device's byte order.
					writer.Write(BitUtils.HostToNetworkOrder(connectionProperties.PrimaryServerPort));
					writer.Write(connectionProperties.BackupServerIp.GetAddressBytes());
					writer.Write(BitUtils.HostToNetworkOrder(connectionProperties.BackupServerPort));
				}
				values = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.WriteMultipleRegisters(address, 30, values);

			// 100-102
			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
				{
					// Same backup address and port as at the end of the first block, written again
					// at register 100.
					writer.Write(connectionProperties.BackupServerIp.GetAddressBytes());
					writer.Write(BitUtils.HostToNetworkOrder(connectionProperties.BackupServerPort));
				}
				values = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.WriteMultipleRegisters(address, 100, values);

			// 500-510
			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
				{
					// The Ethernet block mirrors the second read in ReadConnectionProperties,
					// ending with the six MAC bytes; MacAddr must hold at least six entries.
					writer.Write(connectionProperties.UseEthernet);
					writer.Write(connectionProperties.UseEthernetDhcp);
					writer.Write((byte)0x00);
					writer.Write((byte)0x00);
					writer.Write(connectionProperties.EthernetIp.GetAddressBytes());
					writer.Write(connectionProperties.EthernetMask.GetAddressBytes());
					writer.Write(connectionProperties.EthernetGetway.GetAddressBytes());
					writer.Write(connectionProperties.MacAddr[0]);
					writer.Write(connectionProperties.MacAddr[1]);
					writer.Write(connectionProperties.MacAddr[2]);
					writer.Write(connectionProperties.MacAddr[3]);
					writer.Write(connectionProperties.MacAddr[4]);
					writer.Write(connectionProperties.MacAddr[5]);
					// Сохранение mac для RR-протокола.
					StaticMemory.SetMacAddr(connectionProperties.MacAddr);
				}
				values = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.WriteMultipleRegisters(address, 500, values);
		}

		/// <summary>
		/// Mirrors ReadConnectionConfigurations: the array must have at least
		/// ConnectionConfiguration.Count entries, and the first entry always writes 0 as its
		/// minutes field.
		/// </summary>
		public void WriteConnectionConfigurations(byte address, ConnectionConfiguration[] connectionConfigurations)
		{
			// 120-143
			byte[] bytes;
			ushort[] values;
			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
				{
					writer.Write((byte)connectionConfigurations[0].ConnectionType);
					writer.Write(connectionConfigurations[0].TriesCount);
					writer.Write((ushort)0);
					for (int i = 1; i < ConnectionConfiguration.Count; i++)
					{
						writer.Write((byte)connectionConfigurations[i].ConnectionType);
						writer.Write(connectionConfigurations[i].TriesCount);
						writer.Write(BitUtils.HostToNetworkOrder(connectionConfigurations[i].MinutesToSwitchToPrimaryChannel));
					}
				}
				values = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.WriteMultipleRegisters(address, 120, values);
		}

		/// <summary>
		/// Sorts the entries by RS-485 address and writes 8 bytes per entry from register 620. The
		/// first pass sends at most 16 entries; the second pass resumes at entry w/8 at register
		/// 620 + w/2. Example: 20 entries send 128 bytes (64 registers) to 620, then w = 128, so
		/// entries 16-19 go to register 684.
		/// </summary>
		public void WriteRs485Config(byte address, Rs485DeviceConfiguration[] config)
		{
			// 620-747
			byte[] bytes;
			ushort[] values;
			int w = 0;
			var sortconfig = config.OrderBy(x => x.AddressRs485).ToArray();
			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
				{
					for (int i = 0; i < sortconfig.Length && i < 16; i++)
					{
						// Bit 7 marks an entry as not in use and the low bits hold its address:
						// address 5 not in use gives 0x85.
						writer.Write((byte)(((!sortconfig[i].IsUsing) ? 1 : 0) << 7 | sortconfig[i].AddressRs485));
						// Type 0 is written as 0xFF, which the read side treats as a type outside
						// the kept set.
						writer.Write((byte)(sortconfig[i].Type != 0 ? (int)sortconfig[i].Type : 0xff));
						writer.Write(BitUtils.HostToNetworkOrder(sortconfig[i].DeviceNumber));
						// The four trailing bytes of each slot are always filled with 0xFF.
						writer.Write(new byte[] { 0xff, 0xff, 0xff, 0xff });
					}
				}
				values = BitUtils.BytesToUShorts(stream.ToArray());
				_channel.Write(address, 620, values);
				w += values.Length * 2;
			}
			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
				{
					for (int i = w / 8; i < sortconfig.Length && i < Rs485DeviceConfiguration.MaxCount; i++)
					{
						writer.Write((byte)(((!sortconfig[i].IsUsing) ? 1 : 0) << 7 | sortconfig[i].AddressRs485));
						writer.Write((byte)(sortconfig[i].Type != 0 ? (int)sortconfig[i].Type : 0xff));
						writer.Write(BitUtils.HostToNetworkOrder(sortconfig[i].DeviceNumber));
						writer.Write(new byte[] { 0xff, 0xff, 0xff, 0xff });
					}
				}
				values = BitUtils.BytesToUShorts(stream.ToArray());
				_channel.Write(address, (ushort)(620 + (w / 2)), values);
			}
		}

		/// <summary>
		/// Mirrors ReadSensorConfigurations, except registers 27-29 (written by WriteGeneralInfo)
		/// and the sensor values at 150-157. It writes 158-178, 310-311, 610-611, 898-929, then 930
		/// and 893 one register each.
		/// </summary>
		public void WriteSensorConfigurations(byte address, Sensors sensors)
		{
			SensorConfiguration[] sensorConfigurations = sensors.SensorConfigurations;

			// 158-178
			byte[] bytes;
			ushort[] values;
			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
				{
					// GetBits with count 4 packs sensors 0-3 into the low nibble of one byte.
					writer.Write(GetBits(i => sensorConfigurations[i].IsMonitored, 4));
					writer.Write(GetBits(i => sensorConfigurations[i].Monitor24Hours, 4));
					WriteBytes(writer, 4, i => (byte)sensorConfigurations[i].Type);
					// Zero bytes fill the reserved gaps that the read side skips with ReadInt32,
					// keeping later fields at their register offsets.
					WriteBytes(writer, 4, i => 0);
					writer.Write(GetBits(i => sensorConfigurations[i].ControlOutputLamp1, 4));
					writer.Write(GetBits(i => sensorConfigurations[i].ControlOutputLamp2, 4));
					writer.Write(GetBits(i => sensorConfigurations[i].ControlOutputSiren, 4));
					writer.Write(GetBits(i => sensorConfigurations[i].FastArming, 4));
					WriteBytes(writer, 4, i => sensorConfigurations[i].DelaySiren);
					WriteBytes(writer, 4, i => 0);
					WriteBytes(writer, 4, i => sensorConfigurations[i].DelayArming);
					WriteBytes(writer, 4, i => 0);
					WriteBytes(writer, 4, i => sensorConfigurations[i].DelayDisarming);
					WriteBytes(writer, 4, i => 0);
					writer.Write(GetBits(i => sensorConfigurations[i].BuzzerDisabled, 4));
					writer.Write(GetBits(i => sensorConfigurations[i].MonitorLoopRecovery, 4));
					writer.Write(GetBits(i => sensorConfigurations[i].IsBlockEnable, 4));
					writer.Write(GetBits(i => sensorConfigurations[i].IsIndicationEnable, 4));
				}
				values = BitUtils.BytesToUShorts(stream.ToArray());
				_channel.WriteMultipleRegisters(address, 158, values);
			}

			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
				{
					// Registers 310-311: four section bytes and four zero bytes.
					WriteBytes(writer, 4, i => (byte)sensorConfigurations[i].Razdel);
					WriteBytes(writer, 4, i => 0);
				}
				values = BitUtils.BytesToUShorts(stream.ToArray());
				_channel.WriteMultipleRegisters(address, 310, values);
			}
			// 610-613
			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
				{
					// Registers 610-611: four recovery-delay bytes and four zero bytes.
					WriteBytes(writer, 4, i => sensorConfigurations[i].DelayRecoveryControl);
					WriteBytes(writer, 4, i => 0);
				}
				values = BitUtils.BytesToUShorts(stream.ToArray());
				_channel.WriteMultipleRegisters(address, 610, values);
			}

			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
				{
					for (int i = 0; i < 4; i++)
					{
						writer.Write(BitUtils.HostToNetworkOrder(sensorConfigurations[i].AdcDown));
						// Float bytes are reversed to big-endian, mirroring the read side.
						writer.Write(BitConverter.GetBytes(sensorConfigurations[i].AdcDownValue).Reverse().ToArray());
						writer.Write(BitUtils.HostToNetworkOrder(sensorConfigurations[i].AdcHigh));
						writer.Write(BitConverter.GetBytes(sensorConfigurations[i].AdcHighValue).Reverse().ToArray());
						// The unit text is zero-padded to four bytes. It must encode to at most
						// four bytes, otherwise the later sensors' fields move out of their
						// registers.
						List<byte> data = System.Text.Encoding.Default.GetBytes(sensorConfigurations[i].AdcDataType).ToList();
						for (int j = data.Count; j < 4; j++)
						{
							data.Add(0);
						}
						writer.Write(data.ToArray());
					}
				}
				values = BitUtils.BytesToUShorts(stream.ToArray());
				_channel.WriteMultipleRegisters(address, 898, values);
			}
			// The archive flag and telemetry period go to single registers 930 and 893, the last
			// two ranges the read side joins.
			_channel.WriteSingleRegister(address, 930, (ushort)(sensors.WriteAnalogValuesToArchive ? 1 : 0));
			_channel.WriteSingleRegister(address, 893, sensors.TelemetryPeriodMinutes);
		}

		/// <summary>
		/// Each key is written as 10 bytes from register 180, then one section word per key from
		/// register 315; keys must hold at least Key.Count entries.
		/// </summary>
		public void WriteKeys(byte address, Key[] keys)
		{
			// 180-304
			byte[] bytes;
			ushort[] values;
			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
					for (int i = 0; i < Key.Count; i++)
						WriteKeyToWriter(keys[i], writer);
				values = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.WriteMultipleRegisters(address, 180, values);
			// 315-339
			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
				{
					ushort temp = 0;
					for (int i = 0; i < Key.Count; i++)
					{
						temp = 0;
						// Sections 1-4 become bits 0-3, the inverse of the decoding in ReadKeys.
						if (keys[i].Razdel1)
							temp |= 0b0001;
						if (keys[i].Razdel2)
							temp |= 0b0010;
						if (keys[i].Razdel3)
							temp |= 0b0100;
						if (keys[i].Razdel4)
							temp |= 0b1000;
						writer.Write(BitUtils.HostToNetworkOrder(temp));
					}
				}
				values = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.WriteMultipleRegisters(address, 315, values);
		}

		/// <summary>
		/// Writes one key to registers 180 + index*5, the same place ReadKey reads; section flags
		/// are not written here.
		/// </summary>
		public void WriteKey(byte address, int index, Key key)
		{
			// 180 + index * 5
			byte[] bytes;
			ushort[] values;
			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
					WriteKeyToWriter(key, writer);
				values = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.WriteMultipleRegisters(address, (ushort)(180 + index * 5), values);
		}

		/// <summary>
		/// Writes registers 340-376 in the layout ReadPgm parses.
		/// </summary>
		[Obsolete]
		public void WritePgmOut(byte unitAddress, PgmOut pgmOut)
		{
			ushort address = 340;
			ushort[] values;
			using (MemoryStream stream = new MemoryStream())
			{
				Encoding ep = Encoding.ASCII;
				using (BinaryWriter writer = new BinaryWriter(stream, ep))
				{
					ushort value = 0;
					value |= (ushort)(pgmOut.Enabled ? 1 : 0);
					value |= (ushort)((pgmOut.Value ? 1 : 0) << 1);
					value |= (ushort)((((byte)pgmOut.Action) & 0xff) << 8);
					writer.Write(BitUtils.HostToNetworkOrder(value));
					writer.Write(BitUtils.HostToNetworkOrder(pgmOut.PeriodSeconds));
					value = 0;
					value |= (ushort)(pgmOut.TamperOpened ? 1 : 0);
					value |= (ushort)((pgmOut.Power220Failed ? 1 : 0) << 1);
					value |= (ushort)((pgmOut.BatteryDischarged ? 1 : 0) << 2);
					value |= (ushort)((pgmOut.CodeBruteforced ? 1 : 0) << 3);
					value |= (ushort)((pgmOut.RrtArrival ? 1 : 0) << 4);
					value |= (ushort)((pgmOut.ForcedDisarm ? 1 : 0) << 5);
					value |= (ushort)((pgmOut.Armed ? 1 : 0) << 6);
					value |= (ushort)((pgmOut.Disarmed ? 1 : 0) << 7);
					writer.Write(BitUtils.HostToNetworkOrder(value));
					// ZoneBroken goes in the high byte and ZoneAlert in the low byte, so after
					// conversion to network order the broken byte comes first, as ReadPgm expects.
					// Example: zone 0 broken and zone 1 alert give 0x0102.
					value = (ushort)(GetBits(i => pgmOut.ZoneBroken[i]) << 8);
					value |= GetBits(i => pgmOut.ZoneAlert[i]);
					writer.Write(BitUtils.HostToNetworkOrder(value));
					value = 0;
					value |= (ushort)(pgmOut.Phone1Enabled ? 1 : 0);
					value |= (ushort)((pgmOut.Phone2Enabled ? 1 : 0) << 1);
					value |= (ushort)((pgmOut.Phone3Enabled ? 1 : 0) << 2);
					value |= (ushort)((pgmOut.Phone4Enabled ? 1 : 0) << 3);
					value |= (ushort)((pgmOut.Phone1Answer1Sec ? 1 : 0) << 8);
					value |= (ushort)((pgmOut.Phone2Answer1Sec ? 1 : 0) << 9);
					value |= (ushort)((pgmOut.Phone3Answer1Sec ? 1 : 0) << 10);
					value |= (ushort)((pgmOut.Phone4Answer1Sec ? 1 : 0) << 11);
					writer.Write(BitUtils.HostToNetworkOrder(value));
					writer.WriteAsciizString(pgmOut.Phone1, 16, ep);
					writer.WriteAsciizString(pgmOut.Phone2, 16, ep);
					writer.WriteAsciizString(pgmOut.Phone3, 16, ep);
					writer.WriteAsciizString(pgmOut.Phone4, 16, ep);
				}
				values = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.WriteMultipleRegisters(unitAddress, address, values);
		}

		/// <summary>
		/// The id is cloned before reversing, so the caller's Key.Id stays unchanged. It must be 8
		/// bytes to keep the 5-register layout, and Functions is written as the low byte of a word.
		/// </summary>
		private static void WriteKeyToWriter(Key key, BinaryWriter writer)
		{
			byte[] id = ((byte[])key.Id.Clone());
			Array.Reverse(id);
			writer.Write(id);
			writer.Write(BitUtils.HostToNetworkOrder((ushort)(byte)key.Functions));
		}

		/// <summary>
		/// Register 2 holds 1 while programming mode is on and 0 otherwise.
		/// </summary>
		public void SetProgrammingMode(byte address, bool enabled)
		{
			_channel.WriteMultipleRegisters(address, 2, new ushort[] { (ushort)(enabled ? 1 : 0) });
		}

		/// <summary>
		/// Stores the current local time as whole seconds since the Unix epoch, measured from
		/// DateTime.Now, so the value is not UTC. Each unit address has its own slot at 748 +
		/// (address - 1)*4 (address 3 gives 756), and two registers of it are written.
		/// </summary>
		public void WriteConfigDateTime(byte address)
		{
			// 748 + (address - 1) * 4
			ushort[] values;
			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream))
				{
					writer.Write((uint)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds);
				}

				// BinaryWriter writes the uint low byte first; reversing the resulting words puts
				// the high word in the first register.
				values = BitUtils.BytesToUShortsWithoutOrder(stream.ToArray()).Reverse().ToArray();
			}
			_channel.WriteMultipleRegisters(address, (ushort)(748 + (address - 1) * 4), values);
		}

		/// <summary>
		/// Writes registers 3, 4-5, 10, 19-23, 26-29 and 602-607. Registers 27-29 take their values
		/// from device.Sensors, which ReadSensorConfigurations reads back.
		/// </summary>
		public void WriteGeneralInfo(DeviceMITANO432TM device)
		{
			ushort[] values;

			// Перед записью прочих параметров нужно обязательно записать новый адрес!
			// Иначе остальные параметры могут быть записаны по указанному ранее адресу!
			if (device.NewAddress != device.DeviceInfo.Address)
			{
				values = new ushort[] { device.NewAddress };
				// The new address is written to register 3 using the old unit address;
				// DeviceInfo.Address is then updated so every later write goes to the new address.
				_channel.WriteMultipleRegisters(device.DeviceInfo.Address, 3, values);
				device.DeviceInfo.Address = device.NewAddress;
				WriteConfigDateTime(device.DeviceInfo.Address);
			}

			// 4-5
			values = new ushort[]
			{
				(ushort)(device.GeneralInfo.Id >> 16),
				(ushort)(device.GeneralInfo.Id & 0xffff),
			};
			// The Id is split with the high word in register 4 and the low word in register 5.
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, 4, values);

			// 10
			values = new ushort[] { device.GeneralInfo.Number };
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, 10, values);

			// 19-23
			ushort controlOptions = (ushort)(
				(device.GeneralInfo.IsSupplyVoltageControled ? 1 : 0)
				| (device.GeneralInfo.IsSupplyPresenceControled ? 0x2 : 0x0)
				| (device.GeneralInfo.IsCaseOpeningControled ? 0x4 : 0x0)
				| (device.GeneralInfo.IsSoundAlertWhenArmDisarm ? 0x8 : 0x0)
				| (device.GeneralInfo.IsSoundAlertWhenLowBattery ? 0x10 : 0x0)
				| (device.GeneralInfo.IsSoundAlertAlarm220V ? 0x20 : 0x0)
				| (device.GeneralInfo.IsSoundAlertTamper ? 0x40 : 0x0)
				| (device.GeneralInfo.IsSoundAlertWhenNoConnection ? 0x80 : 0x0)
				| (device.GeneralInfo.NotArmedIfAlarm220V ? 0x100 : 0x0)
			);
			// DischargeVoltage is sent in tenths and rounded: 12.34 becomes 123. The two second
			// counts and the ping timer are sent unchanged.
			values = new ushort[]
			{
				controlOptions,
				device.GeneralInfo.SupplyControlTimeSeconds,
				(ushort)Math.Round(device.GeneralInfo.DischargeVoltage * 10),
				device.GeneralInfo.DischargeTimeSeconds,
				device.GeneralInfo.GprsPingTimerSeconds,
			};
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, 19, values);

			// 26-29
			ushort jammOptions = device.GeneralInfo.JammDetectSensivity;
			// Flags go in bits 8-11 over the sensitivity in the low byte; a sensitivity above 0xFF
			// would overlap the flag bits.
			if (device.GeneralInfo.IsJammDetectEnabled)
				jammOptions |= 0x0100;
			if (device.GeneralInfo.IsJammDetectSilent)
				jammOptions |= 0x0200;
			if (device.GeneralInfo.IsJammDetectSirenaOn)
				jammOptions |= 0x0400;
			if (device.GeneralInfo.IsJammDetectLampa1On)
				jammOptions |= 0x0800;
			values = new ushort[]
			{
				jammOptions,
				device.Sensors.SensorConfigurationAlarmCount,
				device.Sensors.SensorConfigurationBlockTime,
				device.Sensors.SensorConfigurationUnblockTime,
			};
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, 26, values);

			// 602-607
			values = new ushort[]
			{
				device.GeneralInfo.IsSupplyPresenceSectionNum,
				device.GeneralInfo.IsSupplyPresenceZoneNum,
				device.GeneralInfo.IsSupplyVoltageSectionNum,
				device.GeneralInfo.IsSupplyVoltageZoneNum,
				device.GeneralInfo.IsCaseOpeningSectionNum,
				device.GeneralInfo.IsCaseOpeningZoneNum,
			};
			// Section and zone numbers go to registers 602-607 in the order ReadGeneralInfo reads
			// them.
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, 602, values);
		}

		#endregion

		#region Работа с файлом

		public void SaveToFile(DeviceMITANO432TM device, string fileName)
		{
			// StreamWriter creates the file or overwrites an existing one, and the whole device
			// object is serialized as XML.
			using (StreamWriter sw = new StreamWriter(fileName))
			{
				XmlSerializer s = new XmlSerializer(typeof(DeviceMITANO432TM));
				s.Serialize(sw, device);
			}
		}

		public DeviceMITANO432TM LoadFromFile(string fileName)
		{
			// The file is opened twice: the XmlReader only checks the root element and the
			// StreamReader supplies the data to deserialize.
			using (StreamReader sr = new StreamReader(fileName))
			using (var xr = System.Xml.XmlReader.Create(fileName))
			{
				XmlSerializer s = new XmlSerializer(typeof(DeviceMITANO432TM));
				// If the root element does not match the default, a serializer expecting the root
				// element DeviceMITANO432TMBefore126 is used instead; if that root does not match
				// either, Deserialize throws InvalidOperationException.
				if (!s.CanDeserialize(xr))
				{
					s = new XmlSerializer(typeof(DeviceMITANO432TM), null, new Type[] { }, new XmlRootAttribute("DeviceMITANO432TMBefore126"), "");
				}
				return (DeviceMITANO432TM)s.Deserialize(sr);
			}
		}

		#endregion

		#endregion
	}
}
