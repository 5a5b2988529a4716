using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Reflection;
using fenritor.Client.Attributes;
using fenritor.Client.Utilities;
using fenritor.Models;

namespace fenritor.Client;

/// <summary>
/// Query builder for Fenritor collections with LINQ-like syntax
/// </summary>
/// <typeparam name="TModel">The model type being queried</typeparam>
public class FenritorQuery<TModel> : IOrderedQueryable<TModel> where TModel : class
{
    private readonly FenritorClient _client;
    private readonly List<Expression<Func<TModel, bool>>> _filters = [];
    private readonly List<(string PropertyName, bool Descending)> _orderings = [];
    private int? _skipCount;
    private int? _takeCount;

    /// <summary>
    /// Initializes a new instance of the FenritorQuery class
    /// </summary>
    /// <param name="client">The Fenritor client to use for making requests</param>
    public FenritorQuery(FenritorClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        // The expression tree is only a constant that refers to this instance; filtering is held
        // in private lists, so the standard Queryable operators applied through Provider are not
        // reflected in the request.
        Expression = Expression.Constant(this);
        Provider = new FenritorQueryProvider();
    }

    #region IQueryable Implementation

    /// <summary>
    /// Gets the type of the elements in the collection
    /// </summary>
    public Type ElementType => typeof(TModel);

    /// <summary>
    /// Gets the expression tree
    /// </summary>
    public Expression Expression { get; }

    /// <summary>
    /// Gets the query provider
    /// </summary>
    public IQueryProvider Provider { get; }

    #endregion

    #region Private Helper Methods

    /// <summary>
    /// The field list depends only on TModel, so it is computed once for each closed generic type
    /// and shared by every query of that type. Properties with no Fenritor attribute are left out,
    /// and system fields are never requested here. Example: a name field plus a category reference
    /// gives "name,categoryId".
    /// </summary>
    private static readonly Lazy<string> ModelFieldsQueryValue = new(() =>
    {
        var fieldNames = new List<string>();
        foreach (var property in typeof(TModel).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Skip system fields
            if (property.GetCustomAttribute<UniSystemFieldAttribute>() != null)
                continue;

            // Handle UniReference - use the foreign key field name (e.g., "categoryId" for "category")
            var referenceAttr = property.GetCustomAttribute<UniReferenceAttribute>();
            if (referenceAttr != null)
            {
                fieldNames.Add(referenceAttr.GetForeignKeyFieldName());
                continue;
            }

            // Handle regular fields
            var fieldAttr = property.GetCustomAttribute<UniFieldAttribute>();
            if (fieldAttr != null)
            {
                fieldNames.Add(fieldAttr.Name);
            }
        }
        return string.Join(",", fieldNames);
    });

    internal string GetCollectionName()
    {
        return CollectionNameHelper.GetCollectionName<TModel>();
    }

    /// <summary>
    /// Extracts a consistent field name from an expression, handling UniSystemField and UniReference attributes.
    /// For UniSystemField: returns systemFieldName (e.g., "_id")
    /// For UniReference: returns foreignKeyFieldName (e.g., "categoryId")
    /// Otherwise: returns the property name as defined in the model
    /// </summary>
    private static string GetFieldName(MemberExpression memberExpression)
    {
        var member = memberExpression.Member;

        // Check for UniSystemField attribute
        var systemFieldAttr = member.GetCustomAttributes(typeof(UniSystemFieldAttribute), false)
                                     .FirstOrDefault() as UniSystemFieldAttribute;
        if (systemFieldAttr != null)
        {
            return systemFieldAttr.GetSystemFieldName();
        }

        // Check for UniReference attribute
        var referenceAttr = member.GetCustomAttributes(typeof(UniReferenceAttribute), false)
                                     .FirstOrDefault() as UniReferenceAttribute;
        if (referenceAttr != null)
        {
            return referenceAttr.GetForeignKeyFieldName();
        }

        // Check for UniField attribute
        var fieldAttr = member.GetCustomAttributes(typeof(UniFieldAttribute), false)
                                     .FirstOrDefault() as UniFieldAttribute;
        if (fieldAttr != null)
        {
            return fieldAttr.Name;
        }

        // A property with no Fenritor attribute is sent under its C# name, including its casing.
        return member.Name;
    }

