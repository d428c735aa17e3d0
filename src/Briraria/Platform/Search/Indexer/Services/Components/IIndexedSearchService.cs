using Briraria.Platform.Storage.FullText;

namespace Briraria.Platform.Search.Indexer.Services.Components;

/// <summary>
/// Сервис полнотекстового поиска по индексу
/// </summary>
public interface IIndexedSearchService
{
    /// <summary>
    /// Подготовить фильтр к поиску
    /// </summary>
    Task InitFilterAsync(FullTextFilter filterItem, CancellationToken cancellationToken = default);

    /// <summary>
    /// Выполнить поиск
    /// </summary>
    Task SearchAsync(FullTextFilter filterItem, IndexerSearchArgs searchArgs, CancellationToken cancellationToken = default);

    /// <summary>
    /// Заполнить подсветку принятых совпадений
    /// </summary>
    Task FillHighlightsAsync(FullTextFilter filterItem, IndexerSearchArgs searchArgs, CancellationToken cancellationToken = default);
}

/// <summary>
/// Ошибка полнотекстового поиска
/// </summary>
public class IndexedSearchException : Exception
{
    public IndexedSearchException(string message) : base(message)
    {
    }

    public IndexedSearchException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
