/*
 * Treats two archive items as equal only when both are non-null and share the same Id, so two
 * nulls compare unequal.
 */
using System.Collections.Generic;

namespace Telmevio.SkzLoraBridge.Configuration.Domain
{
    public class ArchiveItemComparer : IEqualityComparer<ArchiveItem>
    {
        #region Implementation of IEqualityComparer<in ArchiveItem>
        public bool Equals(ArchiveItem x, ArchiveItem y)
        {
            return y != null && x != null && x.Id == y.Id;
        }

        public int GetHashCode(ArchiveItem obj)
        {
            // Returns this comparer's own hash code, so every item gets the same hash and Equals
            // on Id decides.
            return base.GetHashCode();
        }
        #endregion
    }
}
