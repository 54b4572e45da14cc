namespace Telmevio.Kip.Configuration.Domain
{
    using System.Collections.Generic;

    /// <summary>
    /// Сравнение записей архива
    /// </summary>
    public class ArchiveItemComparer : IEqualityComparer<ArchiveItem>
    {
        /// <inheritdoc />
        public bool Equals(ArchiveItem x, ArchiveItem y) => y != null && x != null && x.Id == y.Id;

        /// <inheritdoc />
        public int GetHashCode(ArchiveItem obj) => base.GetHashCode();
    }
}
