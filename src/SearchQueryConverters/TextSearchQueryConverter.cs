/*
 * Renders words and quoted phrases as field:value clauses, escaping symbols first and adding no
 * wildcard. Words target the property's normal field. Phrases of Precision-mode properties target
 * a companion field with the __no_morphology suffix, and other properties use the normal field for
 * phrases too. With several properties, the clauses are ORed inside parentheses.
 */
using System.Linq;
using Briraria.Platform.AppSettings;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;
using Briraria.Platform.Settings.Search.Indexer;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.SearchQueryConverters;

public class TextSearchQueryConverter(IAppSettingsService appSettingsService) : ComplexSearchQueryConverter<SearchQueryConverterCfg>(appSettingsService)
{
    private const string NoMorphologyField = "__no_morphology";

    protected override string ReplaceWord(string original, IReadOnlyList<Property> properties)
    {
        // The return value is ignored, since escaping applies either way. A trailing * survives
        // unescaped, e.g. abc* on field f gives f:abc*.
        TryReplaceSymbols(original, out var escapedQuery);

        if (properties.Count == 1)
        {
            return $"{GetPropertyName(properties[0])}:{escapedQuery}";
        }

        var expression = properties.Select(property => $"{GetPropertyName(property)}:{escapedQuery}");

        return $"({string.Join(" OR ", expression)})";
    }

    protected override string ReplacePhrase(string original, IReadOnlyList<Property> properties)
    {
        // original still carries its quotes, so the escaped phrase is emitted quoted.
        TryReplaceSymbols(original, out var escapedQuery);

        if (properties.Count == 1)
        {
            return $"{GetNoMorphologyPropertyName(properties[0])}:{escapedQuery}";
        }

        var expression = properties.Select(property => $"{GetNoMorphologyPropertyName(property)}:{escapedQuery}");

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

    /// <summary>
    /// Only Precision-mode properties get the suffix, appended after GetFieldName, e.g. a field
    /// named f becomes f__no_morphology.
    /// </summary>
    private static string GetNoMorphologyPropertyName(Property property)
    {
        return GetPropertyName(property) +
            (property.SearchMode == SearchMode.Precision ? NoMorphologyField : string.Empty);
    }

    private static string GetPropertyName(Property property)
    {
        var propertyName = property.IsBlob ?
            property.GetName + ".attachment.content" :
            property.GetName;

        return propertyName.GetFieldName();
    }
}
