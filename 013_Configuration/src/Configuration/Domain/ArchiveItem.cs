/*
 * Holds one decoded archive event record, which cannot change after construction, and sorts it
 * into event groups by looking up its code and attribute in EventTable. ArchiveReader builds these
 * items and may discard one it judges empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmevio.MitanoDtr.Configuration.DataAccess;
using Telmevio.Mitano852U4.Configuration.DataAccess;

namespace Telmevio.MitanoDtr.Configuration.Domain
{
    public class ArchiveItem
    {
        /// <summary>
        /// ArchiveReader.IsEmpty treats a record as empty when at least ValuesCount - 4 = 11 of its
        /// fill-value checks match.
        /// </summary>
        public const int ValuesCount = 15;

        public ArchiveItem(int index,
                           DateTime registered,
                           DateTime? transferred,
                           byte controllerAddress,
                           UInt16 objectIndex,
                           byte protocol,
                           byte attribute,
                           UInt16 code,
                           byte razdel,
                           byte zoneOrUser,
                           byte channel,
                           byte gsmSignalStrength,
                           byte gsmErrorRate,
                           byte supplyStatus,
                           float supplyVoltage,
                           IEnumerable<string> errors)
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
            // The errors sequence is copied into a new array, so later changes to the caller's
            // list do not affect the item.
            Errors = errors.ToArray();
            // Must run after Code and Attribute are assigned, because the group lookup uses them.
            SetGroups();
        }

        public int Index { get; private set; }
        public DateTime Registered { get; private set; }

        public DateTime? Transferred { get; private set; }

        public byte ControllerAddress { get; private set; }

        public UInt16 ObjectIndex { get; private set; }

        public byte Protocol { get; private set; }

        public byte Attribute { get; private set; }

        public UInt16 Code { get; private set; }

        public byte Razdel { get; private set; }

        public byte ZoneOrUser { get; private set; }

        public byte Chanel { get; private set; }
        
        public byte GsmSignalStrength { get; private set; }

        public byte GsmBitErrorRate { get; private set; }

        public byte SupplyStatus { get; private set; }

        public float SupplyVoltage { get; private set; }

        public IEnumerable<string> Errors { get; private set; }

        /// <summary>
        /// Never null after construction: SetGroups always assigns either the table's groups or a
        /// one-element list.
        /// </summary>
        public IList<EventTable.Group> Groups { get; private set; }

        public bool HasErrors
        {
            // True when the reader recorded any decoding problem, such as a missing registration
            // time or an unknown code/attribute pair.
            get { return Errors.Any(); }
        }

        private void SetGroups()
        {
            EventTable.Item archiveItem;
            // An item found in the table but carrying no groups is treated like an unknown one and
            // falls back to the single Other group below.
            if (EventTable.FindItem(Code, Attribute, out archiveItem) && archiveItem.Groups.Any())
            {
                Groups = archiveItem.Groups;
                return;
            }

            Groups = new List<EventTable.Group>{ EventTable.Group.Other };
        }
    }
}
