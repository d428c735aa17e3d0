/*
 * Runs the indexed search service end to end against a local server that each test starts for
 * itself. A test seeds the sample rows into SampleContext and pushes their ids to the index. It
 * then builds a FullTextFilter, calls InitFilterAsync and then SearchAsync on it, and reads the
 * hits back from filter.FullTextData. The tests cover word-form and phrase matching, highlighting,
 * sort order, paging both ways, group and converter searches, file content search, and the errors
 * raised for unknown types, fields, sort fields and a refused login.
 */
using System.Net;
using System.Text;
using Briraria.Platform.AppSettings.Abstractions;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Settings.Search.Indexer;
using Briraria.Platform.Storage.FullText;
using Briraria.Platform.Storage.Ordering;
using Example;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.Tests;

public class SearchTests
{
    /// <summary>The example's rows pushed to a stand-in of the test's own, and the search service over them.</summary>
    private sealed class Indexed : IAsyncDisposable
    {
        /// <summary>
        /// Provider that owns every service the fixture uses; DisposeAsync releases it before the
        /// server stops.
        /// </summary>
        private ServiceProvider _services;

        public StubHost Stub { get; private set; }

        public IIndexedSearchService Search { get; private set; }

        /// <summary>
        /// The rows are saved before the push because the push is given only their ids, not the
        /// rows. The Assert.True makes the fixture fail at once if the push reports failure. The
        /// search service comes from the same scope as the push.
        /// </summary>
        public static async Task<Indexed> StartAsync()
        {
            var indexed = new Indexed { Stub = await StubHost.StartAsync() };
            indexed._services = indexed.Stub.Services<SampleContext>(SampleContext.Metadata);
            var scope = indexed._services.CreateScope().ServiceProvider;
            var context = scope.GetRequiredService<SampleContext>();
            context.Documents.AddRange(SampleContext.Rows);
            await context.SaveChangesAsync();
            Assert.True(await scope.GetRequiredService<IPushObjectToIndexService>()
                .TryPushAsync(typeof(Document), SampleContext.Rows.Select(row => (object)row.Id), CancellationToken.None));
            indexed.Search = scope.GetRequiredService<IIndexedSearchService>();
            return indexed;
        }

        /// <summary>
        /// InitFilterAsync has to run before SearchAsync. SearchAsync then writes the hits and
        /// total into filter.FullTextData, and the same filter can go back to SearchAsync for
        /// another page. A null converter names no converter in the options.
        /// </summary>
        public async Task<FullTextFilter> FindAsync(string property, string value, IndexerSearchArgs args, bool isGroup = false, string converter = null)
        {
            var filter = new FullTextFilter
            {
                EntityType = typeof(Document), PropertyName = property, Value = value, IsGroup = isGroup,
                Options = new FullTextFilterOptions { Converter = converter }
            };
            await Search.InitFilterAsync(filter);
            await Search.SearchAsync(filter, args);
            return filter;
        }