    /// <summary>
    /// Escapes a value for use inside the encoded Fenritor filter grammar.
    /// The grammar is <c>field:op:value[,field:op:value]...[|field:op:value...]</c>,
    /// so any literal <c>,</c>, <c>|</c>, <c>:</c> or <c>\</c> in a filter value must
    /// be backslash-escaped or it will be read as a delimiter (and any <c>:</c> inside
    /// the value would corrupt the operator parse on the backend).
    /// </summary>
    private static string EscapeFilterValue(string value)
    {
        // The backslash must be replaced first; otherwise the backslashes added for the other
        // delimiters would be doubled. Example: "a,b" becomes "a\,b", and "a\,b" becomes "a\\\,b".
        return value
            .Replace("\\", "\\\\")
            .Replace(",", "\\,")
            .Replace("|", "\\|")
            .Replace(":", "\\:");
    }

    /// <summary>
    /// Gets the filter expressions associated with this query
    /// </summary>
    internal IReadOnlyList<Expression<Func<TModel, bool>>> Filters => _filters.AsReadOnly();

    /// <summary>
    /// Gets the ordering specifications associated with this query
    /// </summary>
    internal IReadOnlyList<(string PropertyName, bool Descending)> Orderings => _orderings.AsReadOnly();

    /// <summary>
    /// Gets the number of items to skip
    /// </summary>
    internal int? SkipCount => _skipCount;

    /// <summary>
    /// Gets the number of items to take
    /// </summary>
    internal int? TakeCount => _takeCount;

    /// <summary>
    /// Gets the Fenritor client associated with this query
    /// </summary>
    internal FenritorClient Client => _client;

    /// <summary>
    /// Creates a new query instance with the same properties as the current one
    /// </summary>
    /// <returns>A new query instance</returns>
    private FenritorQuery<TModel> Clone()
    {
        var newQuery = new FenritorQuery<TModel>(_client);

        // Copy filters
        foreach (var filter in _filters)
        {
            newQuery.AddFilter(filter);
        }

        // Copy orderings
        foreach (var ordering in _orderings)
        {
            newQuery.AddOrdering(ordering.PropertyName, ordering.Descending);
        }

        // Copy skip/take
        if (_skipCount.HasValue)
        {
            newQuery.SetSkip(_skipCount.Value);
        }

        if (_takeCount.HasValue)
        {
            newQuery.SetTake(_takeCount.Value);
        }

        return newQuery;
    }

    /// <summary>
    /// Adds a filter to this query
    /// </summary>
    /// <param name="filter">The filter expression</param>
    /// <returns>This query instance</returns>
    internal FenritorQuery<TModel> AddFilter(Expression<Func<TModel, bool>> filter)
    {
        _filters.Add(filter);
        return this;
    }

    /// <summary>
    /// Adds an ordering to this query
    /// </summary>
    /// <param name="propertyName">The property name</param>
    /// <param name="descending">Whether to sort descending</param>
    /// <returns>This query instance</returns>
    internal FenritorQuery<TModel> AddOrdering(string propertyName, bool descending)
    {
        _orderings.Add((propertyName, descending));
        return this;
    }

    /// <summary>
    /// Sets the skip count for this query
    /// </summary>
    /// <param name="count">Number of items to skip</param>
    /// <returns>This query instance</returns>
    internal FenritorQuery<TModel> SetSkip(int count)
    {
        _skipCount = count;
        return this;
    }

    /// <summary>
    /// Sets the take count for this query
    /// </summary>
    /// <param name="count">Number of items to take</param>
    /// <returns>This query instance</returns>
    internal FenritorQuery<TModel> SetTake(int count)
    {
        _takeCount = count;
        return this;
    }

    #endregion

    #region LINQ-like Methods

    /// <summary>
    /// Filters the collection based on a predicate
    /// </summary>
    /// <param name="predicate">The filter predicate</param>
    /// <returns>New query instance</returns>
    public FenritorQuery<TModel> Where(Expression<Func<TModel, bool>> predicate)
    {
        if (predicate == null)
            throw new ArgumentNullException(nameof(predicate));

        // The filter is added to the copy, never to this instance, so an existing query can branch
        // into several different Where() chains.
        var newQuery = Clone();
        newQuery.AddFilter(predicate);
        return newQuery;
    }

    /// <summary>
    /// Orders the collection by the specified property in ascending order
    /// </summary>
    /// <typeparam name="TKey">The key type</typeparam>
    /// <param name="keySelector">The key selector</param>
    /// <returns>New query instance</returns>
    public FenritorQuery<TModel> OrderBy<TKey>(Expression<Func<TModel, TKey>> keySelector)
    {
        var newQuery = Clone();
        newQuery.AddOrdering(GetPropertyName(keySelector), descending: false);
        return newQuery;
    }

