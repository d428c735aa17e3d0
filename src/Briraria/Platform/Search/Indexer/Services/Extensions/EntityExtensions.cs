using System.Reflection;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;

namespace Briraria.Platform.Search.Indexer.Services.Extensions;

/// <summary>
/// Расширения сущности метаданных
/// </summary>
public static class EntityExtensions
{
    /// <summary>
    /// Имя индекса сущности
    /// </summary>
    public static string GetIndexName(this SourceMetadata.Entity entity) => entity.Name;

    /// <summary>
    /// Поля типа модели по группам: "Default" содержит все поля, остальные группы - поля свойств, в Indexes которых они указаны.
    /// Поля вложенных сущностей входят в группы так же
    /// </summary>
    public static Dictionary<string, FieldInfo[]> GetTypeFieldGroups(this SourceMetadata.Entity entity, Type modelType, SourceMetadata metadata)
    {
        var groups = new Dictionary<string, List<FieldInfo>> { ["Default"] = [] };
        AddFieldGroups(groups, entity, modelType, metadata);
        return groups.ToDictionary(g => g.Key, g => g.Value.ToArray());
    }

    private static void AddFieldGroups(Dictionary<string, List<FieldInfo>> groups, SourceMetadata.Entity entity, Type modelType, SourceMetadata metadata)
    {
        modelType = modelType.IsArray ? modelType.GetElementType() : modelType;
        foreach (var field in modelType.GetFields())
        {
            var property = entity.Properties.FirstOrDefault(p => p.Name == field.Name);
            groups["Default"].Add(field);
            foreach (var group in property?.Indexes ?? [])
            {
                if (!groups.TryGetValue(group, out var fields))
                {
                    groups[group] = fields = [];
                }

                fields.Add(field);
            }

            var nestedEntity = metadata.Entities.FirstOrDefault(e => e.Name == property?.EntityParams?.Name);
            if (nestedEntity != null)
            {
                AddFieldGroups(groups, nestedEntity, field.FieldType, metadata);
            }
        }
    }
}
