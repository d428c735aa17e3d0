/*
 * Registers the example's services for the library's search services in one DI container. The
 * example supplies an in-memory EF Core context, settings and secrets read from the environment,
 * fixed source metadata, a query builder over the context's DbSet properties, runtime-emitted
 * field types per entity, and named query converters. The library's Elastic services are
 * registered beside them. BuildServices must get a context type whose DbSet property names match
 * the metadata's NameInSource values, and the returned provider must be disposed by the caller.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using Briraria.Platform.AppSettings;
using Briraria.Platform.AppSettings.Abstractions;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;
using Briraria.Platform.Search.Indexer.Services.Components.SearchQueryConverters;
using Briraria.Platform.Search.Indexer.Services.Indexer.Elastic;
using Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.SearchQueryConverters;
using Briraria.Platform.Settings.Search.Indexer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Example;

/// <summary>The host's part: what the platform hands in to the library.</summary>
public static class ExampleHost
{
    /// <summary>Settings from the environment: ELASTIC_URL, ELASTIC_LOGIN, and the password secret ELASTIC_PASSWORD.</summary>
    public static ElasticCfg ConfigFromEnvironment() => new()
    {
        ServerURL = Environment.GetEnvironmentVariable("ELASTIC_URL") ?? "http://127.0.0.1:9200",
        Login = Environment.GetEnvironmentVariable("ELASTIC_LOGIN") ?? "elastic",
        PasswordSecret = new Secret { Key = "ELASTIC_PASSWORD" }
    };

    /// <summary>Wires the host's classes and the library's services.</summary>
    public static ServiceProvider BuildServices<TContext>(ElasticCfg config, SourceMetadata metadata, string databaseName)
        where TContext : DbContext
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpClient();
        // Contexts that use the same databaseName within this provider read and write the same
        // in-memory store.
        services.AddDbContext<TContext>(options => options.UseInMemoryDatabase(databaseName));
        // The given config object itself is registered, so every consumer of settings sees that
        // one instance.
        services.AddSingleton<IAppSettingsService>(new AppSettingsService(config));
        services.AddSingleton<ISecretStore, EnvironmentSecretStore>();
        services.AddSingleton<ISourceMetadataService>(new SourceMetadataService(metadata));
        // Scoped like the DbContext that AddDbContext registers, so each scope's connector gets
        // that scope's context.
        services.AddScoped<IDataConnectorService, DataConnectorService<TContext>>();
        services.AddSingleton<IMetadataTypeBuilder, EmitMetadataTypeBuilder>();
        services.AddSingleton<ISearchQueryConverterProvider, SearchQueryConverterProvider>();
        services.AddSingleton<IElasticIndexerSettingsService, ElasticIndexerSettingsService>();
        services.AddSingleton<IElasticAnalyzerSettingsProvider, ElasticAnalyzerSettingsProvider>();
        services.AddScoped<IIndexerService, ElasticIndexerService>();
        services.AddScoped<IPushObjectToIndexService, PushObjectToIndexService>();
        services.AddScoped<IIndexedSearchService, ElasticIndexedSearchService>();
        services.AddScoped<IIndexerUserService, ElasticUserService>();
        return services.BuildServiceProvider();
    }
}

/// <summary>ElasticCfg "Default" as given; nothing else is stored, so converters use their defaults.</summary>
public class AppSettingsService(ElasticCfg elasticCfg) : IAppSettingsService
{
    /// <summary>
    /// Only the name "Default" yields a value, and only when T is a type the config can be cast to;
    /// otherwise the "as" cast or the name check gives null, which callers read as "not stored".
    /// </summary>
    public Task<T> GetAsync<T>(string name = "Default", CancellationToken cancellationToken = default) where T : class =>
        Task.FromResult(name == "Default" ? elasticCfg as T : null);
}

/// <summary>A secret's value is the environment variable that its Key names.</summary>
public class EnvironmentSecretStore : ISecretStore
{
    /// <summary>
    /// Returns null when the variable named by Key is unset.
    /// </summary>
    public Task<string> GetValueAsync(Secret secret, CancellationToken cancellationToken) =>
        Task.FromResult(Environment.GetEnvironmentVariable(secret.Key));
}

public class SourceMetadataService(SourceMetadata metadata) : ISourceMetadataService
{
    /// <summary>
    /// Every call returns the same metadata instance that was passed in.
    /// </summary>
    public Task<SourceMetadata> GetMetadataAsync(CancellationToken cancellationToken) => Task.FromResult(metadata);
}

/// <summary>The data source: the DbSet properties of an EF Core context, by their names.</summary>
public class DataConnectorService<TContext>(TContext context) : IDataConnectorService where TContext : DbContext
{
    /// <summary>
    /// Keeps public properties typed DbSet&lt;X&gt; and yields (X, property name); for
    /// SampleContext this is (Document, "Documents").
    /// </summary>
    public IEnumerable<(Type, string)> GetContextTypes() =>
        typeof(TContext).GetProperties()
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .Select(p => (p.PropertyType.GetGenericArguments()[0], p.Name));

    public IQueryable<object> GetObjectsQuery(string pluralName, Expression where, Expression init, ParameterExpression parameter, Type modelType)
    {
        // pluralName must be a property of the context; an unknown name makes GetProperty return
        // null and the GetValue call throw.
        var source = (IQueryable)typeof(TContext).GetProperty(pluralName)!.GetValue(context)!;
        // Builds Queryable.Where as an expression tree, not a delegate call, so the query provider
        // translates the filter; the parameter's type must be the set's element type.
        var filtered = Expression.Call(typeof(Queryable), nameof(Queryable.Where), [parameter.Type],
            source.Expression, Expression.Quote(Expression.Lambda(where, parameter)));
        // The projection is converted to object so the query is IQueryable<object> whatever type
        // init builds.
        var projected = Expression.Call(typeof(Queryable), nameof(Queryable.Select), [parameter.Type, typeof(object)],
            filtered, Expression.Quote(Expression.Lambda(Expression.Convert(init, typeof(object)), parameter)));
        // Only composes the query; nothing runs until the caller enumerates it.
        return source.Provider.CreateQuery<object>(projected);
    }
}

/// <summary>Builds, once per entity, a type &lt;Entity.Name&gt;_&lt;hash&gt; with a public field for each property.</summary>
public class EmitMetadataTypeBuilder : IMetadataTypeBuilder
{
    /// <summary>
    /// One run-only dynamic module per builder; as a singleton it holds every emitted type for the
    /// process.
    /// </summary>
    private readonly ModuleBuilder _module = AssemblyBuilder
        .DefineDynamicAssembly(new AssemblyName("DynamicIndexTypes"), AssemblyBuilderAccess.Run)
        .DefineDynamicModule("DynamicIndexTypes");

    /// <summary>
    /// Cache of finished types by name and hash, guarded by locking on itself.
    /// </summary>
    private readonly Dictionary<string, Type> _types = [];

    public Type GetDynamicType(SourceMetadata metadata, SourceMetadata.Entity entity, Type sourceType, string parentTypeName = null)
    {
        // Eight hash bytes give 16 hex characters, so an entity named Document gets a name of the
        // form Document_ followed by 16 lowercase hex digits.
        var name = $"{entity.Name}_{IMetadataTypeBuilder.GetDynamicTypeHash(entity)}";
        // The lock is re-entrant, so the recursive call for a nested entity on the same thread
        // does not block.
        lock (_types)
        {
            // A known name returns the cached type, which keeps DefineType from being called twice
            // with one name in the module.
            if (_types.TryGetValue(name, out var built))
            {
                return built;
            }

            var type = _module.DefineType(name, TypeAttributes.Public | TypeAttributes.Class);
            foreach (var property in entity.Properties)
            {
                // Looks for a property first, then a field; if neither exists the null-forgiving
                // access throws.
                var memberType = sourceType.GetProperty(property.Name)?.PropertyType ?? sourceType.GetField(property.Name)!.FieldType;
                if (property.EntityParams != null)
                {
                    // Single throws when no entity or more than one entity has the nested name.
                    var nested = metadata.Entities.Single(e => e.Name == property.EntityParams.Name);
                    // string is excluded because it implements IEnumerable through its characters.
                    var isCollection = memberType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(memberType);
                    // Takes T from IEnumerable<T>; for a List<Tag> member the nested type is built
                    // over Tag.
                    var elementType = isCollection ? memberType.GetInterface("IEnumerable`1")!.GetGenericArguments()[0] : memberType;
                    var nestedType = GetDynamicType(metadata, nested, elementType, name);
                    // Collection members become arrays of the nested emitted type; others use it
                    // directly.
                    memberType = isCollection ? nestedType.MakeArrayType() : nestedType;
                }

                // The field has the property's name, so values can be copied by name.
                type.DefineField(property.Name, memberType, FieldAttributes.Public);
            }

            // CreateType finishes the TypeBuilder, and the finished type is cached before the lock
            // is released.
            return _types[name] = type.CreateType();
        }
    }
}

public class SearchQueryConverterProvider(IAppSettingsService appSettingsService) : ISearchQueryConverterProvider
{
    /// <summary>
    /// Each call creates a new converter; any name other than the three listed throws.
    /// </summary>
    public ISearchQueryConverter GetConverter(string name) => name switch
    {
        "Text" => new TextSearchQueryConverter(appSettingsService),
        "Classif" => new ClassifSearchQueryConverter(appSettingsService),
        "Autocomplete" => new AutocompleteSearchQueryConverter(appSettingsService),
        _ => throw new ArgumentOutOfRangeException(nameof(name), name, "Unknown converter")
    };
}
