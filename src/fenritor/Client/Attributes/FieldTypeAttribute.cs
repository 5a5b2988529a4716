/*
 * Marks a single property with a FieldType; it is allowed once per property and is not inherited
 * by overriding properties.
 */
namespace fenritor.Client.Attributes;

[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
public sealed class FieldTypeAttribute : Attribute
{
    public FieldType FieldType { get; }

    public FieldTypeAttribute(FieldType fieldType)
    {
        FieldType = fieldType;
    }
}
