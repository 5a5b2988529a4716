using System.Text.Json.Serialization;

namespace fenritor.Client.Attributes;

/// <summary>
/// Specifies a custom JSON converter type to be used by the client library
/// for serialization and deserialization of a property.
/// </summary>
/// <remarks>
/// Use this attribute to define how a property should be converted to and from JSON
/// when using Fenritor's custom JSON serialization options.
/// This is useful for properties that require non-default conversion logic,
/// such as enums, DateTime formats, or other complex types.
/// </remarks>
[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
public sealed class UniConverterAttribute(Type converterType) : Attribute
{
    /// <summary>
    /// Gets the type of the JSON converter to be used for this property.
    /// This type must inherit from <see cref="System.Text.Json.Serialization.JsonConverter"/>.
    /// </summary>
    public Type ConverterType { get; } = converterType == null
                ? throw new ArgumentNullException(nameof(converterType))
                : !typeof(JsonConverter).IsAssignableFrom(converterType)
                ? throw new ArgumentException("Converter type must inherit from JsonConverter.", nameof(converterType))
                : converterType;
}