    /// <summary>
    /// Orders the collection by the specified property in descending order
    /// </summary>
    /// <typeparam name="TKey">The key type</typeparam>
    /// <param name="keySelector">The key selector</param>
    /// <returns>New query instance</returns>
    public FenritorQuery<TModel> OrderByDescending<TKey>(Expression<Func<TModel, TKey>> keySelector)
    {
        var newQuery = Clone();
        newQuery.AddOrdering(GetPropertyName(keySelector), descending: true);
        return newQuery;
    }

    private static string GetPropertyName<TKey>(Expression<Func<TModel, TKey>> keySelector)
    {
        var body = keySelector.Body;

        // The member access may be wrapped in a Convert node (e.g. a value-type
        // property selected as object). Unwrap that node to reach the member expression.
        if (body is UnaryExpression { NodeType: ExpressionType.Convert } unaryExpression)
        {
            body = unaryExpression.Operand;
        }

        if (body is MemberExpression memberExpression)
        {
            return GetFieldName(memberExpression);
        }

        throw new ArgumentException(
            "OrderBy/OrderByDescending only supports simple property access expressions (e.g. x => x.PropertyName).",
            nameof(keySelector));
    }

    /// <summary>
    /// Skips the specified number of items
    /// </summary>
    /// <param name="count">Number of items to skip</param>
    /// <returns>New query instance</returns>
    public FenritorQuery<TModel> Skip(int count)
    {
        var newQuery = Clone();
        newQuery.SetSkip(count);
        return newQuery;
    }

    /// <summary>
    /// Takes the specified number of items
    /// </summary>
    /// <param name="count">Number of items to take</param>
    /// <returns>New query instance</returns>
    public FenritorQuery<TModel> Take(int count)
    {
        var newQuery = Clone();
        newQuery.SetTake(count);
        return newQuery;
    }

    #endregion

    #region Query Building

    /// <summary>
    /// Builds the query string for HTTP requests
    /// </summary>
    /// <returns>Query string</returns>
    internal string BuildQueryString()
    {
        var queryParams = new List<string>();

        // Add fields - always specify which fields to return based on the model
        if (ModelFieldsQueryValue.Value.Length > 0)
        {
            queryParams.Add($"fields={Uri.EscapeDataString(ModelFieldsQueryValue.Value)}");
        }

        // Add skip (offset)
        if (_skipCount.HasValue)
        {
            queryParams.Add($"offset={_skipCount.Value}");
        }

        // Add take (limit)
        if (_takeCount.HasValue)
        {
            queryParams.Add($"limit={_takeCount.Value}");
        }

        // Add sorting
        if (_orderings.Count > 0)
        {
            // Orderings are emitted in the order they were added, and calling OrderBy again
            // appends a secondary key instead of replacing the first. Example:
            // "name:asc,age:desc".
            var sortString = string.Join(",", _orderings.Select(o => $"{o.PropertyName}:{(o.Descending ? "desc" : "asc")}"));
            queryParams.Add($"sort={Uri.EscapeDataString(sortString)}");
        }

        // Add filters
        if (_filters.Count > 0)
        {
            // Each Where() call yields OR-groups of AND'ed conditions. Successive Where()
            // calls are combined with AND by distributing across those groups, so the
            // combined query expression is flattened into Disjunctive Normal Form
            // (OR of ANDs) - the only grammar 'filter' supports.
            var andGroups = new List<List<string>>
            {
                // Seed group is replaced by the first expression's own groups below; it
                // exists only to seed the cross-product so no expression is dropped.
                new()
            };

            // Filters are applied in the order the Where() calls were made, which fixes the order
            // of conditions inside each group and of groups in the string.
            foreach (var filter in _filters)
            {
                var expressionGroups = TranslateFilterGroups(filter.Body);

                // Cross-product of the existing groups with this expression's groups
                // (AND distribution).
                var combinedGroups = new List<List<string>>();
                foreach (var existing in andGroups)
                {
                    foreach (var expressionGroup in expressionGroups)
                    {
                        // Each new group is a fresh list holding the existing group's conditions
                        // followed by this filter's conditions, so groups already collected are
                        // never mutated. Example: existing [[a]] and this filter's [[b],[c]] give
                        // [[a,b],[a,c]]. The group count is the product of the counts, so chained
                        // Where() calls that each contain || multiply the number of groups.
                        combinedGroups.Add([.. existing, .. expressionGroup]);
                    }
                }
                // Replacing the list, rather than appending to it, is what makes successive
                // filters AND'ed instead of OR'ed.
                andGroups = combinedGroups;
            }

            // Build the OR of ANDs string
            var filterGroups = andGroups
                .Select(group => string.Join(",", group));
            // Example: groups [[age:gt:5, name:eq:Bo],[flag:eq:True]] give
            // "age:gt:5,name:eq:Bo|flag:eq:True". Field names and values inside each condition are
            // already escaped, so a literal comma or pipe cannot be read as a separator here.
            var filterString = string.Join("|", filterGroups);

            // The whole encoded string is percent-escaped once more so that the delimiters and
            // backslashes survive as query-string data.
            queryParams.Add($"filter={Uri.EscapeDataString(filterString)}");
        }

        // With no parameters, the result is an empty string rather than a lone "?".
        return queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : string.Empty;
    }

