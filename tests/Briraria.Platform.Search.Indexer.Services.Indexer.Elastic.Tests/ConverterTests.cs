/*
 * Checks the Lucene query strings that the Text, Classif and Autocomplete converters build over
 * one or several properties. It also checks the single error message they give for malformed input
 * and the fallback values of the converter settings.
 */
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.Properties;
using Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.SearchQueryConverters;
using Briraria.Platform.Settings.Search.Indexer;
using Briraria.Platform.Storage.Exceptions;
using Example;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.Tests;

public class ConverterTests
{
    private static readonly SearchQueryConverterProvider Converters = new(new AppSettingsService(new ElasticCfg()));

    private static readonly SourceMetadata.Property Title = new() { Name = "Title", SearchMode = SourceMetadata.SearchMode.Morphology };
    private static readonly SourceMetadata.Property Code = new() { Name = "Code" };
    private static readonly SourceMetadata.Property Scan = new() { Name = "Scan", IsBlob = true };

    [Theory]
    [InlineData("Text", "кот пес", "title:кот AND title:пес")]
    [InlineData("Text", "(кот + пес) !мышь", "(title:кот OR title:пес) AND NOT title:мышь")]
    [InlineData("Text", "\"черный кот\" a/b", "title__no_morphology:\"черный кот\" AND title:a\\/b")]
    [InlineData("Classif", "ab12 cd*", "title:ab12* AND title:cd*")]
    [InlineData("Classif", "a/b", "title:a\\/b")]
    [InlineData("Autocomplete", "кошка 12", "title:кошка* title:12")]
    public async Task ConvertsAQueryOverOneProperty(string converter, string query, string expected)
    {
        Assert.Equal(expected, await Converters.GetConverter(converter).ConvertAsync(query, [Title]));
    }

    [Theory]
    [InlineData("Text", "кот", "(title:кот OR code:кот OR scan.attachment.content:кот)")]
    [InlineData("Classif", "кот", "(title:кот* OR code:кот* OR scan.attachment.content:кот*)")]
    [InlineData("Autocomplete", "кошка", "(title:кошка* OR code:кошка* OR scan.attachment.content:кошка*)")]
    public async Task ConvertsAQueryOverSeveralProperties(string converter, string query, string expected)
    {
        Assert.Equal(expected, await Converters.GetConverter(converter).ConvertAsync(query, [Title, Code, Scan]));
    }

    [Theory]
    [InlineData("Text", "(кот")]
    [InlineData("Text", "кот)")]
    [InlineData("Text", "кот + !пес")]
    [InlineData("Text", "кот*пес")]
    [InlineData("Classif", "+ кот")]
    [InlineData("Autocomplete", "кот")]
    public async Task RejectsAMalformedQueryWithTheSyntaxErrorText(string converter, string query)
    {
        var error = await Assert.ThrowsAnyAsync<BusinessLogicException>(() => Converters.GetConverter(converter).ConvertAsync(query, [Title]));
        // The message is checked both as literal text and against the resource, so changing either
        // one breaks this test.
        Assert.Equal("При поиске встретилась ошибка синтаксиса поиска.", error.Message);
        Assert.Equal(Resources.FullTextQuerySyntaxError, error.Message);
    }

    [Fact]
    public void ConverterSettingsFallBackToDefaults()
    {
        var empty = new SearchQueryConverterCfg();
        // The defaults are the regex-escaped + and ! and a minimum length of 4, returned as a
        // long.
        Assert.Equal((@"\+", @"\!", 4L), (empty.GetOrCharactersPattern(), empty.GetNotCharactersPattern(), empty.GetAutocompleteMinLength()));
        var given = new SearchQueryConverterCfg { OrCharactersPattern = "[|]", AutocompleteMinLength = 2 };
        Assert.Equal(("[|]", 2L), (given.GetOrCharactersPattern(), given.GetAutocompleteMinLength()));
    }
}
