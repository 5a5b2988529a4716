using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using fenritor.Client.Attributes;
using fenritor.Client.Migrations;

namespace fenritor.Client.Validation;

/// <summary>
/// Provides validation for schema compatibility and data integrity.
/// </summary>
public class SchemaValidator
{
    /// <summary>
    /// Optional; when null, SchemaVersion stays at its default of 1 and CanMigrate falls back to
    /// type assignability.
    /// </summary>
    private readonly SchemaMigrationService? _migrationService;
    /// <summary>
    /// Each flag turns one group of checks on or off independently; the string length and Range
    /// checks share the range flag.
    /// </summary>
    private readonly bool _enableTypeChecking;
    private readonly bool _enableNullChecking;
    private readonly bool _enableRangeChecking;

    /// <summary>
    /// Initializes a new instance of the <see cref="SchemaValidator"/> class.
    /// </summary>
    public SchemaValidator() : this(null, true, true, true)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SchemaValidator"/> class.
    /// </summary>
    /// <param name="migrationService">The migration service to use for validation.</param>
    /// <param name="enableTypeChecking">Whether to enable type checking.</param>
    /// <param name="enableNullChecking">Whether to enable null checking for required fields.</param>
    /// <param name="enableRangeChecking">Whether to enable range checking for numeric fields.</param>
    public SchemaValidator(
        SchemaMigrationService? migrationService = null,
        bool enableTypeChecking = true,
        bool enableNullChecking = true,
        bool enableRangeChecking = true)
    {
        // The parameterless constructor passes null and enables every check.
        _migrationService = migrationService;
        _enableTypeChecking = enableTypeChecking;
        _enableNullChecking = enableNullChecking;
        _enableRangeChecking = enableRangeChecking;
    }

    /// <summary>
    /// Validates schema compatibility for a given data instance.
    /// </summary>
    /// <param name="data">The data instance to validate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A validation result indicating success or failure.</returns>
    public async Task<SchemaValidationResult> ValidateAsync(object data, CancellationToken cancellationToken = default)
    {
        // A new result per call, so repeated validations never share errors.
        var result = new SchemaValidationResult();

        // The parameter is non-nullable, but callers can still pass null, so the null is reported
        // as an error rather than thrown.
        if (data == null)
        {
            result.AddError("data", "Data cannot be null", "VALIDATION_ERROR");
            return result;
        }

        // The runtime type is used, so properties of a derived type are checked even when passed
        // as a base.
        var dataType = data.GetType();
        result.ValidatedType = dataType;

        // Get schema version if migration service is available
        if (_migrationService != null)
        {
            // The version is only recorded on the result; validation itself does not depend on it.
            result.SchemaVersion = _migrationService.GetCurrentSchemaVersion(dataType);
        }

        // Validate the data
        await ValidateObjectAsync(data, dataType, result, "", cancellationToken);

        // Returns the collected result; problems found on properties are never thrown.
        return result;
    }

    /// <summary>
    /// Validates schema compatibility for a given data instance.
    /// </summary>
    /// <typeparam name="T">The type of data to validate.</typeparam>
    /// <param name="data">The data instance to validate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A validation result indicating success or failure.</returns>
    public async Task<SchemaValidationResult> ValidateAsync<T>(T data, CancellationToken cancellationToken = default) where T : class
    {
        // A new result per call, so repeated validations never share errors.
        var result = new SchemaValidationResult();

        // The error is keyed by the type name rather than "data", unlike the non-generic overload.
        if (data == null)
        {
            result.AddError(typeof(T).Name, "Data cannot be null", "VALIDATION_ERROR");
            return result;
        }

        // Unlike the non-generic overload, this uses the static type T, so properties added by a
        // derived type are not walked here.
        result.ValidatedType = typeof(T);

        // Get schema version if migration service is available
        if (_migrationService != null)
        {
            // The schema version is looked up for T, not the runtime type.
            result.SchemaVersion = _migrationService.GetCurrentSchemaVersion(typeof(T));
        }

        // Validate the data
        await ValidateObjectAsync(data, typeof(T), result, "", cancellationToken);

        // Returns the collected result; problems found on properties are never thrown.
        return result;
    }

