// Stand-in for the search server (an Elasticsearch 7.17 node), for running the library and its tests here.
// Matching, analysis and highlighting are handed on to Lucene.Net; sorting and paging are plain C#.
using System.Globalization;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.CharFilters;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Snowball;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Search.Highlight;
using Lucene.Net.Store;
using Lucene.Net.Tartarus.Snowball.Ext;
using Lucene.Net.Util;
using Newtonsoft.Json.Linq;

namespace ElasticsearchStub;

public sealed class StubSearch : IDisposable
{
    private const LuceneVersion Version = LuceneVersion.LUCENE_48;

    private readonly StubIndex _index;
    private readonly Dictionary<string, JObject> _fields = [];
    private readonly HashSet<string> _fieldNames = [];
    private readonly FieldAnalyzer _analyzer;
    private readonly DirectoryReader _reader;
    private readonly IndexSearcher _searcher;

    private StubSearch(StubIndex index)
    {
        _index = index;
        CollectMappings(index.Mappings["properties"] as JObject ?? new JObject(), "");
        _fieldNames.UnionWith(_fields.Keys);
        var stopWords = index.Settings.SelectToken("index.analysis.filter.russian_stop_words.stopwords")?.Values<string>() ?? [];
        _analyzer = new FieldAnalyzer(_fields, new CharArraySet(Version, stopWords.ToList(), true));

        var directory = new RAMDirectory();
        using (var writer = new IndexWriter(directory, new IndexWriterConfig(Version, _analyzer)))
        {
            foreach (var (id, source) in index.Docs)
            {
                var document = new Document { new StringField("_id", id, Field.Store.YES) };
                foreach (var (path, value) in Leaves(source, ""))
                {
                    var copyTo = _fields.GetValueOrDefault(path)?["copy_to"];
                    foreach (var field in copyTo is JArray targets ? targets.Values<string>().Prepend(path) : [path, (string)copyTo])
                    {
                        if (field != null)
                        {
                            document.Add(new TextField(field, value, Field.Store.NO));
                            _fieldNames.Add(field);
                        }
                    }
                }

                writer.AddDocument(document);
            }
        }

        _reader = DirectoryReader.Open(directory);
        _searcher = new IndexSearcher(_reader);
    }

    public void Dispose() => _reader.Dispose();

    /// <summary>Ids and scores of the documents that the query matches, best first.</summary>
    public static List<(string Id, float Score)> Match(StubIndex index, JToken query)
    {
        // The Lucene index is rebuilt from the stored documents on every call, so writes are
        // searchable at once; Elasticsearch shows them only after a refresh.
        using var search = new StubSearch(index);
        return search.Match(search.ToQuery(query));
    }

    public static JObject Search(string indexName, StubIndex index, JObject body)
    {
        using var search = new StubSearch(index);
        var query = search.ToQuery(body["query"]);
        var sorts = (body["sort"] as JArray ?? []).Select(ParseSort).ToArray();
        var comparer = Comparer<JToken[]>.Create((x, y) =>
        {
            for (var i = 0; i < sorts.Length; i++)
            {
                var result = CompareValues(x[i], y[i]);
                if (result != 0)
                {
                    return sorts[i].Descending ? -result : result;
                }
            }

            return 0;
        });

        var matched = search.Match(query)
            .Select(hit => (Hit: hit, Keys: sorts.Select(sort => search.SortValue(hit, sort.Field)).ToArray()))
            .OrderBy(hit => hit.Keys, comparer)
            .ToList();
        // "from" is never read, so paging works only through search_after; Elasticsearch also
        // honours "from".
        var page = matched
            .Where(hit => body["search_after"] is not JArray after || comparer.Compare(hit.Keys, after.ToArray()) > 0)
            .Take((int?)body["size"] ?? 10);

        var highlight = body["highlight"] as JObject;
        var highlightQuery = highlight?["highlight_query"] is { } given ? search.ToQuery(given) : query;
        var hits = new JArray();
        foreach (var (hit, keys) in page)
        {
            var json = new JObject
            {
                ["_index"] = indexName,
                ["_type"] = "_doc",
                ["_id"] = hit.Id,
                ["_score"] = hit.Score,
                ["_source"] = FilterSource(index.Docs[hit.Id], body["_source"])
            };
            if (sorts.Length > 0)
            {
                json["sort"] = new JArray(keys);
            }

            if (highlight != null && search.Highlight(index.Docs[hit.Id], highlight, highlightQuery) is { HasValues: true } fragments)
            {
                json["highlight"] = fragments;
            }

            hits.Add(json);
        }

        // "took" is fixed at 1 rather than measured. The total is always the exact count with
        // relation "eq", while Elasticsearch by default stops counting at 10,000 and reports
        // "gte". max_score is filled in even for field sorts, where Elasticsearch gives null
        // unless track_scores is set.
        return new JObject
        {
            ["took"] = 1,
            ["timed_out"] = false,
            ["_shards"] = new JObject { ["total"] = 1, ["successful"] = 1, ["skipped"] = 0, ["failed"] = 0 },
            ["hits"] = new JObject
            {
                ["total"] = new JObject { ["value"] = matched.Count, ["relation"] = "eq" },
                ["max_score"] = matched.Count > 0 ? matched.Max(hit => hit.Hit.Score) : null,
                ["hits"] = hits
            }
        };
    }

