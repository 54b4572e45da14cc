/*
 * Holds one decoded archive record, with its number, event code and attribute list as built by
 * ArchiveReader. Also defines a comparer that treats records with the same Number as equal.
 */
using System.Collections.Generic;

namespace Telmevio.BolidS2000pp.Configuration.Domain
{
    public class ArchiveItemComparer : IEqualityComparer<ArchiveItem>
    {
        #region Implementation of IEqualityComparer<in ArchiveItem>

        public bool Equals(ArchiveItem x, ArchiveItem y)
        {
            // A null on either side, including both null, counts as unequal.
            if (y == null || x == null)
                return false;
            return x.Number == y.Number;
        }

        public int GetHashCode(ArchiveItem obj)
        {
            return base.GetHashCode();
        }

        #endregion
    }

    public class ArchiveItem
    {
        /// <summary>
        /// Values are the tag bytes ArchiveReader reads. A tag without a member here is skipped by
        /// its length byte.
        /// </summary>
        public enum ArchiveAttributes : byte
        {
            Unknown = 0,
            UserNumber = 1,
            SectionNumber = 2,
            ZoneNumber = 3,
            RelayNumber = 5,
            RelayStatus = 7,
            Date = 11,
            SectionId = 24,
        }

        public ArchiveItem(ushort number, byte code, List<KeyValuePair<ArchiveAttributes, object>> attributes)
        {
            Number = number;
            Code = code;
            Attributes = attributes;
        }

        public static ushort MaxLengthEvent = 14;
        public ushort Number { get; private set; }
        public byte Code { get; }
        /// <summary>
        /// Values are ushort for the numeric tags and DateTime for Date, in the order they appear
        /// in the record.
        /// </summary>
        public List<KeyValuePair<ArchiveAttributes, object>> Attributes { get; }
    }
}