    /// <summary>
    /// Validates an object's properties against its schema.
    /// </summary>
    private async Task ValidateObjectAsync(
        object data,
        Type dataType,
        SchemaValidationResult result,
        string propertyPath,
        CancellationToken cancellationToken,
        HashSet<object>? visited = null)
    {
        // Each object is walked once per run, so a back-reference such as a child's parent ends
        // the walk instead of recursing forever.
        visited ??= new HashSet<object>(ReferenceEqualityComparer.Instance);
        if (!visited.Add(data))
            return;

        // Only public instance properties are checked; fields and static members are ignored.
        var properties = dataType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

        foreach (var property in properties)
        {
            // Cancelling stops the walk early and returns the partial result without throwing, so
            // a cut-short run can report IsValid as true.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Builds dotted paths for nested members, for example "Address.City"; the top level
            // passes an empty path.
            var propertyName = string.IsNullOrEmpty(propertyPath)
                ? property.Name
                : $"{propertyPath}.{property.Name}";

            // Skip indexer properties
            if (property.GetIndexParameters().Length > 0)
            {
                // GetValue without index arguments would throw for an indexer.
                continue;
            }

            // Skip properties that can't be read
            if (!property.CanRead)
            {
                // Write-only properties have no value to check.
                continue;
            }

            // Check for UniField attribute
            var uniFieldAttr = property.GetCustomAttribute<UniFieldAttribute>(false);

            // Check for JsonIgnore attribute
            var jsonIgnoreAttr = property.GetCustomAttribute<JsonIgnoreAttribute>(false);
            // Only an unconditional JsonIgnore skips the property; conditional ignores are still
            // validated.
            if (jsonIgnoreAttr != null && jsonIgnoreAttr.Condition == JsonIgnoreCondition.Always)
            {
                // Skips the property entirely, including nested validation.
                continue;
            }

            // Check for Required attribute
            var requiredAttr = property.GetCustomAttribute<RequiredAttribute>(false);

            // Check for String attributes
            var stringLengthAttr = property.GetCustomAttribute<StringLengthAttribute>(false);

            // Check for Range attribute
            var rangeAttr = property.GetCustomAttribute<RangeAttribute>(false);

            // Each property is guarded on its own, so one failing getter records an error and the
            // loop moves on.
            try
            {
                // Get property value
                var propertyValue = property.GetValue(data);

                // Null checking for required fields
                if (_enableNullChecking &&
                    (requiredAttr != null || uniFieldAttr?.IsRequired == true))
                {
                    // An empty string counts as missing, but a whitespace-only string passes. A
                    // null nullable value type is left to the check below.
                    if (propertyValue == null && Nullable.GetUnderlyingType(property.PropertyType) == null ||
                        (propertyValue is string s && string.IsNullOrEmpty(s)))
                    {
                        result.AddError(
                            propertyName,
                            "Required field cannot be null or empty",
                            "REQUIRED_FIELD_MISSING");
                    }
                }

                // Null checking for value types that are required
                if (_enableNullChecking &&
                    propertyValue == null &&
                    property.PropertyType.IsValueType &&
                    Nullable.GetUnderlyingType(property.PropertyType) != null &&
                    (requiredAttr != null || uniFieldAttr?.IsRequired == true))
                {
                    result.AddError(
                        propertyName,
                        "Required value type field cannot be null",
                        "REQUIRED_FIELD_MISSING");
                }

                // Type checking
                if (_enableTypeChecking && propertyValue != null)
                {
                    // With boxing, a nullable value type shows as its underlying type, which
                    // IsAssignableFrom still accepts.
                    var actualType = propertyValue.GetType();
                    var expectedType = property.PropertyType;

                    // Check if types match
                    if (expectedType != actualType && !expectedType.IsAssignableFrom(actualType))
                    {
                        result.AddError(
                            propertyName,
                            $"Expected type {expectedType.Name} but got {actualType.Name}",
                            "TYPE_MISMATCH");

                        // Sets the types on the error just added, which relies on AddError
                        // appending at the end.
                        result.Errors.Last().ExpectedType = expectedType;
                        result.Errors.Last().ActualType = actualType;
                    }
                }

                // String length validation
                if (_enableRangeChecking && stringLengthAttr != null && propertyValue is string strValue)
                {
                    if (strValue != null)
                    {
                        // A limit of zero or less is treated as unset on either bound.
                        if (stringLengthAttr.MinimumLength > 0 && strValue.Length < stringLengthAttr.MinimumLength)
                        {
                            result.AddError(
                                propertyName,
                                $"String length must be at least {stringLengthAttr.MinimumLength}",
                                "STRING_LENGTH_INVALID");
                        }

                        if (stringLengthAttr.MaximumLength > 0 && strValue.Length > stringLengthAttr.MaximumLength)
                        {
                            result.AddError(
                                propertyName,
                                $"String length must be no more than {stringLengthAttr.MaximumLength}",
                                "STRING_LENGTH_INVALID");
                        }
                    }
                }

                // Range validation for numeric types
                if (_enableRangeChecking && rangeAttr != null && propertyValue != null)
                {
                    // The bounds are compared only when their boxed type matches the value
                    // exactly; for example an int value with double bounds is not checked at all.
                    var min = rangeAttr.Minimum;
                    var max = rangeAttr.Maximum;

                    // Other numeric types such as long or float fall through every branch
                    // unchecked.
                    if (propertyValue is int intValue && min is int minInt && max is int maxInt)
                    {
                        if (intValue < minInt || intValue > maxInt)
                        {
                            result.AddError(
                                propertyName,
                                $"Value must be between {minInt} and {maxInt}",
                                "RANGE_INVALID");
                        }
                    }
                    else if (propertyValue is double doubleValue && min is double minDouble && max is double maxDouble)
                    {
                        if (doubleValue < minDouble || doubleValue > maxDouble)
                        {
                            result.AddError(
                                propertyName,
                                $"Value must be between {minDouble} and {maxDouble}",
                                "RANGE_INVALID");
                        }
                    }
                    else if (propertyValue is decimal decimalValue && rangeAttr.OperandType == typeof(decimal))
                    {
                        // Decimal bounds can only be written as text, [Range(typeof(decimal), "0",
                        // "9.99")], and are read as the attribute reads them.
                        var culture = rangeAttr.ParseLimitsInInvariantCulture ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.CurrentCulture;
                        var (minDecimal, maxDecimal) = (Convert.ToDecimal(min, culture), Convert.ToDecimal(max, culture));
                        if (decimalValue < minDecimal || decimalValue > maxDecimal)
                        {
                            result.AddError(
                                propertyName,
                                $"Value must be between {minDecimal} and {maxDecimal}",
                                "RANGE_INVALID");
                        }
                    }
                }

                // Recursive validation for nested objects
                if (propertyValue != null &&
                    !property.PropertyType.IsValueType &&
                    property.PropertyType != typeof(string) &&
                    property.PropertyType.IsClass)
                {
                    // Walks nested class instances with the declared type, so members added by a
                    // runtime subtype are not seen.
                    await ValidateObjectAsync(propertyValue, property.PropertyType, result, propertyName, cancellationToken, visited);
                }

                // Validate collections
                if (propertyValue != null && IsCollectionType(property.PropertyType))
                {
                    // A List property is a class too, so it is also walked as an object above
                    // before its items are checked here.
                    await ValidateCollectionAsync(propertyValue, property.PropertyType, result, propertyName, cancellationToken, visited);
                }
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps getter exceptions, so the inner message is the useful one.
                result.AddError(propertyName, ex.InnerException?.Message ?? ex.Message, "PROPERTY_ACCESS_ERROR");
            }
            catch (Exception ex)
            {
                // Any other failure becomes a generic error on this property rather than stopping
                // the run.
                result.AddError(propertyName, ex.Message, "VALIDATION_ERROR");
            }
        }

        // Call IValidatableObject.Validate if implemented
        if (data is IValidatableObject validatableObject)
        {
            var context = new ValidationContext(data);
            var validationResults = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
            // The annotation checks may repeat Required or Range errors already reported above,
            // giving duplicates.
            Validator.TryValidateObject(data, context, validationResults, true);

            foreach (var validationResult in validationResults)
            {
                // Several member names are joined with dots, so a two-member result reads like a
                // nested path.
                var memberName = string.Join(".", validationResult.MemberNames);
                var fullPath = string.IsNullOrEmpty(propertyPath) ? memberName : $"{propertyPath}.{memberName}";

                result.AddError(
                    fullPath,
                    validationResult.ErrorMessage ?? "Validation failed",
                    "VALIDATION_ERROR");
            }
        }
    }

