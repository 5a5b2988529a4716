using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using fenritor.Client.Attributes;
using fenritor.Client;

namespace fenritor.Client.Extensions;

/// <summary>
/// Extension methods for FenritorQuery to support LINQ-style queries.
/// </summary>
public static class FenritorQueryExtensions
{
    /// <summary>
    /// Adds a filter expression to the query.
    /// </summary>
    /// <typeparam name="TModel">The type of model being queried.</typeparam>
    /// <param name="query">The query being modified.</param>
    /// <param name="predicate">The filter predicate expression.</param>
    /// <returns>The query for chaining.</returns>
    public static FenritorQuery<TModel> Where<TModel>(this FenritorQuery<TModel> query, Expression<Func<TModel, bool>> predicate) where TModel : class
    {
        // The argument checks run before anything is built, so a bad call never yields a
        // half-built query.
        if (query == null) throw new ArgumentNullException(nameof(query));
        if (predicate == null) throw new ArgumentNullException(nameof(predicate));

        // Builds a new query instead of changing the one passed in, so a base query can be shared
        // and branched.
        var newQuery = new FenritorQuery<TModel>(query.Client);
        foreach (var filter in query.Filters)
        {
            newQuery.AddFilter(filter);
        }
        // The new predicate goes after the copied filters, so earlier filters keep their order.
        newQuery.AddFilter(predicate);
        foreach (var ordering in query.Orderings)
        {
            // Orderings are copied by field name and direction, in their existing order.
            newQuery.AddOrdering(ordering.FieldName, ordering.Descending);
        }
        if (query.SkipCount.HasValue)
        {
            newQuery.SetSkip(query.SkipCount.Value);
        }
        if (query.TakeCount.HasValue)
        {
            newQuery.SetTake(query.TakeCount.Value);
        }
        return newQuery;
    }

    /// <summary>
    /// Adds an ordering by the specified key selector.
    /// </summary>
    /// <typeparam name="TModel">The type of model being queried.</typeparam>
    /// <typeparam name="TKey">The type of the key to order by.</typeparam>
    /// <param name="query">The query being modified.</param>
    /// <param name="keySelector">The key selector expression.</param>
    /// <returns>The query for chaining.</returns>
    public static FenritorQuery<TModel> OrderBy<TModel, TKey>(this FenritorQuery<TModel> query, Expression<Func<TModel, TKey>> keySelector) where TModel : class
    {
        if (query == null) throw new ArgumentNullException(nameof(query));
        if (keySelector == null) throw new ArgumentNullException(nameof(keySelector));

        // Resolves the field name before cloning, so an unsupported expression throws without
        // building a new query.
        var propertyName = GetPropertyName(keySelector);
        var newQuery = CloneQuery(query);
        // Appends to any existing orderings, so a later OrderBy acts as a secondary sort key.
        newQuery.AddOrdering(propertyName, false);
        return newQuery;
    }

    /// <summary>
    /// Adds an ordering by the specified key selector in descending order.
    /// </summary>
    /// <typeparam name="TModel">The type of model being queried.</typeparam>
    /// <typeparam name="TKey">The type of the key to order by.</typeparam>
    /// <param name="query">The query being modified.</param>
    /// <param name="keySelector">The key selector expression.</param>
    /// <returns>The query for chaining.</returns>
    public static FenritorQuery<TModel> OrderByDescending<TModel, TKey>(this FenritorQuery<TModel> query, Expression<Func<TModel, TKey>> keySelector) where TModel : class
    {
        if (query == null) throw new ArgumentNullException(nameof(query));
        if (keySelector == null) throw new ArgumentNullException(nameof(keySelector));

        var propertyName = GetPropertyName(keySelector);
        var newQuery = CloneQuery(query);
        newQuery.AddOrdering(propertyName, true);
        return newQuery;
    }

    /// <summary>
    /// Skips the specified number of items in the results.
    /// </summary>
    /// <typeparam name="TModel">The type of model being queried.</typeparam>
    /// <param name="query">The query being modified.</param>
    /// <param name="count">The number of items to skip.</param>
    /// <returns>The query for chaining.</returns>
    public static FenritorQuery<TModel> Skip<TModel>(this FenritorQuery<TModel> query, int count) where TModel : class
    {
        if (query == null) throw new ArgumentNullException(nameof(query));
        var newQuery = CloneQuery(query);
        // The count is passed on unchecked; a later Skip replaces an earlier one instead of adding
        // to it.
        newQuery.SetSkip(count);
        return newQuery;
    }

