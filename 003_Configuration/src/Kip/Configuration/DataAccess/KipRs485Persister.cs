/*
 * Reads and writes a device's settings, live state and archive over a Modbus channel, and converts
 * register blocks to GeneralInfo, CurrentState and ArchiveItem objects and back. A read gathers
 * several register blocks into one buffer. A BinaryReader then walks that buffer field by field,
 * in the same order the blocks were read, so block sizes and parse order must change together. The
 * software version in the DeviceInfo given at construction decides which blocks and fields exist.
 * Module commands all go through one four-register block. A whole DeviceKip can also be saved to
 * or loaded from an XML file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Telmevio.Mitano.Configuration;
using Telmevio.Mitano.Configuration.Domain;
using Telmevio.Mitano.Configuration.Service;
using Telmevio.Kip.Configuration.Domain;

namespace Telmevio.Kip.Configuration.DataAccess
{
	public class KipRs485Persister : IKipRs485Persister
	{
		/// <summary>
		/// Shared by every read and write. The constructor rejects null here, so no method needs
		/// its own null check.
		/// </summary>
		private readonly IModbusChannel _channel;

		/// <summary>
		/// Held for its SoftwareVersion, which gates the 1.17, 1.18, 1.19, 1.23 and 1.26 register
		/// layouts used in the read and write paths.
		/// </summary>
		private readonly DeviceInfo _deviceInfo;

		/// <summary>
		/// Holding register that both WriteCommandToSendMeasurements and WriteControlRegister write
		/// to.
		/// </summary>
		private readonly ushort _commandRegister = 6;

		/// <summary>
		/// Start of the module command block. Every module command writes four registers from here:
		/// module type, module register, value, and a trailing 1.
		/// </summary>
		private readonly ushort _commandOnModuleTypeModule = 250;

		private readonly ushort _commandOnModuleReg = 251;

		private readonly ushort _commandOnModuleValue = 252;

		private readonly ushort _commandOnModuleSend = 253;

		public IModbusChannel Channel => _channel;

		public KipRs485Persister(IModbusChannel channel, DeviceInfo deviceInfo)
		{
			_channel = channel ?? throw new ArgumentNullException("channel");
			_deviceInfo = deviceInfo;
		}

		/// <summary>
		/// Calls the action once per bit, from bit 0 (least significant) up to bit 7. For example,
		/// 0x05 gives true for indexes 0 and 2 and false for the rest.
		/// </summary>
		private static void ForEachBit(byte bits, Action<int, bool> action)
		{
			int mask = 1;
			for (int i = 0; i < 8; i++)
			{
				action(i, (bits & mask) > 0);
				mask <<= 1;
			}
		}

		/// <summary>
		/// Inverse of ForEachBit: bit i of the result is set when getBit(i) is true. Example: true
		/// only for 0 and 2 gives 0x05.
		/// </summary>
		private static byte GetBits(Func<int, bool> getBit)
		{
			byte b = 0;
			for (int i = 0; i < 8; i++)
			{
				b |= (byte)((getBit(i) ? 1 : 0) << i);
			}
			return b;
		}

		/// <summary>
		/// Reads exactly count bytes in order and hands each to func with its index. Running out of
		/// bytes throws EndOfStreamException from BinaryReader.
		/// </summary>
		private static void ReadBytes(BinaryReader reader, int count, Action<int, byte> func)
		{
			for (int i = 0; i < count; i++)
			{
				func(i, reader.ReadByte());
			}
		}

		private static void WriteBytes(BinaryWriter writer, int count, Func<int, byte> getByteFunc)
		{
			for (int i = 0; i < count; i++)
			{
				writer.Write(getByteFunc(i));
			}
		}

		/// <summary>
		/// Builds GeneralInfo from seven register blocks joined into one byte array, then reads the
		/// serial number and the current state with separate requests. The block sizes match the
		/// fields parsed below: 2 registers for Id, 4 for the two GPS values, 3 for the intervals,
		/// 4 for door, alarm and service fields, 2 for the potential limits, 52 for the 100-byte
		/// tube name plus a 4-byte float, and 1 or 13 from register 254.
		/// </summary>
		public GeneralInfo ReadGeneralInfo(byte address, out CurrentState state)
		{
			// The 13 registers read from 1.19 on are DeviceType, SendRetryCount,
			// PolarizationMetalSize, an 8-register document serial, one register holding the day
			// and month bytes, and one for the year. Earlier versions read DeviceType only.
			byte[] bytes = BitUtils.UShortsToBytes(_channel.Read(address, 2, 2)).Concat(BitUtils.UShortsToBytes(_channel.Read(address, 7, 4))).Concat(BitUtils.UShortsToBytes(_channel.Read(address, 19, 3)))
				.Concat(BitUtils.UShortsToBytes(_channel.Read(address, 47, 4)))
				.Concat(BitUtils.UShortsToBytes(_channel.Read(address, 91, 2)))
				.Concat(BitUtils.UShortsToBytes(_channel.Read(address, 104, 52)))
				.Concat(BitUtils.UShortsToBytes(_channel.Read(address, 254, (ushort)((_deviceInfo.SoftwareVersion >= new Version(1, 19, 0, 0)) ? 13 : 1))))
				.ToArray();
			GeneralInfo info = new GeneralInfo();
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII))
				{
					info.Id = BitUtils.NetworkToHostOrder(reader.ReadUInt32());
					info.GpsLatHi = reader.ReadByte();
					// Each GPS value is one high byte followed by three low bytes.
					// WriteGeneralInfo writes the same split.
					info.GpsLatLow = BitUtils.BytesToUint(reader.ReadBytes(3));
					info.GpsLongHi = reader.ReadByte();
					info.GpsLongLow = BitUtils.BytesToUint(reader.ReadBytes(3));
					info.HighDataCollectingBatteryLvl = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					info.DataCollectingInterval = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					info.PolLineMeasureInterval = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					info.DoorControlEnable = BitUtils.NetworkToHostOrder(reader.ReadUInt16()) > 0;
					info.DoorControllerType = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					// Copying the current type into the editable field means an unedited value is
					// written back unchanged by WriteGeneralInfo.
					info.DoorControllerTypeNew = info.DoorControllerType;
					info.AlarmsEnableMask = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					info.ServiceModeEnable = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					info.HighPotentialAlarmValue = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					info.LowPotentialAlarmValue = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					info.TubeName = BinaryExtensions.ReadAsciiString(reader, 100, Encoding.UTF8);
					// The float is read in the reader's own byte order with no swap. This matches
					// how WriteGeneralInfo writes it.
					info.TubeKilometer = reader.ReadSingle();
					info.DeviceType = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
					if (_deviceInfo.SoftwareVersion >= new Version(1, 19, 0, 0))
					{
						info.SendRetryCount = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
						info.PolarizationMetalSize = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
						info.DocumentSerialNumber = BinaryExtensions.ReadAsciiString(reader, 16, Encoding.UTF8);
						// A stored date that DateTime rejects, such as day 0 or month 13, falls
						// back to the current time instead of failing the whole read.
						try
						{
							int day = reader.ReadByte();
							int month = reader.ReadByte();
							info.DocumentBuildDate = new DateTime(BitUtils.NetworkToHostOrder(reader.ReadUInt16()), month, day);
						}
						catch (Exception)
						{
							info.DocumentBuildDate = DateTime.Now;
						}
					}
				}
			}
			// The serial number comes from input registers 29 to 35, which are separate from the
			// holding-register blocks above.
			info.SerialNumber = _channel.ReadInputRegisters(address, 29, 7);
			// When every serial register is 0 or 255, the serial is treated as not set.
			// UpdateSerialNumber then writes one and refreshes info.SerialNumber.
			if (info.SerialNumber.All((ushort x) => x == 255 || x == 0))
			{
				UpdateSerialNumber(address, info);
			}
			// Costs another set of requests. Callers get settings and state together from one
			// call.
			state = ReadCurrentState(address);
			return info;
		}

		/// <summary>
		/// Sends a request in the channel's other protocol: four fixed header bytes, the start
		/// record number as four bytes, and the record count as one byte. The reply is then cut
		/// into 28-byte records after its four-byte header.
		/// </summary>
		public IEnumerable<ArchiveItem> ReadArchive(byte address, uint startRecord, uint recordsCount, uint recordIndex)
		{
			List<ArchiveItem> items = new List<ArchiveItem>();
			List<byte> request = new List<byte>(new byte[4] { 40, 0, 8, 32 });
			request.AddRange(BitConverter.GetBytes(BitUtils.NetworkToHostOrder(startRecord)));
			// The cast keeps only the low 8 bits of recordsCount.
			request.Add((byte)recordsCount);
			// The third argument, 1000, is passed to the channel as is. Its unit is set by
			// IModbusChannel.
			byte[] reply = _channel.WriteReadOtherProtocol(address, request.ToArray(), 1000).Skip(4).ToArray();
			for (int i = 0; i < recordsCount; i++)
			{
				// Record i starts at byte i*28. recordIndex and startRecord advance for every
				// slot, even when ArchiveReader returns null, so numbering stays tied to position
				// in the reply.
				ArchiveItem archiveItem = ArchiveReader.Read(reply.ToArray(), i * 28, 28, recordIndex++, startRecord++);
				if (archiveItem != null)
				{
					items.Add(archiveItem);
				}
			}
			return items;
		}

		/// <summary>
		/// Input registers 16 and 17 form one 32-bit value. ReadArchiveLastWrited uses registers 18
		/// and 19 the same way.
		/// </summary>
		public uint ReadArchiveRecordsCount(byte address)
		{
			return BitUtils.NetworkToHostOrder(BitConverter.ToUInt32(BitUtils.UShortsToBytes(_channel.ReadInputRegisters(address, 16, 2)), 0));
		}

		public uint ReadArchiveLastWrited(byte address)
		{
			return BitUtils.NetworkToHostOrder(BitConverter.ToUInt32(BitUtils.UShortsToBytes(_channel.ReadInputRegisters(address, 18, 2)), 0));
		}

		/// <summary>
		/// Parses the buffer built by ReadCurrentState. Every read here must line up with a
		/// register fetched there, and each version check must match the one that decided whether
		/// that block was fetched.
		/// </summary>
		private CurrentState ReadCurrentStateFromReader(BinaryReader r)
		{
			CurrentState currentState = new CurrentState();
			// The value is reinterpreted as signed. -32768 (0x8000) means no reading and becomes
			// null.
			short? rssi = (short)BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.LoraParentRssi = (rssi != -32768) ? rssi : null;
			rssi = (short)BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.LoraSelfRssi = (rssi != -32768) ? rssi : null;
			currentState.DeviceStatus = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			ushort nodesCount = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			for (int i = 0; i < nodesCount; i++)
			{
				// Node fields are read without byte swapping, unlike most fields in this method.
				// They arrive as 14 bytes per node, or 18 bytes when the 1.23 float follows,
				// matching the 7 or 9 registers fetched per node.
				uint id = r.ReadUInt32();
				uint parent = r.ReadUInt32();
				byte nodeType = r.ReadByte();
				byte hop = r.ReadByte();
				short nodeRssi = r.ReadInt16();
				byte rssiValue = r.ReadByte();
				bool isPortal = r.ReadBoolean();
				currentState.VisibleNodes.Add(new LoraNode(id, parent, (LoraNode.NodeTypes)nodeType, hop, nodeRssi, rssiValue, isPortal, (_deviceInfo.SoftwareVersion >= new Version(1, 23, 0, 0)) ? r.ReadSingle() : 0f));
			}
			currentState.LoraLbtRssi = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.LoraLastRssi = BitUtils.NetworkToHostOrder(r.ReadInt16());
			// The 32-bit value is taken as Unix seconds, then 29 years are added. Before 1.19 the
			// field is not present, nothing is read and the time stays null.
			currentState.LoraLastSendedMessageTime = ((!(_deviceInfo.SoftwareVersion >= new Version(1, 19, 0, 0))) ? null : new DateTime?(DateTimeOffset.FromUnixTimeSeconds(BitUtils.NetworkToHostOrder(r.ReadUInt32())).AddYears(29).DateTime));
			DateTime? loraLastSendedMessageTime = currentState.LoraLastSendedMessageTime;
			// A raw value of 0 becomes 1970 plus 29 years, which is 1999. That year is therefore
			// treated as no message sent.
			if (loraLastSendedMessageTime.HasValue && loraLastSendedMessageTime.GetValueOrDefault().Year == 1999)
			{
				currentState.LoraLastSendedMessageTime = null;
			}
			currentState.BatteryLvl = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.BatteryVoltage = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.Temperature = BitUtils.NetworkToHostOrder(r.ReadInt16());
			ushort fraction = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			// The fraction register is scaled by its own size. For example, 5 becomes 0.5, 25
			// becomes 0.25 and 250 becomes 0.25, so 21 with fraction 5 gives 21.5.
			currentState.Temperature += fraction / ((fraction <= 10) ? 10.0 : ((fraction <= 100) ? 100.0 : 1000.0));
			// This register sits between the temperature and the door state. It is consumed only
			// to keep the reader aligned.
			r.ReadUInt16();
			currentState.IsDoorOpened = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.ServiceModeEnable = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.IsBatteryCharging = BitUtils.NetworkToHostOrder(r.ReadUInt16()) > 0;
			ushort hour = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			ushort minute = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			ushort second = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			ushort day = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			ushort month = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			ushort year = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			// Parts that DateTime rejects, for example month 0 from a zeroed clock, give
			// DateTime.MinValue instead of an exception.
			try
			{
				currentState.CurrentDateTime = new DateTime(year, month, day, hour, minute, second);
			}
			catch (Exception)
			{
				currentState.CurrentDateTime = DateTime.MinValue;
			}
			// From 1.17, each of the three module slots adds a type register and a failed flag.
			// These are the six extra registers in the 20-register block at 50 (14 before 1.17).
			if (_deviceInfo.SoftwareVersion >= new Version(1, 17, 0, 0))
			{
				currentState.Module1Type = (ModuleType)BitUtils.NetworkToHostOrder(r.ReadUInt16());
				currentState.Module1TypeFailed = BitUtils.NetworkToHostOrder(r.ReadUInt16()) > 0;
				currentState.Module2Type = (ModuleType)BitUtils.NetworkToHostOrder(r.ReadUInt16());
				currentState.Module2TypeFailed = BitUtils.NetworkToHostOrder(r.ReadUInt16()) > 0;
				currentState.Module3Type = (ModuleType)BitUtils.NetworkToHostOrder(r.ReadUInt16());
				currentState.Module3TypeFailed = BitUtils.NetworkToHostOrder(r.ReadUInt16()) > 0;
			}
			if (_deviceInfo.SoftwareVersion >= new Version(1, 26, 0, 0))
			{
				// Each point is three signed registers read without swapping. Current is divided
				// by 1000. The two potentials are divided by -1000, so a raw 850 gives -0.85.
				ushort pointsCount = BitUtils.NetworkToHostOrder(r.ReadUInt16());
				for (int k = 0; k < pointsCount; k++)
				{
					short current = r.ReadInt16();
					short polPotential = r.ReadInt16();
					short sumPotential = r.ReadInt16();
					currentState.PolLineMeasurements.Add(new PolLineMeasurePoint(current / 1000.0, polPotential / -1000.0, sumPotential / -1000.0));
				}
			}
			currentState.MippHwVersion = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MippSwVersion = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MippInternalAvcc = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MippTemperature = BitUtils.NetworkToHostOrder(r.ReadInt16());
			if (_deviceInfo.SoftwareVersion >= new Version(1, 17, 0, 0))
			{
				// Same Unix-seconds-plus-29-years conversion as the LoRa message time, but with no
				// 1999 check, so a zero gives a 1999 date here.
				currentState.MippLastMeasureTime = DateTimeOffset.FromUnixTimeSeconds(BitUtils.NetworkToHostOrder(r.ReadUInt32())).AddYears(29).DateTime;
				currentState.MippState = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			}
			currentState.MippSummPotential1 = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.MippSummPotential2 = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.MippPolPotential1 = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.MippPolPotential2 = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.MippCurrentAc2Ma = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.MippCurrentAc5Ma = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.MippCurrentDc2Ma = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.MippCurrentDc5Ma = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.MippVirtualGnd1 = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MippVirtualGnd2 = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MippVirtualGnd3 = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MippVirtualGnd4 = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MippVirtualGnd5 = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MippCalibrSummPotential1 = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.MippCalibrSummPotential2 = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.MippCalibrCurrentDc2ma = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.MippCalibrCurrentDc5ma = BitUtils.NetworkToHostOrder(r.ReadInt16());
			// These nine fields are the difference between the 33-register and 24-register reads
			// at 200. Before 1.17, without time and state, the block is 21 registers.
			if (_deviceInfo.SoftwareVersion >= new Version(1, 18, 0, 0))
			{
				currentState.MippExtraPol1 = BitUtils.NetworkToHostOrder(r.ReadInt16());
				currentState.MippExtraPol2 = BitUtils.NetworkToHostOrder(r.ReadInt16());
				currentState.Mipp1PP400 = BitUtils.NetworkToHostOrder(r.ReadInt16());
				currentState.Mipp1PP800 = BitUtils.NetworkToHostOrder(r.ReadInt16());
				currentState.Mipp1PP1600 = BitUtils.NetworkToHostOrder(r.ReadInt16());
				currentState.Mipp2PP400 = BitUtils.NetworkToHostOrder(r.ReadInt16());
				currentState.Mipp2PP800 = BitUtils.NetworkToHostOrder(r.ReadInt16());
				currentState.Mipp2PP1600 = BitUtils.NetworkToHostOrder(r.ReadInt16());
				currentState.MippPotentialKeyDelay = BitUtils.NetworkToHostOrder(r.ReadInt16());
			}
			// The block at 300 starts here: 4 base fields, then time and state from 1.17, then
			// three channels. That is 10 registers, or 7 before 1.17.
			currentState.MiskHwVersion = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MiskSwVersion = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MiskInternalAvcc = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MiskTemperature = BitUtils.NetworkToHostOrder(r.ReadInt16());
			if (_deviceInfo.SoftwareVersion >= new Version(1, 17, 0, 0))
			{
				currentState.MiskLastMeasureTime = DateTimeOffset.FromUnixTimeSeconds(BitUtils.NetworkToHostOrder(r.ReadUInt32())).AddYears(29).DateTime;
				currentState.MiskState = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			}
			currentState.MiskChannel1 = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MiskChannel2 = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MiskChannel3 = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			// The block at 400 has the same shape: 4 base fields, optional time and state, then 4
			// trailing fields. That is 11 registers, or 8 before 1.17.
			currentState.MsteHwVersion = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MsteSwVersion = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MsteInternalAvcc = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MsteTemperature = BitUtils.NetworkToHostOrder(r.ReadInt16());
			if (_deviceInfo.SoftwareVersion >= new Version(1, 17, 0, 0))
			{
				currentState.MsteLastMeasureTime = DateTimeOffset.FromUnixTimeSeconds(BitUtils.NetworkToHostOrder(r.ReadUInt32())).AddYears(29).DateTime;
				currentState.MsteState = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			}
			currentState.MsteAmperage = BitUtils.NetworkToHostOrder(r.ReadInt16());
			currentState.MsteRelayState = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MsteCorrectCoefGnd = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			currentState.MsteCorrectCoefCurrentMeas = BitUtils.NetworkToHostOrder(r.ReadUInt16());
			return currentState;
		}

		/// <summary>
		/// Collects input registers into one list in parse order, then hands the bytes to
		/// ReadCurrentStateFromReader. The node and measurement-point counts are read from the
		/// device first, and they decide how many extra requests follow.
		/// </summary>
		public CurrentState ReadCurrentState(byte address)
		{
			List<ushort> list = _channel.ReadInputRegisters(address, 0, 4).ToList();
			// Register 3 holds the visible node count. The node blocks follow from register 4, one
			// request per node.
			ushort nodesCount = list.Last();
			for (int i = 0; i < nodesCount; i++)
			{
				if (_deviceInfo.SoftwareVersion >= new Version(1, 23, 0, 0))
				{
					list.AddRange(_channel.ReadInputRegisters(address, (ushort)(4 + i * 9), 9));
				}
				else
				{
					list.AddRange(_channel.ReadInputRegisters(address, (ushort)(4 + i * 7), 7));
				}
			}
			// Two RSSI registers, plus the two-register last-message time from 1.19 on.
			list.AddRange(_channel.ReadInputRegisters(address, 25, (ushort)((_deviceInfo.SoftwareVersion >= new Version(1, 19, 0, 0)) ? 4 : 2)));
			if (_deviceInfo.SoftwareVersion >= new Version(1, 17, 0, 0))
			{
				list.AddRange(_channel.ReadInputRegisters(address, 50, 20));
				if (_deviceInfo.SoftwareVersion >= new Version(1, 26, 0, 0))
				{
					// The point count is added to the list as well, because the parser reads it
					// back before the points.
					ushort pointsCount = _channel.ReadInputRegisters(address, 101, 1).First();
					list.Add(pointsCount);
					for (int j = 0; j < pointsCount; j++)
					{
						list.AddRange(_channel.ReadInputRegisters(address, (ushort)(102 + j * 3), 3));
					}
				}
				if (_deviceInfo.SoftwareVersion >= new Version(1, 18, 0, 0))
				{
					list.AddRange(_channel.ReadInputRegisters(address, 200, 33));
				}
				else
				{
					list.AddRange(_channel.ReadInputRegisters(address, 200, 24));
				}
				list.AddRange(_channel.ReadInputRegisters(address, 300, 10));
				list.AddRange(_channel.ReadInputRegisters(address, 400, 11));
			}
			else
			{
				list.AddRange(_channel.ReadInputRegisters(address, 50, 14));
				list.AddRange(_channel.ReadInputRegisters(address, 200, 21));
				list.AddRange(_channel.ReadInputRegisters(address, 300, 7));
				list.AddRange(_channel.ReadInputRegisters(address, 400, 8));
			}
			// Registers become bytes and are read by BinaryReader. Any shortfall between the
			// fetched size and the fields parsed ends in EndOfStreamException.
			using (MemoryStream stream = new MemoryStream(BitUtils.UShortsToBytes(list.ToArray())))
			{
				using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII))
				{
					return ReadCurrentStateFromReader(reader);
				}
			}
		}

		public void WriteCommandToSendMeasurements(byte address)
		{
			// Writes the value 3 to the command register. WriteControlRegister writes to the same
			// register with a caller-chosen value.
			_channel.WriteSingleRegister(address, _commandRegister, 3);
		}

		/// <summary>
		/// Writes the local clock to six registers from 84, in the order hour, minute, second, day,
		/// month, year. This is the order in which ReadCurrentStateFromReader parses the device
		/// clock.
		/// </summary>
		public void WriteCurrentDateTime(DeviceKip device)
		{
			ushort[] register;
			DateTime now = DateTime.Now;
			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII))
				{
					writer.Write(BitUtils.HostToNetworkOrder((ushort)now.Hour));
					writer.Write(BitUtils.HostToNetworkOrder((ushort)now.Minute));
					writer.Write(BitUtils.HostToNetworkOrder((ushort)now.Second));
					writer.Write(BitUtils.HostToNetworkOrder((ushort)now.Day));
					writer.Write(BitUtils.HostToNetworkOrder((ushort)now.Month));
					writer.Write(BitUtils.HostToNetworkOrder((ushort)now.Year));
				}
				register = BitUtils.BytesToUShorts(stream.ToArray());
			}
			// The target address comes from the DeviceKip, not from the DeviceInfo passed to the
			// constructor.
			_channel.Write(device.DeviceInfo.Address, 84, register);
		}

		/// <summary>
		/// Writes 14 registers at 1000: seven fixed values, then the current day, month, two-digit
		/// year, hour, minute, second and millisecond. It then reads input registers 29 to 35 back
		/// into general, so the caller sees whatever serial the device now reports.
		/// </summary>
		public void UpdateSerialNumber(byte address, GeneralInfo general)
		{
			ushort[] register = new ushort[14]
			{
				2, 7, 0, 1, 6, 0, 8, 0, 0, 0,
				0, 0, 0, 0
			};
			register[7] = (ushort)DateTime.Now.Day;
			register[8] = (ushort)DateTime.Now.Month;
			// The year is stored minus 2000, so a year in the 2000s becomes its last two digits.
			register[9] = (ushort)(DateTime.Now.Year - 2000);
			register[10] = (ushort)DateTime.Now.Hour;
			register[11] = (ushort)DateTime.Now.Minute;
			register[12] = (ushort)DateTime.Now.Second;
			register[13] = (ushort)DateTime.Now.Millisecond;
			_channel.WriteMultipleRegisters(address, 1000, register);
			general.SerialNumber = _channel.ReadInputRegisters(address, 29, 7);
		}

		public void WriteControlRegister(DeviceKip device)
		{
			_channel.Write(device.DeviceInfo.Address, _commandRegister, new ushort[1] { device.GeneralInfo.ControlRegister });
		}

		public void WriteServiceModeRegisters(DeviceKip device)
		{
			// Only the service-mode flag is written, as a single register at 50.
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, 50, new ushort[1] { device.GeneralInfo.ServiceModeEnable });
		}

		public void WriteMsteSendCalibrateGndCommand(DeviceKip device)
		{
			// Each Mste and Mipp command fills the four-register block at 250 as module type,
			// module register, value, 1. In the two- and three-step commands below, a value is
			// written to a module register first and a command code to module register 6 last,
			// with a 50 ms pause between writes.
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mste, 6, 12, 1 });
		}

		public void WriteMsteSendCalibrateCurrentCommand(DeviceKip device, ushort calibrate)
		{
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mste, 44, calibrate, 1 });
			// The pause separates the value write from the command that uses it. Removing it
			// changes the timing the device sees between the two writes.
			Thread.Sleep(50);
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mste, 6, 16, 1 });
		}

		public void WriteMsteChangeRelayOnCommand(DeviceKip device)
		{
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mste, 6, 10, 1 });
		}

		public void WriteMsteChangeRelayOffCommand(DeviceKip device)
		{
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mste, 6, 11, 1 });
		}

		public void WriteMsteSaveConfigCommand(DeviceKip device)
		{
			// The Mste and Mipp save commands use the same module register and value and differ
			// only in module type.
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mste, 61, 170, 1 });
		}

		public void WriteMsteSetCurrentValueCommand(DeviceKip device, ushort value)
		{
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mste, 40, value, 1 });
			Thread.Sleep(50);
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mste, 6, 13, 1 });
		}

		public void WriteMippReadVirtualGndCommand(DeviceKip device)
		{
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mipp, 6, 6, 1 });
		}

		public void WriteMippCalibrateChannelCommand(DeviceKip device, ushort channelNum, short calibrateVal)
		{
			// Three steps: select the channel in module register 9, put the signed calibration
			// value in 44 (cast bit for bit to ushort), then issue code 2 through register 6.
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mipp, 9, channelNum, 1 });
			Thread.Sleep(50);
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mipp, 44, (ushort)calibrateVal, 1 });
			Thread.Sleep(50);
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mipp, 6, 2, 1 });
		}

		public void WriteMippKeyPotentialDelay(DeviceKip device, ushort value)
		{
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mipp, 10, value, 1 });
		}

		public void WriteMippSaveConfigCommand(DeviceKip device)
		{
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, _commandOnModuleTypeModule, new ushort[4] { (ushort)ModuleType.Mipp, 61, 170, 1 });
		}

		/// <summary>
		/// Writes GeneralInfo back in the same register blocks that ReadGeneralInfo reads. The
		/// block at 254 also starts with DeviceType, SendRetryCount and PolarizationMetalSize for
		/// every version. The serial number and service mode are written elsewhere.
		/// </summary>
		public void WriteGeneralInfo(DeviceKip device)
		{
			ushort[] register;
			GeneralInfo generalInfo = device.GeneralInfo;
			// The address change is written first, to the old address. DeviceInfo.Address is then
			// updated, so every later write in this method goes to the new address.
			if (device.NewAddress != device.DeviceInfo.Address)
			{
				register = new ushort[1] { device.NewAddress };
				_channel.Write(device.DeviceInfo.Address, 4, register);
				device.DeviceInfo.Address = device.NewAddress;
			}
			// The Id bytes are reversed before being packed into two registers. ReadGeneralInfo
			// passes them through NetworkToHostOrder on the way back.
			_channel.Write(device.DeviceInfo.Address, 2, BitUtils.BytesToUShorts(BitConverter.GetBytes(device.GeneralInfo.Id).Reverse().ToArray()));
			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII))
				{
					writer.Write(generalInfo.GpsLatHi);
					// On a little-endian host this keeps the low three bytes, most significant
					// first. For example, 0x00123456 becomes 12 34 56, dropping the top byte.
					writer.Write(BitConverter.GetBytes(generalInfo.GpsLatLow).Reverse().Skip(1)
						.ToArray());
					writer.Write(generalInfo.GpsLongHi);
					writer.Write(BitConverter.GetBytes(generalInfo.GpsLongLow).Reverse().Skip(1)
						.ToArray());
				}
				register = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.WriteMultipleRegisters(device.DeviceInfo.Address, 7, register);
			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII))
				{
					writer.Write(BitUtils.HostToNetworkOrder(generalInfo.HighDataCollectingBatteryLvl));
					writer.Write(BitUtils.HostToNetworkOrder(generalInfo.DataCollectingInterval));
					writer.Write(BitUtils.HostToNetworkOrder(generalInfo.PolLineMeasureInterval));
				}
				register = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.Write(device.DeviceInfo.Address, 19, register);
			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII))
				{
					writer.Write(BitUtils.HostToNetworkOrder(generalInfo.DoorControlEnable ? ((ushort)1) : ((ushort)0)));
					writer.Write(BitUtils.HostToNetworkOrder(generalInfo.DoorControllerTypeNew));
					writer.Write(BitUtils.HostToNetworkOrder(generalInfo.AlarmsEnableMask));
				}
				register = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.Write(device.DeviceInfo.Address, 47, register);
			// After the write succeeds, the current type follows the new one, so the two fields
			// agree until the next edit.
			generalInfo.DoorControllerType = generalInfo.DoorControllerTypeNew;
			// The potential limits go out as plain ushorts with no byte swapping, unlike the
			// blocks built with BinaryWriter.
			register = new List<ushort> { generalInfo.HighPotentialAlarmValue, generalInfo.LowPotentialAlarmValue }.ToArray();
			_channel.Write(device.DeviceInfo.Address, 91, register);
			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII))
				{
					// The tube name takes 100 bytes and the float 4, giving the 52 registers that
					// ReadGeneralInfo reads from 104.
					BinaryExtensions.WriteAsciizString(writer, generalInfo.TubeName, 100, Encoding.UTF8);
					writer.Write(generalInfo.TubeKilometer);
				}
				register = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.Write(device.DeviceInfo.Address, 104, register);
			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII))
				{
					writer.Write(BitUtils.HostToNetworkOrder(generalInfo.DeviceType));
					writer.Write(BitUtils.HostToNetworkOrder(generalInfo.SendRetryCount));
					writer.Write(BitUtils.HostToNetworkOrder(generalInfo.PolarizationMetalSize));
					// The document serial and build date are added only from 1.19. This makes the
					// block 13 registers, matching the read size.
					if (_deviceInfo.SoftwareVersion >= new Version(1, 19, 0, 0))
					{
						BinaryExtensions.WriteAsciizString(writer, generalInfo.DocumentSerialNumber, 16, Encoding.UTF8);
						writer.Write((byte)generalInfo.DocumentBuildDate.Day);
						writer.Write((byte)generalInfo.DocumentBuildDate.Month);
						writer.Write(BitUtils.HostToNetworkOrder((ushort)generalInfo.DocumentBuildDate.Year));
					}
				}
				register = BitUtils.BytesToUShorts(stream.ToArray());
			}
			_channel.Write(device.DeviceInfo.Address, 254, register);
		}

		/// <summary>
		/// Serializes the whole DeviceKip as XML. StreamWriter creates the file or overwrites it.
		/// </summary>
		public void SaveToFile(DeviceKip device, string fileName)
		{
			using (StreamWriter stream = new StreamWriter(fileName))
			{
				new System.Xml.Serialization.XmlSerializer(typeof(DeviceKip)).Serialize(stream, device);
			}
		}

		/// <summary>
		/// Reverses SaveToFile. Malformed or foreign XML makes XmlSerializer throw
		/// InvalidOperationException, and no partial object is returned.
		/// </summary>
		public DeviceKip LoadFromFile(string fileName)
		{
			using (StreamReader stream = new StreamReader(fileName))
			{
				return (DeviceKip)new System.Xml.Serialization.XmlSerializer(typeof(DeviceKip)).Deserialize(stream);
			}
		}
	}
}