    private List<(string Id, float Score)> Match(Query query) =>
        _searcher.Search(query, Math.Max(1, _reader.MaxDoc)).ScoreDocs
            .Select(scoreDoc => (_searcher.Doc(scoreDoc.Doc).Get("_id"), scoreDoc.Score))
            .ToList();

    private Query ToQuery(JToken query)
    {
        if (query == null)
        {
            return new MatchAllDocsQuery();
        }

        if (query["ids"] is JObject ids)
        {
            var byIds = new BooleanQuery();
            foreach (var id in ids["values"]?.Values<string>() ?? [])
            {
                byIds.Add(new TermQuery(new Term("_id", id)), Occur.SHOULD);
            }

            return byIds;
        }

        if (query["query_string"] is JObject queryString)
        {
            var fields = queryString["fields"]?.Values<string>().ToArray();
            var parser = new MultiFieldQueryParser(Version, fields is { Length: > 0 } ? fields : _fieldNames.ToArray(), _analyzer)
            {
                AllowLeadingWildcard = true,
                DefaultOperator = "and".Equals((string)queryString["default_operator"], StringComparison.OrdinalIgnoreCase)
                    ? Operator.AND
                    : Operator.OR
            };
            return parser.Parse(((string)queryString["query"] ?? "").Replace('ё', 'е').Replace('Ё', 'Е'));
        }

        // Only ids and query_string are understood; any other query, such as bool or match, ends
        // up as a 400 from the server, where Elasticsearch would run it.
        throw new ParseException("unsupported query " + query.ToString(Newtonsoft.Json.Formatting.None));
    }

    private JObject Highlight(JObject source, JObject highlight, Query highlightQuery)
    {
        var formatter = new SimpleHTMLFormatter((string)highlight["pre_tags"]?.First ?? "<em>", (string)highlight["post_tags"]?.First ?? "</em>");
        IEncoder encoder = (string)highlight["encoder"] == "html" ? new SimpleHTMLEncoder() : new DefaultEncoder();
        var fragmentSize = (int?)highlight["fragment_size"] ?? 100;
        var result = new JObject();
        foreach (var field in (highlight["fields"] as JObject)?.Properties().Select(p => p.Name) ?? [])
        {
            var fragments = new JArray();
            foreach (var (_, text) in Leaves(StubStore.GetPath(source, field), field))
            {
                var scorer = new QueryScorer(highlightQuery);
                var highlighter = new Highlighter(formatter, encoder, scorer) { TextFragmenter = new SimpleSpanFragmenter(scorer, fragmentSize) };
                foreach (var fragment in highlighter.GetBestFragments(_analyzer.GetTokenStream(field, text), text, 5))
                {
                    fragments.Add(fragment);
                }
            }

            if (fragments.Count > 0)
            {
                result[field] = fragments;
            }
        }

        return result;
    }

