using System.Text.Json;
using System.Text.Json.Serialization;
using System.Reflection;

namespace fenritor.Client.Attributes;

public class UniFieldJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        return typeToConvert != typeof(object) &&
               typeToConvert.IsClass &&
               typeToConvert.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                   .Any(p => p.GetCustomAttribute<UniFieldAttribute>() != null ||
                            p.GetCustomAttribute<UniReferenceAttribute>() != null ||
                            p.GetCustomAttribute<UniSystemFieldAttribute>() != null ||
                            p.GetCustomAttribute<UniConverterAttribute>() != null);
    }

    // This method tells the compiler that the properties of the type being converted must be preserved for reflection to work correctly in trimmed scenarios.
    public override JsonConverter CreateConverter(
        [System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties)]
        Type typeToConvert, 
        JsonSerializerOptions options)
    {
        return (JsonConverter)Activator.CreateInstance(
            typeof(UniFieldJsonConverter<>).MakeGenericType(typeToConvert))!;
    }

    private class UniFieldJsonConverter<T> : JsonConverter<T>
    {
        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Read the JSON object first - this ensures the reader is properly positioned
            using (var doc = JsonDocument.ParseValue(ref reader))
            {
                var root = doc.RootElement;
                var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

                // Enforce that no property has both UniField and UniReference
                ValidatePropertyAttributes(properties);

                // Check if this class has any UniField, UniReference, or UniSystemField attributes.
                // If not, fall through to standard deserialization.
                bool hasUniFieldProps = false;
                bool hasUniReferenceProps = false;
                foreach (var p in properties)
                {
                    if (p.GetCustomAttribute<UniFieldAttribute>() != null) hasUniFieldProps = true;
                    if (p.GetCustomAttribute<UniReferenceAttribute>() != null) hasUniReferenceProps = true;
                    // A system field counts as tagged here so the custom path runs, even though
                    // the loop below skips such properties when reading.
                    if (p.GetCustomAttribute<UniSystemFieldAttribute>() != null) hasUniFieldProps = true;
                }
                if (!hasUniFieldProps && !hasUniReferenceProps)
                {
                    // Re-parses the raw text without this factory, so T is not handed back here;
                    // CanConvert already required one of the four attributes, so this path serves
                    // types whose only tagged members carry UniConverter.
                    var plainOptions = new JsonSerializerOptions(options);
                    foreach (var factory in plainOptions.Converters.OfType<UniFieldJsonConverterFactory>().ToList())
                        plainOptions.Converters.Remove(factory);
                    return JsonSerializer.Deserialize<T>(root.GetRawText(), plainOptions);
                }

                // Requires a public parameterless constructor; a type without one throws here
                // before any property is read.
                var obj = Activator.CreateInstance<T>()!;

                foreach (var property in properties)
                {
                    var uniFieldAttr = property.GetCustomAttribute<UniFieldAttribute>();
                    var uniReferenceAttr = property.GetCustomAttribute<UniReferenceAttribute>();
                    var uniSystemFieldAttr = property.GetCustomAttribute<UniSystemFieldAttribute>();

                    // System fields are never read here, so they keep the value given by the
                    // constructor or initializer of T.
                    if (uniSystemFieldAttr != null)
                        continue;

                    if (uniReferenceAttr != null)
                    {
                        var foreignKeyFieldName = uniReferenceAttr.GetForeignKeyFieldName();
                        // A missing key field leaves the property at its default; only a present
                        // field, even a JSON null, reaches the branches below.
                        if (root.TryGetProperty(foreignKeyFieldName, out var referenceValue))
                        {
                            try
                            {
                                var type = property.PropertyType;
                                var underlying = Nullable.GetUnderlyingType(type) ?? type;

                                // If the target property is a primitive (numeric/string/GUID/bool),
                                // deserialize the reference id into that primitive.
                                if (underlying != null && (underlying.IsPrimitive || underlying == typeof(string) || underlying == typeof(Guid)))
                                {
                                    // An object or array under the key field is ignored, so the
                                    // property keeps its default instead of failing.
                                    if (referenceValue.ValueKind != JsonValueKind.Object && referenceValue.ValueKind != JsonValueKind.Array)
                                    {
                                        var converted = JsonSerializer.Deserialize(referenceValue.GetRawText(), type, options);
                                        if (converted != null && property.CanWrite)
                                            property.SetValue(obj, converted);
                                    }
                                }
                                // Defensive: if the property is a class type (presumably a nested entity model),
                                // do NOT deserialize an id into it as a shallow object. Instead set null so
                                // we don't leave a partially instantiated nested object.
                                else
                                {
                                    // A reference typed as an entity is set to null whenever the
                                    // key field is present, because the record holds only the id
                                    // and not the linked entity.
                                    if (property.CanWrite)
                                        property.SetValue(obj, null);
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new JsonException($"Failed to deserialize reference property '{property.Name}' " +
                                    $"for collection '{uniReferenceAttr.CollectionName}'. " +
                                    $"Inner error: {ex.Message}", ex);
                            }
                        }
                    }
                    else
                    {
                        // The name resolves as UniField name, then JsonPropertyName, then the CLR
                        // name, and is matched case-sensitively by TryGetProperty.
                        var jsonPropertyName = uniFieldAttr?.Name ??
                                             property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ??
                                             property.Name;

                        if (root.TryGetProperty(jsonPropertyName, out var jsonProperty))
                        {
                            try
                            {
                                // Use CLR-type deserialization first, then fall back to the
                                // explicit type-conversion handling.
                                object? deserializedValue = DeserializeWithTypeConversion(jsonProperty, property.PropertyType, options);

                                // If deserialization returned null although a value is present in JSON,
                                // try to initialize common collection types.
                                if (deserializedValue == null && jsonProperty.ValueKind != JsonValueKind.Null && property.CanWrite)
                                {
                                    // Gives collection types a second pass that builds the items
                                    // one at a time, so one null item does not lose the whole
                                    // list.
                                    deserializedValue = InitializeCollectionIfNeeded(property.PropertyType, jsonProperty, options);
                                }

                                // A null result never overwrites a default set by the constructor,
                                // so an explicit JSON null keeps the initializer's value.
                                if (deserializedValue != null && property.CanWrite)
                                {
                                    property.SetValue(obj, deserializedValue);
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new JsonException($"Failed to deserialize property '{jsonPropertyName}' of type {property.PropertyType.Name} " +
                                    $"from JSON value kind '{jsonProperty.ValueKind}'. Inner error: {ex.Message}", ex);
                            }
                        }
                    }
                }

                return obj;
            }
        }

        /// <summary>
        /// Only a JsonException from the normal path triggers the fallbacks below; other exception
        /// types go to the caller, which wraps them.
        /// </summary>
        private static object? DeserializeWithTypeConversion(JsonElement jsonValue, Type targetType, JsonSerializerOptions options)
        {
            if (jsonValue.ValueKind == JsonValueKind.Null)
                return null;

            object? result;

            // Try normal deserialization
            try
            {
                result = JsonSerializer.Deserialize(jsonValue.GetRawText(), targetType, options);
            }
            catch (JsonException)
            {
                // Object or array data for a string property is kept as its raw JSON text, e.g.
                // {"a":1} becomes the string "{\"a\":1}".
                if (targetType == typeof(string) &&
                    (jsonValue.ValueKind == JsonValueKind.Object || jsonValue.ValueKind == JsonValueKind.Array))
                {
                    return jsonValue.GetRawText();
                }

                // Handle Dictionary target types with flexible JSON handling.
                // The value may arrive as a JSON-encoded string or as an object.
                // Parse strings as JSON, or default to an empty dictionary on failure.
                if (targetType == typeof(Dictionary<string, string>))
                {
                    if (jsonValue.ValueKind == JsonValueKind.String)
                    {
                        var metricsString = jsonValue.GetString();
                        // An empty or null string yields an empty dictionary instead of null, so
                        // the property is still set.
                        if (string.IsNullOrEmpty(metricsString))
                            return new Dictionary<string, string>();

                        try
                        {
                            // The string content is parsed as JSON, e.g. "{\"k\":\"v\"}" gives one
                            // entry k to v; this call can return null for the string "null".
                            return JsonSerializer.Deserialize<Dictionary<string, string>>(metricsString, options);
                        }
                        catch
                        {
                            return new Dictionary<string, string>();
                        }
                    }
                    else if (jsonValue.ValueKind == JsonValueKind.Object)
                    {
                        // The plain read above already failed on a value that is not a string, so
                        // such values are kept as their JSON text, e.g. {"n":5} gives n to "5".
                        return jsonValue.EnumerateObject().ToDictionary(
                            p => p.Name, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText());
                    }
                }

                // Handle enum types that failed normal deserialization
                // This can happen if the platform returns enum values in unexpected formats or casings
                if (targetType.IsEnum && jsonValue.ValueKind == JsonValueKind.String)
                {
                    var stringValue = jsonValue.GetString();

                    // Try parsing the enum value, ignoring case
                    if (Enum.TryParse(targetType, stringValue, ignoreCase: true, out var parsedValue))
                        return parsedValue;

                    // If still can't parse, try to match against JsonPropertyName attributes
                    var enumValues = Enum.GetValues(targetType);
                    foreach (var value in enumValues)
                    {
                        // Looks for a JsonPropertyName on each enum member, so wire names unlike
                        // the member name still map.
                        var memberInfo = targetType.GetMember(value.ToString()!);
                        if (memberInfo.Length > 0)
                        {
                            var attr = memberInfo[0].GetCustomAttributes(typeof(JsonPropertyNameAttribute), false)
                                .FirstOrDefault() as JsonPropertyNameAttribute;
                            if (attr != null && attr.Name.Equals(stringValue, StringComparison.OrdinalIgnoreCase))
                                return value;
                        }
                    }

                    // If all else fails, return the first enum value as a fallback
                    return enumValues.Cast<object>().FirstOrDefault();
                }

                // Handle generic List types
                if (targetType.IsGenericType && jsonValue.ValueKind == JsonValueKind.String)
                {
                    var genericDef = targetType.GetGenericTypeDefinition();

                    // Check if it's a List<T>, IList<T>, ICollection<T>, or similar collection type
                    if (genericDef == typeof(List<>) || genericDef == typeof(IList<>) || genericDef == typeof(ICollection<>))
                    {
                        var stringValue = jsonValue.GetString();
                        var itemType = targetType.GetGenericArguments()[0];
                        // An IList<> or ICollection<> property is filled with a List<> of its item type.
                        var listType = targetType.IsInterface ? typeof(List<>).MakeGenericType(itemType) : targetType;

                        // Handle empty strings or JSON array strings
                        if (!string.IsNullOrEmpty(stringValue) && stringValue.Trim().StartsWith("[") && stringValue.Trim().EndsWith("]"))
                        {
                            // Parse the string's content as JSON
                            try
                            {
                                return JsonSerializer.Deserialize(stringValue, targetType, options);
                            }
                            catch (JsonException)
                            {
                                // If still failing, proceed to fallback handling
                            }
                        }

                        if (!string.IsNullOrEmpty(stringValue))
                        {

                            try
                            {
                                // Comma-separated text becomes items, e.g. "a, b,,c" gives
                                // ["a","b","c"]; blank entries are dropped.
                                var items = stringValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(s => s.Trim())
                                    .Where(s => !string.IsNullOrEmpty(s))
                                    .ToList();

                                if (items.Count == 0)
                                {
                                    return Activator.CreateInstance(listType); // Empty collection
                                }

                                if (itemType == typeof(string))
                                {
                                    var list = Activator.CreateInstance(listType) as System.Collections.IList;
                                    if (list != null)
                                    {
                                        foreach (var item in items)
                                        {
                                            list.Add(item);
                                        }
                                        return list;
                                    }
                                }
                                else
                                {
                                    var list = Activator.CreateInstance(listType) as System.Collections.IList;
                                    if (list != null)
                                    {
                                        foreach (var item in items)
                                        {
                                            try
                                            {
                                                // Uses the current culture for numbers, and items
                                                // that do not convert are dropped rather than
                                                // failing the whole list.
                                                var convertedItem = Convert.ChangeType(item, itemType);
                                                if (convertedItem != null)
                                                    list.Add(convertedItem);
                                            }
                                            catch
                                            {
                                                // Skip items that can't be converted
                                            }
                                        }
                                        return list;
                                    }
                                }
                            }
                            catch
                            {
                                // If all else fails, fall through to default handling
                            }
                        }
                    }
                }

                // Handle object or array data where a string is expected
                if ((jsonValue.ValueKind == JsonValueKind.Object ||
                     jsonValue.ValueKind == JsonValueKind.Array) &&
                    targetType == typeof(string))
                {
                    // We expected a string but got an object or array, return raw text
                    return jsonValue.GetRawText();
                }

                // Handle empty arrays/lists being sent as strings when expecting Dictionary<TKey,TValue>
                if (jsonValue.ValueKind == JsonValueKind.String &&
                    targetType.IsGenericType &&
                    targetType.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                {
                    // If the server returned a string but we expect a Dictionary,
                    // assume it should be an empty dictionary
                    return Activator.CreateInstance(targetType);
                }

                // Anything not handled above becomes null, and the caller then leaves the property
                // unset.
                return null;
            }

            return result;
        }

        private static object? InitializeCollectionIfNeeded(Type propertyType, JsonElement jsonValue, JsonSerializerOptions options)
        {
            // Non-collection types return null here, so the property stays at its default.
            if (!IsCollectionType(propertyType))
                return null;

            try
            {
                // Fails for IList<>, ICollection<> and IEnumerable<> targets, which the catch
                // turns into null; only concrete List<> and Dictionary<,> succeed.
                var instance = Activator.CreateInstance(propertyType);
                if (instance == null) return null;

                if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                {
                    var keyType = propertyType.GetGenericArguments()[0];
                    var valueType = propertyType.GetGenericArguments()[1];

                    // Only string-keyed dictionaries from a JSON object are built; other key types
                    // return null.
                    if (jsonValue.ValueKind == JsonValueKind.Object && keyType == typeof(string))
                    {
                        var dict = (System.Collections.IDictionary)instance;
                        foreach (var prop in jsonValue.EnumerateObject())
                        {
                            var key = prop.Name;
                            var deserializedPropertyValue = JsonSerializer.Deserialize(prop.Value.GetRawText(), valueType, options);
                            // Null values are skipped, so the result can have fewer entries than
                            // the JSON object.
                            if (deserializedPropertyValue != null)
                            {
                                dict.Add(key, deserializedPropertyValue);
                            }
                        }

                        return instance;
                    }
                }
                // Handle List<T>, IEnumerable<T> collections    
                else if (propertyType.IsGenericType)
                {
                    var genericDef = propertyType.GetGenericTypeDefinition();
                    if (genericDef == typeof(List<>) || genericDef == typeof(IList<>) || genericDef == typeof(ICollection<>))
                    {
                        if (jsonValue.ValueKind == JsonValueKind.Array)
                        {
                            var itemType = propertyType.GetGenericArguments()[0];
                            var list = (System.Collections.IList)instance;

                            foreach (var item in jsonValue.EnumerateArray())
                            {
                                var deserializedItem = JsonSerializer.Deserialize(item.GetRawText(), itemType, options);
                                // Null items are skipped, e.g. [1,null,2] gives a list of two.
                                if (deserializedItem != null)
                                {
                                    list.Add(deserializedItem);
                                }
                            }

                            return instance;
                        }
                    }
                }
                return null;
            }
            catch
            {
                // Return null if initialization fails
                return null;
            }
        }

        private static bool IsCollectionType(Type type)
        {
            if (!type.IsGenericType)
                return false;

            var genericDef = type.GetGenericTypeDefinition();
            return genericDef == typeof(List<>) ||
                   genericDef == typeof(Dictionary<,>) ||
                   genericDef == typeof(IList<>) ||
                   genericDef == typeof(ICollection<>) ||
                   genericDef == typeof(IEnumerable<>);
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // This copy is not used below; every call is given the caller's options.
            var serializeOptions = new JsonSerializerOptions(options);

            // Enforce that no property has both UniField and UniReference
            ValidatePropertyAttributes(properties);

            foreach (var property in properties)
            {
                var uniFieldAttr = property.GetCustomAttribute<UniFieldAttribute>();
                var uniReferenceAttr = property.GetCustomAttribute<UniReferenceAttribute>();
                var uniSystemFieldAttr = property.GetCustomAttribute<UniSystemFieldAttribute>();
                var uniConverterAttr = property.GetCustomAttribute<UniConverterAttribute>();

                // Write-only and system-field properties are never sent, so server-managed ids are
                // left to the backend.
                if (property.CanRead && uniSystemFieldAttr == null)
                {
                    var propertyValue = property.GetValue(value);

                    if (uniReferenceAttr != null)
                    {
                        // Always use the foreign key field name when writing
                        var foreignKeyFieldName = uniReferenceAttr.GetForeignKeyFieldName();
                        object? valueToWrite = null;

                        if (propertyValue != null)
                        {
                            var propType = property.PropertyType;
                            var underlying = Nullable.GetUnderlyingType(propType) ?? propType;

                            // A scalar property holds the foreign key itself - write it as is
                            if (underlying != null && (underlying.IsPrimitive || underlying == typeof(string) || underlying == typeof(Guid)))
                            {
                                valueToWrite = propertyValue;
                            }
                            // Otherwise extract the key from the referenced entity via ReferenceKey
                            else if (underlying != null)
                            {
                                // For the key "fenritor_id" the property tagged as system field
                                // "id" wins; otherwise a public property named like ReferenceKey
                                // is matched without regard to case.
                                var idProp = underlying.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                    .FirstOrDefault(p => uniReferenceAttr.ReferenceKey == "fenritor_id" && p.GetCustomAttribute<UniSystemFieldAttribute>()?.Name == "id")
                                    ?? underlying.GetProperty(uniReferenceAttr.ReferenceKey, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                                if (idProp != null && idProp.CanRead)
                                {
                                    valueToWrite = idProp.GetValue(propertyValue);
                                }
                            }
                        }

                        // A null reference or a key that cannot be found writes no field at all
                        // rather than a JSON null.
                        if (valueToWrite != null)
                        {
                            writer.WritePropertyName(foreignKeyFieldName);
                            JsonSerializer.Serialize(writer, valueToWrite, options);
                        }
                    }
                    else if (uniConverterAttr != null)
                    {
                        // For converter properties, use the explicit name from UniField attribute
                        var propertyName = uniFieldAttr?.Name ?? property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? property.Name;

                        // Null values are only written when the ignore condition is Never
                        var shouldIgnore = options.DefaultIgnoreCondition != JsonIgnoreCondition.Never;

                        if (propertyValue != null || !shouldIgnore)
                        {
                            writer.WritePropertyName(propertyName);

                            if (propertyValue == null)
                            {
                                writer.WriteNullValue();
                            }
                            else
                            {
                                // Check for List<string> specifically
                                if (property.PropertyType == typeof(List<string>))
                                {
                                    // A List<string> is written item by item, so no converter in
                                    // options runs on it.
                                    WriteStringList(writer, (List<string>)propertyValue);
                                }
                                else
                                {
                                    JsonSerializer.Serialize(writer, propertyValue, options);
                                }
                            }
                        }
                    }
                    else
                    {
                        var jsonPropertyName = uniFieldAttr?.Name ?? property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? property.Name;

                        // Skip timestamps as these are managed automatically by the backend
                        if (jsonPropertyName?.Equals("created_at", StringComparison.OrdinalIgnoreCase) == true ||
                            jsonPropertyName?.Equals("updated_at", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            continue;
                        }

                        // Null reference values and null Nullable<T> values are left out under
                        // WhenWritingNull; under other conditions they are written as JSON null.
                        if (propertyValue == null && !property.PropertyType.IsValueType && options.DefaultIgnoreCondition == JsonIgnoreCondition.WhenWritingNull)
                            continue;
                        if (propertyValue == null && property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) != null && options.DefaultIgnoreCondition == JsonIgnoreCondition.WhenWritingNull)
                            continue;

                        if (jsonPropertyName != null)
                        {
                            writer.WritePropertyName(jsonPropertyName);
                            JsonSerializer.Serialize(writer, propertyValue, options);
                        }
                    }
                }
            }

            writer.WriteEndObject();
        }

        private static void WriteStringList(Utf8JsonWriter writer, List<string>? value)
        {
            writer.WriteStartArray();

            if (value != null)
            {
                foreach (var item in value)
                {
                    writer.WriteStringValue(item);
                }
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Runs on every Read and Write, so a model carrying both attributes fails at its first
        /// use, not at startup.
        /// </summary>
        private static void ValidatePropertyAttributes(PropertyInfo[] properties)
        {
            foreach (var property in properties)
            {
                var uniFieldAttr = property.GetCustomAttribute<UniFieldAttribute>();
                var uniReferenceAttr = property.GetCustomAttribute<UniReferenceAttribute>();

                if (uniFieldAttr != null && uniReferenceAttr != null)
                {
                    throw new InvalidOperationException(
                        $"Property '{property.Name}' in type '{property.DeclaringType?.Name}' cannot have both " +
                        $"[UniField] and [UniReference] attributes. Use only one.");
                }
            }
        }
    }
}
