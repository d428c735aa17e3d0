namespace Briraria.Platform.Search.Indexer.Services.Components.Metadata;

/// <summary>
/// Сервис метаданных источника данных
/// </summary>
public interface ISourceMetadataService
{
    /// <summary>
    /// Получить метаданные источника
    /// </summary>
    Task<SourceMetadata> GetMetadataAsync(CancellationToken cancellationToken);
}
