/*
 * Checks a live object graph against the rules declared on its model type and collects the
 * findings in a SchemaValidationResult instead of throwing. ValidateAsync creates the result and
 * records the type. When a SchemaMigrationService is given, it also records that type's current
 * schema version. It then hands off to ValidateObjectAsync, which reads each public property and
 * applies whichever required, type, string-length and range checks the constructor flags allow.
 * From there it recurses into nested objects, and through ValidateCollectionAsync into list items
 * and dictionary values. One visited set, compared by reference, is passed through every recursive
 * call of a run. ValidateSchemaDefinition and CanMigrate inspect types only and never read
 * instance data.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using fenritor.Client.Attributes;
using fenritor.Client.Migrations;

namespace fenritor.Client.Validation;

/// <summary>
/// Validates data structure against the model type definition
/// </summary>
public class SchemaValidator
{
    /// <summary>
    /// Optional; when null, SchemaVersion keeps its default of 1 and CanMigrate falls back to the
    /// type assignability test.
    /// </summary>
    private readonly SchemaMigrationService? _migrationService;
    /// <summary>
    /// Gates only the TYPE_MISMATCH check.
    /// </summary>
    private readonly bool _enableTypeChecking;
    /// <summary>
    /// Gates both REQUIRED_FIELD_MISSING checks; while it is on, an empty string counts as missing
    /// just as null does.
    /// </summary>
    private readonly bool _enableNullChecking;
    /// <summary>
    /// Gates both the StringLength and the Range checks; none of the three flags affects the
    /// IValidatableObject pass at the end of ValidateObjectAsync.
    /// </summary>
    private readonly bool _enableRangeChecking;

    /// <summary>
    /// Creates a new schema validator with all checks enabled and no migration service
    /// </summary>
    public SchemaValidator()
        : this(null, true, true, true)
    {
    }

    /// <summary>
    /// Creates a new schema validator
    /// </summary>
    /// <param name="migrationService">Optional migration service to check for version compatibility</param>
    /// <param name="enableTypeChecking">Whether to enable type checking</param>
    /// <param name="enableNullChecking">Whether to enable null checking for required fields</param>
    /// <param name="enableRangeChecking">Whether to enable range checking for validated fields</param>
    public SchemaValidator(
        SchemaMigrationService? migrationService = null,
        bool enableTypeChecking = true,
        bool enableNullChecking = true,
        bool enableRangeChecking = true)
    {
        _migrationService = migrationService;
        _enableTypeChecking = enableTypeChecking;
        _enableNullChecking = enableNullChecking;
        _enableRangeChecking = enableRangeChecking;
    }

    /// <summary>
    /// Validates data against the schema of the specified type
    /// </summary>
    /// <param name="data">Data to validate</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Validation result</returns>
    public async Task<SchemaValidationResult> ValidateAsync(
        object data, 
        CancellationToken cancellationToken = default)
    {
        var result = new SchemaValidationResult();

        // A null argument yields a result with one error filed under the name "data" rather than
        // an exception, so IsValid is false.
        if (data == null)
        {
            result.AddError("data", "Data cannot be null", "VALIDATION_ERROR");
            return result;
        }

        // Here the runtime type, not a declared one, decides which properties are checked.
        var dataType = data.GetType();
        result.ValidatedType = dataType;

        // Get current schema version if migration service is available
        if (_migrationService != null)
        {
            result.SchemaVersion = _migrationService.GetCurrentSchemaVersion(dataType);
        }

        // An empty path makes top-level errors use bare property names such as "Name", while
        // nested ones become dotted paths such as "Address.City".
        await ValidateObjectAsync(data, dataType, result, "", cancellationToken);

        return result;
    }

    /// <summary>
    /// Validates data against the schema of the specified type
    /// </summary>
    /// <typeparam name="T">Type of data being validated</typeparam>
    /// <param name="data">Data to validate</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Validation result</returns>
    public async Task<SchemaValidationResult> ValidateAsync<T>(
        T data, 
        CancellationToken cancellationToken = default) where T : class
    {
        var result = new SchemaValidationResult();

        if (data == null)
        {
            // The error is filed under the type name, for example "Customer", instead of "data".
            result.AddError(typeof(T).Name, "Data cannot be null", "VALIDATION_ERROR");
            return result;
        }

        // Unlike the object overload, the static type T drives property discovery, so properties
        // declared only on a derived runtime type are not read.
        result.ValidatedType = typeof(T);

        // Get current schema version if migration service is available
        if (_migrationService != null)
        {
            result.SchemaVersion = _migrationService.GetCurrentSchemaVersion(typeof(T));
        }

        await ValidateObjectAsync(data, typeof(T), result, "", cancellationToken);

        return result;
    }

    private async Task ValidateObjectAsync(object data, Type dataType, SchemaValidationResult result, string propertyPath, CancellationToken cancellationToken, HashSet<object>? visited = null)
    {
        // Each object is walked once per run, so a back-reference such as a child's parent ends
        // the walk instead of recursing forever.
        visited ??= new HashSet<object>(ReferenceEqualityComparer.Instance);
        // Add returns false for an object already walked, including one reached again as a list
        // item or dictionary value. Each instance is therefore validated at most once per run and
        // reported under the first path that reached it.
        if (!visited.Add(data))
            return;

        var properties = dataType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

        foreach (var property in properties)
        {
            // Cancellation ends the walk quietly: no exception is thrown and the result holds only
            // the errors found so far.
            if (cancellationToken.IsCancellationRequested)
                return;

            var propertyName = string.IsNullOrEmpty(propertyPath) ? property.Name : $"{propertyPath}.{property.Name}";

            // Skip properties with indexers or that can't be read
            if (property.GetIndexParameters().Length != 0 || !property.CanRead)
                continue;

            var uniFieldAttribute = property.GetCustomAttribute<UniFieldAttribute>(inherit: false);
            var jsonIgnoreAttribute = property.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>(inherit: false);
            var requiredAttribute = property.GetCustomAttribute<RequiredAttribute>(inherit: false);
            var stringLengthAttribute = property.GetCustomAttribute<StringLengthAttribute>(inherit: false);
            var rangeAttribute = property.GetCustomAttribute<RangeAttribute>(inherit: false);

            // Only JsonIgnoreCondition.Always skips a property; WhenWritingNull and the other
            // conditions still get every check.
            if (jsonIgnoreAttribute?.Condition == System.Text.Json.Serialization.JsonIgnoreCondition.Always)
                continue;

            try
            {
                // A getter that throws surfaces from reflection as TargetInvocationException,
                // which the catch below turns into an error before the loop moves on to the next
                // property.
                var propertyValue = property.GetValue(data);

                // Null check for required fields
                if (_enableNullChecking && (requiredAttribute != null || uniFieldAttribute?.IsRequired == true))
                {
                    // An empty string counts as missing, as does null; a null nullable value type
                    // is left to the check below.
                    if (propertyValue == null && Nullable.GetUnderlyingType(property.PropertyType) == null || 
                        (propertyValue is string str && string.IsNullOrEmpty(str)))
                    {
                        // Example: a required Name of null or "" lands here, but "  " passes
                        // because only IsNullOrEmpty is tested.
                        result.AddError(propertyName, $"Required field cannot be null or empty", "REQUIRED_FIELD_MISSING");
                    }
                }

                // Null check for required nullable value-type fields
                if (_enableNullChecking && propertyValue == null && property.PropertyType.IsValueType && 
                    Nullable.GetUnderlyingType(property.PropertyType) != null && (requiredAttribute != null || uniFieldAttribute?.IsRequired == true))
                {
                    // Example: a required int? holding null is caught only by this branch, because
                    // the first check excludes nullable value types.
                    result.AddError(propertyName, $"Required value type field cannot be null", "REQUIRED_FIELD_MISSING");
                }

                // Type checking
                if (_enableTypeChecking && propertyValue != null &&
                    property.PropertyType != propertyValue.GetType() &&
                    !property.PropertyType.IsAssignableFrom(propertyValue.GetType()))
                {
                    result.AddError(propertyName,
                        $"Expected type {property.PropertyType.Name} but got {propertyValue.GetType().Name}",
                        "TYPE_MISMATCH");
                    // AddError appends, so Last() is the entry just added. The two types are set
                    // on it afterwards because the string overload of AddError takes no type
                    // parameters.
                    result.Errors.Last().ExpectedType = property.PropertyType;
                    result.Errors.Last().ActualType = propertyValue.GetType();
                }

                // String length validation
                if (_enableRangeChecking && stringLengthAttribute != null)
                {
                    // A null or non-string value skips the length check, so a null needs
                    // [Required] to be reported.
                    if (propertyValue is string str && str != null)
                    {
                        // Example: [StringLength(10, MinimumLength = 3)] with "ab" gives length 2
                        // < 3 and this error; both bounds are inclusive, so "abc" and a
                        // ten-character string pass.
                        if (stringLengthAttribute.MinimumLength > 0 && str.Length < stringLengthAttribute.MinimumLength)
                        {
                            result.AddError(propertyName, 
                                $"String length must be at least {stringLengthAttribute.MinimumLength}",
                                "STRING_LENGTH_INVALID");
                        }
                        // A MaximumLength of 0 or less disables the upper bound.
                        if (stringLengthAttribute.MaximumLength > 0 && str.Length > stringLengthAttribute.MaximumLength)
                        {
                            result.AddError(propertyName, 
                                $"String length must be no more than {stringLengthAttribute.MaximumLength}",
                                "STRING_LENGTH_INVALID");
                        }
                    }
                }

                // Range validation
                if (_enableRangeChecking && rangeAttribute != null && propertyValue != null)
                {
                    // Basic type comparison for numeric types
                    if (rangeAttribute.Minimum != null && rangeAttribute.Maximum != null)
                    {
                        // Only three pairings of value and bounds are compared: an int value with
                        // int bounds, a double with double bounds, and a decimal with an
                        // OperandType of decimal. Any other mix, such as a long property or an int
                        // value with double bounds, gets no range error.
                        var min = rangeAttribute.Minimum;
                        var max = rangeAttribute.Maximum;

                        if (propertyValue is int intVal)
                        {
                            if (min is int minInt && max is int maxInt)
                            {
                                // Bounds are inclusive: with [Range(1, 10)], 1 and 10 pass, while
                                // 0 or 11 add RANGE_INVALID.
                                if (intVal < minInt || intVal > maxInt)
                                {
                                    result.AddError(propertyName,
                                        $"Value must be between {minInt} and {maxInt}",
                                        "RANGE_INVALID");
                                }
                            }
                        }
                        else if (propertyValue is double dblVal)
                        {
                            if (min is double minDbl && max is double maxDbl)
                            {
                                // Example: [Range(0.5, 2.0)] with 2.5 fails; a NaN value compares
                                // false both ways and so passes.
                                if (dblVal < minDbl || dblVal > maxDbl)
                                {
                                    result.AddError(propertyName,
                                        $"Value must be between {minDbl} and {maxDbl}",
                                        "RANGE_INVALID");
                                }
                            }
                        }
                        else if (propertyValue is decimal decVal)
                        {
                            // Decimal bounds can only be written as text, [Range(typeof(decimal),
                            // "0", "9.99")], and are read as the attribute reads them.
                            if (rangeAttribute.OperandType == typeof(decimal))
                            {
                                // ParseLimitsInInvariantCulture chooses the culture used to read
                                // the text bounds; under the invariant culture "9.99" reads as
                                // 9.99m.
                                var culture = rangeAttribute.ParseLimitsInInvariantCulture ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.CurrentCulture;
                                // Bound text that Convert.ToDecimal cannot parse throws
                                // FormatException, which the general catch records as
                                // VALIDATION_ERROR on this property.
                                var (minDec, maxDec) = (Convert.ToDecimal(min, culture), Convert.ToDecimal(max, culture));
                                if (decVal < minDec || decVal > maxDec)
                                {
                                    result.AddError(propertyName,
                                        $"Value must be between {minDec} and {maxDec}",
                                        "RANGE_INVALID");
                                }
                            }
                        }
                    }
                }

                // Recursively validate nested objects
                if (propertyValue != null && property.PropertyType.IsClass &&
                    property.PropertyType != typeof(string))
                {
                    // The declared property type, not the value's runtime type, is passed on, so
                    // only the declared type's properties are walked. List<T> and Dictionary<K,V>
                    // are classes too, so such a property has its own public properties, such as
                    // Count, walked here before its items are walked below.
                    await ValidateObjectAsync(propertyValue, property.PropertyType, result, propertyName, cancellationToken, visited);
                }

                // Validate collections
                if (propertyValue != null && IsCollectionType(property.PropertyType))
                {
                    // This runs after the branch above has already added the collection itself to
                    // the visited set. ValidateCollectionAsync does not consult the set for the
                    // collection, only for each item through ValidateObjectAsync.
                    await ValidateCollectionAsync(propertyValue, property.PropertyType, result, propertyName, cancellationToken, visited);
                }
            }
            catch (TargetInvocationException tie)
            {
                // The getter's own message is preferred over the generic message of the reflection
                // wrapper.
                result.AddError(propertyName, $"{tie.InnerException?.Message ?? tie.Message}", "PROPERTY_ACCESS_ERROR");
            }
            catch (Exception ex)
            {
                // Any other exception, including one escaping a nested walk, is recorded against
                // this property and does not stop the loop.
                result.AddError(propertyName, $"{ex.Message}", "VALIDATION_ERROR");
            }
        }

        // Validate custom validation attributes
        if (data is IValidatableObject)
        {
            var validationResults = new List<ValidationResult>();
            var validationContext = new ValidationContext(data);

            // With validateAllProperties true, this re-runs the DataAnnotations attributes on the
            // object's properties and calls Validate only if they all pass. A [Required] breach
            // can therefore appear twice: once above as REQUIRED_FIELD_MISSING and once here as
            // VALIDATION_ERROR.
            Validator.TryValidateObject(data, validationContext, validationResults, true);

            foreach (var validationResult in validationResults)
            {
                // Member names are joined with dots; when there are none, a nested result gets a
                // path ending in a dot, such as "Address.", and a top-level one gets an empty
                // name.
                var errorPropertyName = string.Join(".", validationResult.MemberNames);
                var fullPropertyName = string.IsNullOrEmpty(propertyPath) ? errorPropertyName : $"{propertyPath}.{errorPropertyName}";
                result.AddError(fullPropertyName, validationResult.ErrorMessage ?? "Validation failed", "VALIDATION_ERROR");
            }
        }
    }

    private async Task ValidateCollectionAsync(object collection, Type collectionType, SchemaValidationResult result, string propertyName, CancellationToken cancellationToken, HashSet<object> visited)
    {
        // Items are visited only for List<>, IList<> and ICollection<> values that also implement
        // the non-generic IList, and for Dictionary<,>. The element or value type comes from the
        // declared generic arguments.
        if (collectionType.IsGenericType)
        {
            var genericType = collectionType.GetGenericTypeDefinition();
            
            if (genericType == typeof(List<>) || genericType == typeof(IList<>) || 
                genericType == typeof(ICollection<>))
            {
                var elementType = collectionType.GetGenericArguments()[0];
                
                // An ICollection<T> whose runtime object is not an IList, such as a HashSet<T>, is
                // not iterated.
                if (collection is System.Collections.IList list)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        var item = list[i];
                        if (item != null && elementType.IsClass && elementType != typeof(string))
                        {
                            // Example: the third entry of an Orders list is reported as
                            // "Orders[2]".
                            var itemPropertyName = $"{propertyName}[{i}]";
                            await ValidateObjectAsync(item, elementType, result, itemPropertyName, cancellationToken, visited);
                        }
                    }
                }
            }
            else if (genericType == typeof(Dictionary<,>))
            {
                var keyType = collectionType.GetGenericArguments()[0];
                var valueType = collectionType.GetGenericArguments()[1];

                if (collection is System.Collections.IDictionary dict)
                {
                    foreach (var key in dict.Keys)
                    {
                        var value = dict[key];
                        if (value != null && valueType.IsClass && valueType != typeof(string))
                        {
                            // The key's string form goes into the path, for example "Lookup[abc]"
                            // for the key "abc".
                            var valuePropertyName = $"{propertyName}[{key}]";
                            await ValidateObjectAsync(value, valueType, result, valuePropertyName, cancellationToken, visited);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns true for closed generic types built from the six listed definitions. Arrays and
    /// non-generic collections return false, so their elements are not walked through this route.
    /// </summary>
    private bool IsCollectionType(Type type)
    {
        if (!type.IsGenericType)
            return false;

        var genericType = type.GetGenericTypeDefinition();
        return genericType == typeof(List<>) || 
               genericType == typeof(IList<>) || 
               genericType == typeof(ICollection<>) ||
               genericType == typeof(Dictionary<,>) ||
               genericType == typeof(IDictionary<,>) ||
               genericType == typeof(IEnumerable<>);
    }

    /// <summary>
    /// Validates schema definition (model type itself)
    /// </summary>
    /// <param name="modelType">Model type to validate</param>
    /// <returns>Schema validation result</returns>
    public SchemaValidationResult ValidateSchemaDefinition(Type modelType)
    {
        var result = new SchemaValidationResult();
        result.ValidatedType = modelType;

        // Check for UniCollection attribute
        var collectionAttribute = modelType.GetCustomAttribute<UniCollectionAttribute>(inherit: false);
        // A missing UniCollection attribute is only a warning, while an empty name on a present
        // attribute is an error, so a bare class with no attributes still has IsValid true.
        if (collectionAttribute == null)
        {
            result.AddWarning(modelType.Name, "Model type is missing UniCollection attribute. Serialization may not work correctly.", "MISSING_COLLECTION_ATTRIBUTE");
        }
        else
        {
            if (string.IsNullOrEmpty(collectionAttribute.Name))
            {
                result.AddError(modelType.Name, "UniCollection attribute must specify a collection name.", "INVALID_COLLECTION_NAME");
            }

            // Get current schema version if migration service is available
            if (_migrationService != null)
            {
                // The schema version is looked up only when the attribute exists; otherwise it
                // stays 1.
                result.SchemaVersion = _migrationService.GetCurrentSchemaVersion(modelType);
            }
        }

        // Validate properties
        var properties = modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        // Unlike the data walk, this loop skips neither indexers nor JsonIgnore properties, so
        // those also draw the missing-UniField warning.
        foreach (var property in properties)
        {
            var uniFieldAttribute = property.GetCustomAttribute<UniFieldAttribute>(inherit: false);
            
            if (uniFieldAttribute != null)
            {
                if (string.IsNullOrEmpty(uniFieldAttribute.Name))
                {
                    result.AddError(property.Name, "UniField attribute must specify a field name.", "INVALID_FIELD_NAME");
                }

                // Nullable<T> reports IsValueType as true, so this matches properties such as int?
                // that are marked IsRequired.
                if (uniFieldAttribute.IsRequired && property.PropertyType.IsValueType && 
                    Nullable.GetUnderlyingType(property.PropertyType) != null)
                {
                    result.AddWarning(property.Name, 
                        "Nullable value type marked as required. Consider making the property non-nullable.",
                        "NULLABLE_REQUIRED_FIELD");
                }
            }
            else
            {
                result.AddWarning(property.Name, 
                    "Property is missing UniField attribute. It may not be persisted to the database.",
                    "MISSING_FIELD_ATTRIBUTE");
            }
        }

        return result;
    }

    /// <summary>
    /// Checks if data can be migrated to target type
    /// </summary>
    /// <param name="fromType">Source type</param>
    /// <param name="toType">Target type</param>
    /// <returns>True if migration is possible</returns>
    public bool CanMigrate(Type fromType, Type toType)
    {
        // Identical types are always migratable, even without a migration service.
        if (fromType == toType)
            return true;

        // Check if migration service has migration paths
        if (_migrationService != null)
        {
            // A version of 0 or less on either side skips the service and falls through to the
            // assignability test, which accepts a base and derived pair in either direction.
            var fromVersion = SchemaMigrationService.GetSchemaVersionFromAttributes(fromType);
            var toVersion = SchemaMigrationService.GetSchemaVersionFromAttributes(toType);
            // When both types carry positive versions, the migration path alone decides, and a
            // null or empty path returns false without falling back to assignability. Example:
            // versions 1 and 3 ask the service for the steps from 1 to 3 for the target type.
            if (fromVersion > 0 && toVersion > 0)
            {
                var migrationPath = _migrationService.GetMigrationPath(toType, fromVersion, toVersion);
                return migrationPath != null && migrationPath.Count > 0;
            }
        }

        // Default behavior - allow if types are compatible
        return toType.IsAssignableFrom(fromType) || fromType.IsAssignableFrom(toType);
    }
}
