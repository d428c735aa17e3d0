using Briraria.Platform.Storage.Ordering;

namespace Briraria.Platform.Search.Indexer.Services.Components;

/// <summary>
/// Параметры поискового запроса
/// </summary>
public class IndexerSearchArgs
{
    /// <summary>
    /// Поля сортировки; "_FtScore" - релевантность
    /// </summary>
    public List<(string, SortDirection)> SortFields { get; set; } = [];

    /// <summary>
    /// Значения сортировки граничного совпадения (SortValues последнего совпадения)
    /// </summary>
    public object[] SortValues { get; set; }

    /// <summary>
    /// null - первая страница, true - следующая, false - предыдущая
    /// </summary>
    public bool? ShouldSearchAfter { get; set; }

    /// <summary>
    /// Размер страницы
    /// </summary>
    public int Size { get; set; }

    /// <summary>
    /// Получать подсветку
    /// </summary>
    public bool IncludeHighlight { get; set; }
}
