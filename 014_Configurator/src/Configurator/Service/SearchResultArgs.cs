using System;
using Telmevio.Mitano.Configuration;

namespace Telmevio.Mitano.Configuration.Service
{
    public class SearchResultArgs : EventArgs
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="searchResult">Результат поиска</param>
        public SearchResultArgs(SearchResult searchResult, string message)
        {
            SearchResult = searchResult;
            Message = message;
        }

        /// <summary>
        /// Результат поиска
        /// </summary>
        public SearchResult SearchResult { get; private set; }

        /// <summary>
        /// Сообщение
        /// </summary>
        public string Message { get; private set; }
    }
}
