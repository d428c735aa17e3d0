namespace Briraria.Platform.AppSettings;

/// <summary>
/// Сервис настроек приложения
/// </summary>
public interface IAppSettingsService
{
    /// <summary>
    /// Получить настройки типа <typeparamref name="T"/> с указанным именем; null, если они не сохранены
    /// </summary>
    Task<T> GetAsync<T>(string name = "Default", CancellationToken cancellationToken = default) where T : class;
}
