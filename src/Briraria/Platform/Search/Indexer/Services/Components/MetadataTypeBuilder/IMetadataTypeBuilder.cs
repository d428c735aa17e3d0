using System.Security.Cryptography;
using System.Text;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;

namespace Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;

/// <summary>
/// Построитель динамических типов по метаданным; тип называется &lt;Entity.Name&gt;_&lt;хеш&gt;
/// </summary>
public interface IMetadataTypeBuilder
{
    /// <summary>
    /// Получить тип с открытыми полями, названными по свойствам сущности
    /// </summary>
    Type GetDynamicType(SourceMetadata metadata, SourceMetadata.Entity entity, Type sourceType, string parentTypeName = null);

    /// <summary>
    /// Стабильный хеш сущности (имя, имена и режимы поиска свойств) в шестнадцатеричном виде
    /// </summary>
    static string GetDynamicTypeHash(SourceMetadata.Entity entity)
    {
        var source = entity.Name + ";" + string.Join(";", entity.Properties.Select(p => p.Name + ":" + p.SearchMode));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)), 0, 8).ToLowerInvariant();
    }
}
