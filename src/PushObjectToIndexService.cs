/*
 * Loads selected rows of a data-context entity and pushes them into the search index on demand.
 * Both public methods map the CLR type to its plural name through the data connector, then to the
 * metadata entity whose NameInSource equals that name. TryPushAsync then builds a dynamic model
 * type, a select expression and an id filter, loads the matching rows through the data connector
 * and hands them to the indexer service. It returns false when the type has no plural name, has no
 * metadata entity, or has a blob property.
 */
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;
using Briraria.Platform.Search.Indexer.Services.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic
{
    public class PushObjectToIndexService : IPushObjectToIndexService
    {
        private readonly ISourceMetadataService _sourceMetadataService;

        private readonly IIndexerService _indexerService;

        private readonly IMetadataTypeBuilder _metadataTypeBuilder;

        private readonly IDataConnectorService _dataConnectorService;

        public PushObjectToIndexService(
            ISourceMetadataService sourceMetadataService,
            IIndexerService indexerService,
            IMetadataTypeBuilder metadataTypeBuilder,
            IDataConnectorService dataConnectorService)
        {
            _sourceMetadataService = sourceMetadataService;
            _indexerService = indexerService;
            _metadataTypeBuilder = metadataTypeBuilder;
            _dataConnectorService = dataConnectorService;
        }

        public async Task<bool> IsSupportedTypeAsync(Type entityType, CancellationToken cancellationToken = default)
        {
            // SingleOrDefault throws if more than one context entry maps to the same type; a null
            // plural name means no entry exposes it.
            var pluralName = _dataConnectorService.GetContextTypes().SingleOrDefault(tuple => tuple.Item1 == entityType).Item2;

            if (pluralName == null)
                return false;

            var metadata = await _sourceMetadataService.GetMetadataAsync(cancellationToken);

            // Entities are matched on NameInSource, and duplicate names would make SingleOrDefault
            // throw.
            var metadataEntity = metadata.Entities.SingleOrDefault(entity => entity.NameInSource == pluralName);

            return metadataEntity != null;
        }

        public async Task<bool> TryPushAsync(
            Type entityType,
            IEnumerable<object> ids,
            CancellationToken cancellationToken)
        {
            var pluralName = _dataConnectorService.GetContextTypes().SingleOrDefault(tuple => tuple.Item1 == entityType).Item2;

            if (pluralName == null)
            {
                return false;
            }

            var metadata = await _sourceMetadataService.GetMetadataAsync(cancellationToken);

            var metadataEntity = metadata.Entities.SingleOrDefault(entity => entity.NameInSource == pluralName);

            if (metadataEntity == null)
            {
                return false;
            }

            // Entities with any blob property are not pushed by this path and report false, like
            // unsupported types.
            if (metadataEntity.Properties.Any(property => property.IsBlob))
            {
                return false;
            }

            var indexName = metadataEntity.GetIndexName();
            
            // The same dynamic model type is passed to the field groups, the select projection and
            // the query.
            var modelType = _metadataTypeBuilder.GetDynamicType(metadata, metadataEntity, entityType);
            var typeFieldGroups = metadataEntity.GetTypeFieldGroups(modelType, metadata);
            // One parameter instance is shared by the select and where expressions and the query,
            // since expression trees bind lambda parameters by instance.
            var parameter = ExpressionHelper.GetExpressionParameter(entityType);
            var initExpression = ExpressionHelper.GetDynamicTypeSelectExpression(metadata,
            metadataEntity, modelType, entityType, parameter, true);

            // Filters on the entity's primary key properties using the given ids, which are
            // enumerated once here; only the expression part of the returned tuple is used.
            var whereExpression = ExpressionHelper.GetWhereIdExpression(
                entityType,
                ids.ToArray(),
                metadataEntity.Properties.Where(e => e.IsPrimaryKey).ToArray(),
                parameter).Item1;

            // ToArrayAsync runs the query and loads every matching row before indexing starts.
            var item = await _dataConnectorService.GetObjectsQuery(pluralName, whereExpression, initExpression, parameter, modelType)
                .ToArrayAsync(cancellationToken);

            var bulkAllResponse =
                await _indexerService.AddToIndexAsync(indexName, typeFieldGroups, item, metadataEntity, cancellationToken);

            // Success means the bulk response lists no item with an error; the ids are not
            // compared with the rows actually found.
            return bulkAllResponse.ItemsWithErrors.Count <= 0;
        }
    }
}
