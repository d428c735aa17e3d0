/*
 * Sets up the shared query parser for Elastic search with fixed tables for operators, spacing and
 * escaped characters. The static constructor builds these tables once for the type and indexes
 * each operator binding three ways: by operation, by exact keyword and by keyword ignoring case.
 * The overridden properties hand the same static objects to BaseSearchQueryParser, so all
 * instances share them. GetException supplies the Elastic exception type for parser errors.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Briraria.Platform.Search.Indexer.Services.Components.SearchQueryParser;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic;

public class ElasticIndexedSearchQueryParser : BaseSearchQueryParser
{
    protected static readonly IImmutableDictionary<QueryOperation, QueryOperationBinding> StaticOperationBindings;
    protected static readonly IImmutableDictionary<string, (QueryOperationBinding, bool)> StaticOperationBindingsByName;
    protected static readonly IImmutableDictionary<string, (QueryOperationBinding, bool)> StaticOperationBindingsByNameIgnoreCase;
    protected static readonly IImmutableList<char> StaticEscapedCharacters;
    protected const char StaticSpaceSymbol = ' ';
    protected const char StaticAnySymbol = '*';
    protected static readonly char[] StaticSpaceDelimiters;

    static ElasticIndexedSearchQueryParser()
    {
        StaticEscapedCharacters = new List<char>
        {
            '/',
            '[',
            ']',
            '?',
        }.ToImmutableList();

        // Only space and tab are separators here; newline and other whitespace are not in the
        // list.
        StaticSpaceDelimiters = new char[]
        {
            // пробел
            StaticSpaceSymbol,
            // табуляция
            '\t',
        };
        // AND uses the string-array overload, OR and NOT pass tuples that flag + and ! as symbols,
        // and the brackets, the quote and * are each bound to a single char.
        var bindings = new[]
        {
            // Оператор И (2),
            new QueryOperationBinding(
                QueryOperation.And,
                new[]
                {
                    "AND",
                    "И"
                },
                "AND"
            ),
            // Оператор ИЛИ (4)
            new QueryOperationBinding(
                QueryOperation.Or,
                new[] {
                    (keyword: "OR", isSymb: false),
                    (keyword: "ИЛИ", isSymb: false),
                    (keyword: "+", isSymb: true),
                },
                "OR"
            ),
            // Оператор НЕ (8)
            new QueryOperationBinding(
                QueryOperation.Not,
                new[] {
                    (keyword: "НЕ", isSymb: false),
                    (keyword: "NOT", isSymb: false),
                    (keyword: "!", isSymb: true),
                },
                "NOT"
            ),
            // Открывающая скобка (32)
            new QueryOperationBinding(
                QueryOperation.Bracket,
                '(',
                "("
            ),
            // Закрывающая скобка (64)
            new QueryOperationBinding(
                QueryOperation.CloseBracket,
                ')',
                ")"
            ),
            // Кавычка (128)
            new QueryOperationBinding(
                QueryOperation.Quote,
                '"',
                "\""
            ),
            // Любой символ (16)
            new QueryOperationBinding(
                QueryOperation.Any,
                StaticAnySymbol,
                StaticAnySymbol.ToString()
            ),
        };

        // Keyed by operation, so each QueryOperation may occur only once in bindings; a duplicate
        // would throw while the type initializes and leave the parser unusable.
        StaticOperationBindings = bindings.ToImmutableDictionary(b => b.Operation, b => b);
        var operationBindingsByName = new Dictionary<string, (QueryOperationBinding, bool)>();
        var operationBindingsByNameIC = new Dictionary<string, (QueryOperationBinding, bool)>(System.StringComparer.OrdinalIgnoreCase);

        // Установим началные значения и добавляем все возможные варианты написания оператров
        foreach (var binding in bindings)
        {
            // Every spelling becomes its own key mapped to the binding and its symbol flag, so OR,
            // ИЛИ and + all lead to the Or binding.
            foreach (var bindFromValue in binding.From)
            {
                var keyword = bindFromValue.Value;
                // Add throws on a repeated keyword, and the ignore-case dictionary on the next
                // line also throws on keywords that differ only in case, such as "and" beside
                // "AND".
                operationBindingsByName.Add(keyword, (binding, bindFromValue.IsSymbol));
                operationBindingsByNameIC.Add(keyword, operationBindingsByName[keyword]);
            }
        }
        StaticOperationBindingsByName = operationBindingsByName.ToImmutableDictionary();
        // The comparer has to be passed again here; without it the immutable copy would use
        // case-sensitive lookup and "or" would stop matching OR.
        StaticOperationBindingsByNameIgnoreCase = operationBindingsByNameIC.ToImmutableDictionary(System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each override returns the static table, so nothing is rebuilt per instance.
    /// </summary>
    protected override IImmutableDictionary<QueryOperation, QueryOperationBinding> OperationBindings => StaticOperationBindings;
    protected override IImmutableDictionary<string, (QueryOperationBinding, bool)> OperationBindingsByName 
        => StaticOperationBindingsByName;
    protected override IImmutableDictionary<string, (QueryOperationBinding, bool)> OperationBindingsByNameIgnoreCase
        => StaticOperationBindingsByNameIgnoreCase;
    protected override IImmutableList<char> EscapedCharacters => StaticEscapedCharacters;
    protected override char SpaceSymbol => StaticSpaceSymbol;
    protected override char AnySymbol => StaticAnySymbol;
    protected override char[] SpaceDelimiters => StaticSpaceDelimiters;

    /// <summary>
    /// получить экземпляр исключения по сообщению и индексу (положению в строке запроса), который может вернуть парсер 
    /// </summary>
    /// <param name="query">парсиурющаяся строка</param>
    /// <param name="index">индекс (положение) в строке (если актуально когда выкинуто исключение)</param>
    /// <param name="message">сообщение для исключения</param>
    /// <returns>подготовленное исключение</returns>
    protected override SearchQueryParserException GetException(string query, int index, string message)
    {
        // The query text, error position and message are passed unchanged into the
        // Elastic-specific exception.
        return new ElasticSearchSearchQueryParseException(query, index, message);
    }
}
