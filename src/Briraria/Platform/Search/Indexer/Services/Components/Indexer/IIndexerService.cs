using System.Reflection;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;

namespace Briraria.Platform.Search.Indexer.Services.Components.Indexer;

/// <summary>
/// Сервис индексации
/// </summary>
public interface IIndexerService
{
    /// <summary>
    /// Создать индекс сущности
    /// </summary>
    Task AddIndexAsync(string indexName, Type type, Dictionary<string, FieldInfo[]> fieldGroups, SourceMetadata.Entity entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Удалить индекс и его конвейер
    /// </summary>
    Task<bool> DeleteIndexAsync(string indexName, Type type, CancellationToken cancellationToken = default);

    /// <summary>
    /// Добавить объекты в индекс
    /// </summary>
    Task<IndexerResponse> AddToIndexAsync(string indexName, Dictionary<string, FieldInfo[]> fieldGroups, object[] objects, SourceMetadata.Entity entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Удалить объекты из индекса по идентификаторам
    /// </summary>
    Task<IndexerResponse> DeleteFromIndexAsync(string indexName, IEnumerable<string> objectIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверить наличие индекса
    /// </summary>
    Task<bool> HasIndexAsync(string indexName, CancellationToken cancellationToken = default);
}