    /// <summary>
    /// Validates a collection property.
    /// </summary>
    private async Task ValidateCollectionAsync(
        object collection,
        Type collectionType,
        SchemaValidationResult result,
        string propertyName,
        CancellationToken cancellationToken,
        HashSet<object> visited)
    {
        // Assigned only in the branches that iterate; other collection types are skipped.
        Type elementType;

        if (collectionType.IsGenericType)
        {
            var genericType = collectionType.GetGenericTypeDefinition();

            // IEnumerable and IDictionary properties pass IsCollectionType but are not iterated
            // here.
            if (genericType == typeof(List<>) || genericType == typeof(IList<>) || genericType == typeof(ICollection<>))
            {
                elementType = collectionType.GetGenericArguments()[0];

                // The runtime value must also implement the non-generic IList to be walked.
                if (collection is IList list)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        var item = list[i];
                        // Only class items are walked; value-type and string elements are left
                        // alone, as are null items.
                        if (item != null && !elementType.IsValueType && elementType != typeof(string) && elementType.IsClass)
                        {
                            // Paths index items by position, for example "Items[2]".
                            var itemPath = $"{propertyName}[{i}]";
                            await ValidateObjectAsync(item, elementType, result, itemPath, cancellationToken, visited);
                        }
                    }
                }
            }
            else if (genericType == typeof(Dictionary<,>))
            {
                // Only the value type matters; keys are never validated.
                elementType = collectionType.GetGenericArguments()[1];

                if (collection is IDictionary dict)
                {
                    foreach (var key in dict.Keys)
                    {
                        var value = dict[key];
                        if (value != null && !elementType.IsValueType && elementType != typeof(string) && elementType.IsClass)
                        {
                            // The key is put into the path with its string form, for example
                            // "Map[abc]".
                            var valuePath = $"{propertyName}[{key}]";
                            await ValidateObjectAsync(value, elementType, result, valuePath, cancellationToken, visited);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks if a type is a collection type.
    /// </summary>
    private bool IsCollectionType(Type type)
    {
        // Arrays and non-generic collections are not treated as collections.
        if (type.IsGenericType)
        {
            var genericType = type.GetGenericTypeDefinition();
            // Matches only the exact generic definitions listed; a subclass of List or a HashSet
            // returns false.
            return genericType == typeof(List<>) ||
                   genericType == typeof(IList<>) ||
                   genericType == typeof(ICollection<>) ||
                   genericType == typeof(Dictionary<,>) ||
                   genericType == typeof(IDictionary<,>) ||
                   genericType == typeof(IEnumerable<>);
        }
        return false;
    }

    /// <summary>
    /// Validates schema definition at runtime.
    /// </summary>
    /// <param name="modelType">The model type to validate.</param>
    /// <returns>A validation result indicating success or failure.</returns>
    public SchemaValidationResult ValidateSchemaDefinition(Type modelType)
    {
        // Checks the model's declared attributes, not a data instance.
        var result = new SchemaValidationResult();
        result.ValidatedType = modelType;

        // Check for UniCollection attribute
        var collectionAttr = modelType.GetCustomAttribute<UniCollectionAttribute>(false);
        // A missing collection attribute is only a warning, so the result can still be valid.
        if (collectionAttr == null)
        {
            result.AddWarning(
                modelType.Name,
                "Model type is missing UniCollection attribute. Serialization may not work correctly.",
                "MISSING_COLLECTION_ATTRIBUTE");
        }
        else
        {
            // Validate collection name
            if (string.IsNullOrEmpty(collectionAttr.Name))
            {
                result.AddError(
                    modelType.Name,
                    "UniCollection attribute must specify a collection name.",
                    "INVALID_COLLECTION_NAME");
            }

            // Check schema version
            if (_migrationService != null)
            {
                // The version is read only when the attribute is present.
                result.SchemaVersion = _migrationService.GetCurrentSchemaVersion(modelType);
            }
        }

        // Validate properties
        var properties = modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

        foreach (var property in properties)
        {
            var uniFieldAttr = property.GetCustomAttribute<UniFieldAttribute>(false);

            // Only fields with UniField are checked for a name and conflicts; every other public
            // property gets a warning.
            if (uniFieldAttr != null)
            {
                // Validate field name
                if (string.IsNullOrEmpty(uniFieldAttr.Name))
                {
                    result.AddError(
                        property.Name,
                        "UniField attribute must specify a field name.",
                        "INVALID_FIELD_NAME");
                }

                // Check for conflicting attributes
                if (uniFieldAttr.IsRequired && property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) != null)
                {
                    // A warning, not an error, so IsValid stays true.
                    result.AddWarning(
                        property.Name,
                        "Nullable value type marked as required. Consider making the property non-nullable.",
                        "NULLABLE_REQUIRED_FIELD");
                }
            }
            else
            {
                result.AddWarning(
                    property.Name,
                    "Property is missing UniField attribute. It may not be persisted to the database.",
                    "MISSING_FIELD_ATTRIBUTE");
            }
        }

        return result;
    }

    /// <summary>
    /// Checks if a type can be migrated to another type.
    /// </summary>
    /// <param name="fromType">The source type.</param>
    /// <param name="toType">The target type.</param>
    /// <returns>True if migration is possible; otherwise, false.</returns>
    public bool CanMigrate(Type fromType, Type toType)
    {
        // The same type can always migrate, even with no service.
        if (fromType == toType)
        {
            return true;
        }

        if (_migrationService != null)
        {
            // Versions come from attributes on each type, and a value of zero or less on either
            // side skips the path lookup.
            var fromVersion = SchemaMigrationService.GetSchemaVersionFromAttributes(fromType);
            var toVersion = SchemaMigrationService.GetSchemaVersionFromAttributes(toType);

            if (fromVersion > 0 && toVersion > 0)
            {
                // The path is looked up for the target type; an empty or null path means no
                // migration.
                var path = _migrationService.GetMigrationPath(toType, fromVersion, toVersion);
                return path != null && path.Count > 0;
            }
        }

        // Check if types are assignable (inheritance)
        return toType.IsAssignableFrom(fromType) || fromType.IsAssignableFrom(toType);
    }
}
