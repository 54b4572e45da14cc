/*
 * Treats two archive items as equal when both are non-null and share an Id. Every item gets the
 * comparer's own hash code, so hashing defers entirely to Equals.
 */
using System.Collections.Generic;

namespace Telmevio.SKZV110.Configuration.Domain
{
    public class ArchiveItemComparer : IEqualityComparer<ArchiveItem>
    {
        public bool Equals(ArchiveItem x, ArchiveItem y)
        {
            return y != null && x != null && x.Id == y.Id;
        }

        public int GetHashCode(ArchiveItem obj)
        {
            return base.GetHashCode();
        }
    }
}
