using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using fenritor.Client.Attributes;
using fenritor.Client.Utilities;
using fenritor.Models;

namespace fenritor.Client;

/// <summary>
/// Linq-style IQueryable implementation for fenritor server-side filtering.
/// Supports Where(), OrderBy(), OrderByDescending(), Skip(), Take(), and async terminals.
/// </summary>
public class FenritorQuery<TModel> : IOrderedQueryable<TModel> where TModel : class
{
    private readonly IFenritorQueryExecutor _executor;

    private readonly List<Expression<Func<TModel, bool>>> _filters = [];
    private readonly List<(string PropertyName, bool Descending)> _orderings = [];
    private int? _skipCount;
    private int? _takeCount;

    public FenritorQuery(IFenritorQueryExecutor executor)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        // The query's expression is just a constant of itself. The filters, ordering and paging
        // live in the fields, not in this tree.
        Expression = Expression.Constant(this);
        Provider = new FenritorQueryProvider();
    }

    public Type ElementType => typeof(TModel);
    public Expression Expression { get; }
    public IQueryProvider Provider { get; }

    internal string GetCollectionName() => CollectionNameHelper.GetCollectionName<TModel>();

    private static string GetFieldName(MemberExpression memberExpression)
    {
        var member = memberExpression.Member;
        // The precedence is system field, then reference foreign key, then an explicit field name,
        // then the member's own name.
        if (member.GetCustomAttributes(typeof(UniSystemFieldAttribute), false).FirstOrDefault() is UniSystemFieldAttribute systemFieldAttribute)
        {
            return systemFieldAttribute.GetSystemFieldName();
        }

        if (member.GetCustomAttributes(typeof(UniReferenceAttribute), false).FirstOrDefault() is UniReferenceAttribute referenceAttribute)
        {
            return referenceAttribute.GetForeignKeyFieldName();
        }

        return (member.GetCustomAttributes(typeof(UniFieldAttribute), false).FirstOrDefault() as UniFieldAttribute)?.Name ?? member.Name;
    }

    /// <summary>
    /// Computed once per closed model type. System fields are left out, reference properties
    /// contribute their foreign key name, and properties with no attribute are not requested. With
    /// nothing listed, BuildQueryString sends no fields parameter.
    /// </summary>
    private static readonly Lazy<string> ModelFieldsQueryValue = new(() =>
    {
        var fields = new List<string>();
        foreach (var property in typeof(TModel).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetCustomAttribute<UniSystemFieldAttribute>() != null)
            {
                continue;
            }

            var referenceAttribute = property.GetCustomAttribute<UniReferenceAttribute>();
            if (referenceAttribute != null)
            {
                fields.Add(referenceAttribute.GetForeignKeyFieldName());
                continue;
            }

            var fieldAttribute = property.GetCustomAttribute<UniFieldAttribute>();
            if (fieldAttribute != null)
            {
                fields.Add(fieldAttribute.Name);
            }
        }

        return string.Join(",", fields);
    });

    /// <summary>
    /// Backslash must be replaced first. Otherwise the backslashes added for ',', '|' and ':' would
    /// be doubled again. "a,b" becomes "a\,b".
    /// </summary>
    private static string EscapeFilterValue(string value)
        => value.Replace("\\", "\\\\").Replace(",", "\\,").Replace("|", "\\|").Replace(":", "\\:");

    internal IReadOnlyList<Expression<Func<TModel, bool>>> Filters => _filters.AsReadOnly();
    internal IReadOnlyList<(string PropertyName, bool Descending)> Orderings => _orderings.AsReadOnly();
    internal int? SkipCount => _skipCount;
    internal int? TakeCount => _takeCount;

    /// <summary>
    /// Every public operator works on a copy, so a base query can be reused and extended in several
    /// directions without the branches affecting each other.
    /// </summary>
    private FenritorQuery<TModel> Clone()
    {
        var clone = new FenritorQuery<TModel>(_executor);
        foreach (var filter in _filters)
        {
            clone.AddFilter(filter);
        }
        foreach (var ordering in _orderings)
        {
            clone.AddOrdering(ordering.PropertyName, ordering.Descending);
        }
        if (_skipCount.HasValue) clone.SetSkip(_skipCount.Value);
        if (_takeCount.HasValue) clone.SetTake(_takeCount.Value);
        return clone;
    }

    internal FenritorQuery<TModel> AddFilter(Expression<Func<TModel, bool>> filter)
    {
        _filters.Add(filter);
        return this;
    }

    internal FenritorQuery<TModel> AddOrdering(string propertyName, bool descending)
    {
        _orderings.Add((propertyName, descending));
        return this;
    }

    internal FenritorQuery<TModel> SetSkip(int count)
    {
        _skipCount = count;
        return this;
    }

    internal FenritorQuery<TModel> SetTake(int count)
    {
        _takeCount = count;
        return this;
    }

    /// <summary>
    /// Add a filter predicate. Supported comparisons: Eq, Ne, Gt, Ge, Lt, Le (and `null` on either side).
    /// Multiple `Where` calls are combined with AND.
    /// </summary>
    public FenritorQuery<TModel> Where(Expression<Func<TModel, bool>> predicate)
    {
        if (predicate is null) throw new ArgumentNullException(nameof(predicate));
        var clone = Clone();
        clone.AddFilter(predicate);
        return clone;
    }

    /// <summary>
    /// Specify ascending ordering by a property.
    /// </summary>
    public FenritorQuery<TModel> OrderBy<TKey>(Expression<Func<TModel, TKey>> keySelector)
    {
        ArgumentNullException.ThrowIfNull(keySelector);
        var clone = Clone();
        clone.AddOrdering(GetPropertyName(keySelector), descending: false);
        return clone;
    }

    /// <summary>
    /// Specify descending ordering by a property.
    /// </summary>
    public FenritorQuery<TModel> OrderByDescending<TKey>(Expression<Func<TModel, TKey>> keySelector)
    {
        ArgumentNullException.ThrowIfNull(keySelector);
        var clone = Clone();
        clone.AddOrdering(GetPropertyName(keySelector), descending: true);
        return clone;
    }

    private static string GetPropertyName<TKey>(Expression<Func<TModel, TKey>> keySelector)
    {
        var body = keySelector.Body;
        // A value-typed key selected as object arrives wrapped in a Convert. Unwrapping it lets
        // such keys still resolve to the property.
        if (body is UnaryExpression { NodeType: ExpressionType.Convert } unaryExpression)
        {
            body = unaryExpression.Operand;
        }

        // Only a member of the item itself names a field; a nested path such as x => x.A.B has
        // no field name and is refused below.
        if (body is MemberExpression { Expression: ParameterExpression } memberExpression)
        {
            return GetFieldName(memberExpression);
        }

        throw new ArgumentException("OrderBy/OrderByDescending only supports simple property access expressions (e.g. x => x.PropertyName).", nameof(keySelector));
    }

    /// <summary>
    /// Skip the first N items (for pagination).
    /// </summary>
    public FenritorQuery<TModel> Skip(int count)
    {
        var clone = Clone();
        clone.SetSkip(count);
        return clone;
    }

    /// <summary>
    /// Take the first N items (for pagination).
    /// </summary>
    public FenritorQuery<TModel> Take(int count)
    {
        var clone = Clone();
        clone.SetTake(count);
        return clone;
    }

    internal string BuildQueryString()
    {
        var queryParts = new List<string>();

        if (ModelFieldsQueryValue.Value.Length > 0)
            queryParts.Add($"fields={Uri.EscapeDataString(ModelFieldsQueryValue.Value)}");

        if (_skipCount.HasValue)
            queryParts.Add($"offset={_skipCount.Value}");

        if (_takeCount.HasValue)
            queryParts.Add($"limit={_takeCount.Value}");

        if (_orderings.Count > 0)
        {
            // Orderings are sent in the order they were added, e.g. "name:asc,created:desc".
            var orderString = string.Join(",", _orderings.Select(o => $"{o.PropertyName}:{(o.Descending ? "desc" : "asc")}"));
            queryParts.Add($"sort={Uri.EscapeDataString(orderString)}");
        }

        if (_filters.Count > 0)
        {
            // Starts with one empty group so the first filter's groups are copied as they are.
            // Each later Where call is ANDed in by pairing every existing group with every new
            // one. Two filters of 2 and 3 groups give 6 groups.
            List<List<string>> groups = [[]];
            foreach (var filter in _filters)
            {
                var conditions = TranslateFilterGroups(filter.Body);
                var next = new List<List<string>>();
                foreach (var group in groups)
                {
                    foreach (var condition in conditions)
                    {
                        next.Add([.. group, .. condition]);
                    }
                }
                // The limit is checked after every multiplication, so a growing product fails
                // before the next filter can multiply it further.
                groups = WithinLimit(next);
            }

            var filterString = string.Join("|", groups.Select(group => string.Join(",", group)));
            queryParts.Add($"filter={Uri.EscapeDataString(filterString)}");
        }

        // A query with nothing set yields an empty string, not a lone "?".
        return queryParts.Count > 0 ? "?" + string.Join("&", queryParts) : string.Empty;
    }

    // The filter grammar has AND between conditions and OR between whole groups. The
    // expression tree is therefore expanded into disjunctive normal form: a list of
    // OR-groups, each an AND of conditions. `(a || b) && c` expands into two groups,
    // `a,c` and `b,c`.
    private static List<List<string>> TranslateFilterGroups(Expression body)
    {
        // Any node other than && or || is translated as a single condition, forming one group of
        // one.
        if (body is BinaryExpression binary)
        {
            switch (body.NodeType)
            {
                case ExpressionType.AndAlso:
                {
                    var left = TranslateFilterGroups(binary.Left);
                    var right = TranslateFilterGroups(binary.Right);
                    var groups = new List<List<string>>();
                    foreach (var l in left)
                    {
                        foreach (var r in right)
                        {
                            groups.Add([.. l, .. r]);
                        }
                    }
                    return WithinLimit(groups);
                }
                case ExpressionType.OrElse:
                {
                    var left = TranslateFilterGroups(binary.Left);
                    var right = TranslateFilterGroups(binary.Right);
                    return WithinLimit([.. left, .. right]);
                }
            }
        }

        return [[TranslateLeafCondition(body)]];
    }

    /// <summary>How many OR-groups a filter is allowed to expand into. Each is sent to the server, with all its conditions.</summary>
    internal const int MaxFilterGroups = 64;

    private static List<List<string>> WithinLimit(List<List<string>> groups)
    {
        if (groups.Count > MaxFilterGroups)
        {
            throw new NotSupportedException(
                $"The filter has {groups.Count} OR-groups once its ANDs of ORs are multiplied out; at most {MaxFilterGroups} are sent. " +
                "Use values.Contains(x.Field) for a list of values, or split the query.");
        }
        return groups;
    }

    private static string TranslateLeafCondition(Expression body)
    {
        if (body is BinaryExpression binary &&
            TryTranslateComparison(binary, out var condition))
        {
            return condition;
        }

        // The pattern check runs before the list check. A string's own Contains on a field becomes
        // like/ilike, and every other Contains is left for TryTranslateContains.
        if (body is MethodCallExpression method &&
            TryTranslatePattern(method, out condition))
        {
            return condition;
        }

        if (body is MethodCallExpression contains &&
            TryTranslateContains(contains, out condition))
        {
            return condition;
        }

        // A bare boolean property is sent as an equality with "True". Its negation, below, is sent
        // with "False". A captured flag is not a property of the item and is not translated.
        if (body is MemberExpression boolMember && body.Type == typeof(bool) && Field(boolMember) is not null)
        {
            return EscapeFilterValue(GetFieldName(boolMember)) + ":eq:" + EscapeFilterValue(bool.TrueString);
        }

        if (body is UnaryExpression { NodeType: ExpressionType.Not, Operand: MemberExpression notMember } && Field(notMember) is not null)
        {
            return EscapeFilterValue(GetFieldName(notMember)) + ":eq:" + EscapeFilterValue(bool.FalseString);
        }

        throw new NotSupportedException(
            $"Unsupported filter expression '{body}'. Where() supports simple property comparisons " +
            "(==, !=, >, >=, <, <=, also with null), bare/negated boolean properties, " +
            "values.Contains(x.Field), x.Field.Contains/StartsWith/EndsWith(text[, StringComparison]), " +
            "and &&/|| combinations of those.");
    }

    // x.Field <op> valueExpr, the other way around too. A null value becomes the
    // isnull/notnull operators, the rest compare the formatted value.
    private static bool TryTranslateComparison(BinaryExpression binary, out string condition)
    {
        condition = string.Empty;

        bool fieldLeft;
        Expression valueExpression;
        // The field may stand on either side. The other side is the value and must not read the
        // item. When neither side is a field, Field returns null below and the comparison is not
        // translated.
        if (Field(binary.Left) is not null)
        {
            fieldLeft = true;
            valueExpression = binary.Right;
        }
        else
        {
            fieldLeft = false;
            valueExpression = binary.Left;
        }
        var field = Field(fieldLeft ? binary.Left : binary.Right);
        if (field is null || !TryEvaluate(valueExpression, out var value))
        {
            return false;
        }

        // An enum or char compared with == reaches here as its number (Convert(x.Kind) == 1); it is
        // turned back into the enum or char so that it is sent as it is stored.
        if (value is not null and not Enum && (Nullable.GetUnderlyingType(field.Type) ?? field.Type) is { IsEnum: true } enumType)
        {
            value = Enum.ToObject(enumType, value);
        }
        else if (value is int code && (Nullable.GetUnderlyingType(field.Type) ?? field.Type) == typeof(char))
        {
            value = (char)code;
        }

        var escapedName = EscapeFilterValue(GetFieldName(field));
        // Only == and != have a null form. Any other operator against null yields an empty
        // condition and false, so the leaf falls through to the other translators and finally to
        // the NotSupportedException.
        if (value is null)
        {
            condition = binary.NodeType switch
            {
                ExpressionType.Equal => escapedName + ":isnull",
                ExpressionType.NotEqual => escapedName + ":notnull",
                _ => string.Empty
            };
            return condition.Length != 0;
        }

        // With the field on the right the operator is mirrored. "5 < x.Age" is sent as "Age:gt:5".
        var effective = fieldLeft ? binary.NodeType : FlipComparison(binary.NodeType);
        string? firstName = effective switch
        {
            ExpressionType.Equal => "eq",
            ExpressionType.NotEqual => "ne",
            ExpressionType.GreaterThan => "gt",
            ExpressionType.GreaterThanOrEqual => "ge",
            ExpressionType.LessThan => "lt",
            ExpressionType.LessThanOrEqual => "le",
            _ => null
        };
        if (firstName is null)
        {
            return false;
        }
        condition = $"{escapedName}:{firstName}:{EscapeFilterValue(FormatFilterValue(value))}";
        return true;
    }

    // x.Field.StartsWith/EndsWith/Contains(text[, StringComparison]) -> like/ilike. Other
    // overloads have no translation.
    private static bool TryTranslatePattern(MethodCallExpression call, out string condition)
    {
        condition = string.Empty;
        if (call.Method.DeclaringType != typeof(string) || call.Object is null ||
            call.Method.Name is not ("Contains" or "StartsWith" or "EndsWith"))
        {
            return false;
        }

        var field = Field(call.Object);
        if (field is null)
        {
            return false;
        }

        bool insensitive;
        var arguments = call.Arguments;
        object? comparison = null;
        // The StringComparison must be evaluable without reading the item. When Count is 2 this
        // condition only holds after TryEvaluate filled comparison, so the cast below does not see
        // null.
        if (arguments is { Count: 1 } ||
            (arguments is { Count: 2 } && arguments[1].Type == typeof(StringComparison) &&
             TryEvaluate(arguments[1], out comparison)))
        {
            insensitive = arguments.Count == 2 && (StringComparison)comparison! is
                StringComparison.CurrentCultureIgnoreCase or StringComparison.InvariantCultureIgnoreCase or StringComparison.OrdinalIgnoreCase;
        }
        else
        {
            throw new NotSupportedException($"'{call}': {call.Method.Name} is translated with a text and optionally a StringComparison, nothing else.");
        }

        if (!TryEvaluate(call.Arguments[0], out var text) || text is null)
        {
            throw new NotSupportedException($"'{call}': {call.Method.Name} needs a text that isn't null and doesn't read the item.");
        }

        // Escape the wildcard characters the text carries itself, so that only the
        // added ones act as wildcards.
        var pattern = Convert.ToString(text, System.Globalization.CultureInfo.InvariantCulture)!
            .Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        // "ab" becomes "ab%" for StartsWith, "%ab" for EndsWith and "%ab%" for Contains.
        var like = call.Method.Name switch { "StartsWith" => pattern + "%", "EndsWith" => "%" + pattern, _ => "%" + pattern + "%" };
        condition = $"{EscapeFilterValue(GetFieldName(field))}:{(insensitive ? "ilike" : "like")}:{EscapeFilterValue(like)}";
        return true;
    }

    // values.Contains(x.Field): Enumerable.Contains(values, x.Field), or an instance Contains
    // such as List<T>.Contains. Null in the list means unset.
    private static bool TryTranslateContains(MethodCallExpression call, out string condition)
    {
        condition = string.Empty;
        if (call.Method.Name != "Contains")
        {
            return false;
        }

        Expression collection, item;
        // MemoryExtensions.Contains(span, value, comparer) is what C# 14 binds array.Contains(x.F)
        // to; its comparer argument is null and is passed over.
        if (call is { Object: null, Arguments.Count: 2 } or { Object: null, Arguments.Count: 3, Arguments: [_, _, ConstantExpression { Value: null }] })
        {
            (collection, item) = (call.Arguments[0], call.Arguments[1]);
        }
        else
        {
            (collection, item) = call is { Object: not null, Arguments.Count: 1 } ? (call.Object, call.Arguments[0]) : default;
        }
        // A string is IEnumerable of char, so it is excluded here. Otherwise x.Name.Contains-like
        // calls on a string value would be read as a list of characters.
        if (collection is null || Field(item) is not { } field || !TryEvaluate(WithoutSpan(collection), out var raw) ||
            raw is not System.Collections.IEnumerable enumerable || raw is string)
        {
            return false;
        }

        var members = enumerable.Cast<object?>().ToList();
        var escapedName = EscapeFilterValue(GetFieldName(field));
        var values = members.Where(v => v is not null).Select(v => EscapeFilterValue(FormatFilterValue(v!))).ToList();
        // Each value is escaped on its own, then the joined list is escaped again. A comma inside
        // a value therefore stays distinct from the commas that separate values. A list with no
        // non-null values yields no in-list here.
        var inList = values.Count == 0 ? null : escapedName + ":in:" + EscapeFilterValue(string.Join(",", values));
        // A list holding only nulls becomes isnull. A list mixing null and other values is
        // rejected. An empty list becomes "name:in:" with nothing after it.
        condition = members.Contains(null)
            ? inList is null
                ? escapedName + ":isnull"
                : throw new NotSupportedException($"'{call}': a list with null and other values can't be one condition; write (values.Contains(x.F) || x.F == null).")
            : inList ?? escapedName + ":in:";
        return true;
    }

    // Looks through an implicit conversion operator applied to the collection.
    private static Expression WithoutSpan(Expression source)
        => source is MethodCallExpression call && call.Method?.Name == "op_Implicit" && call.Arguments is { Count: 1 } a ? a[0] :
            source is UnaryExpression { NodeType: ExpressionType.Convert } conv && conv.Method?.Name == "op_Implicit" ? conv.Operand : source;

    // The member access that reads the item, looking through conversions; null otherwise.
    private static MemberExpression? Field(Expression expression)
        => expression switch
        {
            MemberExpression { Expression: not null } member when ReadsTheItem(member) => member,
            UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked, Operand: var operand } => Field(operand),
            _ => null
        };

    /// <summary>
    /// Only a member read straight off the lambda parameter counts as reading the item; a nested
    /// path such as x.A.B has no field name. Captured variables end at a constant, so they are
    /// evaluated as values instead.
    /// </summary>
    private static bool ReadsTheItem(Expression expression) => expression switch
    {
        ParameterExpression => true,
        MemberExpression { Expression: ParameterExpression } => true,
        _ => false
    };

    private static ExpressionType FlipComparison(ExpressionType type) => type switch
    {
        ExpressionType.GreaterThan => ExpressionType.LessThan,
        ExpressionType.GreaterThanOrEqual => ExpressionType.LessThanOrEqual,
        ExpressionType.LessThan => ExpressionType.GreaterThan,
        ExpressionType.LessThanOrEqual => ExpressionType.GreaterThanOrEqual,
        _ => type
    };

    /// <summary>
    /// Values are formatted with the invariant culture so the text does not depend on the machine's
    /// locale. Enums are sent as the serializer writes them, by name in snake case.
    /// </summary>
    internal static string FormatFilterValue(object value) => value switch
    {
        DateTime dateTime => dateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        DateOnly date => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        TimeOnly time => time.ToString("HH:mm:ss.FFFFFFF", System.Globalization.CultureInfo.InvariantCulture),
        bool boolean => boolean ? bool.TrueString : bool.FalseString,
        Enum @enum => System.Text.Json.JsonSerializer.SerializeToElement(@enum, @enum.GetType(), FenritorJsonSerializerOptions.Default).GetString()!,
        IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    private static bool TryEvaluate(Expression expression, out object? value)
    {
        // Any failure during evaluation, including the item's parameter being unbound, is reported
        // as "not a value" rather than thrown.
        try
        {
            value = Evaluate(expression);
            return true;
        }
        catch
        {
            value = null;
            return false;
        }
    }

    private static object? Evaluate(Expression expression)
    {
        switch (expression)
        {
            // Constants and plain field or property reads are handled directly. Only other shapes
            // pay for building and running a lambda.
            case ConstantExpression constant:
                return constant.Value;
            case MemberExpression { Member: FieldInfo field } member:
                return field.GetValue(member.Expression is null ? null : Evaluate(member.Expression));
            case MemberExpression { Member: PropertyInfo property } member when property.GetIndexParameters().Length == 0:
                return property.GetValue(member.Expression is null ? null : Evaluate(member.Expression));
            default:
                // Anything else is turned into a lambda, interpreted and run once.
                return Expression.Lambda<Func<object?>>(Expression.Convert(expression, typeof(object))).Compile(true).Invoke();
        }
    }

    #region Async Terminal Operations

    /// <summary>
    /// Execute query and return all results as a list.
    /// </summary>
    public async Task<List<TModel>> ToListAsync(CancellationToken cancellationToken = default)
    {
        var response = await ToListWithMetadataAsync(cancellationToken).ConfigureAwait(false);
        return response.Data;
    }

    /// <summary>
    /// Execute query and return full response with metadata.
    /// </summary>
    public Task<CollectionResponse<TModel>> ToListWithMetadataAsync(CancellationToken cancellationToken = default)
    {
        return _executor.QueryPageAsync<TModel>(GetCollectionName(), BuildQueryString(), cancellationToken);
    }

    /// <summary>
    /// Streams every result of the query, fetching it in pages of `pageSize` (the Skip and Take are the ranges to be fetched).
    /// </summary>
    public async IAsyncEnumerable<TModel> ToAsyncEnumerable(int pageSize = 100, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);
        // Skip is the starting offset. Take, if set, caps the total number of items streamed
        // across all pages.
        var offset = _skipCount ?? 0;
        var remaining = _takeCount ?? int.MaxValue;

        while (remaining > 0)
        {
            // Each page is a separate copy with its own Skip and Take. This query keeps its own
            // values.
            var query = Clone().Skip(offset).Take(Math.Min(pageSize, remaining));
            var page = await query.ToListWithMetadataAsync(cancellationToken).ConfigureAwait(false);

            foreach (var item in page.Data)
            {
                yield return item;
            }

            remaining -= page.Data.Count;
            offset += page.Data.Count;

            // An empty page also stops the loop. Otherwise a server reporting more data but
            // returning none would be asked for the same offset forever.
            if (!page.Metadata.HasMore || page.Data.Count == 0)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// Execute query and return first result or null.
    /// </summary>
    public async Task<TModel?> FirstOrDefaultAsync(CancellationToken cancellationToken = default)
    {
        // Take(1) replaces any Take already set on the query. Skip, filters and ordering are kept.
        var results = await Clone().Take(1).ToListAsync(cancellationToken).ConfigureAwait(false);
        return results.FirstOrDefault();
    }

    /// <summary>
    /// Return total count of records matching current filters.
    /// </summary>
    public Task<long> CountAsync(CancellationToken cancellationToken = default)
    {
        return _executor.QueryCountAsync(GetCollectionName(), BuildQueryString(), cancellationToken);
    }

    /// <summary>
    /// Check if any record matches current filters.
    /// </summary>
    public async Task<bool> AnyAsync(CancellationToken cancellationToken = default)
    {
        // Existence is decided by a full count, not by fetching one item.
        var total = await CountAsync(cancellationToken).ConfigureAwait(false);
        return total > 0;
    }

    #endregion

    #region IQueryable Implementation

    /// <summary>
    /// Synchronous enumeration is refused, so results are only fetched through the async methods.
    /// </summary>
    public IEnumerator<TModel> GetEnumerator()
    {
        throw new NotSupportedException("Use ToListAsync() or other async methods instead.");
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        throw new NotSupportedException("Use ToListAsync() or other async methods instead.");
    }

    #endregion
}
