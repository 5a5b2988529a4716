using System.Collections.Concurrent;
using System.Reflection;
using fenritor.Client.Attributes;

namespace fenritor.Client.Utilities;

/// <summary>
/// Helper class for getting primary key field/property metadata and values from models.
/// Uses caching for optimal performance.
/// </summary>
public static class PrimaryKeyHelper
{
    /// <summary>
    /// The cache never stores a failure, so a type without a key rescans and throws on every call.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo> _cache = new();

    /// <summary>
    /// Gets the primary key value from a model instance.
    /// Uses reflection to find a property marked with UniField whose name is "id" (case-insensitive).
    /// Falls back to a property named "Id" if not found via UniField attribute.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <param name="entity">The model instance.</param>
    /// <returns>The primary key value, or null if not found.</returns>
    public static object? GetPrimaryKeyValue<TModel>(TModel entity) where TModel : class
    {
        // The entity is required; a key value that is null still returns null.
        if (entity == null)
            throw new ArgumentNullException(nameof(entity));

        var primaryKeyProperty = GetPrimaryKeyProperty<TModel>();
        return primaryKeyProperty.GetValue(entity);
    }

    /// <summary>
    /// Gets the PropertyInfo for the primary key.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <returns>The PropertyInfo for the primary key.</returns>
    public static PropertyInfo GetPrimaryKeyProperty<TModel>() where TModel : class
    {
        var type = typeof(TModel);
        // The search order is a UniField-marked property named Id in any case, then a public
        // instance property named exactly "Id", then any property named Id ignoring case.
        return _cache.GetOrAdd(type, t =>
        {
            // First, try to find a UniField-marked property named "id"
            foreach (var prop in t.GetProperties())
            {
                var uniFieldAttr = prop.GetCustomAttribute<UniFieldAttribute>(inherit: false);
                // Both comparisons ignore case, so the second one matches nothing the first does
                // not.
                if (uniFieldAttr != null && 
                    (string.Equals(prop.Name, "id", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prop.Name, "Id", StringComparison.OrdinalIgnoreCase)))
                {
                    return prop;
                }
            }

            // Fallback: try to find a property named "Id"
            var idProperty = t.GetProperty("Id", BindingFlags.Public | BindingFlags.Instance);
            if (idProperty != null)
            {
                return idProperty;
            }

            // Last resort: try to find any property that might be a primary key
            foreach (var prop in t.GetProperties())
            {
                if (string.Equals(prop.Name, "id", StringComparison.OrdinalIgnoreCase))
                {
                    return prop;
                }
            }

            // Thrown from inside GetOrAdd, so nothing is cached and the error propagates to the
            // caller.
            throw new InvalidOperationException($"No primary key field found on type {t.Name}");
        });
    }

    /// <summary>
    /// Clears the cached primary key properties (primarily for testing).
    /// </summary>
    internal static void ClearCache() => _cache.Clear();
}