    /// <summary>
    /// Translates a filter expression body into disjunctive normal form (DNF): an
    /// outer list of OR'ed groups, each an inner list of AND'ed conditions, where
    /// every condition is an encoded <c>field:op:value</c> string ready for the
    /// backend's <c>filter</c> query parameter.
    /// </summary>
    /// <remarks>
    /// The backend's <c>filter</c> grammar is OR-of-ANDs only: comma-separated
    /// conditions joined by <c>|</c> for OR. It has no grammar construct for
    /// parenthesized sub-expressions, so every expression tree must
    /// first be flattened into DNF here: <c>AndAlso</c> distributes across OR
    /// alternatives (cross-product of AND-groups), <c>OrElse</c> concatenates its
    /// operands' OR-groups, and a leaf (comparison / bare boolean) produces exactly
    /// one single-condition group.
    /// </remarks>
    /// <exception cref="NotSupportedException">The expression shape cannot be expressed in the encoded filter grammar.</exception>
    private static List<List<string>> TranslateFilterGroups(Expression body)
    {
        if (body is BinaryExpression binary)
        {
            switch (body.NodeType)
            {
                case ExpressionType.AndAlso:
                    {
                        var leftGroups = TranslateFilterGroups(binary.Left);
                        var rightGroups = TranslateFilterGroups(binary.Right);
                        // AND distributes over OR as a cross-product. Example: (a || b) && (c ||
                        // d) gives the four groups [a,c], [a,d], [b,c], [b,d]; each group keeps
                        // left conditions before right ones.
                        return [.. from left in leftGroups
                                   from right in rightGroups
                                   select left.Concat(right).ToList()];
                    }
                case ExpressionType.OrElse:
                    {
                        var leftGroups = TranslateFilterGroups(binary.Left);
                        var rightGroups = TranslateFilterGroups(binary.Right);
                        // OR adds no nesting: the left operand's groups come first, then the
                        // right's. Example: a || (b && c) gives [[a],[b,c]].
                        return [.. leftGroups, .. rightGroups];
                    }
            }
        }

        // Any node that is not && or || becomes a single group holding one condition; shapes that
        // cannot be encoded throw NotSupportedException from TranslateLeafCondition rather than
        // being dropped.
        return [[TranslateLeafCondition(body)]];
    }

    private static string TranslateLeafCondition(Expression body)
    {
        // Binary comparison: x.Field == value, x.Field >= value, etc.
        if (body is BinaryExpression binary && TryTranslateComparison(binary, out var condition))
        {
            return condition;
        }

        // Bare boolean member: x.Lunar - encoded as "field:eq:True".
        if (body is MemberExpression memberExpression && body.Type == typeof(bool))
        {
            // The boolean value is written with bool.TrueString, so the backend receives "True"
            // with a capital letter rather than "true".
            return $"{EscapeFilterValue(GetFieldName(memberExpression))}:eq:{EscapeFilterValue(bool.TrueString)}";
        }

        // Negated bare boolean member: x => !x.Lunar - encoded as "field:eq:False".
        if (body is UnaryExpression { NodeType: ExpressionType.Not } unary
            && unary.Operand is MemberExpression negatedMember)
        {
            return $"{EscapeFilterValue(GetFieldName(negatedMember))}:eq:{EscapeFilterValue(bool.FalseString)}";
        }

        throw new NotSupportedException(
            $"Unsupported filter expression '{body}'. Where() supports simple property comparisons " +
            "(==, !=, >, >=, <, <=), bare/negated boolean properties, and &&/|| combinations of those.");
    }

