/*
 * Signals a malformed full-text search query through the BusinessLogicException base.
 */
using Briraria.Platform.Storage.Exceptions;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.SearchQueryConverters;

internal class SearchQueryConverterException : BusinessLogicException
{
    public SearchQueryConverterException(string message) : base(message)
    {
    }
}
