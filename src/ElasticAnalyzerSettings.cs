/*
 * Holds the Russian stop words read by the settings provider.
 */
using System.Collections.Generic;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic;

public class ElasticAnalyzerSettings
{
    public IEnumerable<string> RussianStopWords { get; init; }
}
