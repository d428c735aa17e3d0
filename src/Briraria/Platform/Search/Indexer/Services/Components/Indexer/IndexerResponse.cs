namespace Briraria.Platform.Search.Indexer.Services.Components.Indexer;

/// <summary>
/// Ответ индексатора: объекты, которые не удалось обработать
/// </summary>
public class IndexerResponse(IEnumerable<IndexerResponseItem> itemsWithErrors)
{
    /// <summary>
    /// Объекты с ошибками; пусто, если ошибок нет
    /// </summary>
    public IReadOnlyList<IndexerResponseItem> ItemsWithErrors { get; } = itemsWithErrors.ToList();
}

/// <summary>
/// Объект, который не удалось обработать
/// </summary>
public class IndexerResponseItem(string id, string error)
{
    /// <summary>
    /// Идентификатор объекта
    /// </summary>
    public string Id { get; } = id;

    /// <summary>
    /// Текст ошибки
    /// </summary>
    public string Error { get; } = error;
}
