namespace Briraria.Platform.Search.Indexer.Services.Components.Metadata;

/// <summary>
/// Метаданные источника данных: индексируемые сущности и их свойства
/// </summary>
public class SourceMetadata
{
    /// <summary>
    /// Сущности источника
    /// </summary>
    public List<Entity> Entities { get; set; } = [];

    /// <summary>
    /// Сущность источника
    /// </summary>
    public class Entity
    {
        /// <summary>
        /// Имя сущности (оно же имя индекса)
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Имя набора сущностей в источнике (во множественном числе)
        /// </summary>
        public string NameInSource { get; set; }

        /// <summary>
        /// Идентификатор типа
        /// </summary>
        public string TypeId { get; set; }

        /// <summary>
        /// Обновлять индекс сразу после записи
        /// </summary>
        public bool Refresh { get; set; }

        /// <summary>
        /// Свойства сущности
        /// </summary>
        public List<Property> Properties { get; set; } = [];
    }

    /// <summary>
    /// Свойство сущности
    /// </summary>
    public class Property
    {
        /// <summary>
        /// Имя свойства
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Имя поля динамического типа, построенного по свойству
        /// </summary>
        public string GetName => Name;

        /// <summary>
        /// Тип свойства
        /// </summary>
        public PropertyType Type { get; set; }

        /// <summary>
        /// Входит в первичный ключ
        /// </summary>
        public bool IsPrimaryKey { get; set; }

        /// <summary>
        /// Файл
        /// </summary>
        public bool IsBlob { get; set; }

        /// <summary>
        /// Режим поиска по свойству
        /// </summary>
        public SearchMode SearchMode { get; set; }

        /// <summary>
        /// Имена групп, в которые входит свойство
        /// </summary>
        public string[] Indexes { get; set; }

        /// <summary>
        /// Вложенная сущность; null, если свойство простое
        /// </summary>
        public EntityParams EntityParams { get; set; }
    }

    /// <summary>
    /// Параметры вложенной сущности
    /// </summary>
    public class EntityParams
    {
        /// <summary>
        /// Имя вложенной сущности
        /// </summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// Тип свойства
    /// </summary>
    public enum PropertyType
    {
        String
    }

    /// <summary>
    /// Режим поиска по свойству
    /// </summary>
    public enum SearchMode
    {
        /// <summary>
        /// Классификатор: поиск по началу слова, копируется в группы
        /// </summary>
        Classif,

        /// <summary>
        /// Полнотекстовый поиск с морфологией
        /// </summary>
        Morphology,

        /// <summary>
        /// Полнотекстовый поиск с морфологией
        /// </summary>
        TextSearch = Morphology,

        /// <summary>
        /// Полнотекстовый поиск с морфологией
        /// </summary>
        FullText = Morphology,

        /// <summary>
        /// Полнотекстовый поиск с морфологией, фразы ищутся без морфологии
        /// </summary>
        Precision = Morphology
    }
}
