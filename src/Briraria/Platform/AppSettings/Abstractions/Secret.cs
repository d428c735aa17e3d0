namespace Briraria.Platform.AppSettings.Abstractions;

/// <summary>
/// Ссылка на секрет в хранилище секретов
/// </summary>
public class Secret
{
    /// <summary>
    /// Ключ секрета в хранилище
    /// </summary>
    public string Key { get; init; }
}
