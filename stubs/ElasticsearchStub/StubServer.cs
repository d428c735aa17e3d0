// Stand-in for the search server (an Elasticsearch 7.17 node), for running the library and its tests here.
// It answers only the calls that the library makes, keeping indexes, pipelines and users in memory.
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ElasticsearchStub;

public static class StubServer
{
    private static readonly Regex UserNameRegex = new(@"^[\p{L}_][\p{L}\p{Nd}_@\-+.]*$");

    /// <summary>Starts the stand-in on a free loopback port and answers its address.</summary>
    public static async Task<(WebApplication App, string Url)> StartAsync(string password, bool security = true)
    {
        var app = Build(["--urls", "http://127.0.0.1:0", "--ELASTIC_PASSWORD", password, "--security", security.ToString()]);
        await app.StartAsync();
        return (app, app.Urls.First());
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = new StubStore(app.Configuration["ELASTIC_PASSWORD"]);
        var security = !string.Equals(app.Configuration["security"], "false", StringComparison.OrdinalIgnoreCase);
        var nodeId = "stub-" + Guid.NewGuid().ToString("N")[..12];
        var gate = new SemaphoreSlim(1, 1);

        app.Use(async (context, next) =>
        {
            context.Response.Headers["X-elastic-product"] = "Elasticsearch";
            if (!security)
            {
                if (context.Request.Path.StartsWithSegments("/_security"))
                {
                    await Error(405, "illegal_argument_exception", "security is not enabled").ExecuteAsync(context);
                    return;
                }
            }
            else if (store.Authenticate(context.Request.Headers.Authorization) is { } user)
            {
                context.Items["user"] = user;
            }
            else
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"security\" charset=\"UTF-8\"";
                await Error(401, "security_exception", $"unable to authenticate user for REST request [{context.Request.Path}]").ExecuteAsync(context);
                return;
            }

            // Requests go through this semaphore one at a time, while Elasticsearch serves them
            // concurrently.
            await gate.WaitAsync();
            try
            {
                await next(context);
            }
            finally
            {
                gate.Release();
            }
        });

        app.MapMethods("/", ["GET", "HEAD"], () => Json(new JObject
        {
            ["name"] = nodeId,
            ["cluster_name"] = "stub-cluster",
            ["version"] = new JObject { ["number"] = "7.17.5", ["build_flavor"] = "default", ["lucene_version"] = "8.11.1" },
            ["tagline"] = "You Know, for Search"
        }));
        app.MapGet("/_nodes/_local", () => Json(new JObject
        {
            ["nodes"] = new JObject { [nodeId] = JObject.FromObject(new { settings = new { xpack = new { security = new { enabled = security ? "true" : "false" } } } }) }
        }));

        app.MapGet("/_security/_authenticate", (HttpContext context) =>
        {
            var name = (string)context.Items["user"]!;
            return Json(new JObject { ["username"] = name, ["roles"] = new JArray(store.Users[name].Roles), ["enabled"] = true });
        });
        app.MapGet("/_security/user/{name}", (string name) => store.Users.TryGetValue(name, out var user)
            ? Json(new JObject { [name] = new JObject { ["username"] = name, ["roles"] = new JArray(user.Roles), ["enabled"] = true } })
            : Json(new JObject(), 404));
        app.MapMethods("/_security/user/{name}", ["PUT", "POST"], async (string name, HttpContext context) =>
        {
            var body = StubStore.Parse(await ReadBodyAsync(context));
            var password = (string)body["password"];
            var errors = new List<string>();
            if (!UserNameRegex.IsMatch(name))
            {
                errors.Add("user names must start with a letter or [_] and hold only letters, digits and [_@-+.]");
            }

            if (password == null || password.Length < 6)
            {
                errors.Add("passwords must be at least [6] characters long");
            }

            if (errors.Count > 0)
            {
                return ValidationError(errors);
            }

            var created = !store.Users.ContainsKey(name);
            store.Users[name] = (password, body["roles"]?.Values<string>().ToArray() ?? []);
            return Json(new JObject { ["created"] = created });
        });
        app.MapMethods("/_security/user/{name}/_password", ["PUT", "POST"], async (string name, HttpContext context) =>
        {
            var password = (string)StubStore.Parse(await ReadBodyAsync(context))["password"];
            if (!store.Users.TryGetValue(name, out var user))
            {
                return Error(404, "resource_not_found_exception", $"user [{name}] does not exist");
            }

            if (password == null || password.Length < 6)
            {
                return ValidationError(["passwords must be at least [6] characters long"]);
            }

            store.Users[name] = (password, user.Roles);
            return Json(new JObject());
        });

