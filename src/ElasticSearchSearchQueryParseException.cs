/*
 * Gives parse errors from the Elastic query parser their own type; it only forwards query,
 * position and message to the base exception.
 */
using Briraria.Platform.Search.Indexer.Services.Components.SearchQueryParser;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic;

public class ElasticSearchSearchQueryParseException : SearchQueryParserException
{
    public ElasticSearchSearchQueryParseException(string query, int queryIndex, string message) : base(query, queryIndex, message)
    {
    }
}
