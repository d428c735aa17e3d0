/*
 * Tests the query parser's translation of Russian and English operators, brackets, phrases and
 * escapes, and the zero-based position it reports for a syntax error. It also tests how
 * IndexerHelper names indexes, group fields and type pipelines, and that the embedded stop-word
 * list loads.
 */
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Components.SearchQueryParser;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.Tests;

public class ParserAndHelperTests
{
    [Theory]
    [InlineData("кот и (пес ИЛИ мышь)", "кот AND (пес OR мышь)")]
    [InlineData("кот or пес AnD не мышь", "кот OR пес AND NOT мышь")]
    [InlineData("кот+пес !мышь", "кот OR пес NOT мышь")]
    [InlineData("\"черный  кот\" кот* a/b[1]?", "\"черный  кот\" кот* a\\/b\\[1\\]\\?")]
    public void ParsesOperatorsBracketsPhrasesAndEscapes(string query, string expected)
    {
        Assert.Equal(expected, new ElasticIndexedSearchQueryParser().Parse(query));
    }

    [Theory]
    [InlineData("кот (пес", 4)]
    [InlineData("кот) пес", 3)]
    [InlineData("кот \"пес", 4)]
    [InlineData("AND кот", 0)]
    [InlineData("кот OR", 4)]
    [InlineData("кот (пес !)", 9)]
    [InlineData("кот ()", 4)]
    public void RejectsAMalformedQueryAtItsPosition(string query, int position)
    {
        var error = Assert.Throws<ElasticSearchSearchQueryParseException>(() => new ElasticIndexedSearchQueryParser().Parse(query));
        Assert.Equal((query, position), (error.Query, error.QueryIndex));
        Assert.IsAssignableFrom<SearchQueryParserException>(error);
    }

    [Fact]
    public void NamesIndexesAndPipelines()
    {
        // Parts are lowercased and joined after the briraria prefix, with a space becoming a
        // double underscore. An empty first part is left out, and a name of only a dot is
        // rejected.
        Assert.Equal("briraria_ann__my__docs", IndexerHelper.GetFinalIndexName("Ann", "my docs"));
        Assert.Equal("briraria_docs", IndexerHelper.GetFinalIndexName("", "docs"));
        Assert.Throws<ElasticIndexerException>(() => IndexerHelper.GetFinalIndexName("", "."));
        Assert.Equal("__group__meta", IndexerHelper.GetGroupName("Meta"));

        var entity = new SourceMetadata.Entity
        {
            Properties = [new() { Name = "Title", SearchMode = SourceMetadata.SearchMode.FullText }, new() { Name = "Code" }]
        };
        // With Title as FullText the name ends in _$title. Once Code is Morphology the suffix
        // goes, and with every property Classif no pipeline is named.
        Assert.Equal("type_pipelinemodel_$title", IndexerHelper.GetTypePipeline(typeof(PipelineModel), entity));
        entity.Properties[1].SearchMode = SourceMetadata.SearchMode.Morphology;
        Assert.Equal("type_pipelinemodel", IndexerHelper.GetTypePipeline(typeof(PipelineModel), entity));
        entity.Properties.ForEach(p => p.SearchMode = SourceMetadata.SearchMode.Classif);
        Assert.Null(IndexerHelper.GetTypePipeline(typeof(PipelineModel), entity));
    }

    [Fact]
    public async Task ReadsStopWordsFromTheEmbeddedList()
    {
        var settings = await new ElasticAnalyzerSettingsProvider().GetAnalyzerSettings();
        Assert.Contains("и", settings.RussianStopWords);
        // No empty entry may appear, so blank lines in the list must be dropped.
        Assert.DoesNotContain("", settings.RussianStopWords);
    }

    public class PipelineModel
    {
        public string Title;
        public string Code;
    }
}
