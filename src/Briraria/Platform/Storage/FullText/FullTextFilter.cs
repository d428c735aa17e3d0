namespace Briraria.Platform.Storage.FullText;

/// <summary>
/// Фильтр полнотекстового поиска по свойству или группе свойств сущности
/// </summary>
public class FullTextFilter
{
    /// <summary>
    /// Тип сущности источника данных
    /// </summary>
    public Type EntityType { get; set; }

    /// <summary>
    /// Имя свойства или группы
    /// </summary>
    public string PropertyName { get; set; }

    /// <summary>
    /// Поиск по группе свойств
    /// </summary>
    public bool IsGroup { get; set; }

    /// <summary>
    /// Поисковый запрос пользователя
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// Параметры поиска
    /// </summary>
    public FullTextFilterOptions Options { get; set; }

    /// <summary>
    /// Данные поиска, заполняемые индексатором
    /// </summary>
    public FullTextData FullTextData { get; set; }
}

/// <summary>
/// Параметры полнотекстового поиска
/// </summary>
public class FullTextFilterOptions
{
    /// <summary>
    /// Имя конвертера запроса
    /// </summary>
    public string Converter { get; set; }
}

/// <summary>
/// Данные и результаты полнотекстового поиска
/// </summary>
public class FullTextData
{
    /// <summary>
    /// Данные индексатора для повторных запросов
    /// </summary>
    public Dictionary<string, object> AdditionalData { get; set; }

    /// <summary>
    /// Найденные в последнем запросе совпадения
    /// </summary>
    public List<FullTextResultHit> BatchHits { get; set; }

    /// <summary>
    /// Совпадения, принятые вызывающим кодом, для которых нужна подсветка
    /// </summary>
    public List<FullTextResultHit> ProvedHits { get; set; } = [];

    /// <summary>
    /// Общее количество совпадений
    /// </summary>
    public int TotalCount { get; set; }
}

/// <summary>
/// Одно совпадение полнотекстового поиска
/// </summary>
public class FullTextResultHit
{
    /// <summary>
    /// Значение первичного ключа
    /// </summary>
    public object PrimaryKeyValue { get; set; }

    /// <summary>
    /// Релевантность
    /// </summary>
    public double? Score { get; set; }

    /// <summary>
    /// Подсвеченные фрагменты по полям
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> Highlights { get; set; }

    /// <summary>
    /// Значения сортировки для постраничного поиска
    /// </summary>
    public object[] SortValues { get; set; }
}
