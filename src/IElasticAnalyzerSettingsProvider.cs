/*
 * Declares an asynchronous source of Elastic analyzer settings, with an optional cancellation
 * token.
 */
using Briraria.Platform.AppSettings;
using Briraria.Platform.Settings.Search.Indexer;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic;

public interface IElasticAnalyzerSettingsProvider
{
    Task<ElasticAnalyzerSettings> GetAnalyzerSettings(CancellationToken cancellationToken = default);
}
