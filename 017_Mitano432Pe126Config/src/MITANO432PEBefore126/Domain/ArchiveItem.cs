/*
 * Holds one decoded archive record as read-only values set once in the constructor, together with
 * the event groups the record belongs to. The constructor copies every field, takes a snapshot of
 * the error list, and then calls SetGroups. SetGroups classifies the record by looking up the
 * event table with Code and Attribute. Groups therefore always holds at least one group once
 * construction ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmevio.Mitano432Pe126.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano432Pe126.Configuration.Domain
{
	/// <summary>
	/// Класс описывающий отдельную запись архива.
	/// </summary>
	public class ArchiveItem
	{
		public const int ValuesCount = 15;

		public ArchiveItem(int index, DateTime registered, DateTime? transferred, byte controllerAddress, ushort objectIndex, byte protocol, byte attribute, ushort code, byte razdel, byte zoneOrUser,
			byte channel, byte gsmSignalStrength, byte gsmErrorRate, byte supplyStatus, float supplyVoltage, IEnumerable<string> errors)
		{
			Index = index;
			Registered = registered;
			Transferred = transferred;
			ControllerAddress = controllerAddress;
			ObjectIndex = objectIndex;
			Protocol = protocol;
			Attribute = attribute;
			Code = code;
			Razdel = razdel;
			ZoneOrUser = zoneOrUser;
			Chanel = channel;
			GsmSignalStrength = gsmSignalStrength;
			GsmBitErrorRate = gsmErrorRate;
			SupplyStatus = supplyStatus;
			SupplyVoltage = supplyVoltage;
			// ToArray takes a snapshot, so later changes to the caller's sequence do not show up
			// here. A null sequence throws ArgumentNullException from LINQ.
			Errors = errors.ToArray();
			// This call must come after Code and Attribute are assigned, because the lookup reads
			// both of them.
			SetGroups();
		}

		public int Index { get; private set; }

		public DateTime Registered { get; private set; }

		public DateTime? Transferred { get; private set; }

		public byte ControllerAddress { get; private set; }

		public ushort ObjectIndex { get; private set; }

		public byte Protocol { get; private set; }

		public byte Attribute { get; private set; }

		public ushort Code { get; private set; }

		public byte Razdel { get; private set; }

		public byte ZoneOrUser { get; private set; }

		public byte Chanel { get; private set; }

		public byte GsmSignalStrength { get; private set; }

		public byte GsmBitErrorRate { get; private set; }

		public byte SupplyStatus { get; private set; }

		public float SupplyVoltage { get; private set; }

		public IEnumerable<String> Errors { get; private set; }

		public IList<EventTable.Group> Groups { get; private set; }

		public Boolean HasErrors
		{
			get { return Errors.Any(); }
		}

		/// <summary>
		/// The table entry's groups are used only when the lookup succeeds and the entry lists at
		/// least one group. A missing entry and an empty group list both fall back to a single
		/// Other group.
		/// </summary>
		private void SetGroups()
		{
			EventTable.Item eventTableItem;
			if (EventTable.FindItem(Code, Attribute, out eventTableItem) && eventTableItem.Groups.Any())
			{
				Groups = eventTableItem.Groups;
			}
			else
			{
				Groups = new List<EventTable.Group> { EventTable.Group.Other };
			}
		}
	}
}
