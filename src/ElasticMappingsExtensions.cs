/*
 * Builds an Elasticsearch (NEST) type mapping from a reflected .NET type and its metadata entity.
 * CreateIndexMappings starts a recursive walk in ParseType. ParseType visits every public field,
 * descends into referenced entities under a dotted path, and passes leaf fields to SetProperty,
 * which dispatches on the CLR type to the boolean, date, text, number or blob builders. Two lists
 * are shared through the whole recursion. allGroups gathers group names, which become extra
 * root-level text fields after the walk. pipelineProperties gathers the paths and types of
 * text-search and blob fields for the caller.
 */
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Nest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic
{
    public static class ElasticMappingsExtensions
    {
        public static TypeMappingDescriptor<object> CreateIndexMappings(
            SourceMetadata metadata,
            SourceMetadata.Entity parseTypeEntity,
            Type parseType,
            Dictionary<string, FieldInfo[]> fieldGroups,
            List<(string path, Type fieldType)> pipelineProperties)
        {
            // Filled as a side effect of ParseType, so the loop below sees groups only after the
            // Properties selector has run.
            var availableGroups = new List<string>();
            var typeMapping = new TypeMappingDescriptor<object>().Properties(descriptor =>
                ParseType(descriptor, metadata, parseTypeEntity, parseType, fieldGroups, availableGroups, pipelineProperties));
            foreach (var group in availableGroups)
            {
                // Adds one text field per collected group name, using the classifier analyzer;
                // member fields point their copy_to at these names.
                typeMapping.Properties(p => p.Text(t => t.Name(group).Analyzer(ElasticAnalyzerDataContainer.BrirariaClassifAnalyzer)));
            }

            return typeMapping;
        }

        public static PropertiesDescriptor<object> ParseType(
            this PropertiesDescriptor<object> propertiesDescriptor,
            SourceMetadata metadata,
            SourceMetadata.Entity parseTypeEntity,
            Type parseType,
            Dictionary<string, FieldInfo[]> fieldGroups,
            List<string> allGroups,
            List<(string path, Type fieldType)> pipelineProperties,
            string path = "")
        {
            // Null when the entity has no primary key, in which case no field is treated as the
            // key; the comparison below ignores case.
            var primaryKeyFieldName = parseTypeEntity.Properties.FirstOrDefault(p => p.IsPrimaryKey)?.Name;

            // An array type is reduced to its element type, so an array of nested entities is
            // mapped through the element's fields.
            parseType = parseType.IsArray ? parseType.GetElementType() : parseType;

            foreach (var field in parseType.GetFields())
            {
                // Unwraps Nullable<T>, e.g. int? becomes int, so the type checks in SetProperty
                // match the underlying type.
                var fieldType = field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(Nullable<>)
                    ? field.FieldType.GetGenericArguments().First()
                    : field.FieldType;

                var isDataFileInfoList = fieldType.IsArray && fieldType.GetElementType() == typeof(DataFileInfo);
                var isFieldPrimaryKey = string.Equals(field.Name, primaryKeyFieldName, StringComparison.OrdinalIgnoreCase);

                // The mapped name comes from IndexerHelper.GetFieldName, which also receives the
                // DataFileInfo-array flag.
                var fieldName = IndexerHelper.GetFieldName(field.Name, isDataFileInfoList);
                // Dotted path from the root: at the top level "Order" stays "Order"; inside it,
                // field "Lines" becomes "Order.Lines".
                var propPath = path + (path.Length > 0 ? "." : "") + fieldName;

                var groups = Array.Empty<string>();

                // A "[None]" key turns grouping off entirely; groups stays empty, so no copy_to is
                // emitted and no group fields are added.
                if (!fieldGroups.ContainsKey("[None]"))
                {
                    // Keeps the keys whose FieldInfo array contains this exact field and converts
                    // each key through GetGroupName; allGroups is then extended without
                    // duplicates, in order of first appearance.
                    groups = fieldGroups
                        .Where(pg => pg.Value.Contains(field))
                        .Select(pg => pg.Key)
                        .Select(IndexerHelper.GetGroupName)
                        .ToArray();
                    foreach (var group in groups)
                    {
                        if (!allGroups.Contains(group))
                        {
                            allGroups.Add(group);
                        }
                    }
                }

                // Unlike the case-insensitive key check, this match is exact and Single throws
                // unless the entity has exactly one property with this name.
                var entityPropertyInfo = parseTypeEntity.Properties.Single(x => x.Name == field.Name);

                var isTextSearchMode = entityPropertyInfo.SearchMode == SourceMetadata.SearchMode.TextSearch;
                var isBlob = entityPropertyInfo.IsBlob;

                // Blob fields are accepted only at the root; any nonempty path means nesting, and
                // the whole mapping build fails.
                if (isBlob && path.Length > 0)
                {
                    throw new InvalidOperationException("Файлы глубже 1 уровня не поддерживаются");
                }

                // A property that references another entity becomes an object mapping whose
                // children are parsed against that entity, carrying propPath down; the object
                // itself gets no copy_to and no pipeline entry.
                if (entityPropertyInfo.EntityParams != null)
                {
                    // Throws unless exactly one entity in the metadata carries the referenced
                    // name.
                    var lowFieldEntity = metadata.Entities.Single(x => x.Name == entityPropertyInfo.EntityParams?.Name);
                    propertiesDescriptor
                        .Object<object>(typeDescriptor => typeDescriptor
                        .Name(fieldName)
                        .Properties(descriptor => descriptor.ParseType(
                            metadata,
                            lowFieldEntity,
                            fieldType,
                            fieldGroups,
                            allGroups,
                            pipelineProperties,
                            propPath)));
                }
                else
                {
                    // copy_to is disabled for the primary key and for text-search fields, so a
                    // plain non-key string field in a group copies its value into that group's
                    // field.
                    propertiesDescriptor.SetProperty(fieldType, fieldName, !isFieldPrimaryKey && !isTextSearchMode, isTextSearchMode, isBlob, groups, pipelineProperties, propPath);
                }
            }

            return propertiesDescriptor;
        }

        /// <summary>
        /// Check order matters: a blob flag is consulted only when the type is not bool, DateTime,
        /// string or a listed number, so a string marked as blob maps as text. Any other type
        /// without the flag is skipped with no mapping.
        /// </summary>
        private static PropertiesDescriptor<object> SetProperty(
            this PropertiesDescriptor<object> propertiesDescriptor,
            Type fieldType,
            PropertyName propertyName,
            bool isCopyTo,
            bool isTextSearchMode,
            bool isBlob,
            string[] fieldsForCopy,
            List<(string path, Type fieldType)> pipelineProperties,
            string path)
        {
            return IsBoolean(fieldType) ? propertiesDescriptor.SetBoolean(propertyName, isCopyTo, fieldsForCopy) :
                    IsDate(fieldType) ? propertiesDescriptor.SetDate(propertyName, isCopyTo, fieldsForCopy) :
                    IsText(fieldType) ? propertiesDescriptor.SetText(propertyName, isCopyTo, isTextSearchMode, fieldsForCopy, pipelineProperties, path, fieldType) :
                    IsNumber(fieldType) ? propertiesDescriptor.SetNumber(propertyName, fieldType, isCopyTo, fieldsForCopy) :
                    isBlob ? propertiesDescriptor.SetObject(propertyName, pipelineProperties, path, fieldType) : propertiesDescriptor;
        }

        /// <summary>
        /// Maps a blob as an object holding an "attachment" sub-object (content analyzed with and
        /// without morphology, plus length and type) and file metadata fields, each text field
        /// having a keyword subfield that ignores values over 256 characters.
        /// </summary>
        private static PropertiesDescriptor<object> SetObject(
            this PropertiesDescriptor<object> propertiesDescriptor,
            PropertyName propertyName,
            List<(string path, Type fieldType)> pipelineProperties,
            string path,
            Type fieldType)
        {
            propertiesDescriptor.Object<object>(o => o
                .Name(propertyName)
                .Properties(p => p.Object<object>(attachment => attachment
                .Name("attachment")
                .Properties(properties => properties.
                    Text(t => t.Name("content").TermVector(Nest.TermVectorOption.WithPositionsOffsets).Analyzer(ElasticAnalyzerDataContainer.BrirariaTextAnalyzer)).
                    Text(t => t.Name("content__no_morphology").TermVector(Nest.TermVectorOption.WithPositionsOffsets).Analyzer(ElasticAnalyzerDataContainer.BrirariaTextAnalyzerNoMorphology)).
                    Number(n => n.Name("content_length").Type(Nest.NumberType.Long)).
                    Text(t => t.Name("content_type").Fields(f => f.Keyword(k => k.Name("keyword").IgnoreAbove(256)))))).
                Text(t => t.Name("language").Fields(f => f.Keyword(k => k.Name("keyword").IgnoreAbove(256)))).
                Text(t => t.Name("contentBase64").Fields(f => f.Keyword(k => k.Name("keyword").IgnoreAbove(256)))).
                Text(t => t.Name("contentType").Fields(f => f.Keyword(k => k.Name("keyword").IgnoreAbove(256)))).
                Text(t => t.Name("name").Fields(f => f.Keyword(k => k.Name("keyword").IgnoreAbove(256)))).
                Text(t => t.Name("serializedId").Fields(f => f.Keyword(k => k.Name("keyword").IgnoreAbove(256)))).
                Number(n => n.Name("sizeInBytes").Type(Nest.NumberType.Long))));

            // Records the blob's path so the caller knows this field needs pipeline processing.
            pipelineProperties.Add((path, fieldType));
            return propertiesDescriptor;
        }

        private static PropertiesDescriptor<object> SetNumber(
            this PropertiesDescriptor<object> propertiesDescriptor,
            PropertyName propertyName,
            Type fieldType,
            bool isCopyTo,
            string[] fieldsForCopy)
        {
            var descriptor = new NumberPropertyDescriptor<object>().Name(propertyName);
            // copy_to is emitted only when allowed and the field belongs to at least one group.
            if (isCopyTo && fieldsForCopy.Any())
            {
                descriptor.CopyTo(fieldsDescriptor => fieldsDescriptor.Fields(fieldsForCopy));
            }

            // The numeric type is chosen from the CLR type by GetNestNumberType.
            descriptor.Type(fieldType.GetNestNumberType());

            propertiesDescriptor.Number(_ => descriptor);
            return propertiesDescriptor;
        }

        /// <summary>
        /// In text-search mode, emits two fields, the name with the morphology analyzer and
        /// name__no_morphology without it, both storing term vectors with positions and offsets,
        /// and registers only the first path in pipelineProperties. Otherwise, emits one
        /// classifier-analyzed field with fielddata and optional copy_to.
        /// </summary>
        private static PropertiesDescriptor<object> SetText(
            this PropertiesDescriptor<object> propertiesDescriptor,
            PropertyName propertyName,
            bool isCopyTo,
            Boolean isTextSearchMode,
            string[] fieldsForCopy,
            List<(string path, Type fieldType)> pipelineProperties,
            string path,
            Type fieldType)
        {
            if (isTextSearchMode)
            {
                var descriptorMorphology = new TextPropertyDescriptor<object>().Name(propertyName);
                descriptorMorphology.TermVector(Nest.TermVectorOption.WithPositionsOffsets)
                            .Analyzer(ElasticAnalyzerDataContainer.BrirariaTextAnalyzer);
                propertiesDescriptor.Text(b => descriptorMorphology);
                // Only the morphology field's path is recorded; the companion field shares the
                // same source value.
                pipelineProperties.Add((path, fieldType));

                var descriptorNoMorphology = new TextPropertyDescriptor<object>().Name(propertyName + "__no_morphology");
                descriptorNoMorphology.TermVector(Nest.TermVectorOption.WithPositionsOffsets)
                            .Analyzer(ElasticAnalyzerDataContainer.BrirariaTextAnalyzerNoMorphology);
                propertiesDescriptor.Text(b => descriptorNoMorphology);
            }
            else
            {
                var descriptor = new TextPropertyDescriptor<object>().Name(propertyName);
                if (isCopyTo && fieldsForCopy.Any())
                {
                    descriptor.CopyTo(fieldsDescriptor => fieldsDescriptor.Fields(fieldsForCopy));
                }
                // Fielddata lets this analyzed text field be used for sorting and aggregations.
                descriptor.Fielddata()
                          .Analyzer(ElasticAnalyzerDataContainer.BrirariaClassifAnalyzer);

                propertiesDescriptor.Text(b => descriptor);
            }

            return propertiesDescriptor;
        }

        /// <summary>
        /// Same copy_to rule as the number and text builders, applied to a boolean field.
        /// </summary>
        private static PropertiesDescriptor<object> SetBoolean(
            this PropertiesDescriptor<object> propertiesDescriptor,
            PropertyName propertyName,
            bool isCopyTo,
            string[] fieldsForCopy)
        {
            var descriptor = new BooleanPropertyDescriptor<object>().Name(propertyName);
            if (isCopyTo && fieldsForCopy.Any())
            {
                descriptor.CopyTo(fieldsDescriptor => fieldsDescriptor.Fields(fieldsForCopy));
            }

            propertiesDescriptor.Boolean(_ => descriptor);
            return propertiesDescriptor;
        }

        /// <summary>
        /// Same copy_to rule, applied to a date field; only an exact DateTime type reaches here.
        /// </summary>
        private static PropertiesDescriptor<object> SetDate(
            this PropertiesDescriptor<object> propertiesDescriptor,
            PropertyName propertyName,
            bool isCopyTo,
            string[] fieldsForCopy)
        {
            var descriptor = new DatePropertyDescriptor<object>().Name(propertyName);
            if (isCopyTo && fieldsForCopy.Any())
            {
                descriptor.CopyTo(fieldsDescriptor => fieldsDescriptor.Fields(fieldsForCopy));
            }

            propertiesDescriptor.Date(_ => descriptor);
            return propertiesDescriptor;
        }

        /// <summary>
        /// Defaults to Long; Double is tested before UnsignedLong, so a type listed in both sets
        /// maps as Double.
        /// </summary>
        private static NumberType GetNestNumberType(this Type type)
        {
            var numberType = NumberType.Long;
            if (ElasticAnalyzerDataContainer.DoubleTypes.Contains(type))
            {
                numberType = NumberType.Double;
            }
            else if (ElasticAnalyzerDataContainer.UnsignedLongTypes.Contains(type))
            {
                numberType = NumberType.UnsignedLong;
            }

            return numberType;
        }

        /// <summary>
        /// Exact type match, so only string counts as text.
        /// </summary>
        private static Boolean IsText(this Type type) =>
                   type == typeof(string);

        /// <summary>
        /// Exact type match; bool? reaches here already unwrapped by ParseType.
        /// </summary>
        private static Boolean IsBoolean(this Type type) =>
                   type == typeof(bool);

        /// <summary>
        /// Exact match: DateTimeOffset and other date-like types are not mapped as dates.
        /// </summary>
        private static Boolean IsDate(this Type type) =>
            type == typeof(DateTime);

        /// <summary>
        /// A type counts as numeric only if it is listed in NumberTypes.
        /// </summary>
        private static Boolean IsNumber(this Type type) =>
                    ElasticAnalyzerDataContainer.NumberTypes.Contains(type);
    }
}
