namespace Briraria.Platform.Search.Indexer.Services.Components.Indexer;

/// <summary>
/// Сервис пользователей сервера поиска
/// </summary>
public interface IIndexerUserService
{
    /// <summary>
    /// Проверить логин и пароль пользователя
    /// </summary>
    Task<bool> CheckUserAsync(string serverUrl, string username, string password);

    /// <summary>
    /// Проверить логин и пароль пользователя с описанием причины отказа
    /// </summary>
    Task<CheckUserResult> CheckUserWithDetails(string serverUrl, string username, string password);

    /// <summary>
    /// Создать пользователя или сменить его пароль
    /// </summary>
    Task<bool> UpdateOrCreateUserAsync(string serverUrl, string masterUsername, string masterPassword, string username, string password);
}

/// <summary>
/// Результат проверки пользователя
/// </summary>
public class CheckUserResult
{
    /// <summary>
    /// Проверка пройдена
    /// </summary>
    public bool CheckResult { get; set; } = true;

    /// <summary>
    /// Причина отказа
    /// </summary>
    public string Message { get; set; }
}
