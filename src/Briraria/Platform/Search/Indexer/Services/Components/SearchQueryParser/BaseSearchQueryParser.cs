/*
 * Turns a user's search text into the server's query syntax. Tokenize splits the text into plain
 * words, quoted phrases and operators, escaping each word and phrase; subclasses supply the
 * binding tables, delimiters, space and "any" symbols. Parse then checks the order of operands and
 * operators and the bracket balance, joining the tokens with SpaceSymbol. Every error is raised
 * through GetException with the character index where the problem starts.
 */
using System.Collections.Immutable;
using System.Text;

namespace Briraria.Platform.Search.Indexer.Services.Components.SearchQueryParser;

/// <summary>
/// Разбор пользовательского запроса с операторами из привязок в синтаксис запроса сервера поиска
/// </summary>
public abstract class BaseSearchQueryParser
{
    /// <summary>
    /// Привязки по операциям
    /// </summary>
    protected abstract IImmutableDictionary<QueryOperation, QueryOperationBinding> OperationBindings { get; }

    /// <summary>
    /// Привязки по записи операции и признак символа
    /// </summary>
    protected abstract IImmutableDictionary<string, (QueryOperationBinding, bool)> OperationBindingsByName { get; }

    /// <summary>
    /// Привязки по записи операции без учёта регистра
    /// </summary>
    protected abstract IImmutableDictionary<string, (QueryOperationBinding, bool)> OperationBindingsByNameIgnoreCase { get; }

    /// <summary>
    /// Символы, экранируемые в словах и фразах
    /// </summary>
    protected abstract IImmutableList<char> EscapedCharacters { get; }

    /// <summary>
    /// Пробел, разделяющий части запроса сервера
    /// </summary>
    protected abstract char SpaceSymbol { get; }

    /// <summary>
    /// Символ "любые символы"
    /// </summary>
    protected abstract char AnySymbol { get; }

    /// <summary>
    /// Разделители слов запроса пользователя
    /// </summary>
    protected abstract char[] SpaceDelimiters { get; }

    /// <summary>
    /// Получить исключение разбора
    /// </summary>
    protected abstract SearchQueryParserException GetException(string query, int index, string message);

    /// <summary>
    /// Преобразовать запрос пользователя в запрос сервера поиска
    /// </summary>
    public string Parse(string query)
    {
        var tokens = Tokenize(query);
        // Holds the indexes of open brackets, so the innermost unclosed one can be reported.
        var openBrackets = new Stack<int>();
        // Starts true, so a query that begins with And or Or fails.
        var expectOperand = true;
        var result = new StringBuilder();
        for (var i = 0; i < tokens.Count; i++)
        {
            var (operation, text, index) = tokens[i];
            switch (operation)
            {
                // Not is not checked here, so it can stand before an operand; for example, a query
                // that starts with an And keyword fails at index 0.
                case QueryOperation.And or QueryOperation.Or when expectOperand:
                    throw GetException(query, index, $"Оператор '{text}' без левого операнда");
                case QueryOperation.CloseBracket when openBrackets.Count == 0:
                    throw GetException(query, index, "Закрывающая скобка без открывающей");
                // For "(cat AND)" the error points at the And token; for "()" it reports empty
                // brackets at the opening bracket.
                case QueryOperation.CloseBracket when expectOperand:
                    throw GetException(query, tokens[i - 1].index, tokens[i - 1].operation == QueryOperation.Bracket
                        ? "Пустые скобки"
                        : $"Оператор '{tokens[i - 1].text}' без правого операнда");
                case QueryOperation.CloseBracket:
                    openBrackets.Pop();
                    break;
                case QueryOperation.Bracket:
                    openBrackets.Push(index);
                    break;
            }

            // After a word, phrase or closing bracket an operator may follow; after anything else
            // an operand is expected.
            expectOperand = operation is not (QueryOperation.None or QueryOperation.Quote or QueryOperation.CloseBracket);
            // No space is added after a literal '(' or before a closing bracket, so tokens "(",
            // "a", "OR", "b", ")" join as "(a OR b)" when bracket bindings map to '(' and ')' and
            // SpaceSymbol is ' '.
            if (result.Length > 0 && result[^1] != '(' && operation != QueryOperation.CloseBracket)
            {
                result.Append(SpaceSymbol);
            }

            result.Append(text);
        }

        // A trailing opening bracket is skipped here because the unclosed-bracket check below
        // reports it.
        if (tokens.Count > 0 && expectOperand && tokens[^1].operation != QueryOperation.Bracket)
        {
            throw GetException(query, tokens[^1].index, $"Оператор '{tokens[^1].text}' без правого операнда");
        }

        if (openBrackets.Count > 0)
        {
            throw GetException(query, openBrackets.Peek(), "Незакрытая скобка");
        }

        return result.ToString();
    }

