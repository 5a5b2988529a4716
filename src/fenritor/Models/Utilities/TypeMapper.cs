namespace fenritor.Models.Utilities;

/// <summary>
/// Maps .NET property types to the service's field types.
/// </summary>
public static class TypeMapper
{
    /// <summary>
    /// The service's field type for a property type: TEXT, INTEGER, DECIMAL, FLOAT, BOOLEAN,
    /// TIMESTAMP, UUID, or JSON for lists, dictionaries and classes.
    /// </summary>
    public static string MapPropertyTypeToApiType(Type propertyType)
    {
        var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

        if (type == typeof(string) || type == typeof(char) || type.IsEnum)
            return "TEXT";
        if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
            return "INTEGER";
        if (type == typeof(decimal))
            return "DECIMAL";
        if (type == typeof(float) || type == typeof(double))
            return "FLOAT";
        if (type == typeof(bool))
            return "BOOLEAN";
        if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
            return "TIMESTAMP";
        if (type == typeof(Guid))
            return "UUID";

        return type.IsClass || typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ? "JSON" : "TEXT";
    }
}
