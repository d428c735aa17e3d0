using System;
using Briraria.Platform.AppSettings.Abstractions;

namespace Briraria.Platform.Settings.Search.Indexer;

/// <summary>
/// Общие общий настроек для индексов Elastic
/// </summary>
public class CommonIndexCfg
{
    /// <summary>
    /// Used when NumberOfShards is left at zero; zero is read as "not set", so a shard count of
    /// zero can never be configured.
    /// </summary>
    private const long NumberOfShardsDefault = 8;

    /// <summary>
    /// Количество шардов
    /// </summary>
    public long NumberOfShards { get; init; }

    /// <summary>
    /// Получить объект с указанием значений по умолчанию, если они не указаны
    /// </summary>
    /// <returns></returns>
    internal CommonIndexCfg WithDefault()
    {
        // Returns a new object rather than mutating this one, because the properties are
        // init-only. Example: NumberOfShards 0 gives 8, NumberOfShards 3 stays 3. Negative values
        // pass through unchanged.
        return new CommonIndexCfg()
        {
            NumberOfShards = NumberOfShards == 0 ? NumberOfShardsDefault : NumberOfShards
        };
    }

    /// <summary>
    /// Fallback for when no CommonIndexCfg section is present, equivalent to WithDefault on an
    /// empty instance.
    /// </summary>
    internal static CommonIndexCfg Default()
    {
        return new CommonIndexCfg()
        {
            NumberOfShards = NumberOfShardsDefault,
        };
    }
}

/// <summary>
/// Connection, timeout and highlight settings for the search server; timeouts are in milliseconds.
/// </summary>
public class ElasticCfg
{
    /// <summary>
    /// Fallback fragment length for when HighlightsFragmentMaxSize is null.
    /// </summary>
    public static readonly long DefaultHighlightsFragmentMaxSize = 100;

    /// <summary>
    /// URL сервера поиска
    /// </summary>
    public string ServerURL { get; init; }

    /// <summary>
    /// Логин сервера поиска
    /// </summary>
    public string Login { get; init; }

    /// <summary>
    /// Пароль подключения к серверу
    /// </summary>
    [Obsolete("Устаревший тип string Password, новый тип Secret PasswordSecret")]
    public string Password { get; init; }

    /// <summary>
    /// Пароль подключения к серверу
    /// </summary>
    public Secret PasswordSecret { get; init; }

    /// <summary>
    /// Максимальная длинна фрагментов подсвеченных совпадений
    /// </summary>
    public long? HighlightsFragmentMaxSize { get; init; }

    /// <summary>
    /// Таймаут запроса в мс
    /// </summary>
    public long IndexingQueryTimeout { get; init; }

    /// <summary>
    /// Таймаут запроса в мс
    /// </summary>
    public long SearchQueryTimeout { get; init; }

    /// <summary>
    /// Общие общий настроек для индексов Elastic
    /// </summary>
    public CommonIndexCfg CommonIndexCfg { get; init; }
}
