/*
 * Static factories build FenritorApiException instances for common API failures, each setting
 * status, error code and optional context through an object initializer. FromErrorCode takes its
 * status and message from ErrorCodes and so follows any custom registration, while the named
 * factories hard-code their status and compose their own message. Each factory fills Context under
 * its own fixed keys, such as "field", "type", "id" or "retryAfter".
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace fenritor.Client.Exceptions;

/// <summary>
/// Exception carrying a standard API error: status code, error code and context.
/// </summary>
public partial class FenritorApiException
{
    /// <summary>
    /// Creates an exception from an error code.
    /// </summary>
    public static FenritorApiException FromErrorCode(string errorCode, string collectionName = null, Dictionary<string, object> context = null)
    {
        // Unknown codes get the 500 fallback info, but the caller's code is still stored as
        // ErrorCode below, so the exception keeps that code alongside the generic message.
        var errorInfo = ErrorCodes.GetErrorInfo(errorCode);
        var exception = new FenritorApiException(errorInfo.Message)
        {
            StatusCode = errorInfo.StatusCode,
            ErrorCode = errorCode
        };

        // A null argument leaves the property untouched instead of overwriting it with null.
        if (collectionName != null)
            exception.CollectionName = collectionName;

        if (context != null)
            exception.Context = context;

        return exception;
    }

    /// <summary>
    /// Creates a validation error exception.
    /// </summary>
    public static FenritorApiException ValidationError(string message, string[] path = null, Dictionary<string, object> context = null)
    {
        // Path and Context are assigned even when null; the 400 is fixed here rather than read
        // from the map.
        return new FenritorApiException(message)
        {
            StatusCode = 400,
            ErrorCode = ErrorCodes.VALIDATION_ERROR,
            Path = path,
            Context = context
        };
    }

    /// <summary>
    /// Creates a not found error exception.
    /// </summary>
    public static FenritorApiException NotFound(string resourceType, string id)
    {
        // Both arguments also go into Context, so a caller can read them without parsing the
        // message; the code is ITEM_NOT_FOUND whatever the resource type.
        return new FenritorApiException($"{resourceType} with ID '{id}' was not found.")
        {
            StatusCode = 404,
            ErrorCode = ErrorCodes.ITEM_NOT_FOUND,
            Context = new Dictionary<string, object> { { "resourceType", resourceType }, { "id", id } }
        };
    }

    /// <summary>
    /// Creates a collection not found error exception.
    /// </summary>
    public static FenritorApiException CollectionNotFound(string collectionName)
    {
        return new FenritorApiException($"Collection '{collectionName}' was not found.")
        {
            StatusCode = 404,
            ErrorCode = ErrorCodes.COLLECTION_NOT_FOUND,
            CollectionName = collectionName
        };
    }

    /// <summary>
    /// Creates a constraint violation exception.
    /// </summary>
    public static FenritorApiException ConstraintViolation(string constraintName, string message)
    {
        return new FenritorApiException(message)
        {
            StatusCode = 400,
            ErrorCode = ErrorCodes.CONSTRAINT_VIOLATION,
            Context = new Dictionary<string, object> { { "constraint", constraintName } }
        };
    }

    /// <summary>
    /// Creates a duplicate key violation exception.
    /// </summary>
    public static FenritorApiException DuplicateKey(string fieldName, object duplicateValue)
    {
        // The duplicate value is stored as the object passed, not converted to text, under
        // "value".
        return new FenritorApiException($"Duplicate key violation on field '{fieldName}'.")
        {
            StatusCode = 409,
            ErrorCode = ErrorCodes.DUPLICATE_KEY,
            Context = new Dictionary<string, object> { { "field", fieldName }, { "value", duplicateValue } }
        };
    }

    /// <summary>
    /// Creates a rate limit error exception.
    /// </summary>
    public static FenritorApiException RateLimited(int retryAfter)
    {
        // The retryAfter argument is stored as given under "retryAfter"; the message text does not
        // include it.
        return new FenritorApiException("Rate limit exceeded. Please try again later.")
        {
            StatusCode = 429,
            ErrorCode = ErrorCodes.RATE_LIMITED,
            Context = new Dictionary<string, object> { { "retryAfter", retryAfter } }
        };
    }

    /// <summary>
    /// Creates a deserialization error exception.
    /// </summary>
    public static FenritorApiException DeserializationError(string typeName, string fieldName, string jsonValue = null, Exception innerException = null)
    {
        var context = new Dictionary<string, object>
        {
            { "type", typeName },
            { "field", fieldName }
        };

        if (jsonValue != null)
        {
            // Values over 100 characters are cut to their first 100 plus "...", so a 150-character
            // value is stored as 103 characters; a value of exactly 100 is kept whole.
            context["jsonValue"] = jsonValue.Length > 100 ? jsonValue.Substring(0, 100) + "..." : jsonValue;
        }

        // Passes innerException through to the constructor; it may be null, as the parameter
        // default allows.
        return new FenritorApiException(
            $"Failed to deserialize field '{fieldName}' of type '{typeName}'.",
            innerException)
        {
            StatusCode = 400,
            ErrorCode = ErrorCodes.DESERIALIZATION_ERROR,
            Context = context
        };
    }

    /// <summary>
    /// Creates a serialization error exception.
    /// </summary>
    public static FenritorApiException SerializationError(string typeName, string fieldName, Exception innerException = null)
    {
        // Unlike DeserializationError, no value is recorded in Context, only the type and field
        // names.
        return new FenritorApiException(
            $"Failed to serialize field '{fieldName}' of type '{typeName}'.",
            innerException)
        {
            StatusCode = 400,
            ErrorCode = ErrorCodes.SERIALIZATION_ERROR,
            Context = new Dictionary<string, object>
            {
                { "type", typeName },
                { "field", fieldName }
            }
        };
    }
}
