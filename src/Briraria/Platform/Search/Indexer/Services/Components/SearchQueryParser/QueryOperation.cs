namespace Briraria.Platform.Search.Indexer.Services.Components.SearchQueryParser;

/// <summary>
/// Операция поискового запроса
/// </summary>
[Flags]
public enum QueryOperation
{
    None = 0,
    And = 2,
    Or = 4,
    Not = 8,
    Any = 16,
    Bracket = 32,
    CloseBracket = 64,
    Quote = 128
}

/// <summary>
/// Привязка операции к её записям в запросе пользователя и к записи в запросе сервера
/// </summary>
public class QueryOperationBinding
{
    /// <summary>
    /// Запись операции в запросе пользователя
    /// </summary>
    public class FromValue(string value, bool isSymbol)
    {
        /// <summary>
        /// Ключевое слово или символ
        /// </summary>
        public string Value { get; } = value;

        /// <summary>
        /// Символ, который может стоять вплотную к слову
        /// </summary>
        public bool IsSymbol { get; } = isSymbol;
    }

    /// <summary>
    /// Операция, заданная ключевыми словами
    /// </summary>
    public QueryOperationBinding(QueryOperation operation, string[] from, string to)
        : this(operation, from.Select(keyword => (keyword, false)).ToArray(), to)
    {
    }

    /// <summary>
    /// Операция, заданная ключевыми словами и символами
    /// </summary>
    public QueryOperationBinding(QueryOperation operation, (string keyword, bool isSymb)[] from, string to)
    {
        Operation = operation;
        From = from.Select(f => new FromValue(f.keyword, f.isSymb)).ToArray();
        To = to;
    }

    /// <summary>
    /// Операция, заданная одним символом
    /// </summary>
    public QueryOperationBinding(QueryOperation operation, char from, string to)
        : this(operation, [(from.ToString(), true)], to)
    {
    }

    /// <summary>
    /// Операция
    /// </summary>
    public QueryOperation Operation { get; }

    /// <summary>
    /// Записи операции в запросе пользователя
    /// </summary>
    public IReadOnlyList<FromValue> From { get; }

    /// <summary>
    /// Запись операции в запросе сервера
    /// </summary>
    public string To { get; }
}

/// <summary>
/// Ошибка разбора поискового запроса
/// </summary>
public class SearchQueryParserException(string query, int queryIndex, string message) : Exception(message)
{
    /// <summary>
    /// Разбираемый запрос
    /// </summary>
    public string Query { get; } = query;

    /// <summary>
    /// Положение ошибки в запросе
    /// </summary>
    public int QueryIndex { get; } = queryIndex;
}
