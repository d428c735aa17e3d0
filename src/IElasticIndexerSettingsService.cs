/*
 * Declares a service that supplies Elastic configuration and builds high-level NEST and low-level
 * Elasticsearch.Net clients, either without arguments or from an ElasticCfg the caller passes in.
 */
using Briraria.Platform.AppSettings;
using Briraria.Platform.Settings.Search.Indexer;
using Briraria.Platform.Storage.Exceptions;
using Nest;
using Elasticsearch.Net;
using System.Net.Http.Headers;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic
{
    public interface IElasticIndexerSettingsService
    {
        Task<ElasticCfg> GetSettingsAsync(CancellationToken cancellationToken = default);

        Task<ElasticClient> GetClientAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Overload that takes the settings from the caller instead of leaving their source to the
        /// implementation.
        /// </summary>
        Task<ElasticClient> GetClientAsync(ElasticCfg settings, CancellationToken cancellationToken = default);

        Task<ElasticLowLevelClient> GetLowLevelClientAsync(CancellationToken cancellationToken = default);

        Task<ElasticLowLevelClient> GetLowLevelClientAsync(ElasticCfg settings, CancellationToken cancellationToken = default);
    }
}