    private JToken SortValue((string Id, float Score) hit, string field)
    {
        if (field == "_score")
        {
            return hit.Score;
        }

        var value = StubStore.GetPath(_index.Docs[hit.Id], field);
        // For an array, the first element is the sort key; by default Elasticsearch uses the
        // smallest value for ascending and the largest for descending.
        value = value is JArray array ? array.FirstOrDefault() : value;
        if (value is null or { Type: JTokenType.Null })
        {
            return JValue.CreateNull();
        }

        if ((string)_fields.GetValueOrDefault(field)?["type"] == "date")
        {
            var date = DateTime.Parse((string)value!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            return new DateTimeOffset(date).ToUnixTimeMilliseconds();
        }

        // Text keys are lower-cased, so the order ignores case, unlike Elasticsearch keyword
        // sorting, which compares the stored terms as they are.
        return value.Type is JTokenType.Integer or JTokenType.Float ? value : StubStore.ToText(value).ToLowerInvariant();
    }

    private static (string Field, bool Descending) ParseSort(JToken sort)
    {
        var property = (JProperty)sort.First!;
        return (property.Name, (string)property.Value["order"] == "desc");
    }

    /// <summary>Numbers by value, the rest as text; a missing value goes last.</summary>
    private static int CompareValues(JToken x, JToken y)
    {
        var xMissing = x is null or { Type: JTokenType.Null };
        var yMissing = y is null or { Type: JTokenType.Null };
        if (xMissing || yMissing)
        {
            // Descending order negates this result, so missing values come first there;
            // Elasticsearch puts them last in both directions by default.
            return xMissing.CompareTo(yMissing);
        }

        return x.Type is JTokenType.Integer or JTokenType.Float && y.Type is JTokenType.Integer or JTokenType.Float
            ? ((double)x).CompareTo((double)y)
            : string.CompareOrdinal(StubStore.ToText(x), StubStore.ToText(y));
    }

    private static JToken FilterSource(JObject source, JToken spec)
    {
        var includes = (spec as JObject)?["includes"]?.Values<string>();
        if (includes == null)
        {
            return source;
        }

        var result = new JObject();
        foreach (var path in includes)
        {
            if (StubStore.GetPath(source, path) is { } value)
            {
                StubStore.SetPath(result, path, value.DeepClone());
            }
        }

        return result;
    }

    private static IEnumerable<(string Path, string Value)> Leaves(JToken token, string path) => token switch
    {
        JObject children => children.Properties().SelectMany(p => Leaves(p.Value, path.Length == 0 ? p.Name : path + "." + p.Name)),
        JArray items => items.SelectMany(item => Leaves(item, path)),
        JValue { Type: JTokenType.Null } or null => [],
        JValue value => [(path, StubStore.ToText(value))],
        _ => []
    };

    private void CollectMappings(JObject properties, string prefix)
    {
        foreach (var property in properties.Properties())
        {
            if (property.Value["properties"] is JObject children)
            {
                CollectMappings(children, prefix + property.Name + ".");
            }
            else
            {
                _fields[prefix + property.Name] = (JObject)property.Value;
            }
        }
    }

    /// <summary>
    /// BrirariaTextAnalyzer: words, lower case, stop words and stemming (Russian and English stand for the
    /// hunspell dictionaries). Every other field: lower-cased words. All map ё to е.
    /// </summary>
    private sealed class FieldAnalyzer(Dictionary<string, JObject> fields, CharArraySet russianStopWords)
        : Analyzer(PER_FIELD_REUSE_STRATEGY)
    {
        private static readonly NormalizeCharMap YoMap = BuildYoMap();

        protected override TextReader InitReader(string fieldName, TextReader reader) => new MappingCharFilter(YoMap, reader);

        protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
        {
            var tokenizer = new StandardTokenizer(Version, reader);
            TokenStream stream = new LowerCaseFilter(Version, tokenizer);
            if ((string)fields.GetValueOrDefault(fieldName)?["analyzer"] == "BrirariaTextAnalyzer")
            {
                stream = new StopFilter(Version, stream, russianStopWords);
                stream = new StopFilter(Version, stream, EnglishAnalyzer.DefaultStopSet);
                stream = new SnowballFilter(stream, new RussianStemmer());
                stream = new PorterStemFilter(stream);
            }

            return new TokenStreamComponents(tokenizer, stream);
        }

        private static NormalizeCharMap BuildYoMap()
        {
            var builder = new NormalizeCharMap.Builder();
            builder.Add("ё", "е");
            builder.Add("Ё", "Е");
            return builder.Build();
        }
    }
}
