using System.Linq.Expressions;

namespace Briraria.Platform.Search.Indexer.Services.Components;

/// <summary>
/// Подключение к источнику данных
/// </summary>
public interface IDataConnectorService
{
    /// <summary>
    /// Типы источника и имена их наборов (во множественном числе)
    /// </summary>
    IEnumerable<(Type, string)> GetContextTypes();

    /// <summary>
    /// Записи набора, отфильтрованные по <paramref name="where"/> и преобразованные по <paramref name="init"/>;
    /// оба выражения построены над <paramref name="parameter"/>
    /// </summary>
    IQueryable<object> GetObjectsQuery(string pluralName, Expression where, Expression init, ParameterExpression parameter, Type modelType);
}
