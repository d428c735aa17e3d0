namespace Briraria.Platform.Storage.Ordering;

/// <summary>
/// Направление сортировки
/// </summary>
public enum SortDirection
{
    Asc,
    Desc
}
