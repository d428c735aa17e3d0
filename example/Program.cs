/*
 * Seeds an in-memory context with three documents, pushes them to the search server by Id, and
 * runs a relevance-sorted full-text search on Title with highlighting. The order matters: rows are
 * saved before the push, which is given only ids. InitFilterAsync runs before SearchAsync, and
 * hits are moved into ProvedHits before FillHighlightsAsync fills their highlights.
 */
using System.Net;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Storage.FullText;
using Briraria.Platform.Storage.Ordering;
using Example;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

// Pushes a few rows to the search server and searches them for the query given on the command line.
var query = args.Length > 0 ? string.Join(' ', args) : "кошки";
// Disposing the provider and scope at the end of the program releases the context and HTTP
// clients.
using var services = ExampleHost.BuildServices<SampleContext>(ExampleHost.ConfigFromEnvironment(), SampleContext.Metadata, "example");
using var scope = services.CreateScope();

var context = scope.ServiceProvider.GetRequiredService<SampleContext>();
// Rows builds new objects on every access, so the instances added here differ from those read
// later; only the Id values tie them together.
context.Documents.AddRange(SampleContext.Rows);
await context.SaveChangesAsync();

var push = scope.ServiceProvider.GetRequiredService<IPushObjectToIndexService>();
// Only Id values are sent, matching the Id property that the metadata marks as primary key.
var pushed = await push.TryPushAsync(typeof(Document), SampleContext.Rows.Select(row => (object)row.Id), CancellationToken.None);
Console.WriteLine($"Pushed {SampleContext.Rows.Length} rows: {pushed}");
foreach (var row in SampleContext.Rows)
{
    Console.WriteLine($"  {row.Id}: {row.Title} [{row.Category}] {row.Created:yyyy-MM-dd}");
}

var search = scope.ServiceProvider.GetRequiredService<IIndexedSearchService>();
// Title is the property the metadata marks for morphology search.
var filter = new FullTextFilter { EntityType = typeof(Document), PropertyName = nameof(Document.Title), Value = query };
// Ten hits at most, sorted by relevance, highest first.
var searchArgs = new IndexerSearchArgs { Size = 10, IncludeHighlight = true, SortFields = [("_FtScore", SortDirection.Desc)] };
await search.InitFilterAsync(filter);
await search.SearchAsync(filter, searchArgs);
// TotalCount can exceed the number of batch hits when more than ten documents match.
Console.WriteLine($"Found {filter.FullTextData.TotalCount} for \"{query}\"");
foreach (var hit in filter.FullTextData.BatchHits)
{
    Console.WriteLine($"  {hit.PrimaryKeyValue} (score {hit.Score:0.###}): {Show(hit)}");
}

// Every hit on this page is accepted, so highlights are requested for all of them.
filter.FullTextData.ProvedHits.AddRange(filter.FullTextData.BatchHits);
await search.FillHighlightsAsync(filter, searchArgs);
Console.WriteLine($"Highlights of {filter.FullTextData.ProvedHits.Count} accepted hits:");
foreach (var hit in filter.FullTextData.ProvedHits)
{
    Console.WriteLine($"  {hit.PrimaryKeyValue}: {Show(hit)}");
}

// The server html-encodes the fragments; they are decoded for the console.
static string Show(FullTextResultHit hit) =>
    string.Join("; ", hit.Highlights.Select(h => $"{h.Key}: {string.Join(" … ", h.Value.Select(WebUtility.HtmlDecode))}"));

public class Document
{
    public int Id { get; set; }

    public string Title { get; set; }

    public string Category { get; set; }

    public DateTime Created { get; set; }
}

public class SampleContext(DbContextOptions<SampleContext> options) : DbContext(options)
{
    public DbSet<Document> Documents { get; set; }

    /// <summary>
    /// A new array with new Document objects is built on each access.
    /// </summary>
    public static Document[] Rows =>
    [
        new() { Id = 1, Title = "Кошка спит на окне", Category = "Животные", Created = new DateTime(2024, 1, 10) },
        new() { Id = 2, Title = "Уход за кошками и собаками", Category = "Животные", Created = new DateTime(2024, 2, 20) },
        new() { Id = 3, Title = "Ремонт окон своими руками", Category = "Дом", Created = new DateTime(2024, 3, 30) }
    ];

    /// <summary>
    /// NameInSource is nameof(Documents), the same name that GetContextTypes reports for this set.
    /// </summary>
    public static SourceMetadata Metadata => new()
    {
        Entities =
        [
            new SourceMetadata.Entity
            {
                Name = "Document",
                NameInSource = nameof(Documents),
                TypeId = "Document",
                Refresh = true,
                Properties =
                [
                    new() { Name = nameof(Document.Id), IsPrimaryKey = true },
                    new() { Name = nameof(Document.Title), SearchMode = SourceMetadata.SearchMode.Morphology },
                    new() { Name = nameof(Document.Category), Indexes = ["Meta"] },
                    new() { Name = nameof(Document.Created) }
                ]
            }
        ]
    };
}
