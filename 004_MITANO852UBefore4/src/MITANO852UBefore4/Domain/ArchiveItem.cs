/*
 * Holds one archived event record as read-only values and sorts it into event groups when it is
 * built. The constructor copies every field, snapshots the error messages into an array, then
 * calls SetGroups, which looks the record up in EventTable by Code and Attribute. HasErrors and
 * Groups are derived from that state and cannot change afterwards, because every setter is
 * private.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.Mitano852U4.Configuration.Domain
{
    public class ArchiveItem
    {
        public ArchiveItem(int index, DateTime registered, DateTime? transferred, byte controllerAddress,
            ushort objectIndex, byte protocol, byte attribute, ushort code, byte razdel,
            byte zoneOrUser, byte channel, byte gsmSignalStrength, byte gsmErrorRate, byte supplyStatus,
            float supplyVoltage, IEnumerable<String> errors)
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
            // ToArray walks the given sequence once and keeps its own copy, so later changes to
            // the source do not show up in Errors. A null sequence throws here.
            Errors = errors.ToArray();
            // Must run after Code and Attribute are assigned, because SetGroups reads them.
            SetGroups();
        }

        public int Index { get; private set; }

        public DateTime Registered { get; private set; }

        public DateTime? Transferred { get; private set; }

        public Byte ControllerAddress { get; private set; }

        public UInt16 ObjectIndex { get; private set; }

        public Byte Protocol { get; private set; }

        public Byte Attribute { get; private set; }

        public UInt16 Code { get; private set; }

        public Byte Razdel { get; private set; }

        public Byte ZoneOrUser { get; private set; }

        public Byte Chanel { get; private set; }

        public Byte GsmSignalStrength { get; private set; }

        public Byte GsmBitErrorRate { get; private set; }

        public Byte SupplyStatus { get; private set; }

        public float SupplyVoltage { get; private set; }

        public IEnumerable<String> Errors { get; private set; }

        public IList<EventTable.Group> Groups { get; private set; }

        public bool HasErrors
        {
            get { return Errors.Any(); }
        }

        public const int ValuesCount = 15;

        /// <summary>
        /// Groups is never left empty. When no table item matches the code and attribute, or the
        /// matching item has no groups, the record falls into the single Other group.
        /// </summary>
        void SetGroups()
        {
            EventTable.Item eventItem;
            if (EventTable.FindItem(Code, Attribute, out eventItem) && eventItem.Groups.Any())
            {
                Groups = eventItem.Groups;
                return;
            }
            Groups = new List<EventTable.Group> { EventTable.Group.Other };
        }
    }
}
