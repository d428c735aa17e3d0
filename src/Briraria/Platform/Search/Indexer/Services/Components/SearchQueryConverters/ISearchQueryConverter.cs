using Briraria.Platform.Search.Indexer.Services.Components.Metadata;

namespace Briraria.Platform.Search.Indexer.Services.Components.SearchQueryConverters;

/// <summary>
/// Конвертер пользовательского запроса в запрос сервера поиска
/// </summary>
public interface ISearchQueryConverter
{
    /// <summary>
    /// Преобразовать запрос по указанным свойствам
    /// </summary>
    Task<string> ConvertAsync(string sourceQuery, IReadOnlyList<SourceMetadata.Property> properties, CancellationToken cancellationToken = default);
}

/// <summary>
/// Поставщик конвертеров запроса по имени ("Text", "Classif", "Autocomplete")
/// </summary>
public interface ISearchQueryConverterProvider
{
    /// <summary>
    /// Получить конвертер по имени
    /// </summary>
    ISearchQueryConverter GetConverter(string name);
}
