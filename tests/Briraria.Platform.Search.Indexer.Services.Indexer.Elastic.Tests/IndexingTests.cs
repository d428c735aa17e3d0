/*
 * Integration tests that drive the Elastic indexer, push service, search service and settings
 * service against a StubHost and then inspect the server through stub.Client. Each test starts its
 * own StubHost and builds a provider with stub.Services for one context and its metadata, so tests
 * share no server state. Index names such as Report are the names passed to the indexer, while the
 * stub is queried by the final names like ReportIndex.IndexName or briraria_elastic__document.
 */
using System.Net;
using System.Text;
using Briraria.Platform.AppSettings.Abstractions;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Settings.Search.Indexer;
using Briraria.Platform.Storage.FullText;
using Example;
using Microsoft.Extensions.DependencyInjection;
using Nest;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.Tests;

public class IndexingTests
{
    /// <summary>
    /// Gives the encoded file contents used for the scan attachment. Passing plain text instead
    /// makes the attachment processor fail for that document.
    /// </summary>
    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Runs a query_string search, where the default *:* matches every document. It returns the ids
    /// in sorted order, so the assertions don't depend on hit order.
    /// </summary>
    private static async Task<string[]> IdsAsync(StubHost stub, string index, string query = "*:*")
    {
        var response = await stub.Client.SearchAsync<object>(s => s.Index(index).Query(q => q.QueryString(qs => qs.Query(query))));
        Assert.True(response.IsValid, response.DebugInformation);
        return response.Hits.Select(h => h.Id).Order().ToArray();
    }

    [Fact]
    public async Task AddIndexAsyncCreatesTheIndexWithItsSettingsMappingAndPipeline()
    {
        await using var stub = await StubHost.StartAsync();
        // The shard count given here through CommonIndexCfg is what the index settings must report
        // below.
        using var services = stub.Services<ReportContext>(ReportIndex.Metadata, new CommonIndexCfg { NumberOfShards = 3 });
        var reports = new ReportIndex(services);

        Assert.False(await reports.Indexer.HasIndexAsync("Report"));
        await reports.Indexer.AddIndexAsync("Report", reports.ModelType, reports.FieldGroups, reports.Entity);
        Assert.True(await reports.Indexer.HasIndexAsync("Report"));

        var index = (await stub.Client.Indices.GetAsync(ReportIndex.IndexName)).Indices[ReportIndex.IndexName];
        Assert.Equal(3, index.Settings.NumberOfShards);
        Assert.Equal(["BrirariaClassifAnalyzer", "BrirariaTextAnalyzer", "BrirariaTextAnalyzerNoMorphology"], index.Settings.Analysis.Analyzers.Keys.Order());
        // StopWords holds either one word or a list, and Match turns both forms into a list.
        Assert.Contains("и", ((IStopTokenFilter)index.Settings.Analysis.TokenFilters["russian_stop_words"]).StopWords.Match(word => [word], words => words));

        var properties = index.Mappings.Properties;
        Assert.Equal("BrirariaTextAnalyzer", ((ITextProperty)properties["body"]).Analyzer);
        Assert.Equal("BrirariaTextAnalyzerNoMorphology", ((ITextProperty)properties["body__no_morphology"]).Analyzer);
        // body gets no copy_to, while code is copied into the default and meta group fields.
        Assert.Null(((ITextProperty)properties["body"]).CopyTo);
        Assert.Equal(["__group__default", "__group__meta"], ((ITextProperty)properties["code"]).CopyTo.Select(f => f.Name).Order());
        Assert.Equal("BrirariaClassifAnalyzer", ((ITextProperty)properties["__group__meta"]).Analyzer);
        Assert.Equal("long", properties["pages"].Type);
        Assert.IsAssignableFrom<IDateProperty>(properties["issued"]);
        Assert.IsAssignableFrom<ITextProperty>(((IObjectProperty)properties["authors"]).Properties["name"]);
        // The blob property scan maps to an object whose attachment.content uses the text
        // analyzer, matching where the pipeline's attachment processor writes.
        var attachment = (IObjectProperty)((IObjectProperty)properties["scan"]).Properties["attachment"];
        Assert.Equal("BrirariaTextAnalyzer", ((ITextProperty)attachment.Properties["content"]).Analyzer);

        // The pipeline name is type_, then the lowercased model type name, then _$body.
        var pipelineName = $"type_{reports.ModelType.Name.ToLower()}_$body";
        var pipeline = (await stub.Client.Ingest.GetPipelineAsync(p => p.Id(pipelineName))).Pipelines[pipelineName];
        // The processor names are compared in order, so the pipeline must run set, attachment,
        // remove, set.
        Assert.Equal(["set", "attachment", "remove", "set"], pipeline.Processors.Select(p => p.Name));
    }

