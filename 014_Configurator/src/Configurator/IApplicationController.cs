using System.Collections.Generic;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.Mitano.Configuration
{
    /// <summary>
    /// Программа для своих частей: расширения, дерево каналов, настройки
    /// </summary>
    public interface IApplicationController
    {
        ChannelTreeViewModel ChannelTreeViewModel { get; }

        IList<IConfigExtension> Configurators { get; }

        void EditOptions();
    }

    /// <summary>
    /// Итог поиска устройств
    /// </summary>
    public enum SearchResult
    {
        Done,
        Canceled,
        Error
    }
}
