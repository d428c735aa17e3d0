/*
 * Reads the Elasticsearch configuration from application settings and builds high- and low-level
 * clients from it. GetSettingsAsync validates the server URL, resolves the password and fills in
 * default timeouts. Each client getter reloads those settings and builds connection settings with
 * debug mode and optional basic authentication. It then pings the server and throws
 * ElasticIndexerException if the ping fails.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Platform.AppSettings;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Settings.Search.Indexer;
using Nest;
using Elasticsearch.Net;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic;

public class ElasticIndexerSettingsService : IElasticIndexerSettingsService
{
    private readonly IAppSettingsService _appSettingsService;
    private readonly ISecretStore _secretStore;

    public ElasticIndexerSettingsService(
        IAppSettingsService appSettingsService,
        ISecretStore secretStore)
    {
        _appSettingsService = appSettingsService ?? throw new ArgumentNullException(nameof(appSettingsService));
        // Accepted without a null check; it is called only when a PasswordSecret key is
        // configured.
        _secretStore = secretStore;
    }

    private ConnectionSettings GetConnectionSettings(ElasticCfg settings)
    {
        // важно! версия nest должна совпадать с версией elasticsearch в кластере, к которому осуществляется подключение.
        // если это не так, то могут возникать ошибки сериализации json - "Nest deserialization exception!!". (особенно с маппингом)
        // https://www.elastic.co/guide/en/elasticsearch/client/net-api/current/nest-and-elasticsearch-compatibility.html
        var connectionSettings = new ConnectionSettings(new Uri(settings.ServerURL)).EnableDebugMode();

        // Without a login the client connects without authentication, and any configured password
        // is ignored.
        if (string.IsNullOrWhiteSpace(settings.Login))
        {
            return connectionSettings;
        }

        return connectionSettings.BasicAuthentication(settings.Login, settings.Password);
    }

    /// <summary>
    /// Always reads the entry keyed Default. A zero timeout is treated as unset and becomes 60; for
    /// example, an IndexingQueryTimeout of 0 turns into a 60000 ms bulk timeout in the indexer.
    /// CommonIndexCfg is passed through as is, and a null value is replaced by the indexer with its
    /// default.
    /// </summary>
    public async Task<ElasticCfg> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        var appSettings = await _appSettingsService.GetAsync<ElasticCfg>("Default", cancellationToken);
        if (string.IsNullOrWhiteSpace(appSettings.ServerURL))
        {
            throw new ElasticIndexerException("Не указан адрес ElasticSearch");
        }

        // A non-empty secret key takes precedence over the plain Password; otherwise the plain
        // value is used as is, including null.
        var password = string.IsNullOrEmpty(appSettings.PasswordSecret?.Key)
            ? appSettings.Password
            : await _secretStore.GetValueAsync(appSettings.PasswordSecret, cancellationToken);

        // Fields not copied here are null in the returned object.
        return new ElasticCfg
        {
            ServerURL = appSettings.ServerURL,
            Login = appSettings.Login,
            Password = password,
            HighlightsFragmentMaxSize = appSettings.HighlightsFragmentMaxSize,
            CommonIndexCfg = appSettings.CommonIndexCfg,
            IndexingQueryTimeout = appSettings.IndexingQueryTimeout == 0 ? 60 : appSettings.IndexingQueryTimeout,
            SearchQueryTimeout = appSettings.SearchQueryTimeout == 0 ? 60 : appSettings.SearchQueryTimeout
        };
    }

    /// <summary>
    /// Loads the settings again on every call, so each new client reflects the current
    /// configuration.
    /// </summary>
    public async Task<ElasticClient> GetClientAsync(CancellationToken cancellationToken = default)
    {
        var settings = await GetSettingsAsync(cancellationToken);
        return await GetClientAsync(settings, cancellationToken);
    }

    public async Task<ElasticClient> GetClientAsync(ElasticCfg settings, CancellationToken cancellationToken = default)
    {
        var connectionSettings = GetConnectionSettings(settings);
        var client = new ElasticClient(connectionSettings);

        // Pinging at creation makes an unreachable server fail here rather than on the first
        // indexing request; the exception carries the ping's debug information.
        var ping = await client.PingAsync(ct: cancellationToken);
        if (!ping.IsValid)
        {
            throw new ElasticIndexerException("Сервер ElasticSearch недоступен по адресу " + settings.ServerURL, ping);
        }

        return client;
    }

    public async Task<ElasticLowLevelClient> GetLowLevelClientAsync(CancellationToken cancellationToken = default)
    {
        var settings = await GetSettingsAsync(cancellationToken);
        return await GetLowLevelClientAsync(settings, cancellationToken);
    }

    public async Task<ElasticLowLevelClient> GetLowLevelClientAsync(ElasticCfg settings, CancellationToken cancellationToken = default)
    {
        var connectionSettings = GetConnectionSettings(settings);
        var client = new ElasticLowLevelClient(connectionSettings);

        // The same ping check as the high-level client, made through the low-level API.
        var ping = await client.PingAsync<PingResponse>(ctx: cancellationToken);
        if (!ping.IsValid)
        {
            throw new ElasticIndexerException("Сервер ElasticSearch недоступен по адресу " + settings.ServerURL, ping);
        }

        return client;
    }
}
