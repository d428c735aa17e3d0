/*
 * Turns the words and quoted phrases found by the base converter into field:value clauses in
 * query-string syntax, prefix-matching plain words. A word ending in * is sent to ReplacePhrase
 * and inserted as written. A word containing other symbols is escaped and gets no trailing *. When
 * several properties are given, the clauses are joined with OR inside parentheses.
 */
using System.Linq;
using Briraria.Platform.AppSettings;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;
using Briraria.Platform.Settings.Search.Indexer;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.SearchQueryConverters;

public class ClassifSearchQueryConverter(IAppSettingsService appSettingsService) : ComplexSearchQueryConverter<SearchQueryConverterCfg>(appSettingsService)
{
    protected override string ReplaceWord(string original, IReadOnlyList<Property> properties)
    {
        // если в конце есть *, делаем длинную фразу.
        if (original.EndsWith("*"))
        {
            return ReplacePhrase(original, properties);
        }

        // A single property yields a bare clause, e.g. f:abc*, with no parentheses.
        if (properties.Count == 1)
        {
            return GetWordExpression(properties[0], original);
        }

        var expression = properties.Select(property => GetWordExpression(property, original));

        return $"({string.Join(" OR ", expression)})";
    }

    private string GetWordExpression(Property property, string word)
    {
        var propertyName = GetPropertyName(property);
        var hasSymbol = TryReplaceSymbols(word, out var symbolReplaced);

        // A word without symbols gets * appended for prefix matching, e.g. abc on field f becomes
        // f:abc*. Once a symbol has been escaped, the word is matched as written, without the *.
        return !hasSymbol
            ? $"{propertyName}:{word}*"
            : $"{propertyName}:{symbolReplaced}";
    }

    private string GetPhraseExpression(Property property, string query)
    {
        var propertyName = GetPropertyName(property);

        return $"{propertyName}:{query}";
    }

    /// <summary>
    /// Phrases are not escaped. original is the whole match, so a quoted phrase keeps its quotes,
    /// e.g. f:"a b".
    /// </summary>
    protected override string ReplacePhrase(string original, IReadOnlyList<Property> properties)
    {
        if (properties.Count == 1)
        {
            return GetPhraseExpression(properties[0], original);
        }

        var expression = properties.Select(property => GetPhraseExpression(property, original));

        return $"({string.Join(" OR ", expression)})";
    }

    protected override string GetNotCharactersPattern()
    {
        return SearchQueryConverterCfg.GetNotCharactersPattern();
    }

    protected override string GetOrCharactersPattern()
    {
        return SearchQueryConverterCfg.GetOrCharactersPattern();
    }

    protected override string GetLetterPattern()
    {
        return SearchQueryConverterCfg.GetLetterPattern();
    }

    protected override string GetSymbolPattern()
    {
        return SearchQueryConverterCfg.GetSymbolPattern();
    }

    private static string GetPropertyName(Property property)
    {
        // Blob properties are searched in their attachment content subfield rather than in the
        // property itself. The result then goes through GetFieldName.
        var propertyName = property.IsBlob ?
            property.GetName + ".attachment.content" :
            property.GetName;

        return propertyName.GetFieldName();
    }
}
