/*
 * Builds LINQ expression trees over a source entity type: a projection that copies same-named
 * members into a model type, and a filter on key values. Both take the ParameterExpression from
 * GetExpressionParameter, so the caller can wrap their bodies into lambdas over one variable. The
 * projection walks the metadata recursively, turning nested entities into nested initialisers and
 * collections into Select(...).ToArray(). The key filter converts the ids to the key member types
 * and returns the converted ids along with the expression.
 */
using System.Linq.Expressions;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;

namespace Briraria.Platform.Search.Indexer.Services.Extensions;

/// <summary>
/// Построение выражений для выборки объектов источника в динамический тип
/// </summary>
public static class ExpressionHelper
{
    /// <summary>
    /// Параметр выражений над типом источника
    /// </summary>
    public static ParameterExpression GetExpressionParameter(Type entityType) => Expression.Parameter(entityType, "x");

    /// <summary>
    /// Инициализация типа модели из одноимённых членов типа источника; вложенная сущность становится вложенной
    /// инициализацией, коллекция - массивом; при <paramref name="ignoreBlobs"/> файлы не выбираются
    /// </summary>
    public static Expression GetDynamicTypeSelectExpression(SourceMetadata metadata, SourceMetadata.Entity entity, Type modelType,
        Type entityType, ParameterExpression parameter, bool ignoreBlobs) =>
        GetInitExpression(metadata, entity, modelType, parameter, ignoreBlobs);

    /// <summary>
    /// Emits new modelType { F = source.F, ... } for the fields that have a same-named metadata
    /// property. The source is the parameter at the top level, and a member or element expression
    /// when recursing.
    /// </summary>
    private static Expression GetInitExpression(SourceMetadata metadata, SourceMetadata.Entity entity, Type modelType,
        Expression source, bool ignoreBlobs)
    {
        var bindings = new List<MemberBinding>();
        foreach (var field in modelType.GetFields())
        {
            var property = entity.Properties.FirstOrDefault(p => p.Name == field.Name);
            // A skipped field gets no binding and keeps its default value; && binds tighter than
            // ||, so IsBlob counts only when ignoreBlobs is set.
            if (property == null || ignoreBlobs && property.IsBlob)
            {
                continue;
            }

            Expression value = Expression.PropertyOrField(source, property.Name);
            if (property.EntityParams != null)
            {
                var nestedEntity = metadata.Entities.Single(e => e.Name == property.EntityParams.Name);
                if (field.FieldType.IsArray)
                {
                    // Takes T from the IEnumerable<T> the member implements; appending the type
                    // itself covers a member declared as IEnumerable<T>, whose GetInterfaces
                    // leaves itself out. For example, List<Order> gives Order.
                    var itemType = value.Type.GetInterfaces().Append(value.Type)
                        .Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
                    var item = Expression.Parameter(itemType, "i");
                    // The nested initialiser is rooted at the lambda parameter i, and ToArray
                    // makes the result fit the array field.
                    var select = Expression.Call(typeof(Enumerable), nameof(Enumerable.Select), [itemType, field.FieldType.GetElementType()],
                        value, Expression.Lambda(GetInitExpression(metadata, nestedEntity, field.FieldType.GetElementType(), item, ignoreBlobs), item));
                    value = Expression.Call(typeof(Enumerable), nameof(Enumerable.ToArray), [field.FieldType.GetElementType()], select);
                }
                else
                {
                    // Yields x.Customer == null ? null : new CustomerModel { ... }, so a null
                    // reference is never dereferenced.
                    value = Expression.Condition(Expression.Equal(value, Expression.Constant(null, value.Type)),
                        Expression.Constant(null, field.FieldType),
                        GetInitExpression(metadata, nestedEntity, field.FieldType, value, ignoreBlobs));
                }
            }

            // Bind needs matching types, so a difference such as an int member bound to a long or
            // int? field gets a Convert.
            bindings.Add(Expression.Bind(field, value.Type == field.FieldType ? value : Expression.Convert(value, field.FieldType)));
        }

        return Expression.MemberInit(Expression.New(modelType), bindings);
    }

    /// <summary>
    /// Условие "ключ записи среди <paramref name="ids"/>"; идентификаторы приводятся к типу ключа.
    /// Для составного ключа каждый идентификатор - IDictionary&lt;string, object&gt; по именам свойств ключа
    /// </summary>
    public static (Expression, object[]) GetWhereIdExpression(Type entityType, object[] ids, SourceMetadata.Property[] keys,
        ParameterExpression parameter)
    {
        // With one key the body is typedIds.Contains(x.Key): for an int key, ids { "5", 7L }
        // become int[] { 5, 7 }. The array has the member's exact type, so Contains<T> resolves.
        if (keys.Length == 1)
        {
            var member = Expression.PropertyOrField(parameter, keys[0].Name);
            var typedIds = Array.CreateInstance(member.Type, ids.Length);
            for (var i = 0; i < ids.Length; i++)
            {
                typedIds.SetValue(ConvertId(ids[i], member.Type), i);
            }

            var contains = Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), [member.Type],
                Expression.Constant(typedIds), member);
            return (contains, typedIds.Cast<object>().ToArray());
        }

        // For composite keys A and B and the id {A: 1, B: 2}, the body is false || (true && x.A ==
        // 1 && x.B == 2); with no ids it stays false and matches nothing.
        Expression body = Expression.Constant(false);
        var compositeIds = new List<object>();
        // An id that is not IDictionary<string, object> throws InvalidCastException, and a missing
        // key name throws KeyNotFoundException.
        foreach (IDictionary<string, object> id in ids)
        {
            Expression match = Expression.Constant(true);
            var typedId = new Dictionary<string, object>();
            foreach (var key in keys)
            {
                var member = Expression.PropertyOrField(parameter, key.Name);
                typedId[key.Name] = ConvertId(id[key.Name], member.Type);
                match = Expression.AndAlso(match, Expression.Equal(member, Expression.Constant(typedId[key.Name], member.Type)));
            }

            compositeIds.Add(typedId);
            body = Expression.OrElse(body, match);
        }

        return (body, compositeIds.ToArray());
    }

    /// <summary>
    /// Unwraps int? to int; null, and values already of the target type, pass through unchanged.
    /// </summary>
    private static object ConvertId(object id, Type type)
    {
        var targetType = Nullable.GetUnderlyingType(type) ?? type;
        if (id == null || targetType.IsInstanceOfType(id))
        {
            return id;
        }

        // Convert.ChangeType has no conversion to Guid, so a Guid is parsed from the id's text.
        // Other types go through ChangeType, which turns "42" into 42 for an int key and throws
        // when no conversion exists.
        return targetType == typeof(Guid) ? Guid.Parse(id.ToString()!) : Convert.ChangeType(id, targetType);
    }
}
