using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using fenritor.Client.Attributes;

namespace fenritor.Client;

/// <summary>
/// Provides LINQ extension methods for FenritorQuery to enable LINQ-style query composition.
/// </summary>
public static class FenritorQueryExtensions
{
    /// <summary>
    /// Adds a filtering condition to a FenritorQuery using a LINQ expression.
    /// </summary>
    /// <typeparam name="TModel">The entity type.</typeparam>
    /// <param name="query">The FenritorQuery to filter.</param>
    /// <param name="predicate">The filtering expression.</param>
    /// <returns>A new FenritorQuery with the filter applied.</returns>
    public static FenritorQuery<TModel> Where<TModel>(this FenritorQuery<TModel> query, Expression<Func<TModel, bool>> predicate) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(predicate);

        // A fresh query is built instead of mutating the source, so earlier query variables keep
        // their own filters and paging.
        var newQuery = new FenritorQuery<TModel>(query.Client);

        // Copy existing filters
        foreach (var filter in query.Filters)
        {
            newQuery.AddFilter(filter);
        }

        // Add new filter
        newQuery.AddFilter(predicate);

        // Copy existing orderings
        foreach (var ordering in query.Orderings)
        {
            // Orderings keep their call order, so the first OrderBy stays the primary sort key.
            newQuery.AddOrdering(ordering.FieldName, ordering.Descending);
        }

        // Copy skip and take
        if (query.SkipCount.HasValue)
        {
            // Skip and take are copied only when set, so an unset value stays unset rather than
            // becoming zero.
            newQuery.SetSkip(query.SkipCount.Value);
        }
        if (query.TakeCount.HasValue)
        {
            newQuery.SetTake(query.TakeCount.Value);
        }

