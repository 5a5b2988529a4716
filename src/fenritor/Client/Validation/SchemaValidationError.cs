using System;

namespace fenritor.Client.Validation;

/// <summary>
/// Represents validation errors for schema compatibility.
/// </summary>
public class SchemaValidationResult
{
    /// <summary>
    /// Gets whether the validation passed.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    /// <summary>
    /// Gets the list of validation errors.
    /// </summary>
    public List<SchemaValidationError> Errors { get; } = new();

    /// <summary>
    /// Gets the list of validation warnings.
    /// </summary>
    public List<SchemaValidationWarning> Warnings { get; } = new();

    /// <summary>
    /// Gets or sets the schema version used for validation.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Gets or sets the validated data type.
    /// </summary>
    public Type? ValidatedType { get; set; }

    /// <summary>
    /// Adds a validation error to the result.
    /// </summary>
    /// <param name="error">The validation error to add.</param>
    public void AddError(SchemaValidationError error)
    {
        // Errors are kept in insertion order, and Errors.Last() relies on that to set the types of
        // the newest error.
        Errors.Add(error);
    }

    /// <summary>
    /// Adds a validation error to the result.
    /// </summary>
    /// <param name="propertyName">The name of the property that failed validation.</param>
    /// <param name="errorMessage">The error message.</param>
    /// <param name="errorCode">The error code.</param>
    public void AddError(string propertyName, string errorMessage, string errorCode = "VALIDATION_ERROR")
    {
        // Severity is left at its default of Error; use the other overload to set a different
        // severity or the expected and actual types.
        Errors.Add(new SchemaValidationError
        {
            PropertyName = propertyName,
            ErrorMessage = errorMessage,
            ErrorCode = errorCode
        });
    }

    /// <summary>
    /// Adds a validation warning to the result.
    /// </summary>
    /// <param name="warning">The validation warning to add.</param>
    public void AddWarning(SchemaValidationWarning warning)
    {
        // Warnings never affect IsValid, which looks only at Errors.
        Warnings.Add(warning);
    }

    /// <summary>
    /// Adds a validation warning to the result.
    /// </summary>
    /// <param name="propertyName">The name of the property that failed validation.</param>
    /// <param name="warningMessage">The warning message.</param>
    /// <param name="warningCode">The warning code.</param>
    public void AddWarning(string propertyName, string warningMessage, string warningCode = "VALIDATION_WARNING")
    {
        // Builds the warning with the same property, message and code shape as the error overload.
        Warnings.Add(new SchemaValidationWarning
        {
            PropertyName = propertyName,
            WarningMessage = warningMessage,
            WarningCode = warningCode
        });
    }

    /// <summary>
    /// Merges another validation result into this one.
    /// </summary>
    /// <param name="other">The other validation result to merge.</param>
    public void Merge(SchemaValidationResult other)
    {
        // Appends without removing duplicates, so merging the same result twice doubles its
        // entries; SchemaVersion and ValidatedType of the other result are not copied.
        Errors.AddRange(other.Errors);
        Warnings.AddRange(other.Warnings);
    }

    /// <summary>
    /// Gets a string representation of the validation result.
    /// </summary>
    /// <returns>A string describing the validation result.</returns>
    public override string ToString()
    {
        // A result holding only warnings still counts as passed, and the warnings are not shown in
        // the text.
        if (IsValid)
        {
            // Fixed text returned whenever there are no errors.
            return "Validation passed";
        }

        // Only the messages are joined, leaving out codes and property names; for example two
        // errors give "Validation failed: A, B".
        var errorMessages = string.Join(", ", Errors.Select(e => e.ErrorMessage));
        return $"Validation failed: {errorMessages}";
    }
}

/// <summary>
/// Represents a validation error.
/// </summary>
public class SchemaValidationError
{
    /// <summary>
    /// Gets or sets the property name that failed validation.
    /// </summary>
    public string? PropertyName { get; set; }

    /// <summary>
    /// Gets or sets the error message.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the error code.
    /// </summary>
    public string ErrorCode { get; set; } = "VALIDATION_ERROR";

    /// <summary>
    /// Gets or sets the error severity.
    /// </summary>
    public ErrorSeverity Severity { get; set; } = ErrorSeverity.Error;

    /// <summary>
    /// Gets or sets the expected type.
    /// </summary>
    public Type? ExpectedType { get; set; }

    /// <summary>
    /// Gets or sets the actual type.
    /// </summary>
    public Type? ActualType { get; set; }

    /// <summary>
    /// Gets a string representation of the validation error.
    /// </summary>
    /// <returns>A string describing the validation error.</returns>
    public override string ToString()
    {
        // Errors without a property name, such as object-level ones, leave out the name segment.
        if (PropertyName != null)
        {
            // For example "[TYPE_MISMATCH] Age: Expected type Int32 but got String".
            return $"[{ErrorCode}] {PropertyName}: {ErrorMessage}";
        }
        // Code and message only, with no property name.
        return $"[{ErrorCode}] {ErrorMessage}";
    }
}

/// <summary>
/// Represents a validation warning.
/// </summary>
public class SchemaValidationWarning
{
    /// <summary>
    /// Gets or sets the property name that triggered the warning.
    /// </summary>
    public string? PropertyName { get; set; }

    /// <summary>
    /// Gets or sets the warning message.
    /// </summary>
    public string WarningMessage { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the warning code.
    /// </summary>
    public string WarningCode { get; set; } = "VALIDATION_WARNING";

    /// <summary>
    /// Gets a string representation of the validation warning.
    /// </summary>
    /// <returns>A string describing the validation warning.</returns>
    public override string ToString()
    {
        // Same layout as the error text, so logs read alike.
        if (PropertyName != null)
        {
            // For example "[VALIDATION_WARNING] Name: message".
            return $"[{WarningCode}] {PropertyName}: {WarningMessage}";
        }
        // Code and message only, with no property name.
        return $"[{WarningCode}] {WarningMessage}";
    }
}