    [Fact]
    public async Task AddToIndexAsyncCreatesTheIndexOnceAndAnswersTheFailedItems()
    {
        await using var stub = await StubHost.StartAsync();
        using var services = stub.Services<ReportContext>(ReportIndex.Metadata);
        var first = new ReportIndex(services.CreateScope().ServiceProvider);
        var second = new ReportIndex(services.CreateScope().ServiceProvider);

        // Two scopes add concurrently, so the index has to be created once, and neither batch may
        // fail on an index that already exists.
        var responses = await Task.WhenAll(
            first.AddAsync(ReportIndex.Create(1, "Акт приёмки", Base64("Договор поставки оборудования")),
                ReportIndex.Create(2, "Счёт", "это не base64")),
            second.AddAsync(ReportIndex.Create(3, "Письмо", Base64("Прочее"))));

        Assert.Equal("2", Assert.Single(responses[0].ItemsWithErrors).Id);
        Assert.Empty(responses[1].ItemsWithErrors);
        // 8 shards are expected though no CommonIndexCfg is passed here. An index created
        // implicitly by a bulk request in StubStore would get 1 instead.
        Assert.Equal(8, (await stub.Client.Indices.GetAsync(ReportIndex.IndexName)).Indices[ReportIndex.IndexName].Settings.NumberOfShards);
        Assert.Equal(["1", "3"], await IdsAsync(stub, ReportIndex.IndexName));
        // оборудование finds the extracted оборудования through the morphology analyzer, while the
        // no_morphology field below needs the exact phrase.
        Assert.Equal(["1"], await IdsAsync(stub, ReportIndex.IndexName, "scan.attachment.content:оборудование"));
        Assert.Equal(["1"], await IdsAsync(stub, ReportIndex.IndexName, "scan.attachment.content__no_morphology:\"поставки оборудования\""));
        // The report was added as Акт приёмки, and the query spells it with е.
        Assert.Equal(["1"], await IdsAsync(stub, ReportIndex.IndexName, "body__no_morphology:приемки"));
        // The base64 source field is dropped by the pipeline, so nothing is searchable under
        // scan.contentBase64.
        Assert.Empty(await IdsAsync(stub, ReportIndex.IndexName, "scan.contentBase64:*"));
    }

    [Fact]
    public async Task DeleteFromIndexAsyncRemovesObjectsById()
    {
        await using var stub = await StubHost.StartAsync();
        using var services = stub.Services<ReportContext>(ReportIndex.Metadata);
        var reports = new ReportIndex(services);
        await reports.AddAsync(ReportIndex.Create(1, "Один", Base64("один")), ReportIndex.Create(2, "Два", Base64("два")));

        // Id 5 was never indexed, yet deleting it produces no error item.
        Assert.Empty((await reports.Indexer.DeleteFromIndexAsync("Report", ["1", "5"])).ItemsWithErrors);
        Assert.Equal(["2"], await IdsAsync(stub, ReportIndex.IndexName));
    }

