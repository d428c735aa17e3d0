/*
 * Starts a local server that answers the search client's requests, and wires the library's
 * services to it. It also defines the report and order-line models and metadata that tests index
 * besides the example's own. StartAsync stores the password in a process-wide environment
 * variable, and the secret built by Config names that variable, so every provider from Services
 * logs in with it. Client reaches the server directly to check state the services changed.
 * ReportIndex turns Report objects into the dynamic model type derived from its metadata and adds
 * them to the index.
 */
using System.Linq.Expressions;
using Briraria.Platform.AppSettings.Abstractions;
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;
using Briraria.Platform.Search.Indexer.Services.Extensions;
using Briraria.Platform.Settings.Search.Indexer;
using ElasticsearchStub;
using Example;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Nest;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.Tests;

/// <summary>The search server's stand-in, started by the test on a free loopback port.</summary>
public sealed class StubHost : IAsyncDisposable
{
    /// <summary>
    /// Used for the environment variable, for Client, and by tests that log in directly.
    /// </summary>
    public const string Password = "stub-password";

    private readonly WebApplication _app;

    private StubHost(WebApplication app, string url)
    {
        _app = app;
        Url = url;
    }

    public string Url { get; }

    /// <summary>
    /// Builds a new client on each access, logging in with basic authentication as the elastic
    /// user.
    /// </summary>
    public ElasticClient Client => new(new ConnectionSettings(new Uri(Url)).BasicAuthentication("elastic", Password));

    /// <summary>
    /// Passing security as false starts the server without security, which the user tests need for
    /// the "security is off" message.
    /// </summary>
    public static async Task<StubHost> StartAsync(bool security = true)
    {
        // The example's secret store reads the password from the variable that the secret's Key names.
        Environment.SetEnvironmentVariable("ELASTIC_PASSWORD", Password);
        var (app, url) = await StubServer.StartAsync(Password, security);
        return new StubHost(app, url);
    }

    /// <summary>
    /// The secret's Key names the environment variable that holds the password, not the password
    /// itself; common is optional and passed through as is.
    /// </summary>
    public ElasticCfg Config(CommonIndexCfg common = null) => new()
    {
        ServerURL = Url,
        Login = "elastic",
        PasswordSecret = new Secret { Key = "ELASTIC_PASSWORD" },
        CommonIndexCfg = common
    };

    /// <summary>The library's services as the example joins them, over this stand-in.</summary>
    public ServiceProvider Services<TContext>(SourceMetadata metadata, CommonIndexCfg common = null) where TContext : DbContext =>
        ExampleHost.BuildServices<TContext>(Config(common), metadata, Guid.NewGuid().ToString());

    /// <summary>
    /// Once this completes nothing listens at Url any more, which tests use to provoke connection
    /// failures.
    /// </summary>
    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

public class Report
{
    public int Id { get; set; }

    public string Body { get; set; }

    public string Code { get; set; }

    public long Pages { get; set; }

    public DateTime Issued { get; set; }

    /// <summary>
    /// The file's content travels as base64; the metadata marks it as a blob.
    /// </summary>
    public DataFileInfo Scan { get; set; }

    /// <summary>
    /// Indexed as nested objects of the Author entity named in the metadata.
    /// </summary>
    public List<Author> Authors { get; set; }
}

public class Author
{
    public int Id { get; set; }

    public string Name { get; set; }
}

/// <summary>
/// Reports is the only set in this context.
/// </summary>
public class ReportContext(DbContextOptions<ReportContext> options) : DbContext(options)
{
    public DbSet<Report> Reports { get; set; }
}

/// <summary>Reports with a full-text body, a classifier code in a group, a number, a date, a file and nested authors.</summary>
public sealed class ReportIndex
{
    /// <summary>
    /// Builds a new object on each access, so callers that need related parts must read it once.
    /// </summary>
    public static SourceMetadata Metadata => new()
    {
        Entities =
        [
            new SourceMetadata.Entity
            {
                // Code belongs to the "Meta" field group, Body is searched with morphology, and
                // Scan is a blob whose file content is indexed.
                Name = "Report", NameInSource = "Reports", TypeId = "Report", Refresh = true,
                Properties =
                [
                    new() { Name = "Id", IsPrimaryKey = true },
                    new() { Name = "Body", SearchMode = SourceMetadata.SearchMode.Morphology },
                    new() { Name = "Code", Indexes = ["Meta"] },
                    new() { Name = "Pages" },
                    new() { Name = "Issued" },
                    new() { Name = "Scan", IsBlob = true },
                    new() { Name = "Authors", EntityParams = new SourceMetadata.EntityParams { Name = "Author" } }
                ]
            },
            new SourceMetadata.Entity
            {
                Name = "Author", NameInSource = "Authors", TypeId = "Author",
                Properties = [new() { Name = "Id", IsPrimaryKey = true }, new() { Name = "Name" }]
            }
        ]
    };

