namespace fenritor.Client.Validation;

/// <summary>
/// Represents the result of schema validation
/// </summary>
public class SchemaValidationResult
{
    /// <summary>
    /// List of validation errors
    /// </summary>
    public List<SchemaValidationError> Errors { get; } = new();

    /// <summary>
    /// List of validation warnings
    /// </summary>
    public List<SchemaValidationWarning> Warnings { get; } = new();

    /// <summary>
    /// Whether the validation passed without errors
    /// </summary>
    public bool IsValid => !Errors.Any();

    /// <summary>
    /// Type that was validated
    /// </summary>
    public Type? ValidatedType { get; set; }

    /// <summary>
    /// Schema version that was validated against
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Adds a validation error
    /// </summary>
    public void AddError(SchemaValidationError error)
    {
        // Both AddError overloads add only to Errors, so any error makes IsValid false whatever
        // its Severity.
        Errors.Add(error);
    }

    /// <summary>
    /// Adds a validation error
    /// </summary>
    public void AddError(string propertyName, string errorMessage, string errorCode = "VALIDATION_ERROR")
    {
        Errors.Add(new SchemaValidationError
        {
            PropertyName = propertyName,
            ErrorMessage = errorMessage,
            ErrorCode = errorCode
        });
    }

    /// <summary>
    /// Adds a validation warning
    /// </summary>
    public void AddWarning(SchemaValidationWarning warning)
    {
        Warnings.Add(warning);
    }

    /// <summary>
    /// Adds a validation warning
    /// </summary>
    public void AddWarning(string propertyName, string warningMessage, string warningCode = "VALIDATION_WARNING")
    {
        Warnings.Add(new SchemaValidationWarning
        {
            PropertyName = propertyName,
            WarningMessage = warningMessage,
            WarningCode = warningCode
        });
    }

    /// <summary>
    /// Merges another validation result into this one
    /// </summary>
    public void Merge(SchemaValidationResult other)
    {
        // Entries are appended as they are, so merging a result twice repeats its errors, and
        // ValidatedType and SchemaVersion are not copied.
        Errors.AddRange(other.Errors);
        Warnings.AddRange(other.Warnings);
    }

    /// <summary>
    /// Gets a readable summary of validation results
    /// </summary>
    public override string ToString()
    {
        // Warnings never affect this summary; a result with only warnings reads as passed.
        if (IsValid)
            return "Validation passed";
        
        var errorMessages = string.Join(", ", Errors.Select(e => e.ErrorMessage));
        return $"Validation failed: {errorMessages}";
    }
}

/// <summary>
/// Represents a validation error
/// </summary>
public class SchemaValidationError
{
    /// <summary>
    /// Name of the property that failed validation
    /// </summary>
    public string? PropertyName { get; set; }

    /// <summary>
    /// Expected type if this is a type mismatch error
    /// </summary>
    public Type? ExpectedType { get; set; }

    /// <summary>
    /// Actual type if this is a type mismatch error
    /// </summary>
    public Type? ActualType { get; set; }

    /// <summary>
    /// Error message describing the issue
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Error code for programmatic handling
    /// </summary>
    public string ErrorCode { get; set; } = "VALIDATION_ERROR";

    /// <summary>
    /// Severity of the error
    /// </summary>
    public ErrorSeverity Severity { get; set; } = ErrorSeverity.Error;

    /// <summary>
    /// Gets a readable representation of the error
    /// </summary>
    public override string ToString()
    {
        return PropertyName != null 
            ? $"[{ErrorCode}] {PropertyName}: {ErrorMessage}"
            : $"[{ErrorCode}] {ErrorMessage}";
    }
}

/// <summary>
/// Represents a validation warning
/// </summary>
public class SchemaValidationWarning
{
    /// <summary>
    /// Name of the property that generated the warning
    /// </summary>
    public string? PropertyName { get; set; }

    /// <summary>
    /// Warning message describing the issue
    /// </summary>
    public string WarningMessage { get; set; } = string.Empty;

    /// <summary>
    /// Warning code for programmatic handling
    /// </summary>
    public string WarningCode { get; set; } = "VALIDATION_WARNING";

    /// <summary>
    /// Gets a readable representation of the warning
    /// </summary>
    public override string ToString()
    {
        return PropertyName != null 
            ? $"[{WarningCode}] {PropertyName}: {WarningMessage}"
            : $"[{WarningCode}] {WarningMessage}";
    }
}
