/*
 * Treats two archive items as equal only when both are non-null and have the same Id, so two nulls
 * compare unequal.
 */
using System.Collections.Generic;

namespace Telmevio.MksovTMMeasure2.Configuration.Domain
{
    public class ArchiveItemComparer : IEqualityComparer<ArchiveItem>
    {
        public bool Equals(ArchiveItem x, ArchiveItem y) => y != null && x != null && x.Id == y.Id;

        public int GetHashCode(ArchiveItem obj) => base.GetHashCode();
    }
}
