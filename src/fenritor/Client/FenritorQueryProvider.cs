/*
 * Turns a LINQ expression tree built on a FenritorQuery<T> back into that query's own fluent
 * calls. The generic CreateQuery reaches Translate through reflection, because Translate needs a
 * class constraint. Translate recurses through each call's source argument down to the constant
 * query at the root, then applies each supported Queryable operator on the way back out, so the
 * calls keep their original order. Any other operator, including any terminal operator that calls
 * Execute, ends in NotSupportedException.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using fenritor.Client.Attributes;
using fenritor.Client.Exceptions;
using fenritor.Client.Utilities;
using fenritor.Models;

namespace fenritor.Client;

/// <summary>
/// Translates LINQ operator chains built on a FenritorQuery&lt;T&gt; back into that query's own
/// fluent calls; it never executes anything itself, so both Execute overloads throw.
/// </summary>
public class FenritorQueryProvider : IQueryProvider
{
    /// <summary>
    /// This overload rejects every expression.
    /// </summary>
    public IQueryable CreateQuery(Expression expression)
    {
        throw new NotSupportedException("Use the generic CreateQuery<TElement> method.");
    }

    public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
    {
        // Translate's class constraint can't be proven for an unconstrained TElement. This check
        // turns a value-type element into a NotSupportedException before MakeGenericMethod would
        // fail with an ArgumentException.
        if (!typeof(TElement).IsClass)
        {
            throw new NotSupportedException(
                $"FenritorQuery only supports reference-type elements; '{typeof(TElement).Name}' is not one.");
        }

        // Because Invoke unwraps reflection exceptions, a NotSupportedException from Translate
        // reaches the caller as itself.
        return (IQueryable<TElement>)Invoke(
            typeof(FenritorQueryProvider)
                .GetMethod(nameof(Translate), System.Reflection.BindingFlags.NonPublic
                                              | System.Reflection.BindingFlags.Static)!
                .MakeGenericMethod(typeof(TElement)),
            target: null,
            expression)!;
    }

    /// <summary>
    /// Take q.Where(a).OrderBy(k).Take(5): Take recurses into OrderBy, which recurses into Where,
    /// which reaches the constant q. Then Where, OrderBy and Take are applied in that order.
    /// </summary>
    private static FenritorQuery<TElement> Translate<TElement>(Expression expression)
        where TElement : class
    {
        switch (expression)
        {
            // The root must be a constant holding a FenritorQuery of this same element type. That
            // constant's query is returned as the starting point.
            case ConstantExpression { Value: FenritorQuery<TElement> query }:
                return query;

            // Only methods declared on Queryable are translated. Enumerable calls and other
            // extension methods reach the throw below.
            case MethodCallExpression { Method.DeclaringType: { } declaringType } call
                when declaringType == typeof(Queryable):
            {
                string methodName = call.Method.Name;
                switch (methodName)
                {
                    // Argument 0 is the source expression, and argument 1 is the quoted predicate
                    // lambda.
                    case nameof(Queryable.Where) when call.Arguments.Count == 2:
                        return Translate<TElement>(call.Arguments[0])
                            .Where((Expression<Func<TElement, bool>>)Unquote(call.Arguments[1]));

                    // ThenBy maps to the same OrderBy call as OrderBy. How repeated ordering calls
                    // combine is left to FenritorQuery. Overloads that take a comparer have three
                    // arguments and are rejected.
                    case nameof(Queryable.OrderBy) or nameof(Queryable.ThenBy) when call.Arguments.Count == 2:
                        return ApplyOrdering<TElement>(call, descending: false);

                    case nameof(Queryable.OrderByDescending) or nameof(Queryable.ThenByDescending) when call.Arguments.Count == 2:
                        return ApplyOrdering<TElement>(call, descending: true);

                    case nameof(Queryable.Skip) when call.Arguments.Count == 2:
                    {
                        // The count is read from a constant node, so Skip(20) gives 20.
                        var skipCount = (int)((ConstantExpression)call.Arguments[1]).Value!;
                        return Translate<TElement>(call.Arguments[0]).Skip(skipCount);
                    }
                    case nameof(Queryable.Take) when call.Arguments.Count == 2:
                    {
                        var takeCount = (int)((ConstantExpression)call.Arguments[1]).Value!;
                        return Translate<TElement>(call.Arguments[0]).Take(takeCount);
                    }
                }

                // A Queryable method with another name or argument count falls through to the
                // shared throw.
                break;
            }
        }

        throw new NotSupportedException(
            $"Unsupported LINQ expression for FenritorQuery<{typeof(TElement).Name}>: '{expression}'. "
            + $"Only Where/OrderBy/OrderByDescending/ThenBy/ThenByDescending/Skip/Take chains rooted at a "
            + $"FenritorQuery<T> (e.g. client.Query<T>()) are supported through IQueryable<T> - Select and other "
            + $"operators aren't. Use FenritorQuery<T>'s own fluent methods directly if you hit this.");
    }

    /// <summary>
    /// Calls FenritorQuery's generic ordering method, closed over the same key type as the
    /// Queryable call.
    /// </summary>
    private static FenritorQuery<TElement> ApplyOrdering<TElement>(
        MethodCallExpression call, bool descending)
        where TElement : class
    {
        FenritorQuery<TElement> source = Translate<TElement>(call.Arguments[0]);
        Expression keySelector = Unquote(call.Arguments[1]);
        // TKey is the Queryable method's second generic argument. OrderBy(x => x.Age) with an int
        // Age gives int, which is what the reflected generic method is closed over.
        Type keyType = call.Method.GetGenericArguments()[1];
        string methodName = descending ? nameof(FenritorQuery<TElement>.OrderByDescending) : nameof(FenritorQuery<TElement>.OrderBy);
        return (FenritorQuery<TElement>)Invoke(
            typeof(FenritorQuery<TElement>).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .First(m => m.Name == methodName && m.IsGenericMethodDefinition)
                .MakeGenericMethod(keyType),
            source,
            keySelector)!;
    }

    private static object? Invoke(System.Reflection.MethodInfo method, object? target, object argument)
    {
        // Reflection wraps any exception the target method throws in a TargetInvocationException - rethrow the real
        // one with its original type and stack trace.
        try
        {
            // Both callers pass exactly one argument.
            return method.Invoke(target, new[] { argument });
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException);
            // This line is never reached. It satisfies the compiler that every path returns or
            // throws.
            throw;
        }
    }

    /// <summary>
    /// Queryable wraps lambda arguments in Quote nodes, and unwrapping yields the lambda itself.
    /// Any other node is returned unchanged.
    /// </summary>
    private static Expression Unquote(Expression expression) =>
        expression is UnaryExpression { NodeType: ExpressionType.Quote } unary ? unary.Operand : expression;

    public object? Execute(Expression expression)
    {
        throw new NotSupportedException("Synchronous execution is not supported. Use async methods like ToListAsync() instead.");
    }

    /// <summary>
    /// Queryable terminal operators such as Count or First call this method, so using them on the
    /// IQueryable throws.
    /// </summary>
    public TResult Execute<TResult>(Expression expression)
    {
        throw new NotSupportedException("Synchronous execution is not supported. Use async methods like ToListAsync() instead.");
    }
}