        app.MapGet("/_ingest/pipeline/{id}", (string id) => store.Pipelines.TryGetValue(id, out var pipeline)
            ? Json(new JObject { [id] = pipeline })
            : Json(new JObject(), 404));
        app.MapPut("/_ingest/pipeline/{id}", async (string id, HttpContext context) =>
        {
            store.Pipelines[id] = StubStore.Parse(await ReadBodyAsync(context));
            return Acknowledged();
        });
        app.MapDelete("/_ingest/pipeline/{id}", (string id) => store.Pipelines.Remove(id)
            ? Acknowledged()
            : Error(404, "resource_not_found_exception", $"pipeline [{id}] is missing"));

        app.MapPut("/{index}", async (string index, HttpContext context) =>
        {
            if (store.Indexes.ContainsKey(index))
            {
                return Error(400, "resource_already_exists_exception", $"index [{index}] already exists");
            }

            store.CreateIndex(index, StubStore.Parse(await ReadBodyAsync(context)));
            return Json(new JObject { ["acknowledged"] = true, ["shards_acknowledged"] = true, ["index"] = index });
        });
        app.MapMethods("/{index}", ["GET", "HEAD"], (string index) =>
        {
            // Only "_all" and "*" are expanded. Any other pattern is looked up as a literal name
            // and gives 404, unlike Elasticsearch, which matches wildcards.
            var names = index is "_all" or "*" ? store.Indexes.Keys.ToArray() : index.Split(',');
            var missing = names.FirstOrDefault(n => !store.Indexes.ContainsKey(n));
            if (missing != null)
            {
                return IndexNotFound(missing);
            }

            return Json(new JObject(names.Select(n => new JProperty(n, new JObject
            {
                ["aliases"] = new JObject(),
                ["mappings"] = store.Indexes[n].Mappings,
                ["settings"] = store.Indexes[n].Settings
            }))));
        });
        // The name is taken literally, so a comma-separated list gives 404, whereas Elasticsearch
        // deletes every index it names.
        app.MapDelete("/{index}", (string index) => store.Indexes.Remove(index) ? Acknowledged() : IndexNotFound(index));
        // This only checks that the index exists, since each search already sees every stored
        // document; Elasticsearch makes recent writes visible here.
        app.MapMethods("/{index}/_refresh", ["GET", "POST"], (string index) => store.Indexes.ContainsKey(index)
            ? Json(new JObject { ["_shards"] = new JObject { ["total"] = 1, ["successful"] = 1, ["failed"] = 0 } })
            : IndexNotFound(index));

        app.MapPost("/_bulk", async (HttpContext context) => Json(store.Bulk(null, context.Request.Query["pipeline"], await ReadBodyAsync(context))));
        app.MapPost("/{index}/_bulk", async (string index, HttpContext context) =>
            Json(store.Bulk(index, context.Request.Query["pipeline"], await ReadBodyAsync(context))));

        app.MapPost("/{index}/_delete_by_query", async (string index, HttpContext context) =>
        {
            if (!store.Indexes.TryGetValue(index, out var stored))
            {
                return IndexNotFound(index);
            }

            var matched = StubSearch.Match(stored, StubStore.Parse(await ReadBodyAsync(context))["query"]);
            var deleted = matched.Count(hit => stored.Docs.Remove(hit.Id));
            // "took", "batches" and the zero conflict and noop counts are fixed values, not
            // measured as in Elasticsearch.
            return Json(new JObject
            {
                ["took"] = 1, ["timed_out"] = false, ["total"] = matched.Count, ["deleted"] = deleted, ["batches"] = 1,
                ["version_conflicts"] = 0, ["noops"] = 0, ["failures"] = new JArray()
            });
        });
        app.MapMethods("/{index}/_search", ["GET", "POST"], async (string index, HttpContext context) =>
        {
            if (!store.Indexes.TryGetValue(index, out var stored))
            {
                return IndexNotFound(index);
            }

            try
            {
                return Json(StubSearch.Search(index, stored, StubStore.Parse(await ReadBodyAsync(context))));
            }
            catch (Lucene.Net.QueryParsers.Classic.ParseException e)
            {
                return Error(400, "query_shard_exception", "Failed to parse query: " + e.Message);
            }
        });

        return app;
    }

    private static async Task<string> ReadBodyAsync(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    private static IResult Json(JToken body, int status = 200) =>
        Results.Text(body.ToString(Newtonsoft.Json.Formatting.None), "application/json", Encoding.UTF8, status);

    private static IResult Acknowledged() => Json(new JObject { ["acknowledged"] = true });

    private static JObject ErrorBody(string type, string reason) => new()
    {
        ["root_cause"] = new JArray(new JObject { ["type"] = type, ["reason"] = reason }),
        ["type"] = type,
        ["reason"] = reason
    };

    private static IResult Error(int status, string type, string reason) =>
        Json(new JObject { ["error"] = ErrorBody(type, reason), ["status"] = status }, status);

    private static IResult IndexNotFound(string index) => Error(404, "index_not_found_exception", $"no such index [{index}]");

    private static IResult ValidationError(IEnumerable<string> errors) =>
        Error(400, "action_request_validation_exception",
            "Validation Failed: " + string.Concat(errors.Select((error, i) => $"{i + 1}: {error};")));
}
