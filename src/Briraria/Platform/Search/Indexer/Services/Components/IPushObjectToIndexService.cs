namespace Briraria.Platform.Search.Indexer.Services.Components;

/// <summary>
/// Отправка объектов источника в индекс по идентификаторам
/// </summary>
public interface IPushObjectToIndexService
{
    /// <summary>
    /// Поддерживается ли тип
    /// </summary>
    Task<bool> IsSupportedTypeAsync(Type entityType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Отправить объекты в индекс; false, если тип не поддерживается или отправка не удалась
    /// </summary>
    Task<bool> TryPushAsync(Type entityType, IEnumerable<object> ids, CancellationToken cancellationToken);
}
