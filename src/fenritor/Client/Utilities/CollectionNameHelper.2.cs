using System.Collections.Concurrent;
using System.Reflection;
using fenritor.Client.Attributes;

namespace fenritor.Client.Utilities;

/// <summary>
/// Helper class to resolve collection names for types, optionally using the UniCollection attribute.
/// Uses caching for optimal performance.
/// </summary>
public static class CollectionNameHelper
{
    /// <summary>
    /// Names are cached for the life of the process, so attributes changed at runtime are not seen
    /// until ClearCache.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, string> _cache = new();

    /// <summary>
    /// Gets the collection name for a type, checking for UniCollection attribute first.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <returns>The collection name.</returns>
    public static string GetCollectionName<TModel>() where TModel : class
    {
        return GetCollectionName(typeof(TModel));
    }

    /// <summary>
    /// Gets the collection name for a type, checking for UniCollection attribute first.
    /// </summary>
    /// <param name="modelType">The model type.</param>
    /// <returns>The collection name.</returns>
    public static string GetCollectionName(Type modelType)
    {
        // The factory can run more than once under concurrency; this is harmless because it is
        // pure.
        return _cache.GetOrAdd(modelType, type =>
        {
            var collectionAttribute = type.GetCustomAttribute<UniCollectionAttribute>(inherit: false);
            // An attribute with a null Name falls back to the type name, but an empty Name is
            // returned as it is.
            return collectionAttribute?.Name ?? type.Name;
        });
    }

    /// <summary>
    /// Clears the cached collection names (primarily for testing).
    /// </summary>
    internal static void ClearCache() => _cache.Clear();
}