    /// <summary>
    /// Attempts to translate a binary comparison expression into one encoded
    /// <c>field:op:value</c> condition string.
    /// </summary>
    private static bool TryTranslateComparison(BinaryExpression binary, out string condition)
    {
        condition = string.Empty;

        // Left side must be a member access (field name), right side the value.
        if (binary.Left is not MemberExpression memberExpression ||
            !TryEvaluate(binary.Right, out var rightValue))
        {
            return false;
        }

        var fieldName = GetFieldName(memberExpression);

        // Comparison operators translate to the encoded filter grammar
        // (field:op:value).
        string? backendOp = binary.NodeType switch
        {
            ExpressionType.Equal => "eq",
            ExpressionType.NotEqual => "ne",
            ExpressionType.GreaterThan => "gt",
            ExpressionType.GreaterThanOrEqual => "ge",
            ExpressionType.LessThan => "lt",
            ExpressionType.LessThanOrEqual => "le",
            _ => null
        };

        if (backendOp == null)
        {
            return false;
        }

        // A null right value is encoded as an empty string, so "x.Field == null" becomes
        // "field:eq:" with nothing after the last colon. Values are formatted under the
        // invariant culture, so the text does not depend on the machine's locale.
        condition = $"{EscapeFilterValue(fieldName)}:{backendOp}:{EscapeFilterValue(Convert.ToString(rightValue, System.Globalization.CultureInfo.InvariantCulture))}";
        return true;
    }

    /// <summary>
    /// Best-effort evaluation of a value expression (constants, captured variables,
    /// closure access, simple arithmetic on those) into an object, used to build
    /// the right side of the encoded filter. Returns false if the expression
    /// cannot be evaluated.
    /// </summary>
    private static bool TryEvaluate(Expression expression, out object? value)
    {
        try
        {
            // Wrap in a lambda so any captured variable/closure access can be compiled and evaluated
            var convertExpression = Expression.Convert(expression, typeof(object));
            var lambda = Expression.Lambda<Func<object?>>(convertExpression);
            // The value is compiled and invoked once for every condition each time the query
            // string is built, so a captured variable is read when the query runs, not when
            // Where() is called. Any exception thrown while compiling or invoking is caught and
            // treated as "not evaluable".
            value = lambda.Compile().Invoke();
            return true;
        }
        catch
        {
            value = null;
            return false;
        }
    }

    #endregion

    #region Execution Methods

