/*
 * Indexes objects into Elasticsearch: it creates and deletes indices along with their ingest
 * pipelines, bulk-adds objects and deletes documents by id. The public methods call
 * SetupElasticAsync first (AddToIndexAsync does so only for a non-empty batch), which fills the
 * cached settings and client fields. Each method then passes the caller's index name and the
 * configured login through IndexerHelper.GetFinalIndexName. AddToIndexAsync creates a missing
 * index under a process-wide semaphore by calling AddIndexAsync, which rebuilds the pipeline from
 * fields reported by the mapping step before creating the index. Bulk and delete failures are
 * returned as per-id IndexerResponseItem entries rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;
using Briraria.Platform.Settings.Search.Indexer;
using Microsoft.Extensions.Logging;
using Nest;
using Elasticsearch.Net;
using SourceEntity = Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata.Entity;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic;

public class ElasticIndexerService : IIndexerService
{
    private readonly ILogger<ElasticIndexerService> _logger;
    private readonly IElasticIndexerSettingsService _elasticIndexerSettingsService;
    private readonly ISourceMetadataService _sourceMetadataService;
    private readonly IElasticAnalyzerSettingsProvider _analyzerSettingsProvider;

    /// <summary>
    /// These four fields stay null until SetupElasticAsync fills them; GetIndexName and the
    /// Elasticsearch calls rely on them being set.
    /// </summary>
    private ElasticClient _elasticClient;
    private ElasticLowLevelClient _elasticLowLevelClient;
    private ElasticCfg _indexerSettings;
    private IndexBuildSettings _indexBuildSettings;

    /// <summary>
    /// Static, so every instance in the process shares it; it serializes the check-and-create step
    /// for missing indices in AddToIndexAsync.
    /// </summary>
    private static readonly SemaphoreSlim Semaphore = new(1, 1);

    public ElasticIndexerService(
        ILogger<ElasticIndexerService> logger,
        IElasticIndexerSettingsService elasticIndexerSettingsService,
        IElasticAnalyzerSettingsProvider elasticAnalyzerSettingsProvider,
        ISourceMetadataService sourceMetadataService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _elasticIndexerSettingsService = elasticIndexerSettingsService ?? throw new ArgumentNullException(nameof(elasticIndexerSettingsService));
        _analyzerSettingsProvider = elasticAnalyzerSettingsProvider ?? throw new ArgumentNullException(nameof(elasticAnalyzerSettingsProvider));
        _sourceMetadataService = sourceMetadataService ?? throw new ArgumentNullException(nameof(sourceMetadataService));
    }

    /// <summary>
    /// Fills each cached field only while it is still null. If the settings service throws
    /// part-way, for example because a ping fails, the fields already set are kept and the next
    /// call retries only the rest. Settings load first because the build settings read
    /// CommonIndexCfg from them. Each client getter reloads the settings itself, so the first setup
    /// reads them three times.
    /// </summary>
    private async Task SetupElasticAsync(CancellationToken cancellationToken = default)
    {
        if (_indexerSettings == null)
        {
            _indexerSettings = await _elasticIndexerSettingsService.GetSettingsAsync(cancellationToken);
        }

        if (_elasticClient == null)
        {
            _elasticClient = await _elasticIndexerSettingsService.GetClientAsync(cancellationToken);
        }

        if (_elasticLowLevelClient == null)
        {
            _elasticLowLevelClient = await _elasticIndexerSettingsService.GetLowLevelClientAsync(cancellationToken);
        }

        if (_indexBuildSettings == null)
        {
            // Built once per instance, so analyzer settings fetched here are kept for the
            // instance's lifetime; a missing CommonIndexCfg falls back to
            // CommonIndexCfg.Default().
            _indexBuildSettings = new IndexBuildSettings()
            {
                AnalyzerSettings = await _analyzerSettingsProvider.GetAnalyzerSettings(cancellationToken),
                CommonSettings = _indexerSettings.CommonIndexCfg?.WithDefault() ?? CommonIndexCfg.Default()
            };
        }
    }

    /// <summary>
    /// Steps run in a fixed order: delete any existing pipeline with this name, build the index
    /// request, recreate the pipeline, then create the index. Building the request must come before
    /// CreatePipelineAsync because it is what fills pipelineProperties.
    /// </summary>
    public async Task AddIndexAsync(string indexName, Type type, Dictionary<string, System.Reflection.FieldInfo[]> fieldGroups, SourceEntity entity, CancellationToken cancellationToken = default)
    {
        await SetupElasticAsync(cancellationToken);

        indexName = GetIndexName(indexName);

        var pipelineName = IndexerHelper.GetTypePipeline(type, entity);
        if (!string.IsNullOrEmpty(pipelineName))
        {
            var checkResponse = await _elasticClient.Ingest.GetPipelineAsync(p => p.Id(pipelineName), cancellationToken);
            LogResponse(checkResponse);

            // A missing pipeline yields an invalid lookup response and is skipped; only a failed
            // delete of an existing pipeline throws.
            if (checkResponse != null && checkResponse.IsValid)
            {                
                var deletePipelineResponse = await _elasticClient.Ingest.DeletePipelineAsync(pipelineName, ct: cancellationToken);
                LogResponse(deletePipelineResponse);
                if (deletePipelineResponse == null || !deletePipelineResponse.IsValid)
                {
                    throw new ElasticIndexerException($"Pipeline delete exception. NAME={pipelineName}.", deletePipelineResponse);
                }
            }
        }

        var fullMetadata = await _sourceMetadataService.GetMetadataAsync(cancellationToken);
        var pipelineProperties = new List<(string fieldName, Type fieldType)>();
        // Only builds the request; nothing reaches the index API until CreateIndexAsync below.
        var indexData = indexName.CreateIndexData(fullMetadata, entity, type, fieldGroups, _indexBuildSettings, pipelineProperties);
        // Returns without a request when there is no pipeline name or no collected properties.
        await CreatePipelineAsync(pipelineName, pipelineProperties, type, cancellationToken);
        // Throws ElasticIndexerException on an invalid response, after the pipeline has already
        // been created.
        var response = await _elasticLowLevelClient.CreateIndexAsync(indexName, indexData.CreatePostData(), cancellationToken);
        LogResponse(response);
    }

    public async Task<bool> DeleteIndexAsync(string indexName, Type type, CancellationToken cancellationToken = default)
    {
        await SetupElasticAsync(cancellationToken);

        indexName = GetIndexName(indexName);

        var response = await _elasticClient.Indices.DeleteAsync(indexName, ct: cancellationToken);
        LogResponse(response);

        // A failed index delete does not stop the method; the pipeline delete is still tried and
        // the two results are combined.
        var isValid = response.IsValid;

        var fullMetadata = await _sourceMetadataService.GetMetadataAsync(cancellationToken);
        // The type name is split on underscores, and an entity matches when its dynamic type hash
        // equals one of the parts. For example, a type named Doc_ab12 gives the parts Doc and ab12
        // and matches an entity whose hash is ab12. If nothing matches, foundEntity stays null and
        // is passed on as null.
        var typeHash = type.Name.Split('_', StringSplitOptions.RemoveEmptyEntries);
        SourceEntity foundEntity = null;
        foreach (var sourceMetadataEntity in fullMetadata.Entities)
        {
            var entityTypeHash = IMetadataTypeBuilder.GetDynamicTypeHash(sourceMetadataEntity);
            if (typeHash.Contains(entityTypeHash))
            {
                foundEntity = sourceMetadataEntity;
                break;
            }
        }

        var pipelineName = IndexerHelper.GetTypePipeline(type, foundEntity);
        if (string.IsNullOrEmpty(pipelineName))
        {
            return isValid;
        }

        var pipelineResponse = await _elasticClient.Ingest.DeletePipelineAsync(pipelineName, ct: cancellationToken);
        LogResponse(pipelineResponse);

        // True only when both the index delete and the pipeline delete succeeded.
        isValid &= pipelineResponse.IsValid;
        return isValid;
    }

    public async Task<IndexerResponse> AddToIndexAsync(string indexName, Dictionary<string, System.Reflection.FieldInfo[]> fieldGroups, object[] objects, SourceEntity entity, CancellationToken cancellationToken = default)
    {
        // A null or empty batch returns an empty response without contacting Elasticsearch.
        if (objects?.Any() != true)
        {
            return new IndexerResponse(Array.Empty<IndexerResponseItem>());
        }
        await SetupElasticAsync(cancellationToken);

        var objectType = objects.FirstOrDefault()?.GetType();
        // All objects must share one runtime type, because the pipeline and the mapping for a new
        // index are taken from the first object's type.
        if (objects.Any(o => o.GetType() != objects.First().GetType()))
        {
            throw new InvalidOperationException($"При отправке в индекс {indexName} объектов произошла ошибка - типы объектов различаются");
        }

        // The raw name is kept because AddIndexAsync applies GetIndexName itself; handing it the
        // rewritten name would rewrite it twice.
        var inputIndexName = indexName;
        indexName = GetIndexName(indexName);

        var pipelineName = IndexerHelper.GetTypePipeline(objectType, entity);
        // This check runs outside the lock, so the usual case where the index already exists never
        // waits on the semaphore.
        if (!await HasIndexWithCorrectNameAsync(indexName, cancellationToken))
        {
            await Semaphore.WaitAsync(cancellationToken);
            try
            {
                // первым мог отработать другой воркер, поэтому проверяем повторно
                if (!await HasIndexWithCorrectNameAsync(indexName, cancellationToken))
                {
                    await AddIndexAsync(inputIndexName, objectType, fieldGroups, entity, cancellationToken);
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        // Null string fields become empty and null nested objects are created before
        // serialization.
        foreach (var obj in objects)
        {
            FillNullFields(obj);
        }

        // The first property flagged IsPrimaryKey names the field used as each document's id.
        var idPropertyName = entity.Properties.FirstOrDefault(p => p.IsPrimaryKey)?.Name;

        // The configured timeout is multiplied by 1000 into the milliseconds that the Time value
        // takes; for example, 60 gives 60000. Every item carries the same pipeline name.
        // Refresh.True makes the documents searchable as soon as the request returns.
        var response = await _elasticClient.BulkAsync(b => b
            .Timeout(_indexerSettings.IndexingQueryTimeout * 1000)
            .Index(indexName)
            .IndexMany(objects, (descriptor, indexedEntity) =>
                descriptor.Index(indexName).Pipeline(pipelineName).Id(GetObjectStringId(indexedEntity, idPropertyName)))
            .Refresh(entity.Refresh ? Refresh.True : Refresh.False),
            ct: cancellationToken);

        LogResponse(response);

        // A request-level error marks every object as failed. The primary key is read as a public
        // field; without one the items carry a null id.
        if (response.ServerError != null)
        {
            string responseError = $"status code: {response.ServerError.Status}; reason: {response.ServerError.Error.Reason}.";
            _logger.LogError($"Ошибка при добавлении объекта в индекс. {{error}}", responseError);
            return new IndexerResponse(objects.Select(obj =>
                new IndexerResponseItem(GetObjectStringId(obj, idPropertyName), responseError))
            );
        }

        // Only items with an error are listed, so an empty list means the whole batch succeeded.
        var failures = new List<IndexerResponseItem>();
        foreach (var item in response.Items)
        {
            if (item.Error != null)
            {
                failures.Add(new IndexerResponseItem(item.Id, $"status:{item.Status}; reason:{item.Error.Reason}."));
            }
        }

        return new IndexerResponse(failures);
    }

    public async Task<IndexerResponse> DeleteFromIndexAsync(string indexName, IEnumerable<string> objectIds, CancellationToken cancellationToken = default)
    {
        await SetupElasticAsync(cancellationToken);

        // Materialized once, because the ids are both sent in the query and counted below.
        var ids = objectIds.ToArray();

        indexName = GetIndexName(indexName);
        // The refresh makes recently indexed documents visible to delete-by-query, which would
        // otherwise miss them; its result is not checked.
        await _elasticClient.Indices.RefreshAsync(indexName, ct: cancellationToken);

        var response = await _elasticClient.DeleteByQueryAsync<object>(dbqd => dbqd
                .Index(indexName)
                .Query(qcd => qcd.Ids(iqd => iqd.Values(ids))),
            ct: cancellationToken);

        LogResponse(response);

        // A request-level error marks every requested id as failed with the same message.
        if (response.ServerError != null)
        {
            string responseError = $"status code: {response.ServerError.Status}; reason: {response.ServerError.Error.Reason}.";
            _logger.LogError($"Ошибка при удалении объекта из индекса. {{error}}", responseError);
            return new IndexerResponse(ids.Select(objectId => new IndexerResponseItem(objectId, responseError)));
        }

        // Ids that match no document produce no failure entry. For example, the ids a, a, b where
        // b is absent give Deleted 1 instead of 3, and the method returns the empty Failures list.
        if (response.Deleted == ids.Length)
        {
            return new IndexerResponse(new List<IndexerResponseItem>());
        }

        return new IndexerResponse(response.Failures.Select(failure =>
        {
            return new IndexerResponseItem(failure.Id, $"status:{failure.Status}; reason:{failure.Cause.Reason}.");
        }));
    }

    public async Task<bool> HasIndexAsync(string indexName, CancellationToken cancellationToken = default)
    {
        await SetupElasticAsync(cancellationToken);

        return await HasIndexWithCorrectNameAsync(GetIndexName(indexName), cancellationToken);
    }

    /// <summary>
    /// Expects an already rewritten name. It lists every index on the cluster and looks the name up
    /// among the keys, so each check costs one full listing.
    /// </summary>
    private async Task<bool> HasIndexWithCorrectNameAsync(string indexName, CancellationToken cancellationToken = default)
    {
        var indices = await GetIndicesAsync(cancellationToken);
        return indices.ContainsKey(indexName);
    }

    private string GetIndexName(string indexName)
    {
        // Reads _indexerSettings, so it is valid only after SetupElasticAsync has run.
        return IndexerHelper.GetFinalIndexName(_indexerSettings.Login, indexName);
    }

    #region Private

    private async Task<IReadOnlyDictionary<IndexName, IndexState>> GetIndicesAsync(CancellationToken cancellationToken = default)
    {
        var response = await _elasticClient.Indices.GetAsync(Indices.AllIndices, ct: cancellationToken);
        LogResponse(response);

        return response.Indices;
    }

    /// <summary>
    /// Writes at debug level only; a null response logs a placeholder instead of throwing.
    /// </summary>
    private void LogResponse(IResponse response)
    {
        _logger.LogDebug("[Elastic Request/Response]\r\n" + (response?.DebugInformation ?? "Invalid response"));
    }

    /// <summary>
    /// Looks up a public field by name, not a property; a missing field or a null value gives null.
    /// </summary>
    private string GetObjectStringId(object obj, string idPropertyName)
    {
        if (idPropertyName == null)
        {
            return null;
        }
        return obj.GetType().GetField(idPropertyName)?.GetValue(obj)?.ToString();
    }

    /// <summary>
    /// Turns the field list reported by the mapping step into ingest processors. For a DataFileInfo
    /// field named doc, three processors are added in order. The first extracts doc.contentBase64
    /// into doc.attachment, the second removes doc.contentBase64 so the raw base64 is not stored,
    /// and the third copies doc.attachment.content into a __no_morphology field. String fields get
    /// only the __no_morphology copy. Other types add nothing, yet the pipeline is still put
    /// whenever the list is non-empty.
    /// </summary>
    private async Task CreatePipelineAsync(string pipelineName, List<(string fieldName, Type fieldType)> filesProps, Type type,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(pipelineName) || filesProps.Count < 1)
        {
            return;
        }

        var processors = new List<IProcessor>();
        var pipeline = new Pipeline()
        {
            Description = IndexerHelper.GetTypePipelineDescription(type),
            Processors = processors
        };

        foreach (var (fieldName, fieldType) in filesProps)
        {
            // For arrays each step is wrapped in its own foreach processor, because one foreach
            // takes a single processor. Inside it, paths start from
            // ElasticAnalyzerDataContainer.IngestValue, the current element. The attachment step
            // must come before the remove step, since the remove deletes its source.
            if (fieldType.IsArray)
            {
                if (fieldType.GetElementType() == typeof(DataFileInfo))
                {
                    processors.AddRange(new[]
                    {
                        new ForeachProcessor
                        {
                            Field = fieldName,
                            Processor = FileInfoAttachmentProcessor(ElasticAnalyzerDataContainer.IngestValue)
                        },
                        new ForeachProcessor
                        {
                            Field = fieldName,
                            Processor = FileInfoRemoveProcessor(ElasticAnalyzerDataContainer.IngestValue)
                        },
                        new ForeachProcessor
                        {
                            Field = fieldName,
                            Processor = NoMorphologySetProcessor($"{ElasticAnalyzerDataContainer.IngestValue}.attachment.content")
                        }
                    });
                }

                if (fieldType.GetElementType() == typeof(string))
                {
                    processors.Add(new ForeachProcessor
                    {
                        Field = fieldName,
                        Processor = NoMorphologySetProcessor(fieldName)
                    });
                }
            }
            else
            {
                if (fieldType == typeof(DataFileInfo))
                {
                    processors.Add(FileInfoAttachmentProcessor(fieldName));
                    processors.Add(FileInfoRemoveProcessor(fieldName));
                    processors.Add(NoMorphologySetProcessor($"{fieldName}.attachment.content"));
                }

                if (fieldType == typeof(string))
                {
                    processors.Add(NoMorphologySetProcessor(fieldName));
                }
            }
        }

        var postData = Elasticsearch.Net.PostData.Serializable(pipeline);
        var response = await _elasticLowLevelClient.Ingest.PutPipelineAsync<PutPipelineResponse>(pipelineName, postData, ctx: cancellationToken);
        LogResponse(response);
        if (!response.IsValid)
        {
            // Any rejected pipeline aborts AddIndexAsync before the index is created.
            throw new ElasticIndexerException($"Create pipeline exception. NAME={pipelineName}.", response);
        }
    }

    private AttachmentProcessor FileInfoAttachmentProcessor(string suffix)
    {
        // IndexedCharacters of -1 lifts the attachment processor's character limit, so all the
        // extracted text is kept, and only the four listed properties are stored.
        return new AttachmentProcessor
        {
            Field = $"{suffix}.contentBase64",
            IndexedCharacters = -1,
            Properties = new[]
            {
                "content",
                "content_length",
                "content_type",
                "language"
            },
            TargetField = $"{suffix}.attachment"
        };
    }

    private RemoveProcessor FileInfoRemoveProcessor(string suffix)
    {
        return new RemoveProcessor
        {
            Field = new[]
            {
                $"{suffix}.contentBase64"
            }
        };
    }

    private SetProcessor NoMorphologySetProcessor(string suffix)
    {
        // Each doubled brace in the interpolated string becomes one brace, so a suffix of doc.name
        // gives the value {{{doc.name}}}. That triple-mustache template copies the value unescaped
        // into doc.name__no_morphology. An empty result sets nothing, and a missing source field
        // does not fail the pipeline.
        return new SetProcessor
        {
            Field = $"{suffix}__no_morphology",
            Override = true,
            IgnoreFailure = true,
            IgnoreEmptyValue = true,
            Value = $"{{{{{{{suffix}}}}}}}"
        };
    }        

    /// <summary>
    /// Works recursively on public fields only. Null strings become empty, and null class-typed
    /// fields get a new instance, which is then filled in turn. Nullable value-type fields stay
    /// null because their type is not a class. Non-null nested objects are skipped, so null fields
    /// inside them are left as they are.
    /// </summary>
    internal static void FillNullFields(object obj)
    {
        foreach (var field in obj.GetType().GetFields())
        {
            if (field.GetValue(obj) != null)
            {
                continue;
            }

            if (field.FieldType == typeof(string))
            {
                field.SetValue(obj, "");
            }
            else if (field.FieldType.IsClass)
            {
                // Only public constructors count. Arrays, and classes without a public
                // parameterless constructor, stay null.
                var constructor = field.FieldType.GetConstructors().SingleOrDefault(c => c.GetParameters().Length == 0);
                if (constructor != null)
                {
                    var value = constructor.Invoke(Array.Empty<object>());
                    field.SetValue(obj, value);
                    FillNullFields(value);
                }
            }
        }
    }

    #endregion
}
