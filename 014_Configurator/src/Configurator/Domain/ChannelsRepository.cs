/*
 * Keeps one process-wide observable list of channels, at most one per ChannelType. It is reached
 * only through static methods that all work on the private Instance: Add refuses duplicates found
 * by Find, Remove disposes whatever it is given, and the rest read the same shared list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Telmevio.Mitano.Configuration.Properties;
using Telmevio.Mitano.Configuration.Service;

namespace Telmevio.Mitano.Configuration.Domain
{
    /// <summary>
    /// Каталог доступных связей. Singleton.
    /// </summary>
    public class ChannelsRepository : ObservableCollection<IChannel>
    {
        /// <summary>
        /// Created once, when the class is first used; the private constructor leaves it the only
        /// instance.
        /// </summary>
        private static readonly ChannelsRepository Instance = new ChannelsRepository();

        private ChannelsRepository()
        {
            // НЕ СОЗДАТЬ ЭКЗЕМПЛЯРОВ!
        }

        /// <summary>
        /// Добавить связь.
        /// </summary>
        public static void Add(IChannel item)
        {
            if (item == null) throw new ArgumentNullException("item");
            // Duplicate types are refused here because Find uses SingleOrDefault, which would
            // throw once two channels shared a type. The cast below reaches the inherited instance
            // Add, which still raises CollectionChanged.
            if (Find(item.ChannelType) != null) throw new ArgumentException(Resources.ChannelsRepository_Add_ChanelInRepositoryAlready, "item");
            ((Collection<IChannel>)Instance).Add(item);
        }

        /// <summary>
        /// Удалить связь.
        /// </summary>
        public static bool Remove(IChannel item)
        {
            if (item == null) throw new ArgumentNullException("item");
            var result = ((Collection<IChannel>)Instance).Remove(item);
            // The item is disposed even when it was not in the list and Remove returns false, so
            // callers must not reuse it.
            item.Dispose();
            return result;
        }

        /// <summary>
        /// Найти связь по типу.
        /// </summary>
        public static IChannel Find(ChannelType channelType)
        {
            return Instance.SingleOrDefault(c => c.ChannelType == channelType);
        }

        /// <summary>
        /// Проверить наличие связи в репозитории.
        /// </summary>
        public static bool Contains(IChannel channel)
        {
            return Instance.Contains(channel);
        }

        /// <summary>
        /// Получить все связи.
        /// </summary>
        public static IEnumerable<IChannel> GetChannels()
        {
            // Returns the live list, not a snapshot, so adding or removing channels while
            // enumerating it makes the enumeration throw.
            return Instance.AsEnumerable();
        }
    }
}