    /// <summary>
    /// Takes the specified number of items from the results.
    /// </summary>
    /// <typeparam name="TModel">The type of model being queried.</typeparam>
    /// <param name="query">The query being modified.</param>
    /// <param name="count">The number of items to take.</param>
    /// <returns>The query for chaining.</returns>
    public static FenritorQuery<TModel> Take<TModel>(this FenritorQuery<TModel> query, int count) where TModel : class
    {
        if (query == null) throw new ArgumentNullException(nameof(query));
        var newQuery = CloneQuery(query);
        // The count is passed on unchecked; a later Take replaces an earlier one.
        newQuery.SetTake(count);
        return newQuery;
    }

    /// <summary>
    /// Returns the first element of a query or a default value if no element is found.
    /// </summary>
    /// <typeparam name="TModel">The type of model being queried.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The first element, or default(TModel) if no elements found.</returns>
    public static async Task<TModel?> FirstOrDefaultAsync<TModel>(this FenritorQuery<TModel> query, CancellationToken cancellationToken = default) where TModel : class
    {
        if (query == null) throw new ArgumentNullException(nameof(query));
        // An instance method with this signature is picked over the extension, so this calls the
        // query's own FirstOrDefaultAsync.
        return await query.FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the count of elements in the query results.
    /// </summary>
    /// <typeparam name="TModel">The type of model being queried.</typeparam>
    /// <param name="query">The query to count.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The number of elements in the results.</returns>
    public static async Task<int> CountAsync<TModel>(this FenritorQuery<TModel> query, CancellationToken cancellationToken = default) where TModel : class
    {
        if (query == null) throw new ArgumentNullException(nameof(query));
        return await query.CountAsync(cancellationToken);
    }

    /// <summary>
    /// Returns all elements of a query as a list.
    /// </summary>
    /// <typeparam name="TModel">The type of model being queried.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A list containing all query results.</returns>
    public static async Task<System.Collections.Generic.List<TModel>> ToListAsync<TModel>(this FenritorQuery<TModel> query, CancellationToken cancellationToken = default) where TModel : class
    {
        if (query == null) throw new ArgumentNullException(nameof(query));
        return await query.ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Copies filters, orderings, skip and take onto a new query bound to the same client.
    /// </summary>
    private static FenritorQuery<TModel> CloneQuery<TModel>(FenritorQuery<TModel> query) where TModel : class
    {
        var newQuery = new FenritorQuery<TModel>(query.Client);
        foreach (var filter in query.Filters)
        {
            newQuery.AddFilter(filter);
        }
        foreach (var ordering in query.Orderings)
        {
            newQuery.AddOrdering(ordering.FieldName, ordering.Descending);
        }
        if (query.SkipCount.HasValue)
        {
            newQuery.SetSkip(query.SkipCount.Value);
        }
        if (query.TakeCount.HasValue)
        {
            newQuery.SetTake(query.TakeCount.Value);
        }
        return newQuery;
    }

    private static string GetPropertyName<TModel, TKey>(Expression<Func<TModel, TKey>> expression)
    {
        // Uses the UniField name when the attribute is present, so the server gets the mapped
        // field name rather than the CLR name.
        if (expression.Body is MemberExpression { Expression: ParameterExpression } memberExpression)
        {
            var attr = memberExpression.Member.GetCustomAttributes(typeof(UniFieldAttribute), false)
                .FirstOrDefault() as UniFieldAttribute;
            return attr?.Name ?? memberExpression.Member.Name;
        }

        // Value-type keys selected as object or boxed come wrapped in a Convert node, which is
        // unwrapped here.
        if (expression.Body is UnaryExpression unaryExpression && unaryExpression.Operand is MemberExpression { Expression: ParameterExpression } member)
        {
            var attr = member.Member.GetCustomAttributes(typeof(UniFieldAttribute), false)
                .FirstOrDefault() as UniFieldAttribute;
            return attr?.Name ?? member.Member.Name;
        }

        // Only a plain member of the item is accepted; nested paths, method calls or computed
        // keys throw.
        throw new ArgumentException("Expression must be a member access.", nameof(expression));
    }
}
