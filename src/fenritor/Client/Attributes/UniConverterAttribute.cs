/*
 * Marks a property with the JsonConverter type to use for it, rejecting a null or non-converter
 * type when the attribute is constructed.
 */
using System.Text.Json.Serialization;

namespace fenritor.Client.Attributes;

[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
public sealed class UniConverterAttribute : Attribute
{
    public Type ConverterType { get; }

    public UniConverterAttribute(Type converterType)
    {
        ConverterType = converterType ?? throw new ArgumentNullException(nameof(converterType));

        // JsonConverterFactory subclasses also pass, since they derive from JsonConverter.
        if (!typeof(JsonConverter).IsAssignableFrom(converterType))
            throw new ArgumentException("Converter type must inherit from JsonConverter.", nameof(converterType));
    }
}