    private List<(QueryOperation operation, string text, int index)> Tokenize(string query)
    {
        var tokens = new List<(QueryOperation, string, int)>();
        var i = 0;
        while (i < query.Length)
        {
            // Delimiters only separate tokens and produce none.
            if (SpaceDelimiters.Contains(query[i]))
            {
                i++;
                continue;
            }

            // Symbol operators split text even with no space around them.
            var symbol = GetSymbolBinding(query[i]);
            if (symbol?.Operation == QueryOperation.Quote)
            {
                // The phrase ends at the next occurrence of the same quote character.
                var end = query.IndexOf(query[i], i + 1);
                if (end < 0)
                {
                    throw GetException(query, i, "Незакрытая кавычка");
                }

                // The phrase's inner text is escaped and wrapped in the binding's server quote;
                // its index is that of the opening quote.
                tokens.Add((QueryOperation.Quote, symbol.To + Escape(query[(i + 1)..end]) + symbol.To, i));
                i = end + 1;
                continue;
            }

            if (symbol != null)
            {
                tokens.Add((symbol.Operation, symbol.To, i));
                i++;
                continue;
            }

            var start = i;
            // A word runs to the next delimiter or symbol operator; AnySymbol stays inside the
            // word because GetSymbolBinding returns null for Any.
            while (i < query.Length && !SpaceDelimiters.Contains(query[i]) && GetSymbolBinding(query[i]) == null)
            {
                i++;
            }

            var word = query[start..i];
            // A word that matches a keyword binding (not a symbol) in the case-insensitive table
            // becomes that operator; any other word is escaped as plain text.
            tokens.Add(OperationBindingsByNameIgnoreCase.TryGetValue(word, out var binding) && !binding.Item2
                ? (binding.Item1.Operation, binding.Item1.To, start)
                : (QueryOperation.None, Escape(word), start));
        }

        return tokens;
    }

    /// <summary>
    /// Привязка символа-оператора, который отделяет слова; "любые символы" остаётся частью слова
    /// </summary>
    private QueryOperationBinding GetSymbolBinding(char symbol) =>
        OperationBindingsByName.TryGetValue(symbol.ToString(), out var binding) && binding.Item2 &&
        binding.Item1.Operation != QueryOperation.Any
            ? binding.Item1
            : null;

    /// <summary>
    /// Replaces AnySymbol with the Any binding's server form and puts a backslash before each
    /// character in EscapedCharacters.
    /// </summary>
    private string Escape(string term)
    {
        var result = new StringBuilder();
        foreach (var symbol in term)
        {
            if (symbol == AnySymbol)
            {
                // OperationBindings must contain Any, or a term holding AnySymbol throws
                // KeyNotFoundException.
                result.Append(OperationBindings[QueryOperation.Any].To);
                continue;
            }

            if (EscapedCharacters.Contains(symbol))
            {
                result.Append('\\');
            }

            result.Append(symbol);
        }

        return result.ToString();
    }
}
