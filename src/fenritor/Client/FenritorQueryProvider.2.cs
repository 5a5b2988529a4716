using System.Linq.Expressions;
using System.Reflection;

namespace fenritor.Client;

/// <summary>
/// Adapts a <see cref="FenritorQuery{T}"/> to <see cref="IQueryable{T}"/> so
/// standard LINQ operators can be used to build queries against it.
/// </summary>
/// <remarks>
/// Only the operators <see cref="FenritorQuery{T}"/> itself supports are translated:
/// Where, OrderBy, OrderByDescending, ThenBy, ThenByDescending, Skip and Take, and only
/// when the chain is built off an existing <see cref="FenritorQuery{T}"/>
/// (e.g. <c>client.Query&lt;T&gt;().Where(...)</c>) - not an arbitrary <see cref="IQueryable{T}"/>
/// source. Other LINQ operators (Select, GroupBy, Join, ...) throw NotSupportedException.
/// </remarks>
public class FenritorQueryProvider : IQueryProvider
{
    /// <inheritdoc />
    public IQueryable CreateQuery(Expression expression)
    {
        // The non-generic overload is never used for translation because Translate needs the
        // element type as a generic argument to rebuild a typed FenritorQuery.
        throw new NotSupportedException("Use the generic CreateQuery<TElement> method.");
    }

    /// <inheritdoc />
    public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
    {
        // Translate is constrained to reference types, so a value-type element is rejected here
        // before MakeGenericMethod would fail on the constraint.
        if (!typeof(TElement).IsClass)
        {
            throw new NotSupportedException(
                $"FenritorQuery only supports reference-type elements; '{typeof(TElement).Name}' is not one.");
        }

        // Reflection bridges the unconstrained TElement of the interface method to Translate's
        // class-constrained type parameter.
        var method = typeof(FenritorQueryProvider)
            .GetMethod(nameof(Translate), BindingFlags.Static | BindingFlags.NonPublic)!
            .MakeGenericMethod(typeof(TElement));
        return (IQueryable<TElement>)method.Invoke(null, [expression])!;
    }

    /// <summary>
    /// Walks the expression from the outermost call inward, so the root FenritorQuery is reached
    /// first and each operator is applied to it in the order it was written.
    /// </summary>
    private static FenritorQuery<TElement> Translate<TElement>(Expression expression) where TElement : class
    {
        switch (expression)
        {
            // Recursion stops only at a constant holding a FenritorQuery of the same element type;
            // any other source falls through to the exception.
            case ConstantExpression { Value: FenritorQuery<TElement> root }:
                return root;
            // Only Queryable methods are matched, so same-named methods from Enumerable or user
            // extensions are rejected.
            case MethodCallExpression { Method.DeclaringType: { } declaringType } methodCall
                when declaringType == typeof(Queryable):
                switch (methodCall.Method.Name)
                {
                    case "Where" when methodCall.Arguments.Count == 2:
                        return Translate<TElement>(methodCall.Arguments[0])
                            .Where((Expression<Func<TElement, bool>>)Unquote(methodCall.Arguments[1]));
                    // ThenBy is mapped to the same method as OrderBy, so how secondary ordering
                    // combines with the primary one depends on FenritorQuery.OrderBy.
                    case "OrderBy" or "ThenBy" when methodCall.Arguments.Count == 2:
                        return ApplyOrdering<TElement>(methodCall, descending: false);
                    case "OrderByDescending" or "ThenByDescending" when methodCall.Arguments.Count == 2:
                        return ApplyOrdering<TElement>(methodCall, descending: true);
                    // The count must be a constant node; a captured variable arrives as a member
                    // access and this cast throws InvalidCastException instead of
                    // NotSupportedException.
                    case "Skip" when methodCall.Arguments.Count == 2:
                        return Translate<TElement>(methodCall.Arguments[0])
                            .Skip((int)((ConstantExpression)methodCall.Arguments[1]).Value!);
                    case "Take" when methodCall.Arguments.Count == 2:
                        return Translate<TElement>(methodCall.Arguments[0])
                            .Take((int)((ConstantExpression)methodCall.Arguments[1]).Value!);
                }
                // A Queryable method not listed above, or one with another argument count, ends up
                // in the exception below.
                break;
        }

        throw new NotSupportedException(
            $"Unsupported LINQ expression for FenritorQuery<{typeof(TElement).Name}>: '{expression}'. " +
            "Only Where/OrderBy/OrderByDescending/ThenBy/ThenByDescending/Skip/Take chains " +
            "rooted at a FenritorQuery<T> (e.g. client.Query<T>()) are supported through " +
            "IQueryable<T> - Select and other operators aren't. Use FenritorQuery<T>'s own " +
            "fluent methods directly if you hit this.");
    }

    // `keySelector` arrives as a Quote-wrapped lambda at runtime (standard for IQueryable
    // providers), but FenritorQuery<T>.OrderBy<TKey> is generic in the key type, so we unwrap
    // the Quote down to the raw LambdaExpression and reflect onto that overload rather than
    // rebuilding a differently-shaped expression by hand.
    private static FenritorQuery<TElement> ApplyOrdering<TElement>(MethodCallExpression call, bool descending)
        where TElement : class
    {
        // The source is translated first, so the ordering is appended after everything earlier in
        // the chain.
        var source = Translate<TElement>(call.Arguments[0]);
        var keySelector = Unquote(call.Arguments[1]);
        // Queryable.OrderBy has the type arguments TSource and TKey, so index 1 is the key type.
        var keyType = call.Method.GetGenericArguments()[1];

        var methodName = descending ? nameof(FenritorQuery<TElement>.OrderByDescending) : nameof(FenritorQuery<TElement>.OrderBy);
        // The generic overload is picked by name, so FenritorQuery must have exactly one public
        // generic method definition with each of these names.
        var orderMethod = typeof(FenritorQuery<TElement>)
            .GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .First(m => m.Name == methodName && m.IsGenericMethodDefinition)
            .MakeGenericMethod(keyType);

        return (FenritorQuery<TElement>)orderMethod.Invoke(source, [keySelector])!;
    }

    /// <summary>
    /// Lambda arguments to Queryable methods are wrapped in a Quote node; other expressions are
    /// returned unchanged.
    /// </summary>
    private static Expression Unquote(Expression expression)
        => expression is UnaryExpression { NodeType: ExpressionType.Quote } quote
            ? quote.Operand
            : expression;

    /// <inheritdoc />
    public object? Execute(Expression expression)
    {
        // Synchronous execution doesn't fit an async client, but the interface requires it.
        throw new NotSupportedException("Synchronous execution is not supported. Use async methods like ToListAsync() instead.");
    }

    /// <inheritdoc />
    public TResult Execute<TResult>(Expression expression)
    {
        // All execution goes through async methods, so both Execute overloads always throw.
        throw new NotSupportedException("Synchronous execution is not supported. Use async methods like ToListAsync() instead.");
    }
}