    /// <summary>
    /// Metadata is read once so that Entity, ModelType and FieldGroups all come from the same
    /// instance. ModelType has to exist before the field groups and the select expression are
    /// built.
    /// </summary>
    public ReportIndex(IServiceProvider services)
    {
        var metadata = Metadata;
        Entity = metadata.Entities[0];
        Indexer = services.GetRequiredService<IIndexerService>();
        ModelType = services.GetRequiredService<IMetadataTypeBuilder>().GetDynamicType(metadata, Entity, typeof(Report));
        FieldGroups = Entity.GetTypeFieldGroups(ModelType, metadata);
        var parameter = ExpressionHelper.GetExpressionParameter(typeof(Report));
        var init = ExpressionHelper.GetDynamicTypeSelectExpression(metadata, Entity, ModelType, typeof(Report), parameter, false);
        // Compiles a projection from a Report to an instance of ModelType, boxed as object, which
        // is what AddToIndexAsync receives.
        ToModel = Expression.Lambda<Func<Report, object>>(Expression.Convert(init, typeof(object)), parameter).Compile();
    }

    public const string IndexName = "briraria_elastic__report";

    public SourceMetadata.Entity Entity { get; }

    public IIndexerService Indexer { get; }

    public Type ModelType { get; }

    public Dictionary<string, System.Reflection.FieldInfo[]> FieldGroups { get; }

    public Func<Report, object> ToModel { get; }

    /// <summary>
    /// Derives every field from id: for id 2 the code is "AB-2", Pages is 20 and the file name is
    /// "2.txt". Issued uses id as the day of the month, so an id outside 1 to 31 throws.
    /// </summary>
    public static Report Create(int id, string body, string file) => new()
    {
        Id = id, Body = body, Code = "AB-" + id, Pages = id * 10, Issued = new DateTime(2024, 1, id),
        Scan = new DataFileInfo { Name = id + ".txt", ContentType = "text/plain", ContentBase64 = file },
        Authors = [new Author { Id = id, Name = "Иванов" }]
    };

    /// <summary>
    /// Projects each report through ToModel and indexes the batch under the "Report" entity with
    /// the precomputed field groups.
    /// </summary>
    public Task<IndexerResponse> AddAsync(params Report[] reports) =>
        Indexer.AddToIndexAsync("Report", FieldGroups, reports.Select(ToModel).ToArray(), Entity);
}

/// <summary>Order lines: a composite key and a collection of nested tags, read through EF Core.</summary>
public class Line
{
    /// <summary>
    /// Together with Number forms the line's composite key.
    /// </summary>
    public int OrderId { get; set; }

    public int Number { get; set; }

    public string Text { get; set; }

    /// <summary>
    /// Starts empty, so a line with no tags has an empty list rather than null.
    /// </summary>
    public List<Author> Tags { get; set; } = [];
}

public class LineContext(DbContextOptions<LineContext> options) : DbContext(options)
{
    public DbSet<Line> Lines { get; set; }

    /// <summary>
    /// EF Core needs the composite key declared here; it matches the two properties marked
    /// IsPrimaryKey in Metadata.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<Line>().HasKey(l => new { l.OrderId, l.Number });

    public static SourceMetadata Metadata => new()
    {
        Entities =
        [
            new SourceMetadata.Entity
            {
                // Text is searched with morphology, and Tags are nested objects of the Tag entity.
                Name = "Line", NameInSource = "Lines", Refresh = true,
                Properties =
                [
                    new() { Name = "OrderId", IsPrimaryKey = true },
                    new() { Name = "Number", IsPrimaryKey = true },
                    new() { Name = "Text", SearchMode = SourceMetadata.SearchMode.Morphology },
                    new() { Name = "Tags", EntityParams = new SourceMetadata.EntityParams { Name = "Tag" } }
                ]
            },
            new SourceMetadata.Entity { Name = "Tag", Properties = [new() { Name = "Name" }] }
        ]
    };
}
