/*
 * Maps a model type to its collection name: the Name of a UniCollection attribute declared
 * directly on the type, otherwise the type's short name, cached per type. Labels are read from the
 * same attribute and parsed on every call, without caching.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using fenritor.Client.Attributes;
using fenritor.Models.Utilities;

namespace fenritor.Client.Utilities;

public static class CollectionNameHelper
{
    private static readonly ConcurrentDictionary<Type, string> _cache = new();
    
    public static string GetCollectionName<TModel>() where TModel : class
        => GetCollectionName(typeof(TModel));

    public static string GetCollectionName(Type modelType)
    {
        // Because inherit is false, a derived class ignores its base's attribute. A class Order
        // with no Name on its attribute maps to "Order".
        return _cache.GetOrAdd(modelType, (type) => type.GetCustomAttribute<UniCollectionAttribute>(inherit: false)?.Name ?? type.Name);
    }

    public static Dictionary<string, string>? GetCollectionLabels<TModel>() where TModel : class
    {
        string[]? raw = typeof(TModel).GetCustomAttribute<UniCollectionAttribute>(inherit: false)?.Labels;
        // Returns null when the attribute is missing or has no labels.
        return raw == null ? null : CollectionLabels.Parse(raw);
    }
}
