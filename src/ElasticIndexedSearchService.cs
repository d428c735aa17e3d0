/*
 * Runs full-text searches for a filter against Elasticsearch through the NEST client, in three
 * steps that a caller must take in order. InitFilterAsync matches the filter's entity type to the
 * data connector and the source metadata, and converts the filter text into a query string. It
 * stores the query builders, the field lists and the converted query in the filter's
 * FullTextData.AdditionalData under fixed keys. SearchAsync reads those entries back to run a
 * sorted, optionally paged and highlighted search, and writes hit keys, scores and sort values
 * into BatchHits and TotalCount. FillHighlightsAsync then fetches highlights by document id for
 * the hits in ProvedHits.
 */
using System.Dynamic;
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;
using Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;
using Briraria.Platform.Search.Indexer.Services.Components.SearchQueryConverters;
using Briraria.Platform.Search.Indexer.Services.Extensions;
using Briraria.Platform.Settings.Search.Indexer;
using Briraria.Platform.Storage.FullText;
using Briraria.Platform.Storage.Ordering;
using Microsoft.Extensions.Logging;
using Nest;
using Elasticsearch.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using FullTextData = Briraria.Platform.Storage.FullText.FullTextData;
using SearchMode = Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata.SearchMode;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic
{
    /// <summary>
    /// Keeps no per-search state in its fields. Everything one search needs travels in the filter's
    /// AdditionalData, while the settings and client fields are filled lazily by SetupElasticAsync
    /// and reused by later calls.
    /// </summary>
    public class ElasticIndexedSearchService : IIndexedSearchService
    {
        #region Fields

        /// <summary>
        /// Stays null until SetupElasticAsync runs, so later code reads it with the null-forgiving
        /// operator only after setup. It supplies the Login for index names,
        /// HighlightsFragmentMaxSize and SearchQueryTimeout.
        /// </summary>
        private ElasticCfg? _indexerSettings;

        private readonly ISourceMetadataService _metadataService;
        private readonly IDataConnectorService _dataConnectorService;
        private readonly IMetadataTypeBuilder _metadataTypeBuilder;
        private readonly ILogger<ElasticIndexedSearchService> _logger;
        private readonly ISearchQueryConverterProvider _searchQueryConverterProvider;
        /// <summary>
        /// Set once by SetupElasticAsync, and its non-null value is what marks setup as done.
        /// </summary>
        private ElasticClient? _elasticClient;
        private readonly IElasticIndexerSettingsService _elasticIndexerSettingsService;

        /// <summary>
        /// Elasticsearch's built-in relevance field. GetFieldName maps the external name "_FtScore"
        /// to it, so sorting by score works.
        /// </summary>
        private const string ScoreFieldName = "_score";

        /// <summary>
        /// Prefix for the error thrown when an AdditionalData entry is absent or has an unexpected
        /// type; the entry's key is appended to it.
        /// </summary>
        private const string IsNullExceptionText = "Отсутствует один из параметров инициализированного фильтра: ";
        /// <summary>
        /// This and the keys below name the AdditionalData entries that InitFilterAsync writes and
        /// SearchAsync and FillHighlightsAsync read back, so both sides must use the same constant.
        /// </summary>
        private const string AdditionalDataSearchQuery = "AdditionalDataSearchQuery";

        private const string AdditionalDataSearchHighlightQuery = "AdditionalDataSearchHighlightQuery";

        private const string AdditionalDataSearchFields = "AdditionalDataSearchFields";

        private const string AdditionalDataAllFields = "AdditionalDataAllFields";

        private const string AdditionalDataSearchIdFields = "AdditionalDataSearchIdFields";

        private const string AdditionalDataSearchHighlightFields = "AdditionalDataSearchHighlightFields";
        private const string AdditionalDataSearchDescriptor = "AdditionalDataSearchDescriptor";
        private const string AdditionalDataSearchIndexDescriptor = "AdditionalDataSearchIndexDescriptor";
        private const string AdditionalDataConvertedQuery = "AdditionalDataConvertedQuery";

        #endregion

        #region .ctor

        /// <summary>
        /// Only stores the dependencies and makes no connection here; settings and client are
        /// loaded on first use by SetupElasticAsync.
        /// </summary>
        public ElasticIndexedSearchService(ISourceMetadataService metadataService,
            IDataConnectorService dataConnectorService,
            IMetadataTypeBuilder metadataTypeBuilder,
            ILogger<ElasticIndexedSearchService> logger,
            ISearchQueryConverterProvider searchQueryConverterProvider,
            IElasticIndexerSettingsService elasticIndexerSettingsService)
        {
            _metadataService = metadataService ?? throw new ArgumentNullException(nameof(metadataService));
            _dataConnectorService = dataConnectorService ?? throw new ArgumentNullException(nameof(dataConnectorService));
            _metadataTypeBuilder = metadataTypeBuilder;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _searchQueryConverterProvider = searchQueryConverterProvider;
            _elasticIndexerSettingsService = elasticIndexerSettingsService ?? throw new ArgumentNullException(nameof(elasticIndexerSettingsService));
        }

        #endregion

        #region Public members

        /// <summary>
        /// Becomes a no-op once the client exists, so every public method can call it first.
        /// Settings are fetched before the client because GetClientAsync takes them as its input.
        /// </summary>
        private async Task SetupElasticAsync(CancellationToken cancellationToken = default)
        {
            if (_elasticClient != null)
            {
                return;
            }

            _indexerSettings = await _elasticIndexerSettingsService.GetSettingsAsync(cancellationToken);
            _elasticClient = await _elasticIndexerSettingsService.GetClientAsync(_indexerSettings, cancellationToken);
        }

        /// <summary>
        /// Maps a logical property name to its index field name. For example, "_FtScore" becomes
        /// "_score" so relevance sorting uses Elasticsearch's score, and any other name goes
        /// through the string GetFieldName extension.
        /// </summary>
        private static string GetFieldName(string fieldName) => fieldName switch
        {
            "_FtScore" => ScoreFieldName,
            _ => fieldName.GetFieldName()
        };
        
        /// <summary>
        /// For a non-group filter, returns the fields unchanged. For a group filter, the converter
        /// sees one string property named after the group field plus every blob property. For
        /// example, a group with string A and blob B yields [groupName, B].
        /// </summary>
        private static IReadOnlyList<Property> FilteredSearchFields(string indexFieldName,
            FullTextFilter filterItem, Property[] searchFields)
        {
            if (!filterItem.IsGroup)
            {
                return searchFields;
            }
            
            var result = new List<Property>
            {
                new()
                {
                    Name = indexFieldName,
                    Type = PropertyType.String
                }
            };

            var blobSearchFields = searchFields
                .Where(item => item.IsBlob)
                .ToList();

            if (blobSearchFields.Any())
            {
                result.AddRange(blobSearchFields);
            }

            return result;
        }
        
        /// <summary>
        /// Builds the path of the text extracted from an attachment by lower-casing the first
        /// character and appending ".attachment.content". For example, "Document" becomes
        /// "document.attachment.content". An empty name throws, because the [..1] range needs one
        /// character.
        /// </summary>
        private static string GetIngestedFieldName(string fieldName) => 
            $"{fieldName[..1].ToLower()}{fieldName[1..]}.attachment.content";

        /// <summary>
        /// The indexer takes a document's id from the first key field, so a composite key, kept as
        /// an ExpandoObject in the same field order, is found by its first value.
        /// </summary>
        private static string GetDocumentId(object primaryKey) =>
            (primaryKey is IDictionary<string, object> key ? key.Values.First() : primaryKey).ToString();


        /// <summary>
        /// Must run before SearchAsync and FillHighlightsAsync, which read only what it stores. It
        /// throws IndexedSearchException when the type is not in the data source, when no entity
        /// matches, or when no search fields are found. In the last two cases it clears
        /// FullTextData first.
        /// </summary>
        public async Task InitFilterAsync(FullTextFilter filterItem, CancellationToken cancellationToken = default)
        {
            await SetupElasticAsync(cancellationToken);
            var sourceMetadata = await _metadataService.GetMetadataAsync(cancellationToken);

            // Matches a context type either exactly or, when the filter names an interface, as any
            // type implementing it. The cast to a nullable tuple lets SingleOrDefault return null
            // on no match, and SingleOrDefault throws if two context types match, for example two
            // implementations of one interface.
            var externalTypeEntry = _dataConnectorService.GetContextTypes()
                .Select(t => ((Type, string)?)t)
                .SingleOrDefault(t => t.Value.Item1 == filterItem.EntityType ||
                                      filterItem.EntityType.IsInterface &&
                                      t.Value.Item1.GetInterfaces().Contains(filterItem.EntityType));

            if (!externalTypeEntry.HasValue)
            {
                throw new IndexedSearchException($"Тип {filterItem.EntityType.Name} отсутствует в источнике данных");
            }

            var externalType = externalTypeEntry.Value;
            
            var entity = sourceMetadata.Entities.SingleOrDefault(e => e.NameInSource == externalType.Item2);
            if (entity is null)
            {
                // With FullTextData cleared, a later SearchAsync on this filter fails with its
                // missing-data error instead of running with data from an earlier init.
                filterItem.FullTextData = null;
                throw new IndexedSearchException(
                    $"Не найдена entity для типа {filterItem.EntityType.FullName} ({externalType.Item2})");
            }

            // The built type is used only to look up the CLR types of fields via GetField, so each
            // search and key property must exist as a field on it.
            var indexType = _metadataTypeBuilder.GetDynamicType(sourceMetadata, entity, externalType.Item1, null);
            // _indexerSettings is set here because SetupElasticAsync ran at the start of this
            // method.
            var indexName = IndexerHelper.GetFinalIndexName(_indexerSettings!.Login, entity.GetIndexName());
            var groupName = filterItem.IsGroup ? IndexerHelper.GetGroupName(filterItem.PropertyName) : GetFieldName(filterItem.PropertyName);
            
            // Non-group filters select the property whose name, or whose attachment path, equals
            // PropertyName. Group "Default" selects every property, and other groups select
            // properties with an Indexes entry containing PropertyName. Properties whose Indexes
            // is null are excluded.
            var searchFields = entity.Properties.Where(p =>
            {
                if (!filterItem.IsGroup)
                {
                    return p.Name == filterItem.PropertyName || GetIngestedFieldName(p.Name) == filterItem.PropertyName;
                }

                return filterItem.PropertyName switch
                {
                    "Default" => true,
                    _ => p.Indexes?.Any(i => i.Contains(filterItem.PropertyName)) ?? false
                };
            }).ToArray();
            
            // Only the query converter sees the group-filtered list. The highlight list and the
            // search condition fields below use the unfiltered searchFields.
            var filteredSearchFields = FilteredSearchFields(groupName, filterItem, searchFields);
            //собираем конвертированный текстовый запрос
            var query = await GetSearchQueryAsync(filterItem, filteredSearchFields, cancellationToken);
            
            //список полей для дальнейшей подсветки
            var highlightFields = new List<string>();
            // Attachment fields are highlighted through their extracted-text path and string
            // fields through their mapped name, while other types are skipped. A Morphology field
            // also adds its "__no_morphology" twin; a string "Title" with Morphology adds both its
            // mapped name and that name plus "__no_morphology".
            foreach (var field in searchFields)
            {
                //ищем для поля соответствующие свойства из класса с которого строим индекс
                var matchedField =
                    indexType.GetField(field.GetName) ??
                    throw new InvalidOperationException($"Отсутствует поле {field.GetName} в типе {indexType.FullName}");

                string? fieldName = null;
                if (matchedField.FieldType == typeof(DataFileInfo) || matchedField.FieldType == typeof(DataFileInfo[]))
                {
                    fieldName = GetIngestedFieldName(field.GetName);
                }
                else if (matchedField.FieldType == typeof(string))
                {
                    fieldName = GetFieldName(field.GetName);
                }

                //если тип поля соответствует типу string или DataFileInfo, то добавляем в список для подстветки
                if (!string.IsNullOrEmpty(fieldName))
                {
                    highlightFields.Add(fieldName);
                    if (field.SearchMode == SearchMode.Morphology)
                    {
                        highlightFields.Add($"{fieldName}__no_morphology");
                    }
                }
            }

            // Every mapped property name of the entity; SearchAsync accepts only sort fields found
            // in this list.
            var allFields = entity.Properties.Select(p => GetFieldName(p.GetName)).ToArray();
            var searchConditionFields = searchFields.Select(p => GetFieldName(p.GetName)).ToArray();
            // This check runs after the converter call and the highlight loop, so an empty field
            // set still throws, with FullTextData cleared.
            if (!searchConditionFields.Any())
            {
                filterItem.FullTextData = null;
                throw new IndexedSearchException(
                    $"Для entity {entity.TypeId} не найдены поля для поиска для EntityProperty " +
                    $"PropertyName {filterItem.PropertyName}");
            }
            
            // Primary key fields paired with their CLR types, in entity property order.
            // SearchAsync reads these names from _source and treats more than one as a composite
            // key.
            var idFields = entity.Properties.Where(p => p.IsPrimaryKey).Select(p =>
            {
                var matchedField =
                    indexType.GetField(p.GetName) ??
                    throw new InvalidOperationException($"Отсутствует поле {p.GetName} в типе {indexType.FullName}");
                var field = GetFieldName(p.GetName);
                return new Tuple<string, Type>(field, matchedField.FieldType);
            }).ToArray();

            // Main query as a query_string with AND as the default operator, so every term must
            // match. It sets no fields, so the query string or the index default decides where
            // terms are searched.
            Func<QueryContainerDescriptor<object>, QueryContainer> getQuery = q =>
                q.QueryString(qs => qs.Query(query).DefaultOperator(Nest.Operator.And));
            // The highlight query reuses the converted string but limits it to the highlight
            // fields, keeping query_string's default OR operator so single matching terms can be
            // marked.
            Func<QueryContainerDescriptor<object>, QueryContainer> getHighlightQuery = q =>
                q.QueryString(qs => qs.Query(query).Fields(Infer.Fields(highlightFields.ToArray())));
            
            // Restricts _source to the key fields, so each hit carries only key values.
            // SearchAsync relies on this when it reads a single key with Values.Single().
            Func<SearchDescriptor<object>, SearchDescriptor<object>> getIndexDescriptor = sd =>
                sd.Index(indexName).Source(sr => sr.Includes(fi => fi.Fields(idFields.Select(idf => idf.Item1).ToArray())));

            // Composes the index and source settings with the main query; FillHighlightsAsync uses
            // the index descriptor alone with its own ids query.
            Func<SearchDescriptor<object>, SearchDescriptor<object>> getQueryDescriptor = sd =>
                getIndexDescriptor(sd).Query(getQuery);

            // The captured lambdas keep query, index name and field lists alive for later calls. A
            // new FullTextData replaces the old one, so earlier hits and counts are dropped.
            filterItem.FullTextData = new FullTextData
            {
                AdditionalData = new Dictionary<string, object>
                {
                    [AdditionalDataSearchIndexDescriptor] = getIndexDescriptor,
                    [AdditionalDataSearchDescriptor] = getQueryDescriptor,
                    [AdditionalDataSearchQuery] = getQuery,
                    [AdditionalDataSearchHighlightQuery] = getHighlightQuery,
                    [AdditionalDataSearchFields] = searchConditionFields,
                    [AdditionalDataAllFields] = allFields,
                    [AdditionalDataSearchIdFields] = idFields,
                    [AdditionalDataSearchHighlightFields] = highlightFields,
                    [AdditionalDataConvertedQuery] = query
                }
            };
        }

        /// <summary>
        /// An explicitly named converter wins when the provider returns one. Otherwise "Text" is
        /// chosen if any field uses Morphology, else "Classif". A null filter value is converted as
        /// an empty string.
        /// </summary>
        private async Task<string> GetSearchQueryAsync(FullTextFilter fullTextFilter, IReadOnlyList<Property> allFields, CancellationToken cancellationToken)
        {
            var converterStr = fullTextFilter.Options?.Converter;
            ISearchQueryConverter? converter = null;
            if (!string.IsNullOrEmpty(converterStr))
            {
                converter = _searchQueryConverterProvider.GetConverter(converterStr);
            }

            converter ??= _searchQueryConverterProvider.GetConverter(
                allFields.Any(property => property.SearchMode == SearchMode.Morphology) ? "Text" : "Classif");

            return await converter.ConvertAsync(fullTextFilter.Value ?? string.Empty, allFields, cancellationToken);
        }

        /// <summary>
        /// Reads only what InitFilterAsync stored and requires SortFields. SortValues is required
        /// only when ShouldSearchAfter has a value. The method overwrites BatchHits and TotalCount
        /// on every call.
        /// </summary>
        public async Task SearchAsync(FullTextFilter filterItem, IndexerSearchArgs searchArgs,
            CancellationToken cancellationToken = default)
        {
            await SetupElasticAsync(cancellationToken);
            
            // Формируем параметры поиска
            if (filterItem.FullTextData is null)
                throw new IndexedSearchException("Отсутствуют данные для поиска FullTextData. Выполните InitFilterAsync");

            if (filterItem.FullTextData.AdditionalData is null)
                throw new IndexedSearchException("Не заполнено AdditionalData.");

            if (searchArgs.SortFields is null)
                throw new NullReferenceException("SortFields");
            
            if (searchArgs.SortValues is null && searchArgs.ShouldSearchAfter is not null)
                throw new NullReferenceException("SortValues");
            
            Func<SearchDescriptor<object>, SearchDescriptor<object>> getQueryDescriptor = 
               filterItem.FullTextData.AdditionalData[AdditionalDataSearchDescriptor] as Func<SearchDescriptor<object>, SearchDescriptor<object>> 
                ?? throw new IndexedSearchException(IsNullExceptionText + AdditionalDataSearchDescriptor);
            
            Func<QueryContainerDescriptor<object>, QueryContainer> getHighlightQuery =
               filterItem.FullTextData.AdditionalData[AdditionalDataSearchHighlightQuery] as 
                   Func<QueryContainerDescriptor<object>, QueryContainer>
                ?? throw new IndexedSearchException(IsNullExceptionText + AdditionalDataSearchHighlightQuery);
            string[] allFields =
                filterItem.FullTextData.AdditionalData[AdditionalDataAllFields] as string[]
                ?? throw new IndexedSearchException(IsNullExceptionText + AdditionalDataSearchFields);

            List<string> highlightFields = [];
            if (searchArgs.IncludeHighlight)
            {
                highlightFields = filterItem.FullTextData.AdditionalData[AdditionalDataSearchHighlightFields] as List<string>
                                  ?? throw new IndexedSearchException(IsNullExceptionText +
                                                                      AdditionalDataSearchHighlightQuery);
            }
            Tuple<string, Type>[] idFields = filterItem.FullTextData.AdditionalData[AdditionalDataSearchIdFields] as Tuple<string, Type>[]
                                             ?? throw new IndexedSearchException(IsNullExceptionText +
                                                                                 AdditionalDataSearchIdFields);
            // имена полей на которые не распространяется пользовательская сортировка
            var unconvertedSearchFields = searchArgs.SortFields.Where(sf =>
                    sf.Item1 != "_FtScore" &&
                    !allFields.Contains(GetFieldName(sf.Item1)))
                .Select(sf => sf.Item1).ToArray();

            if (unconvertedSearchFields.Any())
            {
                throw new IndexedSearchException(
                    "Невозможно провести сортировку по следующим полям: " +
                    string.Join(", ", unconvertedSearchFields));
            }
            
            // ShouldSearchAfter == false means paging backward. Sort directions are flipped so
            // search_after returns the previous page nearest the cursor first, and the hits are
            // reversed afterwards to restore the requested order.
            bool reverseSort = searchArgs.ShouldSearchAfter == false;

            Func<SearchDescriptor<object>, ISearchRequest> embeddedSearchDescriptor = sd =>
            {
                sd = getQueryDescriptor(sd)
                    .Size(searchArgs.Size)
                    .Sort(ssd =>
                    {
                        var sortDescriptor = ssd;
                        foreach ((string s, SortDirection sortDirection) in searchArgs.SortFields)
                        {
                            var field = GetFieldName(s);
                            // XOR applies the flip. Asc with reverseSort false gives true, so
                            // Ascending; Asc with reverseSort true gives false, so Descending;
                            // Desc with reverseSort true gives true, so Ascending.
                            sortDescriptor = sortDirection == SortDirection.Asc ^ reverseSort
                                ? sortDescriptor.Ascending(field)
                                : sortDescriptor.Descending(field);
                        }

                        return sortDescriptor;
                    });

                
                // The cursor is applied for both forward and backward paging, while null
                // ShouldSearchAfter means a first page without search_after.
                if (searchArgs.ShouldSearchAfter.HasValue)
                {
                    sd = sd.SearchAfter(searchArgs.SortValues);
                }

                if (searchArgs.IncludeHighlight)
                {
                    // Highlights come back in the same request. GetHighlights sets Size again to
                    // the same searchArgs.Size, and the fragment size falls back to ElasticCfg's
                    // default when settings give none.
                    sd = GetHighlights(sd, getHighlightQuery, highlightFields.ToArray(),
                        _indexerSettings!.HighlightsFragmentMaxSize ??
                        ElasticCfg.DefaultHighlightsFragmentMaxSize,
                        searchArgs.Size, true);
                }


                // SearchQueryTimeout is in seconds and Time takes milliseconds, so a setting of 30
                // becomes a 30000 ms timeout.
                sd.Timeout(new Time(_indexerSettings!.SearchQueryTimeout * 1000).ToString());
                sd.Pretty(false);
                return sd;
            };
            var response = await _elasticClient!.SearchAsync(embeddedSearchDescriptor, cancellationToken);
            LogResponse(response);

            
            // LogResponse has already logged the debug output, so the exception carries only the
            // HTTP method, the server's reason and the original exception.
            if (!response.IsValid)
            {
                throw new IndexedSearchException(
                    $"Invalid response exception, {response.ApiCall.HttpMethod}. " +
                    $"Reason: {response.ServerError?.Error?.Reason}", response.OriginalException);
            }

            _logger.LogInformation(
                "Original query: {EntityName}.{PropertyName}:{OriginalQuery}, converted query: {ConvertedQuery}, number of objects found: {ResultCount}",
                filterItem.EntityType.Name, filterItem.PropertyName, filterItem.Value, filterItem.FullTextData.AdditionalData[AdditionalDataConvertedQuery], response.Hits.Count);
            // Each _source is expected as a Dictionary<string, object>. A composite key becomes an
            // ExpandoObject in idFields order, while a single key is the only _source value, and
            // Single throws if _source holds no value or more than one.
            var result = response.Hits.Select(h =>
                    {
                        object primaryKey;
                        var dictionary = h.Source as Dictionary<string, object> ??
                                         throw new IndexedSearchException("Не получены значения ключей");
                        if (idFields.Length > 1)
                        {
                            var obj = new ExpandoObject() as IDictionary<string, object>;
                            foreach (Tuple<string, Type> idf in idFields)
                            {
                                obj.Add(idf.Item1, dictionary[idf.Item1]);
                            }

                            primaryKey = obj;
                        }
                        else
                        {
                            primaryKey = dictionary.Values.Single();
                        }

                        return new FullTextResultHit
                        {
                            PrimaryKeyValue = primaryKey,
                            Score = h.Score,
                            Highlights = h.Highlight,
                            SortValues = h.Sorts.ToArray()
                        };
                    })
                .ToList();

            // Undoes the reversed sort of backward paging, so the batch is in the requested order.
            if (searchArgs.ShouldSearchAfter == false)
            {
                result.Reverse();
            }

            filterItem.FullTextData.BatchHits = result;
            // TotalCount is the total number of matches reported by Elasticsearch, not the size of
            // this batch.
            filterItem.FullTextData.TotalCount = (int)response.Total;
        }

        /// <summary>
        /// Highlights ProvedHits rather than BatchHits and makes no request when that list is
        /// empty. Hits are fetched by document id, so only the highlights of those documents come
        /// back.
        /// </summary>
        public async Task FillHighlightsAsync(FullTextFilter filterItem, IndexerSearchArgs searchArgs,
            CancellationToken cancellationToken =default)
        {
            await SetupElasticAsync(cancellationToken);

            if (!filterItem.FullTextData.ProvedHits.Any())
            {
                return;
            }
            Func<SearchDescriptor<object>, SearchDescriptor<object>> getIndexDescriptor =
                filterItem.FullTextData.AdditionalData[AdditionalDataSearchIndexDescriptor] as 
                    Func<SearchDescriptor<object>, SearchDescriptor<object>> ??
                throw new IndexedSearchException(IsNullExceptionText + AdditionalDataSearchIndexDescriptor);
            List<string> highlightFields = filterItem.FullTextData.AdditionalData[AdditionalDataSearchHighlightFields] as List<string> ??
                                           throw new IndexedSearchException(IsNullExceptionText +
                                                                            AdditionalDataSearchHighlightFields);
            Func<QueryContainerDescriptor<object>, QueryContainer> getHighlightQuery;
            var usePrePostTags = true;
            // An empty filter value has no terms to mark, so a wildcard query over the highlight
            // fields with no tags is used instead. This returns plain text fragments rather than
            // marked matches.
            if (string.IsNullOrEmpty(filterItem.Value))
            {
                getHighlightQuery = q =>
                    q.QueryString(qs => qs.Query("**").Fields(Infer.Fields(highlightFields.ToArray())));
                usePrePostTags = false;
            }
            else
            {
                getHighlightQuery =
                    filterItem.FullTextData.AdditionalData[AdditionalDataSearchHighlightQuery] as
                        Func<QueryContainerDescriptor<object>,
                            QueryContainer> ??
                    throw new IndexedSearchException(IsNullExceptionText + AdditionalDataSearchHighlightQuery);
            }

            // Size equals the ProvedHits count, so every requested id can come back in one
            // response.
            var response = await _elasticClient!.SearchAsync<object>(sd =>
            {
                sd = getIndexDescriptor(sd)
                    .Pretty(false)
                    .Query(qcd => qcd.Ids(ids =>
                        ids.Values(filterItem.FullTextData
                            .ProvedHits.Select(ph => GetDocumentId(ph.PrimaryKeyValue)).ToArray())));

                return GetHighlights(sd, getHighlightQuery, highlightFields,
                    _indexerSettings!.HighlightsFragmentMaxSize ??
                    ElasticCfg.DefaultHighlightsFragmentMaxSize,
                    filterItem.FullTextData.ProvedHits.Count,
                    usePrePostTags);
            }, cancellationToken);
            LogResponse(response);
            if (!response.IsValid)
            {
                throw new IndexedSearchException("Invalid response exception, " + response.DebugInformation,
                    response.OriginalException);
            }
            _logger.LogInformation(
                "Original query: {EntityName}.{PropertyName}:{OriginalQuery}, converted query: {ConvertedQuery}, number of objects to highlight: {Count}, number of highlighted objects: {ResultCount}",
                filterItem.EntityType.Name, filterItem.PropertyName, filterItem.Value, filterItem.FullTextData.AdditionalData[AdditionalDataConvertedQuery],
                filterItem.FullTextData.ProvedHits.Count, response.Hits.Count);

            foreach (FullTextResultHit fullTextResultHit in filterItem.FullTextData.ProvedHits)
            {
                // Hits are matched by document id, the string form of the first key field as the
                // indexer writes it; unmatched hits get an empty highlight map.
                var hit = response.Hits
                    .SingleOrDefault(hit => hit.Id == GetDocumentId(fullTextResultHit.PrimaryKeyValue));

                fullTextResultHit.Highlights = hit?.Highlight ??
                                               new Dictionary<string, IReadOnlyCollection<string>>();
            }
        }

        /// <summary>
        /// Sets the page size and highlights each given field. Matches are wrapped in highlight
        /// tags, or left bare when tags are off, and the HTML encoder escapes fragment text. With
        /// RequireFieldMatch off and a separate highlight query, fields are highlighted even where
        /// the main query matched elsewhere.
        /// </summary>
        private static SearchDescriptor<object> GetHighlights(SearchDescriptor<object> searchDescriptor,
            Func<QueryContainerDescriptor<object>, QueryContainer> getQuery, IEnumerable<string> fields,
            long highlightsFragmentSize, int batchHitsAmount, bool usePrePostTags) =>
            searchDescriptor
                .Size(batchHitsAmount)
                .Highlight(hd => hd
                    .Fields(fields.Select(f => (Func<HighlightFieldDescriptor<object>, IHighlightField>)(hfd => hfd.Field(f))).ToArray())
                    .PreTags(usePrePostTags ? "<highlight>" : "")
                    .PostTags(usePrePostTags ? "</highlight>" : "")
                    .Encoder(HighlighterEncoder.Html)
                    .FragmentSize((int)highlightsFragmentSize)
                    .RequireFieldMatch(false)
                    .HighlightQuery(getQuery));

        #endregion
        
        #region Private members

        /// <summary>
        /// Writes the request and response debug text at Debug level, or "Invalid response" when no
        /// response is given.
        /// </summary>
        private void LogResponse(IResponse? response)
        {
            string debugInformation = response?.DebugInformation ?? "Invalid response";
            _logger.LogDebug("[Elastic Request/Response]\r\n {DebugInformation}", debugInformation);
        }

        #endregion
    }
}
