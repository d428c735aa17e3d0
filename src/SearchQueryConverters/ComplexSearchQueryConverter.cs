/*
 * Checks a user's full-text query and rewrites it into boolean query-string syntax, tokenizing it
 * with one regex built from configurable character patterns. ConvertAsync first refreshes the
 * settings and regexes, then walks the matches left to right. It emits AND NOT, OR, AND and
 * parentheses, or the subclass's rendering of words and phrases. It throws
 * SearchQueryConverterException on any unmatched text, doubled operator or unbalanced bracket.
 * Subclasses supply the four patterns and the word and phrase rendering, and can call
 * TryReplaceSymbols to escape symbols. The config and both regexes are instance fields shared by
 * all calls on one converter.
 */
using System.Text;
using System.Text.RegularExpressions;
using Briraria.Platform.AppSettings;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;
using Briraria.Platform.Search.Indexer.Services.Components.SearchQueryConverters;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.SearchQueryConverters;

/// <summary>
/// Конвертер в сложном режиме.
/// </summary>
public abstract class ComplexSearchQueryConverter<TCfg>(IAppSettingsService appSettingsService)
    : ISearchQueryConverter
    where TCfg : class, new()
{
    private readonly IAppSettingsService _appSettingsService = appSettingsService;

    /// <summary>
    /// Set by InitAsync before the regexes are built; the subclasses' pattern getters read from it.
    /// </summary>
    protected TCfg SearchQueryConverterCfg = null!;

    private Regex _regex = null!;
    private Regex _regexForEscaped = null!;

    public async Task<string> ConvertAsync(string sourceQuery,
        IReadOnlyList<Property> properties,
        CancellationToken cancellationToken = default)
    {
        // Settings are reread on every call, so a pattern change takes effect without recreating
        // the converter.
        await InitAsync(cancellationToken);

        // Count of characters consumed so far. Matches come in order without overlap, so a match
        // starting beyond this count means some text matched no alternative.
        long parsedSymbols = 0;
        short open = 0;
        // End position of the last NOT or OR, which already includes its surrounding whitespace.
        // An operator starting exactly there means two operators in a row, which is rejected.
        var notOrOrIndex = -1;

        var convertedQuery = new StringBuilder();

        foreach (Match match in _regex.Matches(sourceQuery))
        {
            if (parsedSymbols < match.Index)
            {
                throw new SearchQueryConverterException(Properties.Resources.FullTextQuerySyntaxError);
            }

            parsedSymbols += match.Length;

            if (match.Groups["phrase"].Success)
            {
                convertedQuery.Append(ReplacePhrase(match.Value, properties));
            }

            if (match.Groups["word"].Success)
            {
                convertedQuery.Append(ReplaceWord(match.Value, properties));
            }

            if (match.Groups["not"].Success)
            {
                if (notOrOrIndex == match.Index)
                {
                    throw new SearchQueryConverterException(Properties.Resources.FullTextQuerySyntaxError);
                }

                notOrOrIndex = match.Index + match.Length;
                convertedQuery.Append(" AND NOT ");
            }

            if (match.Groups["or"].Success)
            {
                if (notOrOrIndex == match.Index)
                {
                    throw new SearchQueryConverterException(Properties.Resources.FullTextQuerySyntaxError);
                }

                notOrOrIndex = match.Index + match.Length;
                convertedQuery.Append(" OR ");
            }

            // Whitespace next to an operator or bracket is absorbed by those groups, and the
            // delimiterTrim group takes the edges and emits nothing. So only whitespace between
            // two operands reaches here and becomes AND.
            if (match.Groups["delimiter"].Success)
            {
                convertedQuery.Append(" AND ");
            }

            if (match.Groups["open"].Success)
            {
                open++;
                convertedQuery.Append('(');
            }

            if (match.Groups["close"].Success)
            {
                // Going negative means a ) with no earlier matching (. An unclosed ( is caught
                // after the loop.
                open--;
                if (open < 0)
                {
                    throw new SearchQueryConverterException(Properties.Resources.FullTextQuerySyntaxError);
                }

                convertedQuery.Append(')');
            }

            // A * followed by a letter or symbol, i.e. a leading or inner wildcard, is refused.
            if (match.Groups["exceptWord"].Success)
            {
                throw new SearchQueryConverterException(Properties.Resources.FullTextQuerySyntaxError);
            }
        }

        // An empty query has no matches, passes both checks and returns an empty string.
        if (open > 0)
        {
            throw new SearchQueryConverterException(Properties.Resources.FullTextQuerySyntaxError);
        }

        // Catches unmatched trailing text, which the in-loop gap check cannot see because no later
        // match follows it.
        if (parsedSymbols < sourceQuery.Length)
        {
            throw new SearchQueryConverterException(Properties.Resources.FullTextQuerySyntaxError);
        }

        return convertedQuery.ToString();
    }

    #region [= Init =]

    protected abstract string ReplaceWord(string original, IReadOnlyList<Property> properties);

    protected abstract string ReplacePhrase(string original, IReadOnlyList<Property> properties);

    protected abstract string GetNotCharactersPattern();

    protected abstract string GetOrCharactersPattern();

    protected abstract string GetLetterPattern();

    protected abstract string GetSymbolPattern();

    protected virtual string ReplaceSymbol(string symbol)
    {
        // Prefixes a backslash so the query-string parser reads the symbol literally. Subclasses
        // may override this.
        return '\\' + symbol;
    }

    private async Task InitAsync(CancellationToken cancellationToken)
    {
        // Reads the Default settings entry. A null result falls back to new TCfg().
        var searchQueryConverterCfg = await _appSettingsService.GetAsync<TCfg>("Default", cancellationToken);

        // == on a generic class type compares references, so the regexes are rebuilt whenever the
        // service returns a different instance, even one with equal contents. After a null result,
        // this check also fails on every later call.
        if (SearchQueryConverterCfg != null && searchQueryConverterCfg == SearchQueryConverterCfg)
        {
            return;
        }

        SearchQueryConverterCfg = searchQueryConverterCfg ?? new TCfg();
        _regex = new Regex(BuildPattern(), RegexOptions.Compiled);
        _regexForEscaped = new Regex(BuildPatternForEscaped(), RegexOptions.Compiled);
    }

    /// <summary>
    /// Escapes each unescaped symbol in source through ReplaceSymbol and reports whether any was
    /// escaped. A * is left as is and not counted, but it is allowed only as the last character,
    /// else the query is rejected. If the symbol pattern matches *, this means a * inside a quoted
    /// phrase always fails, because the closing quote follows it.
    /// </summary>
    protected bool TryReplaceSymbols(string source, out string replacedQuery)
    {
        var hasSymbols = false;
        replacedQuery = _regexForEscaped.Replace(source, match =>
        {
            if (!match.Groups["symbol"].Success)
            {
                return match.Value;
            }

            if (match.Value != "*")
            {
                hasSymbols = true;
                return ReplaceSymbol(match.Value);
            }

            if (match.Index < source.Length - 1)
            {
                throw new SearchQueryConverterException(Properties.Resources.FullTextQuerySyntaxError);
            }

            return match.Value;
        });

        return hasSymbols;
    }

    /// <summary>
    /// Alternatives are tried in order at each position: open, close, not and or take precedence
    /// over word, and delimiterTrim over delimiter. ( must start the query or follow whitespace, an
    /// operator character or another (. ) must end the query or precede whitespace, an operator
    /// character or another ).
    /// </summary>
    private string BuildPattern()
    {
        var builder = new StringBuilder();
        // check by open, both redundant and missed, characters can be checked by close characters

        builder.Append(@"(?<open>(?<=^|\s|");
        builder.Append(GetNotCharactersPattern());
        builder.Append('|');
        builder.Append(GetOrCharactersPattern());
        builder.Append(@"|\()\(\s*)"); // '(' followed by possibly whitespaces
        builder.Append('|');

        builder.Append(@"(?<close>\s*\)(?=$|\s|");
        builder.Append(GetNotCharactersPattern());
        builder.Append('|');
        builder.Append(GetOrCharactersPattern());
        builder.Append(@"|\)))"); // follow by end of string or behind possibly whitespaces
        builder.Append('|');

        // NOT and OR absorb surrounding whitespace and may neither start nor end the query, so an
        // operator at either edge does not match these groups.
        builder.Append(@"(?<not>(?<!^)\s*");
        builder.Append(GetNotCharactersPattern());
        builder.Append(@"\s*(?!$))"); // not begin at the start of string or end at the end of string
        builder.Append('|');

        builder.Append(@"(?<or>(?<!^)\s*");
        builder.Append(GetOrCharactersPattern());
        builder.Append(@"\s*(?!$))"); // or begin at the start of string or end at the end of string
        builder.Append('|');

        builder.Append(@"(?<phrase>\""(?:");
        builder.Append(GetLetterPattern());
        builder.Append('|');
        builder.Append(GetSymbolPattern());
        builder.Append('|');
        builder.Append(@"\s)+\"")"); // phrase must contain letters or symbols
        builder.Append('|');

        builder.Append(@"(?<exceptWord>\*(");
        builder.Append(GetLetterPattern());
        builder.Append('|');
        builder.Append(GetSymbolPattern());
        builder.Append("))"); // exception catch, * followed by letters or symbols
        builder.Append('|');

        // One or more letters or symbols, optionally ending in a single * that no further letter
        // or symbol follows. The lookahead keeps a quote from starting a word.
        builder.Append(@"(?<word>(?!\"")(");
        builder.Append(GetLetterPattern());
        builder.Append('|');
        builder.Append(GetSymbolPattern());
        builder.Append(")+(\\*(?!");
        builder.Append(GetLetterPattern());
        builder.Append('|');
        builder.Append(GetSymbolPattern());
        builder.Append("))?)");
        builder.Append('|');

        // Leading and trailing whitespace is counted as parsed but emits nothing.
        builder.Append(@"(?<delimiterTrim>(?:^\s+)|(?:\s+$))");
        builder.Append('|');

        builder.Append(@"(?<delimiter>\s+)");

        return builder.ToString();
    }

    private string BuildPatternForEscaped()
    {
        var builder = new StringBuilder();
        // Matches either a lone backslash, returned unchanged, or a symbol not preceded by one.
        // The lookbehind keeps an already escaped character from being escaped twice.
        builder.Append(@"(?:\\)|(?<symbol>(?<!\\)");
        builder.Append(GetSymbolPattern());
        builder.Append(')');

        return builder.ToString();
    }

    #endregion
}