    [Fact]
    public async Task DeleteIndexAsyncRemovesTheIndexAndItsPipeline()
    {
        await using var stub = await StubHost.StartAsync();
        using var services = stub.Services<ReportContext>(ReportIndex.Metadata);
        var reports = new ReportIndex(services);
        await reports.Indexer.AddIndexAsync("Report", reports.ModelType, reports.FieldGroups, reports.Entity);
        var pipelineName = $"type_{reports.ModelType.Name.ToLower()}_$body";
        Assert.True((await stub.Client.Ingest.GetPipelineAsync(p => p.Id(pipelineName))).IsValid);

        Assert.True(await reports.Indexer.DeleteIndexAsync("Report", reports.ModelType));
        Assert.False(await reports.Indexer.HasIndexAsync("Report"));
        // The pipeline is removed together with the index, and a second delete of the missing
        // index answers false.
        Assert.Equal(404, (await stub.Client.Ingest.GetPipelineAsync(p => p.Id(pipelineName))).ApiCall.HttpStatusCode);
        Assert.False(await reports.Indexer.DeleteIndexAsync("Report", reports.ModelType));
    }

    [Fact]
    public async Task PushReadsRowsByIdThroughTheConnectorAndIndexesThem()
    {
        await using var stub = await StubHost.StartAsync();
        using var services = stub.Services<SampleContext>(SampleContext.Metadata);
        using var scope = services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<SampleContext>();
        context.Documents.AddRange(SampleContext.Rows);
        await context.SaveChangesAsync();
        var push = scope.ServiceProvider.GetRequiredService<IPushObjectToIndexService>();

        Assert.True(await push.IsSupportedTypeAsync(typeof(Document)));
        // Ids are given as the string 1 and the number 3, and both must resolve to their rows.
        Assert.True(await push.TryPushAsync(typeof(Document), ["1", 3], CancellationToken.None));
        Assert.Equal(["1", "3"], await IdsAsync(stub, "briraria_elastic__document"));
        // Only row 3 is expected to match дом through the meta group field.
        Assert.Equal(["3"], await IdsAsync(stub, "briraria_elastic__document", "__group__meta:дом"));
    }

    [Fact]
    public async Task PushReadsCompositeKeysAndNestedEntities()
    {
        await using var stub = await StubHost.StartAsync();
        using var services = stub.Services<LineContext>(LineContext.Metadata);
        using var scope = services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<LineContext>();
        context.Lines.AddRange(
            new Line { OrderId = 7, Number = 1, Text = "Поставка труб", Tags = [new Author { Name = "металл" }] },
            new Line { OrderId = 8, Number = 2, Text = "Монтаж" },
            new Line { OrderId = 8, Number = 1, Text = "Прочее", Tags = [new Author { Name = "металл" }] });
        await context.SaveChangesAsync();

        // The key parts come in mixed types (string 7 with long 1, int 8 with string 2), which the
        // push must match against the rows' keys.
        var ids = new object[]
        {
            new Dictionary<string, object> { ["OrderId"] = "7", ["Number"] = 1L },
            new Dictionary<string, object> { ["OrderId"] = 8, ["Number"] = "2" }
        };
        Assert.True(await scope.ServiceProvider.GetRequiredService<IPushObjectToIndexService>().TryPushAsync(typeof(Line), ids, CancellationToken.None));
        // The hits carry the ids 7 and 8. The unpushed line (8, 1) also has the металл tag, so the
        // next query shows it was not indexed.
        Assert.Equal(["7", "8"], await IdsAsync(stub, "briraria_elastic__line"));
        Assert.Equal(["7"], await IdsAsync(stub, "briraria_elastic__line", "tags.name:металл"));
        Assert.Equal(["8"], await IdsAsync(stub, "briraria_elastic__line", "number:2"));

        // A hit's composite key is found again by the id it was indexed under, so its highlights are filled.
        var search = scope.ServiceProvider.GetRequiredService<IIndexedSearchService>();
        // The query word трубы differs from the stored труб, so the hit depends on word-form
        // matching.
        var filter = new FullTextFilter { EntityType = typeof(Line), PropertyName = "Text", Value = "трубы" };
        await search.InitFilterAsync(filter);
        await search.SearchAsync(filter, new IndexerSearchArgs { Size = 5 });
        // The hit is copied from BatchHits into ProvedHits, because FillHighlightsAsync is called
        // with ProvedHits holding it.
        filter.FullTextData.ProvedHits.Add(Assert.Single(filter.FullTextData.BatchHits));
        await search.FillHighlightsAsync(filter, new IndexerSearchArgs());
        // The fragment is compared after HTML decoding.
        Assert.Equal("Поставка <highlight>труб</highlight>", WebUtility.HtmlDecode(Assert.Single(filter.FullTextData.ProvedHits[0].Highlights["text"])));
    }

