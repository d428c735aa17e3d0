/*
 * Builds an Elasticsearch create-index request from entity metadata and sends it through the
 * low-level client. CreateIndexData combines index settings from ElasticIndexSettingsExtensions
 * with mappings from ElasticMappingsExtensions into one descriptor. CreatePostData serializes that
 * descriptor as the request body. CreateIndexAsync posts the body and turns an invalid response
 * into an ElasticIndexerException that carries the response's debug text.
 */
using System.Threading;
using System.Threading.Tasks;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Nest;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic;

using Elasticsearch.Net;
using System;
using System.Collections.Generic;
using System.Reflection;

public static class ElasticIndexExtensions
{
    /// <summary>
    /// pipelineProperties goes to the mapping builder together with the metadata. The caller passes
    /// in an empty list and reads it afterwards to build the ingest pipeline.
    /// </summary>
    public static CreateIndexDescriptor CreateIndexData(this string indexName, SourceMetadata metadata, SourceMetadata.Entity entity, Type type, Dictionary<string, FieldInfo[]> fieldGroups, IndexBuildSettings indexBuildSettings, List<(string fieldName, Type fieldType)> pipelineProperties)
    {
        return new CreateIndexDescriptor(indexName)
            .Settings(s => ElasticIndexSettingsExtensions.CreateIndexSettings(indexBuildSettings))
            .Mappings(m => ElasticMappingsExtensions.CreateIndexMappings(metadata, entity, type, fieldGroups, pipelineProperties));
    }

    public static PostData CreatePostData<T>(this T data)
    {
        return Elasticsearch.Net.PostData.Serializable(data);
    }

    public static async Task<CreateIndexResponse> CreateIndexAsync(this ElasticLowLevelClient client, string indexName, PostData postData, CancellationToken cancellationToken = default)
    {
        var response = await client.Indices.CreateAsync<CreateIndexResponse>(indexName, postData, ctx: cancellationToken);
        if (!response.IsValid)
        {
            throw new ElasticIndexerException("Ошибка при создании индекса '" + indexName + "'", response);
        }
        return response;
    }
}