        /// <summary>
        /// Providers are released first and the server second, the reverse of the order they were
        /// created in.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _services.DisposeAsync();
            await Stub.DisposeAsync();
        }
    }

    /// <summary>
    /// Defaults to ten hits ordered by Created ascending, so most tests expect keys in row order.
    /// </summary>
    private static IndexerSearchArgs Args(SortDirection created = SortDirection.Asc, int size = 10) =>
        new() { Size = size, SortFields = [("Created", created)] };

    /// <summary>
    /// Keeps the order of BatchHits, so assertions on the array check the sort order as well as the
    /// set of keys.
    /// </summary>
    private static int[] Keys(FullTextFilter filter) => filter.FullTextData.BatchHits.Select(h => Convert.ToInt32(h.PrimaryKeyValue)).ToArray();

    /// <summary>
    /// Assert.Single requires exactly one fragment for the field, and the decode turns entities
    /// back into plain text so the markers compare literally.
    /// </summary>
    private static string Decoded(FullTextResultHit hit, string field) => WebUtility.HtmlDecode(Assert.Single(hit.Highlights[field]));

    [Fact]
    public async Task SearchFindsWordFormsWithHighlightsInTheRequestedOrder()
    {
        await using var indexed = await Indexed.StartAsync();
        var args = new IndexerSearchArgs { Size = 10, IncludeHighlight = true, SortFields = [("Created", SortDirection.Desc)] };

        var filter = await indexed.FindAsync("Title", "кошки", args);

        // The query form differs from the forms in both titles, so these two hits come from
        // morphology; newest first puts row 2 before row 1.
        Assert.Equal([2, 1], Keys(filter));
        Assert.Equal(2, filter.FullTextData.TotalCount);
        var hit = filter.FullTextData.BatchHits[1];
        Assert.Equal("<highlight>Кошка</highlight> спит на окне", Decoded(hit, "title"));
        // The one sort value is the Created value as Unix milliseconds, the same value that paging
        // passes back in SortValues.
        Assert.Equal(new DateTimeOffset(2024, 1, 10, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), Convert.ToInt64(Assert.Single(hit.SortValues)));
        Assert.True(hit.Score > 0);

        // Sorting by score puts row 1 first, because its title holds exactly the queried form.
        args.SortFields = [("_FtScore", SortDirection.Desc)];
        Assert.Equal(new[] { 1, 2 }, Keys(await indexed.FindAsync("Title", "кошка", args)));
    }

    [Fact]
    public async Task SearchPagesForwardAndBackInTheCallersOrder()
    {
        await using var indexed = await Indexed.StartAsync();
        var args = Args(size: 2);

        // TotalCount counts all three matches, but page size 2 returns only the first two in
        // ascending order.
        var filter = await indexed.FindAsync("Title", "кошки + ремонт", args);
        Assert.Equal([1, 2], Keys(filter));
        Assert.Equal(3, filter.FullTextData.TotalCount);

        // Searching after the last hit's sort values fetches the remaining row, 3.
        args.ShouldSearchAfter = true;
        args.SortValues = filter.FullTextData.BatchHits[^1].SortValues;
        await indexed.Search.SearchAsync(filter, args);
        Assert.Equal([3], Keys(filter));

        // At this point BatchHits holds only row 3, so searching before its sort values fetches
        // the two rows ahead of it, 1 and 2, in the ascending order the caller asked for rather
        // than reversed.
        args.ShouldSearchAfter = false;
        args.SortValues = filter.FullTextData.BatchHits[0].SortValues;
        await indexed.Search.SearchAsync(filter, args);
        Assert.Equal([1, 2], Keys(filter));
    }

    [Fact]
    public async Task SearchByGroupAndByTheConverterNamedInTheOptions()
    {
        await using var indexed = await Indexed.StartAsync();

        // With IsGroup set, PropertyName names a field group ("Meta", "Default") instead of a
        // single field.
        Assert.Equal(new[] { 3 }, Keys(await indexed.FindAsync("Meta", "дом", Args(), isGroup: true)));
        Assert.Equal(new[] { 1, 2 }, Keys(await indexed.FindAsync("Default", "живот", Args(), isGroup: true)));
        Assert.Empty(Keys(await indexed.FindAsync("Meta", "2024", Args(), isGroup: true)));
        // The Autocomplete converter lets an incomplete stem match both titles.
        Assert.Equal(new[] { 1, 2 }, Keys(await indexed.FindAsync("Title", "кошк", Args(), converter: "Autocomplete")));
    }

    [Fact]
    public async Task PhraseGoesToTheTwinWithoutMorphology()
    {
        await using var indexed = await Indexed.StartAsync();
        var args = Args();
        args.IncludeHighlight = true;

        // A quoted phrase is matched against the twin field title__no_morphology, so only the
        // exact forms match and the highlights come from that field; the next assertion shows that
        // other forms find nothing.
        var filter = await indexed.FindAsync("Title", "\"кошками и собаками\"", args);
        Assert.Equal([2], Keys(filter));
        Assert.Equal("Уход за <highlight>кошками</highlight> <highlight>и</highlight> <highlight>собаками</highlight>",
            Decoded(filter.FullTextData.BatchHits[0], "title__no_morphology"));
        Assert.Empty(Keys(await indexed.FindAsync("Title", "\"кошки и собаки\"", args)));
    }

    [Fact]
    public async Task FillHighlightsAsyncHighlightsTheAcceptedHits()
    {
        await using var indexed = await Indexed.StartAsync();
        var filter = await indexed.FindAsync("Title", "кошки", Args());
        Assert.Equal([1, 2], Keys(filter));
        // The search ran without IncludeHighlight, so no hit carries highlights yet.
        Assert.All(filter.FullTextData.BatchHits, hit => Assert.Empty(hit.Highlights));

        // FillHighlightsAsync highlights only the hits in ProvedHits; here that is row 2 alone.
        filter.FullTextData.ProvedHits.Add(filter.FullTextData.BatchHits[1]);
        await indexed.Search.FillHighlightsAsync(filter, Args());
        Assert.Equal("Уход за <highlight>кошками</highlight> и собаками", Decoded(filter.FullTextData.ProvedHits[0], "title"));

        var empty = await indexed.FindAsync("Title", "", Args());
        // A hand-made hit carrying only key 3, searched with an empty query, gets its whole title
        // back without markers, so highlights are looked up by key.
        empty.FullTextData.ProvedHits.Add(new FullTextResultHit { PrimaryKeyValue = 3 });
        await indexed.Search.FillHighlightsAsync(empty, Args());
        Assert.Equal("Ремонт окон своими руками", Decoded(empty.FullTextData.ProvedHits[0], "title"));
    }

    [Fact]
    public async Task SearchFindsAFileByItsTextWithHighlights()
    {
        await using var stub = await StubHost.StartAsync();
        // Reports get their own provider over ReportIndex.Metadata, separate from the sample rows.
        using var services = stub.Services<ReportContext>(ReportIndex.Metadata);
        // File contents are passed as base64 text.
        await new ReportIndex(services).AddAsync(
            ReportIndex.Create(1, "Акт", Convert.ToBase64String(Encoding.UTF8.GetBytes("Договор поставки оборудования"))),
            ReportIndex.Create(2, "Счёт", Convert.ToBase64String(Encoding.UTF8.GetBytes("Счёт за услуги"))));
        var search = services.GetRequiredService<IIndexedSearchService>();
        var filter = new FullTextFilter
        {
            EntityType = typeof(Report), PropertyName = "Scan", Value = "оборудование",
            Options = new FullTextFilterOptions { Converter = "Text" }
        };

        await search.InitFilterAsync(filter);
        // The Text converter searches the text taken from the file, and the match is reported
        // under scan.attachment.content.
        await search.SearchAsync(filter, new IndexerSearchArgs { Size = 5, IncludeHighlight = true });

        Assert.Equal([1], Keys(filter));
        Assert.Equal("Договор поставки <highlight>оборудования</highlight>", Decoded(filter.FullTextData.BatchHits[0], "scan.attachment.content"));
    }

    [Fact]
    public async Task FillHighlightsAsyncSendsNothingWithoutAcceptedHits()
    {
        await using var indexed = await Indexed.StartAsync();
        var filter = await indexed.FindAsync("Title", "окно", Args());
        // The server is stopped so that any request would fail; the call passing shows that
        // nothing is sent while ProvedHits is empty.
        await indexed.Stub.DisposeAsync();

        await indexed.Search.FillHighlightsAsync(filter, Args());
        Assert.Empty(filter.FullTextData.ProvedHits);
    }

    [Fact]
    public async Task SearchRefusesAnUnknownTypeFieldOrSortField()
    {
        await using var indexed = await Indexed.StartAsync();
        // Report is absent from the SampleContext metadata, so initialising a filter for it
        // throws.
        var unknownType = new FullTextFilter { EntityType = typeof(Report), PropertyName = "Title", Value = "кошка" };
        await Assert.ThrowsAsync<IndexedSearchException>(() => indexed.Search.InitFilterAsync(unknownType));

        var unknownField = new FullTextFilter { EntityType = typeof(Document), PropertyName = "Author", Value = "кошка" };
        await Assert.ThrowsAsync<IndexedSearchException>(() => indexed.Search.InitFilterAsync(unknownField));
        // A failed InitFilterAsync leaves FullTextData unset.
        Assert.Null(unknownField.FullTextData);

        // An unknown sort field passes InitFilterAsync and fails only in SearchAsync, with the
        // field name at the end of the message.
        var error = await Assert.ThrowsAsync<IndexedSearchException>(() => indexed.FindAsync("Title", "кошка", new IndexerSearchArgs { Size = 1, SortFields = [("Author", SortDirection.Asc)] }));
        Assert.EndsWith("Author", error.Message);

        // A first call that the server refused leaves nothing half set up: the next one connects and searches.
        var secret = "ELASTIC_PASSWORD_" + Guid.NewGuid().ToString("N");
        // A variable name unique to this test keeps the wrong value out of ELASTIC_PASSWORD, which
        // every other provider reads.
        Environment.SetEnvironmentVariable(secret, "wrong-password");
        var config = new ElasticCfg { ServerURL = indexed.Stub.Url, Login = "elastic", PasswordSecret = new Secret { Key = secret } };
        using var services = ExampleHost.BuildServices<SampleContext>(config, SampleContext.Metadata, secret);
        var search = services.CreateScope().ServiceProvider.GetRequiredService<IIndexedSearchService>();
        var filter = new FullTextFilter { EntityType = typeof(Document), PropertyName = "Title", Value = "кошки" };
        await Assert.ThrowsAsync<ElasticIndexerException>(() => search.InitFilterAsync(filter));
        // Only the variable's value changes; the same service instance then initialises and
        // searches.
        Environment.SetEnvironmentVariable(secret, StubHost.Password);
        await search.InitFilterAsync(filter);
        await search.SearchAsync(filter, Args());
        Assert.Equal([1, 2], Keys(filter));
    }
}