    [Fact]
    public async Task PushAnswersFalseForAnUnknownTypeAnEntityWithoutMetadataOrWithAFile()
    {
        await using var stub = await StubHost.StartAsync();
        // Empty metadata makes even Document, which is supported in the previous test,
        // unsupported.
        using var documents = stub.Services<SampleContext>(new SourceMetadata());
        var push = documents.CreateScope().ServiceProvider.GetRequiredService<IPushObjectToIndexService>();
        Assert.False(await push.IsSupportedTypeAsync(typeof(Report)));
        Assert.False(await push.TryPushAsync(typeof(Report), [1], CancellationToken.None));
        Assert.False(await push.IsSupportedTypeAsync(typeof(Document)));
        Assert.False(await push.TryPushAsync(typeof(Document), [1], CancellationToken.None));

        using var reports = stub.Services<ReportContext>(ReportIndex.Metadata);
        push = reports.CreateScope().ServiceProvider.GetRequiredService<IPushObjectToIndexService>();
        Assert.True(await push.IsSupportedTypeAsync(typeof(Report)));
        // Report is supported here, yet pushing it answers false, and the check below shows no
        // index was created by any of these pushes.
        Assert.False(await push.TryPushAsync(typeof(Report), [1], CancellationToken.None));
        var indices = await stub.Client.Indices.GetAsync(Indices.All);
        Assert.True(indices.IsValid);
        Assert.Empty(indices.Indices);
    }

    [Fact]
    public async Task SettingsServiceReadsTheSecretAndPingsTheServer()
    {
        await using var stub = await StubHost.StartAsync();
        // The test expects the ELASTIC_PASSWORD environment variable to hold StubHost.Password,
        // since the expected config password is StubHost.Password.
        var stored = new ElasticCfg
        {
            ServerURL = stub.Url, Login = "elastic", PasswordSecret = new Secret { Key = "ELASTIC_PASSWORD" },
            HighlightsFragmentMaxSize = 50, SearchQueryTimeout = 30, CommonIndexCfg = new CommonIndexCfg { NumberOfShards = 2 }
        };
        var settings = new ElasticIndexerSettingsService(new AppSettingsService(stored), new EnvironmentSecretStore());

        var config = await settings.GetSettingsAsync();
        // IndexingQueryTimeout is not set in stored, so 60 is its fallback.
        Assert.Equal((StubHost.Password, 60L, 30L, 50L, 2L),
            (config.Password, config.IndexingQueryTimeout, config.SearchQueryTimeout, config.HighlightsFragmentMaxSize, config.CommonIndexCfg.NumberOfShards));
        Assert.True((await (await settings.GetClientAsync()).PingAsync()).IsValid);
        Assert.NotNull(await settings.GetLowLevelClientAsync());

        var wrong = new ElasticCfg { ServerURL = stub.Url, Login = "elastic", Password = "wrong-password" };
        // A rejected login must give an ElasticIndexerException whose message names the server
        // URL, for both the high-level and the low-level client.
        Assert.Contains(stub.Url, (await Assert.ThrowsAsync<ElasticIndexerException>(() => settings.GetClientAsync(wrong))).Message);
        Assert.Contains(stub.Url, (await Assert.ThrowsAsync<ElasticIndexerException>(() => settings.GetLowLevelClientAsync(wrong))).Message);
    }

    [Fact]
    public async Task SettingsServiceRefusesSettingsWithoutAServerAddress()
    {
        // The secret store is null, so the test relies on the missing address being reported
        // before any secret is read.
        var settings = new ElasticIndexerSettingsService(new AppSettingsService(new ElasticCfg { PasswordSecret = new Secret() }), null);
        var error = await Assert.ThrowsAsync<ElasticIndexerException>(() => settings.GetClientAsync());
        Assert.Equal("Не указан адрес ElasticSearch", error.Message);
    }
}
