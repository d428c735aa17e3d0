namespace Briraria.Platform.Search.Indexer.Services.Common;

/// <summary>
/// Файл, передаваемый в индекс; содержимое в base64 извлекается конвейером индексации
/// </summary>
public class DataFileInfo
{
    /// <summary>
    /// Содержимое файла в base64
    /// </summary>
    public string ContentBase64 { get; set; }

    /// <summary>
    /// MIME-тип файла
    /// </summary>
    public string ContentType { get; set; }

    /// <summary>
    /// Имя файла
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Сериализованный идентификатор файла
    /// </summary>
    public string SerializedId { get; set; }

    /// <summary>
    /// Размер файла в байтах
    /// </summary>
    public long SizeInBytes { get; set; }
}
