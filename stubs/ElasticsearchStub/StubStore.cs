// Stand-in for the search server (an Elasticsearch 7.17 node), for running the library and its tests here.
// In-memory state: users, ingest pipelines and indexes, with bulk indexing through the pipelines.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElasticsearchStub;

public class StubIndex
{
    public JObject Settings { get; init; }

    public JObject Mappings { get; init; }

    public Dictionary<string, JObject> Docs { get; } = [];
}

public class StubStore
{
    private static readonly Regex TemplateRegex = new(@"\{\{\{?\s*([^}\s]+)\s*\}?\}\}");

    public StubStore(string superuserPassword)
    {
        Users["elastic"] = (superuserPassword, ["superuser"]);
    }

    public Dictionary<string, (string Password, string[] Roles)> Users { get; } = [];

    public Dictionary<string, JObject> Pipelines { get; } = [];

    public Dictionary<string, StubIndex> Indexes { get; } = [];

    public static JObject Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new JObject();
        }

        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        return JObject.Load(reader);
    }

    /// <summary>The user named by Basic credentials with the right password, else null.</summary>
    public string Authenticate(string authorization)
    {
        if (authorization?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) != true)
        {
            return null;
        }

        var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim())).Split(':', 2);
        return credentials.Length == 2 && Users.TryGetValue(credentials[0], out var user) && user.Password == credentials[1]
            ? credentials[0]
            : null;
    }

    public StubIndex CreateIndex(string name, JObject body)
    {
        var settings = new JObject();
        foreach (var (key, value) in Flatten(body["settings"] as JObject ?? new JObject(), ""))
        {
            SetPath(settings, key.StartsWith("index.") ? key[6..] : key,
                value is JArray array ? new JArray(array.Select(ToText)) : ToText(value));
        }

        settings["number_of_shards"] ??= "1";
        settings["provided_name"] = name;
        return Indexes[name] = new StubIndex
        {
            Settings = new JObject { ["index"] = settings },
            Mappings = body["mappings"] as JObject ?? new JObject()
        };
    }

    public JObject Bulk(string defaultIndex, string defaultPipeline, string body)
    {
        var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var items = new JArray();
        // Each action line is paired with the line after it as its document, and the document
        // replaces any stored one whatever the action's name. Elasticsearch sends delete actions
        // without a source line and answers create on an existing id with a 409 conflict.
        for (var i = 0; i + 1 < lines.Length; i += 2)
        {
            var action = (JProperty)Parse(lines[i]).First!;
            var meta = (JObject)action.Value;
            var index = (string)meta["_index"] ?? defaultIndex;
            var id = (string)meta["_id"] ?? Guid.NewGuid().ToString("N");
            var pipeline = (string)meta["pipeline"] ?? defaultPipeline;
            var item = new JObject { ["_index"] = index, ["_type"] = "_doc", ["_id"] = id };
            try
            {
                var doc = Parse(lines[i + 1]);
                if (!string.IsNullOrEmpty(pipeline))
                {
                    if (!Pipelines.TryGetValue(pipeline, out var definition))
                    {
                        throw new IngestException("illegal_argument_exception", $"pipeline with id [{pipeline}] does not exist");
                    }

                    foreach (var processor in definition["processors"] ?? new JArray())
                    {
                        RunProcessor((JObject)processor, doc, null);
                    }
                }

                var stored = Indexes.TryGetValue(index, out var existing) ? existing : CreateIndex(index, new JObject());
                var created = !stored.Docs.ContainsKey(id);
                stored.Docs[id] = doc;
                item["result"] = created ? "created" : "updated";
                item["status"] = created ? 201 : 200;
            }
            catch (IngestException e)
            {
                item["status"] = 400;
                item["error"] = new JObject { ["type"] = e.Type, ["reason"] = e.Message };
            }

            items.Add(new JObject { [action.Name] = item });
        }

        // took is fixed at 1 here, where Elasticsearch reports the elapsed milliseconds.
        return new JObject { ["took"] = 1, ["errors"] = items.Any(item => item.First!.First!["error"] != null), ["items"] = items };
    }

    private static void RunProcessor(JObject processor, JObject doc, JToken ingestValue)
    {
        var type = ((JProperty)processor.First!).Name;
        var config = (JObject)processor[type]!;
        try
        {
            var field = (config["field"] as JValue)?.ToString();
            switch (type)
            {
                case "attachment":
                    // The Elasticsearch attachment processor extracts text with Apache Tika and
                    // detects the media type and language. This stub reads the bytes as UTF-8 text
                    // and fixes content_type. It reports ru when any letter from А to я, or ё or
                    // Ё, appears, and en otherwise.
                    var text = Encoding.UTF8.GetString(DecodeBase64((string)Required(doc, ingestValue, field)));
                    var indexedChars = (int?)config["indexed_chars"] ?? 100000;
                    var content = indexedChars < 0 || text.Length <= indexedChars ? text : text[..indexedChars];
                    var extracted = new JObject
                    {
                        ["content"] = content,
                        ["content_type"] = "text/plain; charset=UTF-8",
                        ["content_length"] = content.Length,
                        ["language"] = content.Any(c => c is >= 'А' and <= 'я' or 'ё' or 'Ё') ? "ru" : "en"
                    };
                    var properties = config["properties"]?.Values<string>().ToArray();
                    var target = new JObject(extracted.Properties().Where(p => properties == null || properties.Contains(p.Name)));
                    Set(doc, ingestValue, (string)config["target_field"] ?? "attachment", target);
                    break;
                case "remove":
                    // Unlike Elasticsearch, this remove reads no ignore_missing option, so a
                    // missing field fails unless ignore_failure is set.
                    foreach (var path in config["field"] is JArray paths ? paths.Values<string>() : [field])
                    {
                        Required(doc, ingestValue, path);
                        var (root, rest) = Resolve(doc, ingestValue, path);
                        GetPath(root, rest).Parent!.Remove();
                    }

                    break;
                case "set":
                    var value = TemplateRegex.Replace((string)config["value"] ?? "",
                        m => Get(doc, ingestValue, m.Groups[1].Value) is JValue v ? ToText(v) : "");
                    if ((bool?)config["ignore_empty_value"] == true && value.Length == 0 ||
                        (bool?)config["override"] == false && Get(doc, ingestValue, field) is JValue { Type: not JTokenType.Null })
                    {
                        break;
                    }

                    Set(doc, ingestValue, field, value);
                    break;
                case "foreach":
                    if (Required(doc, ingestValue, field) is not JArray elements)
                    {
                        throw new IngestException("illegal_argument_exception", $"field [{field}] of type [{Get(doc, ingestValue, field)!.Type}] cannot be cast to a list");
                    }

                    foreach (var element in elements.ToList())
                    {
                        RunProcessor((JObject)config["processor"], doc, element);
                    }

                    break;
                default:
                    // An unknown processor type fails here only when a document runs through it;
                    // Elasticsearch rejects it when the pipeline is stored.
                    throw new IngestException("parse_exception", $"No processor type exists with name [{type}]");
            }
        }
        catch (IngestException) when ((bool?)config["ignore_failure"] == true)
        {
        }
    }

    private static byte[] DecodeBase64(string value)
    {
        try
        {
            return Convert.FromBase64String(value);
        }
        catch (FormatException e)
        {
            throw new IngestException("illegal_argument_exception", e.Message);
        }
    }

    private static JToken Required(JObject doc, JToken ingestValue, string path) =>
        Get(doc, ingestValue, path) is { Type: not JTokenType.Null } value
            ? value
            : throw new IngestException("illegal_argument_exception", $"field [{path.Split('.').Last()}] not present as part of path [{path}]");

    private static (JToken Root, string Remainder) Resolve(JObject doc, JToken ingestValue, string path) =>
        path == "_ingest._value" ? (ingestValue, "") :
        path.StartsWith("_ingest._value.") ? (ingestValue, path["_ingest._value.".Length..]) : (doc, path);

    private static JToken Get(JObject doc, JToken ingestValue, string path)
    {
        var (root, rest) = Resolve(doc, ingestValue, path);
        return GetPath(root, rest);
    }

    private static void Set(JObject doc, JToken ingestValue, string path, JToken value)
    {
        var (root, rest) = Resolve(doc, ingestValue, path);
        if (root is not JObject target)
        {
            throw new IngestException("illegal_argument_exception", $"cannot set [{path}] on a value that is not an object");
        }

        SetPath(target, rest, value);
    }

    public static JToken GetPath(JToken root, string path)
    {
        foreach (var part in path.Length == 0 ? [] : path.Split('.'))
        {
            root = (root as JObject)?[part];
        }

        return root;
    }

    public static void SetPath(JObject root, string path, JToken value)
    {
        var parts = path.Split('.');
        foreach (var part in parts[..^1])
        {
            root = root[part] as JObject ?? (JObject)(root[part] = new JObject());
        }

        root[parts[^1]] = value;
    }

    /// <summary>Every leaf of an object by its dotted path; arrays are leaves.</summary>
    public static IEnumerable<(string Path, JToken Value)> Flatten(JObject source, string prefix) =>
        source.Properties().SelectMany(p => p.Value is JObject child
            ? Flatten(child, prefix + p.Name + ".")
            : [(prefix + p.Name, p.Value)]);

    public static string ToText(JToken value) => value switch
    {
        JValue { Value: bool flag } => flag ? "true" : "false",
        JValue { Value: IFormattable number } => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };
}

public class IngestException(string type, string message) : Exception(message)
{
    public string Type { get; } = type;
}
