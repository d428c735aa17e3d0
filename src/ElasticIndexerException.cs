/*
 * Exception for Elasticsearch indexing failures. The response overload appends the client's debug
 * information after a line break, so a null response leaves only the message and the separator.
 */
using System;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Nest;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic;

[Serializable]
public class ElasticIndexerException : IndexerException
{
    public const string ErrorMessageSeparator = "\r\n";
    public ElasticIndexerException(){}

    public ElasticIndexerException(string message, IResponse response)
        : this(message + ErrorMessageSeparator + response?.DebugInformation)
    {           
    }

    public ElasticIndexerException(string message) : base(message)
    {
    }
}