    /// <summary>
    /// Executes the query and returns all results
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of results</returns>
    public async Task<List<TModel>> ToListAsync(CancellationToken cancellationToken = default)
    {
        var collectionName = GetCollectionName();
        var queryString = BuildQueryString();
        var endpoint = $"/api/{_client.Options.ApiVersion}/collections/{collectionName}{queryString}";

        using var response = await _client.HttpClient.GetAsync(endpoint, cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            var jsonContent = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            var serializerOptions = _client.Options.GetJsonSerializerOptions();

            // Try to deserialize as CollectionResponse first (has metadata wrapper)
            try
            {
                // The wrapped shape is tried first so that system fields held in each item's
                // metadata can be copied back onto the model. Items whose data is null are
                // skipped, so the list may hold fewer entries than the response.
                var collectionResponse = System.Text.Json.JsonSerializer.Deserialize<CollectionResponse<ItemResponse<TModel>>>(jsonContent, serializerOptions);
                if (collectionResponse?.Data != null)
                {
                    // Map each item and restore system fields from metadata
                    var results = new List<TModel>();
                    foreach (var item in collectionResponse.Data)
                    {
                        if (item?.Data != null)
                        {
                            var modelWithSystemFields = item.Data;
                            if (item.Metadata != null)
                            {
                                modelWithSystemFields = FenritorClient.MapSystemFieldsToModel(modelWithSystemFields, item.Metadata);
                            }
                            results.Add(modelWithSystemFields);
                        }
                    }
                    return results;
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Fall through to try direct List<T> deserialization
            }

            // Fallback: try to deserialize directly as List<TModel> (no metadata wrapper)
            var directList = System.Text.Json.JsonSerializer.Deserialize<List<TModel>>(jsonContent, serializerOptions);
            // A JSON literal null in the body yields an empty list rather than null.
            return directList ?? [];
        }
        else
        {
            // This throws HttpRequestException for a failed status, so the empty return after it
            // is never reached.
            response.EnsureSuccessStatusCode();
            return [];
        }
    }

    /// <summary>
    /// Executes the query and returns results with metadata
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection response with metadata</returns>
    public async Task<CollectionResponse<TModel>> ToListWithMetadataAsync(CancellationToken cancellationToken = default)
    {
        var collectionName = GetCollectionName();
        var queryString = BuildQueryString();
        var endpoint = $"/api/{_client.Options.ApiVersion}/collections/{collectionName}{queryString}";

        using var response = await _client.HttpClient.GetAsync(endpoint, cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            var jsonContent = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            var serializerOptions = _client.Options.GetJsonSerializerOptions();

            // Try to deserialize as CollectionResponse first (has metadata wrapper)
            try
            {
                var collectionResponse = System.Text.Json.JsonSerializer.Deserialize<CollectionResponse<ItemResponse<TModel>>>(jsonContent, serializerOptions);
                if (collectionResponse?.Data != null)
                {
                    var results = new List<TModel>();
                    foreach (var item in collectionResponse.Data)
                    {
                        if (item?.Data != null)
                        {
                            var modelWithSystemFields = item.Data;
                            if (item.Metadata != null)
                            {
                                modelWithSystemFields = FenritorClient.MapSystemFieldsToModel(modelWithSystemFields, item.Metadata);
                            }
                            results.Add(modelWithSystemFields);
                        }
                    }

                    return new CollectionResponse<TModel>
                    {
                        Data = results,
                        Metadata = collectionResponse.Metadata
                    };
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Fall through to try direct List<T> deserialization
            }

            // Fallback: try to deserialize directly as List<TModel> (no metadata wrapper)
            var directList = System.Text.Json.JsonSerializer.Deserialize<List<TModel>>(jsonContent, serializerOptions);
            var resultData = directList ?? [];
            
            // Create basic metadata when one isn't available
            return new CollectionResponse<TModel>
            {
                Data = resultData,
                Metadata = new CollectionMetadata
                {
                    Count = resultData.Count,
                    Limit = _takeCount ?? 100,
                    Offset = _skipCount ?? 0,
                    HasMore = false
                }
            };
        }
        else
        {
            response.EnsureSuccessStatusCode();
            return new CollectionResponse<TModel>();
        }
    }

    /// <summary>
    /// Executes the query and returns the first result or null
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>First result or null</returns>
    public async Task<TModel?> FirstOrDefaultAsync(CancellationToken cancellationToken = default)
    {
        var newQuery = Clone();
        // Take(1) is set on a copy, so the caller's own Take value is left unchanged.
        newQuery.SetTake(1);
        var results = await newQuery.ToListAsync(cancellationToken);
        return results.FirstOrDefault();
    }

    /// <summary>
    /// Gets the count of items matching the query
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Count of matching items</returns>
    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        var collectionName = GetCollectionName();
        var queryString = BuildQueryString();
        // The same fields, sort, offset and limit parameters are sent to the count endpoint as to
        // the list endpoint.
        var endpoint = $"/api/{_client.Options.ApiVersion}/collections/{collectionName}/count{queryString}";

        var response = await _client.HttpClient.GetAsync(endpoint, cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            var serializerOptions = _client.Options.GetJsonSerializerOptions();
            return await response.Content.ReadFromJsonAsync<int>(serializerOptions, cancellationToken);
        }
        else
        {
            // A failed status throws, as for a list, so AnyAsync does not report it as no items.
            response.EnsureSuccessStatusCode();
            return 0;
        }
    }

    /// <summary>
    /// Checks if any items match the query
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if any items match</returns>
    public async Task<bool> AnyAsync(CancellationToken cancellationToken = default)
    {
        var count = await CountAsync(cancellationToken);
        return count > 0;
    }

    #endregion

    #region IEnumerable Implementation

    /// <summary>
    /// Returns an enumerator that iterates through the collection
    /// </summary>
    /// <returns>An enumerator</returns>
    public IEnumerator<TModel> GetEnumerator()
    {
        // Note: This would typically not be used directly in async scenarios
        // Users should use ToListAsync() instead
        throw new NotSupportedException("Use ToListAsync() or other async methods instead.");
    }

    /// <summary>
    /// Returns an enumerator that iterates through the collection
    /// </summary>
    /// <returns>An enumerator</returns>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        // Note: This would typically not be used directly in async scenarios
        // Users should use ToListAsync() instead
        throw new NotSupportedException("Use ToListAsync() or other async methods instead.");
    }

    #endregion
}
