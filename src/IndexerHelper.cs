/*
 * Builds Elasticsearch index, field, group and pipeline names from entity metadata and login
 * strings. GetIndexName passes an entity's own index name to GetFinalIndexName, which sanitises
 * and prefixes it. The field helpers lower-case only the first character of a name.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;
using Briraria.Platform.Search.Indexer.Services.Extensions;
using Briraria.Platform.Settings.Search.Indexer;
using Nest;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic
{
    public class IndexBuildSettings
    {
        public ElasticAnalyzerSettings AnalyzerSettings { get; set; }

        public CommonIndexCfg CommonSettings { get; set; }
    }

    public static class IndexerHelper
    {
        /// <summary>
        /// Each single character in this set, whitespace included, is replaced by two underscores,
        /// the same separator that joins login and name.
        /// </summary>
        private static readonly Regex IndexNameRegex = new Regex(@"[\\/*?""<>|'`\s# :]", RegexOptions.Compiled);

        public static string GetIndexName(Entity entity, string login)
        {
            var typeName = entity.GetIndexName();
            return GetFinalIndexName(login, typeName);
        }

        /// <summary>
        /// Example: login "Ann" and name "my docs" give "briraria_ann__my__docs".
        /// </summary>
        public static string GetFinalIndexName(string login, string indexName)
        {
            string indexPath = IndexNameRegex.Replace($"{login}__{indexName}", "__");

            // Leading '-', '_' and '+' are stripped repeatedly: an empty login and name "x" give
            // "__x", which becomes "x". Input made only of these characters ends up empty and
            // yields just "briraria_".
            while (indexPath.Any() && new[] { '-', '_', '+' }.Contains(indexPath.First()))
            {
                indexPath = indexPath.Substring(1, indexPath.Length - 1);
            }

            // Checked before the prefix is added; an empty login with name "." reduces to "." and
            // throws.
            if (indexPath == "." || indexPath == "..")
            {
                throw new ElasticIndexerException("Некорректное название индекса: " + indexName);
            }

            return ("briraria_" + indexPath).ToLower();
        }

        public static string GetTypePipelineDescription(Type type)
        {
            return $"Pipeline of type {type.Name}";
        }

        public static string GetFieldName(this string fieldName, bool isBaseElasticField = false)
        {
            if (string.IsNullOrEmpty(fieldName))
            {
                return "";
            }

            // Only the first character is lower-cased, so "FirstName" becomes "firstName".
            return $"{fieldName.Substring(0,1).ToLower()}{fieldName.Substring(1, fieldName.Length - 1)}" ;
        }

        public static string GetGroupName(string groupName)
        {
            // For example, "Address" gives "__group__address".
            return $"__group__{GetFieldName(groupName, true)}";
        }


        public static string GetTypePipeline(Type type, Entity entity)
        {
            var properties = entity.Properties.Where(x => x.SearchMode == SearchMode.FullText).Select(x => x.Name);
            // Public fields of the type are matched by exact, case-sensitive name against the
            // entity's full-text properties.
            var fields = type.GetFields().Where(f => properties.Contains(f.Name)).ToArray();
            return GetPipelineName(type, fields);
        }

        private static string GetPipelineName(Type type, params FieldInfo[] fields)
        {
            // Null signals that there is no full-text field and so no pipeline.
            if (fields.Length < 1)
            {
                return null;
            }

            var result = $"type_{type.Name}";
            if (fields.Length == 1)
            {
                // With one field a literal "$" precedes its name: type Order with field Title
                // gives "type_order_$title", while several fields give just "type_order".
                result = $"{result}_${fields[0].Name}";
            }

            return result.ToLower();
        }
    }
}
