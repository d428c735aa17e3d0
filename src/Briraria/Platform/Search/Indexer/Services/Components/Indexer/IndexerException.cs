/*
 * Exception raised by the indexer, with a parameterless and a message constructor.
 */
namespace Briraria.Platform.Search.Indexer.Services.Components.Indexer;

/// <summary>
/// Ошибка индексатора
/// </summary>
[Serializable]
public class IndexerException : Exception
{
    public IndexerException()
    {
    }

    public IndexerException(string message) : base(message)
    {
    }
}