        return newQuery;
    }

    /// <summary>
    /// Adds an ascending sort by a key selector to a FenritorQuery.
    /// </summary>
    /// <typeparam name="TModel">The entity type.</typeparam>
    /// <typeparam name="TKey">The key type to sort by.</typeparam>
    /// <param name="query">The FenritorQuery to order.</param>
    /// <param name="keySelector">The expression to select the sort key.</param>
    /// <returns>A new FenritorQuery with the ordering applied.</returns>
    public static FenritorQuery<TModel> OrderBy<TModel, TKey>(this FenritorQuery<TModel> query, Expression<Func<TModel, TKey>> keySelector) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(keySelector);

        // The field name is resolved before cloning, so an unsupported selector throws without
        // building a query.
        var fieldName = GetPropertyName(keySelector);
        var newQuery = CloneQuery(query);
        // A later OrderBy appends a further key rather than replacing earlier ones; x => x.A then
        // x => x.B sorts by A, then B.
        newQuery.AddOrdering(fieldName, descending: false);
        return newQuery;
    }

    /// <summary>
    /// Adds a descending sort by a key selector to a FenritorQuery.
    /// </summary>
    /// <typeparam name="TModel">The entity type.</typeparam>
    /// <typeparam name="TKey">The key type to sort by.</typeparam>
    /// <param name="query">The FenritorQuery to order.</param>
    /// <param name="keySelector">The expression to select the sort key.</param>
    /// <returns>A new FenritorQuery with the ordering applied.</returns>
    public static FenritorQuery<TModel> OrderByDescending<TModel, TKey>(this FenritorQuery<TModel> query, Expression<Func<TModel, TKey>> keySelector) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(keySelector);

        var fieldName = GetPropertyName(keySelector);
        var newQuery = CloneQuery(query);
        newQuery.AddOrdering(fieldName, descending: true);
        return newQuery;
    }

    /// <summary>
    /// Skips the specified number of results.
    /// </summary>
    /// <typeparam name="TModel">The entity type.</typeparam>
    /// <param name="query">The FenritorQuery to skip results on.</param>
    /// <param name="count">The number of results to skip.</param>
    /// <returns>A new FenritorQuery with the skip applied.</returns>
    public static FenritorQuery<TModel> Skip<TModel>(this FenritorQuery<TModel> query, int count) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(query);
        var newQuery = CloneQuery(query);
        // The count is passed through unchecked here; any range rule lies in SetSkip.
        newQuery.SetSkip(count);
        return newQuery;
    }

    /// <summary>
    /// Takes the specified number of results.
    /// </summary>
    /// <typeparam name="TModel">The entity type.</typeparam>
    /// <param name="query">The FenritorQuery to take results from.</param>
    /// <param name="count">The maximum number of results to take.</param>
    /// <returns>A new FenritorQuery with the take applied.</returns>
    public static FenritorQuery<TModel> Take<TModel>(this FenritorQuery<TModel> query, int count) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(query);
        var newQuery = CloneQuery(query);
        // Calling Take twice keeps only the last count, since SetTake overwrites the cloned value.
        newQuery.SetTake(count);
        return newQuery;
    }

    /// <summary>
    /// Gets the first item or default asynchronously.
    /// </summary>
    /// <typeparam name="TModel">The entity type.</typeparam>
    /// <param name="query">The FenritorQuery to execute.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The first item or null.</returns>
    public static async Task<TModel?> FirstOrDefaultAsync<TModel>(this FenritorQuery<TModel> query, CancellationToken cancellationToken = default) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(query);
        // This resolves to the query's own instance method, since instance methods win over
        // extensions; it does not recurse.
        return await query.FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Gets the count of filtered results asynchronously.
    /// </summary>
    /// <typeparam name="TModel">The entity type.</typeparam>
    /// <param name="query">The FenritorQuery to execute.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The count of results.</returns>
    public static async Task<int> CountAsync<TModel>(this FenritorQuery<TModel> query, CancellationToken cancellationToken = default) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(query);
        return await query.CountAsync(cancellationToken);
    }

    /// <summary>
    /// Converts results to a List asynchronously.
    /// </summary>
    /// <typeparam name="TModel">The entity type.</typeparam>
    /// <param name="query">The FenritorQuery to execute.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A list of results.</returns>
    public static async Task<List<TModel>> ToListAsync<TModel>(this FenritorQuery<TModel> query, CancellationToken cancellationToken = default) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(query);
        return await query.ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Creates a copy of a FenritorQuery with the same filters, orderings, skip and take.
    /// </summary>
    private static FenritorQuery<TModel> CloneQuery<TModel>(FenritorQuery<TModel> query) where TModel : class
    {
        // The clone shares the client but gets its own filter and ordering lists, so changes to
        // one query never reach the other.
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

    /// <summary>
    /// Extracts the serialized property name from a member expression.
    /// </summary>
    private static string GetPropertyName<TModel, TKey>(Expression<Func<TModel, TKey>> expression)
    {
        // Only a direct member access is accepted; a nested path such as x => x.A.B has no field
        // name and is refused below.
        if (expression.Body is MemberExpression { Expression: ParameterExpression } member)
        {
            // The UniField name is what the service knows the field as; without the attribute the
            // C# member name is sent unchanged.
            var serializedNameAttribute = member.Member.GetCustomAttributes(typeof(UniFieldAttribute), false).FirstOrDefault() as UniFieldAttribute;
            return serializedNameAttribute?.Name ?? member.Member.Name;
        }

        // A value-type key boxed to object, as in x => (object)x.Age, arrives wrapped in a Convert
        // node, so the member is read from its operand.
        if (expression.Body is UnaryExpression unaryExpression && unaryExpression.Operand is MemberExpression { Expression: ParameterExpression } operand)
        {
            var serializedNameAttribute = operand.Member.GetCustomAttributes(typeof(UniFieldAttribute), false).FirstOrDefault() as UniFieldAttribute;
            return serializedNameAttribute?.Name ?? operand.Member.Name;
        }

        // Method calls, constants or computed keys cannot be turned into a field name.
        throw new ArgumentException("Expression must be a member access.", nameof(expression));
    }
}
