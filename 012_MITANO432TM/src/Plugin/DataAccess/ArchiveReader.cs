using System;
using System.IO;
using System.Collections.Generic;

using Telmevio.Mitano.Configuration;

namespace Telmevio.Mitano432Tm.Configuration.DataAccess
{
	using Domain;
	using Telmevio.Mitano852U4.Configuration.DataAccess;

	public static class ArchiveReader
	{
		public static ArchiveItem Read(byte[] bytes, int index)
		{
			using (var reader = new BinaryReader(new MemoryStream(bytes)))
			{
				var errors = new List<string>();

				reader.ReadUInt16();

				var registered = DateTime.MinValue;
				try
				{
					var item = reader.ReadDateTime(DateTimeKind.Local);
					if (item == null)
					{
						SetError(errors, "Время регистрации события отсутствует.");
					}
					else
					{
						registered = item.Value;
					}
				}
				catch (FormatException ex)
				{
					SetError(errors, ex.Message);
				}

				DateTime? transferred = null;
				try
				{
					transferred = reader.ReadDateTime(DateTimeKind.Local);
				}
				catch (FormatException ex)
				{
					SetError(errors, ex.Message);
				}

				var controllerAddress = reader.ReadByte();
				var objectIndex = BitUtils.NetworkToHostOrder(reader.ReadUInt16());
				var protocol = reader.ReadByte();
				var attribute = reader.ReadByte();
				var code = BitUtils.NetworkToHostOrder(reader.ReadUInt16());

				EventTable.Item eventTableItem;
				if (!EventTable.FindItem(code, attribute, out eventTableItem))
				{
					SetError(errors, "Код/атрибут {0}/{1} не найдены в таблице.", code, attribute);
				}

				var razdel = reader.ReadByte();
				var zoneOrUser = reader.ReadByte();
				var chanel = reader.ReadByte();
				var gsmSignalStrength = reader.ReadByte();
				if (gsmSignalStrength > 31 && gsmSignalStrength != 99)
				{
					SetError(errors, "Недопустимое значение уровня сети {0}.", gsmSignalStrength);
				}

				var gsmBitErrorRate = reader.ReadByte();
				if (gsmBitErrorRate > 7 && gsmBitErrorRate != 99)
				{
					SetError(errors, "Недопустимое значение уровня ошибок {0}.", gsmBitErrorRate);
				}

				var supplyStatus = reader.ReadByte();
				var supplyVoltage = reader.ReadByte() / 10.0f;

				var archiveItem = new ArchiveItem(
					index,
					registered,
					transferred,
					controllerAddress,
					objectIndex,
					protocol,
					attribute,
					code,
					razdel,
					zoneOrUser,
					chanel,
					gsmSignalStrength,
					gsmBitErrorRate,
					supplyStatus,
					supplyVoltage,
					errors);

				return !IsEmpty(archiveItem) ? archiveItem : null;
			}
		}

		private static void SetError(ICollection<string> errors, string format, params object[] args)
		{
			var error = string.Format(format, args);
			errors.Add(error);
		}

		private static bool IsEmpty(ArchiveItem archiveItem)
		{
			int valueNotSet = 0;

			if (archiveItem.Registered == DateTime.MinValue)
			{
				valueNotSet++;
			}

			if (archiveItem.Transferred == null)
			{
				valueNotSet++;
			}

			if (archiveItem.ControllerAddress == 255)
			{
				valueNotSet++;
			}

			if (archiveItem.ObjectIndex == 65535)
			{
				valueNotSet++;
			}

			if (archiveItem.Protocol == 255)
			{
				valueNotSet++;
			}

			if (archiveItem.Attribute == 255)
			{
				valueNotSet++;
			}

			if (archiveItem.Code == 65535)
			{
				valueNotSet++;
			}

			if (archiveItem.Razdel == 255)
			{
				valueNotSet++;
			}

			if (archiveItem.ZoneOrUser == 255)
			{
				valueNotSet++;
			}

			if (archiveItem.Chanel == 255)
			{
				valueNotSet++;
			}

			if (archiveItem.GsmSignalStrength == 255)
			{
				valueNotSet++;
			}

			if (archiveItem.GsmBitErrorRate == 255)
			{
				valueNotSet++;
			}

			if (archiveItem.SupplyStatus == 255)
			{
				valueNotSet++;
			}

			if (Math.Abs(archiveItem.SupplyVoltage - 255f) < 1e-06)
			{
				valueNotSet++;
			}

			return valueNotSet >= 11;
		}
	}
}
