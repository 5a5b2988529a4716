/*
 * Serializes classes that carry Uni* property attributes with System.Text.Json, mapping each
 * public property to a JSON name chosen from its attributes. The factory accepts a class when any
 * public instance property has one of four attributes. It then builds a generic converter for that
 * type, which describes every non-system property once in its constructor. Read and Write walk
 * that cached member list. References collapse to, or are taken from, a foreign-key ID; properties
 * marked as encrypted go through the field encryption service; everything else uses the
 * serializer, with several lenient fallbacks on read.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using fenritor.Client.Encryption;

namespace fenritor.Client.Attributes;

/// <summary>
/// Routes qualifying classes to a per-type UniFieldJsonConverter&lt;T&gt;. The optional encryption
/// service given here is handed unchanged to every converter it creates.
/// </summary>
public class UniFieldJsonConverterFactory : JsonConverterFactory
{
    /// <summary>
    /// Stays null when the parameterless constructor is used. In that case any IsEncrypted property
    /// throws InvalidOperationException as soon as a non-null value of it is read or written.
    /// </summary>
    private readonly FieldEncryptionService? _encryptionService;

    public UniFieldJsonConverterFactory() { }

    public UniFieldJsonConverterFactory(FieldEncryptionService encryptionService)
    {
        _encryptionService = encryptionService;
    }

    /// <summary>
    /// Returns false for object, for value types (including Nullable&lt;&gt;) and for interfaces,
    /// because IsClass is false for all of these. Otherwise a single attributed public instance
    /// property is enough, and the scan stops at the first one found.
    /// </summary>
    public override bool CanConvert(Type typeToConvert)
    {
        if (typeToConvert == typeof(object) || !typeToConvert.IsClass)
            return false;

        var properties = typeToConvert.GetProperties(BindingFlags.Public | BindingFlags.Instance);

        foreach (var prop in properties)
        {
            if (prop.GetCustomAttribute<UniFieldAttribute>() != null) return true;
            if (prop.GetCustomAttribute<UniReferenceAttribute>() != null) return true;
            if (prop.GetCustomAttribute<UniSystemFieldAttribute>() != null) return true;
            if (prop.GetCustomAttribute<UniConverterAttribute>() != null) return true;
        }

        return false;
    }

    public override JsonConverter CreateConverter(
        [System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties)] Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Builds the closed generic converter by reflection, passing the service as its one
        // constructor argument. Describe runs inside that constructor, so a property carrying both
        // [UniField] and [UniReference] fails here, when the converter is first created for the
        // type.
        return (JsonConverter)Activator.CreateInstance(
            typeof(UniFieldJsonConverter<>).MakeGenericType(typeToConvert),
            _encryptionService)!;
    }

    /// <summary>
    /// Caches per-property metadata once, so Read and Write do not repeat attribute lookups for
    /// each value.
    /// </summary>
    private class UniFieldJsonConverter<T> : JsonConverter<T>
    {
        private readonly FieldEncryptionService? _encryptionService;
        /// <summary>
        /// Holds one Member per public instance property that is not a system field, in reflection
        /// order; Read and Write both iterate it in that order.
        /// </summary>
        private readonly Member[] _members;

        public UniFieldJsonConverter(FieldEncryptionService? encryptionService)
        {
            _encryptionService = encryptionService;
            // Keys the service's encrypted-property list by property name. ToDictionary throws
            // ArgumentException if two entries share a name. Without a service, the dictionary is
            // empty and every Member gets a null Encryption.
            var encrypted = encryptionService?.GetEncryptedProperties(typeof(T)).ToDictionary(e => e.PropertyName)
                ?? new Dictionary<string, PropertyEncryptionInfo>();

            _members = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                // Properties marked as system fields are neither read nor written by this converter.
                .Where(p => p.GetCustomAttribute<UniSystemFieldAttribute>() == null)
                .Select(p => Describe(p, encrypted.GetValueOrDefault(p.Name)))
                .ToArray();
        }

        /// <summary>
        /// Throws when both [UniField] and [UniReference] are present. Otherwise it resolves the
        /// JSON name, classifies the type and looks up the referenced ID property, packing all of
        /// it into a Member.
        /// </summary>
        private static Member Describe(PropertyInfo prop, PropertyEncryptionInfo? encryption)
        {
            var uniField = prop.GetCustomAttribute<UniFieldAttribute>();
            var uniRef = prop.GetCustomAttribute<UniReferenceAttribute>();

            if (uniField != null && uniRef != null)
            {
                throw new InvalidOperationException(
                    $"Property '{prop.Name}' in type '{prop.DeclaringType?.Name}' cannot have both " +
                    $"[UniField] and [UniReference] attributes. Use only one.");
            }

            // Unwraps Nullable<> first, so int? counts as an ID type like int. Decimal is not
            // primitive, so a decimal reference property is treated as a complex object.
            var propertyType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            var isIdType = propertyType.IsPrimitive || propertyType == typeof(string) || propertyType == typeof(Guid);

            PropertyInfo? referencedId = null;
            if (uniRef != null && !isIdType)
            {
                // For the key "fenritor_id" the target's system field named "id" wins; otherwise
                // the property is found by the reference key, ignoring case. If neither exists,
                // ReferencedId stays null and the reference is never written.
                referencedId = propertyType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(p =>
                        uniRef.ReferenceKey == "fenritor_id"
                        && p.GetCustomAttribute<UniSystemFieldAttribute>()?.Name == "id")
                    ?? propertyType.GetProperty(uniRef.ReferenceKey,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            }

            // Precedence is: reference foreign-key name, then the [UniField] name, then
            // [JsonPropertyName], then the CLR name. The options' naming policy is never applied,
            // so an unattributed property Title is always read and written as "Title".
            var jsonName = uniRef?.GetForeignKeyFieldName()
                ?? uniField?.Name
                ?? prop.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name
                ?? prop.Name;

            // HasConverter records only that [UniConverter] is present; none of that attribute's
            // members are read.
            return new Member(prop, jsonName, uniField, uniRef,
                prop.GetCustomAttribute<UniConverterAttribute>() != null,
                isIdType, referencedId, encryption);
        }

        /// <summary>
        /// Returns null for properties not marked IsEncrypted, which lets callers use null to mean
        /// "write or read normally". It also throws when a service exists but listed no encryption
        /// info for this property.
        /// </summary>
        private PropertyEncryptionInfo? GetEncryptionInfo(Member member)
        {
            if (member.Field?.IsEncrypted != true)
                return null;

            if (_encryptionService != null && member.Encryption != null)
                return member.Encryption;

            // Fail closed: an [UniField(IsEncrypted = true)] property must never be silently
            // serialized as plaintext just because no master key is configured.
            throw new InvalidOperationException(
                $"Property '{member.Property.Name}' in type '{typeof(T).Name}' is marked IsEncrypted, but no field " +
                $"encryption key is configured. Set FenritorClientOptions.FieldEncryptionMasterKeyBase64, or pass a " +
                $"FieldEncryptionService to UniFieldJsonConverterFactory.");
        }

        /// <summary>
        /// Parses the whole value into a JsonDocument, creates T with its public parameterless
        /// constructor and then fills members one at a time. JSON properties with no matching
        /// member are ignored. Members absent from the JSON keep whatever value the constructor
        /// gave them. A root that is not a JSON object makes TryGetProperty throw
        /// InvalidOperationException.
        /// </summary>
        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            var result = Activator.CreateInstance<T>()!;

            foreach (var member in _members)
            {
                // The lookup is ordinal and case-sensitive, so PropertyNameCaseInsensitive in the
                // options has no effect here.
                if (!root.TryGetProperty(member.JsonName, out var jsonValue))
                    continue;

                var prop = member.Property;
                var uniRef = member.Reference;

                if (uniRef != null)
                {
                    try
                    {
                        if (!member.IsIdType)
                        {
                            // Populate nothing / null.
                            // The database returns only the foreign-key ID string (e.g. "ownerId": "uuid"),
                            // not a full nested object. This prevents crashes when deserializing an ID string into a complex class.
                            if (prop.CanWrite)
                                prop.SetValue(result, null);
                            // Leaves the try block at once, so a complex reference never reaches
                            // the ID handling below.
                            continue;
                        }

                        // ID-shaped reference given as a nested object: take the ID from its reference key.
                        if (jsonValue.ValueKind == JsonValueKind.Object)
                        {
                            // Example: with ReferenceKey "id" and the JSON value {"id":"a1"}, "a1"
                            // is deserialized to the property type. Nested objects, arrays, null
                            // or a missing key leave the property unchanged.
                            if (jsonValue.TryGetProperty(uniRef.ReferenceKey, out var nestedId)
                                && nestedId.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null)
                                && prop.CanWrite)
                            {
                                var deserialized = JsonSerializer.Deserialize(nestedId, prop.PropertyType, options);
                                if (deserialized != null)
                                    prop.SetValue(result, deserialized);
                            }
                        }
                        else if (jsonValue.ValueKind != JsonValueKind.Array)
                        {
                            // Strings, numbers and booleans are deserialized directly, and arrays
                            // are ignored. A JSON null yields null for reference or nullable types
                            // and so leaves the property unchanged; for a non-nullable value type
                            // it throws and is reported by the catch below.
                            var deserializedScalar = JsonSerializer.Deserialize(jsonValue, prop.PropertyType, options);
                            if (deserializedScalar != null && prop.CanWrite)
                                prop.SetValue(result, deserializedScalar);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Wraps every failure from this block, keeping the property and collection
                        // names together with the original exception.
                        throw new JsonException(
                            $"Failed to deserialize reference property '{prop.Name}' for collection '{uniRef.CollectionName}'. " +
                            $"Inner error: {ex.Message}", ex);
                    }

                    // References never fall through to the encryption or generic paths.
                    continue;
                }

                // The namespace API serves [UniField(IsEncrypted = true)] properties as ciphertext.
                // Ciphertext must be decrypted here; the generic fallback below would attempt a plain
                // deserialize of the base64 string.
                if (prop.GetCustomAttribute<UniFieldAttribute>()?.IsEncrypted == true
                    && jsonValue.ValueKind != JsonValueKind.Null)
                {
                    // Called before the kind check, so a missing key is reported ahead of a
                    // malformed value. This InvalidOperationException is raised outside the try
                    // below and is therefore not wrapped in JsonException. A JSON null skips this
                    // block and is handled by the generic path, which leaves the property at its
                    // default.
                    var encryption = GetEncryptionInfo(member);
                    if (jsonValue.ValueKind != JsonValueKind.String)
                    {
                        throw new JsonException(
                            $"Encrypted property '{member.JsonName}' holds a JSON {jsonValue.ValueKind} instead of a ciphertext string.");
                    }

                    try
                    {
                        var rawCipher = jsonValue.GetString();
                        // Normalize "" to string.Empty for string properties so a stored empty
                        // value round-trips into a non-null empty string.
                        var decrypted = (rawCipher == string.Empty && prop.PropertyType == typeof(string))
                            ? string.Empty
                            : _encryptionService!.DecryptField(rawCipher, encryption!);
                        // A null decryption result leaves the property at its constructed value
                        // instead of overwriting it.
                        if (decrypted != null && prop.CanWrite)
                            prop.SetValue(result, decrypted);
                    }
                    catch (Exception ex)
                    {
                        // Any failure while decrypting or assigning, such as a wrong value type
                        // for the property, surfaces as a JsonException that names the JSON
                        // property.
                        throw new JsonException(
                            $"Failed to decrypt property '{member.JsonName}' of type {prop.PropertyType.Name}. " +
                            $"Inner error: {ex.Message}", ex);
                    }

                    continue;
                }

                try
                {
                    // Deserialize matching C# type into property
                    var deserialized = DeserializeWithTypeConversion(jsonValue, prop.PropertyType, options);
                    // Reached only when the conversion produced nothing for a JSON value that was
                    // not null.
                    if (deserialized == null && jsonValue.ValueKind != JsonValueKind.Null && prop.CanWrite)
                    {
                        // Last resort: materialize an empty collection if the JSON had an array/object we couldn't map.
                        deserialized = InitializeCollectionIfNeeded(prop.PropertyType, jsonValue, options);
                    }
                    if (deserialized != null && prop.CanWrite)
                        prop.SetValue(result, deserialized);
                }
                catch (Exception ex)
                {
                    throw new JsonException(
                        $"Failed to deserialize property '{member.JsonName}' of type {prop.PropertyType.Name} " +
                        $"from JSON value kind '{jsonValue.ValueKind}'. Inner error: {ex.Message}", ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Tries the serializer first and falls back only on JsonException. Other exceptions, such
        /// as NotSupportedException, propagate to Read and are wrapped there. Returns null when no
        /// rule applies, and Read then tries InitializeCollectionIfNeeded.
        /// </summary>
        private static object? DeserializeWithTypeConversion(JsonElement jsonValue, Type targetType, JsonSerializerOptions options)
        {
            if (jsonValue.ValueKind == JsonValueKind.Null) return null;

            // Standard deserialization works for primitives, nested objects, enums and primitive collections naturally.
            // A special case: `"fontStyle": {}` — an empty JSON object for non-object & non-dictionary C# targets.
            // We'll handle standard C# structural casts, enums, and primitive lists explicitly.
            try
            {
                return JsonSerializer.Deserialize(jsonValue, targetType, options);
            }
            catch (JsonException)
            {
                // Fall back to custom manual interpretation
            }

            // Keeps structured JSON as text. For example, {"a":1} aimed at a string property
            // becomes the string {"a":1}.
            if (targetType == typeof(string) &&
                    (jsonValue.ValueKind == JsonValueKind.Object || jsonValue.ValueKind == JsonValueKind.Array))
            {
                return jsonValue.GetRawText();
            }

            // Matches only the exact type Dictionary<string, string>. Other kinds of JSON value
            // fall through to the later checks and end up as null.
            if (targetType == typeof(Dictionary<string, string>))
            {
                // The string is treated as serialized JSON. For example, "{\"k\":\"v\"}" gives k
                // mapped to v, while an empty or unparseable string gives an empty dictionary.
                if (jsonValue.ValueKind == JsonValueKind.String)
                {
                    var s = jsonValue.GetString();
                    if (string.IsNullOrEmpty(s)) return new Dictionary<string, string>();
                    try { return JsonSerializer.Deserialize<Dictionary<string, string>>(s, options); } 
                    catch { return new Dictionary<string, string>(); }
                }
                else if (jsonValue.ValueKind == JsonValueKind.Object)
                {
                    // The plain read above already failed on a value that is not a string, so
                    // such values are kept as their JSON text, e.g. {"n":5} gives n to "5".
                    return jsonValue.EnumerateObject().ToDictionary(
                        p => p.Name, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText());
                }
            }

            // Clean up enumerations (handling JSON string mapped to an enum)
            if (targetType.IsEnum && jsonValue.ValueKind == JsonValueKind.String)
            {
                // Enum.TryParse, ignoring case, also accepts numeric strings such as "2" and
                // comma-separated names.
                var enumStr = jsonValue.GetString();
                if (Enum.TryParse(targetType, enumStr, true, out var parsed))
                    return parsed;

                // Next, each enum member's [JsonPropertyName] is compared with the string,
                // ignoring case.
                foreach (var val in Enum.GetValues(targetType))
                {
                    var member = targetType.GetMember(val.ToString()!);
                    if (member.Length > 0)
                    {
                        var attr = member[0].GetCustomAttributes(typeof(JsonPropertyNameAttribute), false)
                            .FirstOrDefault() as JsonPropertyNameAttribute;
                        if (attr != null && attr.Name.Equals(enumStr, StringComparison.OrdinalIgnoreCase))
                            return val;
                    }
                }

                // An unknown string falls back to the first value that Enum.GetValues returns,
                // ordered by value. An enum with no members yields null here.
                return Enum.GetValues(targetType).Cast<object>().FirstOrDefault();
            }

            // List deserialization fallback ("array string split by commas")
            if (targetType.IsGenericType && jsonValue.ValueKind == JsonValueKind.String)
            {
                var genericDef = targetType.GetGenericTypeDefinition();
                // Reached only with a string value, after the serializer has already rejected it
                // for this list type.
                if (genericDef == typeof(List<>) || genericDef == typeof(IList<>) || genericDef == typeof(ICollection<>))
                {
                    var strVal = jsonValue.GetString();
                    var innerType = targetType.GetGenericArguments()[0];
                    // An IList<> or ICollection<> property is filled with a List<> of its item type.
                    var listType = targetType.IsInterface ? typeof(List<>).MakeGenericType(innerType) : targetType;

                    if (!string.IsNullOrEmpty(strVal) && 
                        strVal.Trim().StartsWith("[") && 
                        strVal.Trim().EndsWith("]"))
                    {
                        try
                        {
                            // Handles a list that was stored as a JSON string, such as "[1,2]". If
                            // that inner parse fails, the text is split on commas below.
                            return JsonSerializer.Deserialize(strVal, targetType, options);
                        }
                        catch (JsonException) { }
                    }

                    if (!string.IsNullOrEmpty(strVal))
                    {
                        try
                        {
                            // Example for List<int>: "1, 2,,x" splits into "1", "2" and "x". Empty
                            // pieces are removed and the rest trimmed.
                            var parts = strVal
                                .Split([','], StringSplitOptions.RemoveEmptyEntries)
                                .Select(s => s.Trim())
                                .Where(s => !string.IsNullOrEmpty(s))
                                .ToList();

                            // A string made only of commas and spaces yields an empty list of the
                            // target type.
                            if (parts.Count == 0) return Activator.CreateInstance(listType);

                            if (innerType == typeof(string))
                            {
                                if (Activator.CreateInstance(listType) is System.Collections.IList strList)
                                {
                                    foreach (var item in parts) strList.Add(item);
                                    return strList;
                                }
                            }
                            else
                            {
                                if (Activator.CreateInstance(listType) is System.Collections.IList genericList)
                                {
                                    foreach (var item in parts)
                                    {
                                        try
                                        {
                                            // Convert.ChangeType uses the current culture. Items
                                            // it cannot convert, such as "x" for int, are dropped
                                            // silently, so "1, 2,,x" becomes [1, 2].
                                            var converted = Convert.ChangeType(item, innerType);
                                            if (converted != null) genericList.Add(converted);
                                        }
                                        catch { }
                                    }
                                    return genericList;
                                }
                            }
                        }
                        catch { }
                    }
                }
            }

            // Special fallback: an empty JSON object or array parsed into a raw string
            if ((jsonValue.ValueKind == JsonValueKind.Object || jsonValue.ValueKind == JsonValueKind.Array)
                && targetType == typeof(string))
            {
                return jsonValue.GetRawText();
            }

            // Special fallback: Dictionary deserialized as empty string, e.g. "fontStyle": ""
            if (jsonValue.ValueKind == JsonValueKind.String && targetType.IsGenericType
                && targetType.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                return Activator.CreateInstance(targetType);
            }

            return null;
        }

        /// <summary>
        /// Last-chance mapping for collection properties after the serializer and the fallbacks
        /// have all returned null. Every failure, including a duplicate JSON key hitting dict.Add,
        /// is caught and turned into null, so the property keeps its default.
        /// </summary>
        private static object? InitializeCollectionIfNeeded(Type propertyType, JsonElement jsonValue, JsonSerializerOptions options)
        {
            // Non-collection types return null at once, and Read then leaves the property
            // unchanged.
            if (!IsCollectionType(propertyType)) return null;
            try
            {
                var instance = Activator.CreateInstance(propertyType);
                if (instance == null) return null;

                if (propertyType.IsGenericType && 
                    propertyType.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                {
                    var keyType = propertyType.GetGenericArguments()[0];
                    var valueType = propertyType.GetGenericArguments()[1];
                    // Only string-keyed dictionaries read from a JSON object are filled. Entries
                    // that deserialize to null are skipped; for example, {"a":1,"b":null} into
                    // Dictionary<string, int?> keeps only a.
                    if (jsonValue.ValueKind == JsonValueKind.Object && keyType == typeof(string))
                    {
                        var dict = (System.Collections.IDictionary)instance;
                        foreach (var subKvp in jsonValue.EnumerateObject())
                        {
                            var key = subKvp.Name;
                            var subValue = JsonSerializer.Deserialize(subKvp.Value, valueType, options);
                            if (subValue != null) dict.Add(key, subValue);
                        }
                        return instance;
                    }
                }
                else if (propertyType.IsGenericType)
                {
                    var gDef = propertyType.GetGenericTypeDefinition();
                    if ((gDef == typeof(List<>) || gDef == typeof(IList<>) || gDef == typeof(ICollection<>))
                        && jsonValue.ValueKind == JsonValueKind.Array)
                    {
                        var listType = propertyType.GetGenericArguments()[0];
                        var list = (System.Collections.IList)instance;
                        // Elements that deserialize to null are dropped, so [1,null,2] into
                        // List<int?> gives [1, 2]. A single element that fails discards the whole
                        // list through the catch.
                        foreach (var el in jsonValue.EnumerateArray())
                        {
                            var deserializedEl = JsonSerializer.Deserialize(el, listType, options);
                            if (deserializedEl != null) list.Add(deserializedEl);
                        }
                        return instance;
                    }
                }
            }
            catch { return null; }
            return null;
        }

        /// <summary>
        /// Checks generic type definitions only, so arrays, HashSet&lt;&gt; and other collections
        /// are not treated as collections here.
        /// </summary>
        private static bool IsCollectionType(Type type)
        {
            if (!type.IsGenericType) return false;
            var gDef = type.GetGenericTypeDefinition();
            return gDef == typeof(List<>) || gDef == typeof(Dictionary<,>)
                || gDef == typeof(IList<>) || gDef == typeof(ICollection<>) || gDef == typeof(IEnumerable<>);
        }

        /// <summary>
        /// Writes one JSON object holding the cached members in order, under their resolved JSON
        /// names. Properties without a getter are skipped.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            foreach (var member in _members)
            {
                var prop = member.Property;
                if (!prop.CanRead) continue;

                var uniRef = member.Reference;
                var propValue = prop.GetValue(value);

                if (uniRef != null)
                {
                    // Complex references are written as the ID read through ReferencedId, and
                    // ID-type references as the value itself.
                    object? idValue = null;
                    if (propValue != null)
                    {
                        if (!member.IsIdType)
                        {
                            // Extract target ID from a complex nested object reference
                            var idProp = member.ReferencedId;
                            if (idProp != null && idProp.CanRead)
                                idValue = idProp.GetValue(propValue);
                        }
                        else
                        {
                            idValue = propValue;
                        }
                    }

                    // A complex reference that is null, or whose ID is null or cannot be resolved,
                    // is omitted entirely. An explicit null is written only for an ID-type
                    // property holding null, and only when the options ignore neither nulls nor
                    // defaults. For example, a Guid? owner ID set to null writes its JSON name
                    // with null under default options.
                    if (idValue != null)
                    {
                        writer.WritePropertyName(member.JsonName);
                        JsonSerializer.Serialize(writer, idValue, options);
                    }
                    else
                    {
                        // Preserve null ID to clear reference, or honor global ignore settings
                        var shouldWriteNull = member.IsIdType && propValue == null;
                        if (shouldWriteNull && options.DefaultIgnoreCondition is not
                                (JsonIgnoreCondition.WhenWritingDefault or JsonIgnoreCondition.WhenWritingNull))
                        {
                            writer.WritePropertyName(member.JsonName);
                            writer.WriteNullValue();
                        }
                    }

                    continue;
                }

                // Encrypted field?
                if (propValue != null)
                {
                    // Throws here, when there is no service or no encryption info, only for
                    // non-null values. Null values of encrypted properties fall through and are
                    // handled like plain properties.
                    var encryptionInfo = GetEncryptionInfo(member);
                    if (encryptionInfo != null)
                    {
                        writer.WritePropertyName(member.JsonName);
                        writer.WriteStringValue(_encryptionService!.EncryptField(propValue, encryptionInfo));
                        continue;
                    }
                }

                // Converter-marked properties: a List<string> is written as a plain JSON string array
                if (member.HasConverter)
                {
                    // Null is written only under JsonIgnoreCondition.Never, so WhenWritingDefault
                    // and WhenWritingNull both omit null values of converter-marked properties.
                    if (propValue != null || options.DefaultIgnoreCondition == JsonIgnoreCondition.Never)
                    {
                        writer.WritePropertyName(member.JsonName);
                        if (propValue == null)
                        {
                            writer.WriteNullValue();
                        }
                        else if (propValue is List<string> strList)
                        {
                            // Writing List<string> directly bypasses any converter registered in
                            // the options for that type.
                            WriteStringList(writer, strList);
                        }
                        else
                        {
                            JsonSerializer.Serialize(writer, propValue, options);
                        }
                    }
                    continue;
                }

                // Only WhenWritingNull skips nulls here. Under WhenWritingDefault, nulls and
                // default values such as 0 are still written.
                if (propValue == null && options.DefaultIgnoreCondition == JsonIgnoreCondition.WhenWritingNull)
                    continue;

                writer.WritePropertyName(member.JsonName);
                // Nested values go back through the options, so attributed nested classes reach
                // this factory again if it is registered there.
                JsonSerializer.Serialize(writer, propValue, options);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes each string as an array element. A null list produces [] and a null element
        /// produces JSON null.
        /// </summary>
        private static void WriteStringList(Utf8JsonWriter writer, List<string>? value)
        {
            writer.WriteStartArray();
            if (value != null)
                foreach (var item in value) writer.WriteStringValue(item);
            writer.WriteEndArray();
        }

        /// <summary>
        /// Per-property metadata built once by Describe. ReferencedId is set only for complex
        /// references, and Encryption only when a service listed the property.
        /// </summary>
        private sealed record Member(
            PropertyInfo Property,
            string JsonName,
            UniFieldAttribute? Field,
            UniReferenceAttribute? Reference,
            bool HasConverter,
            bool IsIdType,
            PropertyInfo? ReferencedId,
            PropertyEncryptionInfo? Encryption);
    }
}
