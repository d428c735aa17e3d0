using Briraria.Platform.AppSettings.Abstractions;

namespace Briraria.Platform.AppSettings;

/// <summary>
/// Хранилище секретов
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// Получить значение секрета
    /// </summary>
    Task<string> GetValueAsync(Secret secret, CancellationToken cancellationToken);
}
