/*
 * Finds a model's primary-key property and returns its value boxed. A property marked
 * UniSystemField("id") comes first, then any public property named id in any letter case. The
 * property lookup is cached per type.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using fenritor.Client.Attributes;

namespace fenritor.Client.Utilities;

public static class PrimaryKeyHelper
{
    private static readonly ConcurrentDictionary<Type, PropertyInfo> _cache = new();

    public static object? GetPrimaryKeyValue<TModel>(TModel entity) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(entity);

        // A failing lookup throws InvalidOperationException and adds nothing to the cache, so
        // every later call for that type searches again and throws again.
        PropertyInfo property = _cache.GetOrAdd(typeof(TModel), FindPrimaryKey);
        return property.GetValue(entity);
    }

    private static PropertyInfo FindPrimaryKey(Type type)
    {
        PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

        PropertyInfo? property = properties.FirstOrDefault(p =>
            p.GetCustomAttribute<UniSystemFieldAttribute>()?.Name == "id");

        // Names such as "Id" or "ID" match here.
        property ??= properties.FirstOrDefault(p =>
            p.Name.Equals("id", StringComparison.OrdinalIgnoreCase));

        return property ?? throw new InvalidOperationException(
            $"No primary key field found on type {type.Name}");
    }
}
