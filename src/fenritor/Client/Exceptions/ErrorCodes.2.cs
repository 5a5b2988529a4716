/*
 * Maps string error codes to an HTTP status, a default message, a retry flag and a category, all
 * held in one static dictionary built when the type initializes. The lookup helpers for the retry
 * flag and the status code both go through GetErrorInfo, so a code missing from the map gets the
 * same 500, non-retryable Server fallback from each of them. RegisterCustomErrorCode writes into
 * that same dictionary, so a registration adds a code or replaces a built-in entry for every later
 * lookup and listing in the process. Listing by category filters the live map lazily, so it
 * reflects registrations made before enumeration.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace fenritor.Client.Exceptions;

/// <summary>
/// Provides a comprehensive taxonomy of error codes for the Fenritor framework.
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// Validation errors - 400 Bad Request
    /// </summary>
    public const string VALIDATION_ERROR = "VALIDATION_ERROR";
    /// <summary>
    /// Each constant's value is the same text as its name, so the string passed around is the
    /// identifier itself, and map lookups on it are case-sensitive.
    /// </summary>
    public const string REQUIRED_FIELD_MISSING = "REQUIRED_FIELD_MISSING";
    public const string INVALID_TYPE = "INVALID_TYPE";
    public const string INVALID_FILTER = "INVALID_FILTER";
    public const string INVALID_SORT = "INVALID_SORT";
    public const string INVALID_PAGINATION = "INVALID_PAGINATION";
    public const string SCHEMA_MISMATCH = "SCHEMA_MISMATCH";
    /// <summary>
    /// Although declared among the validation codes, the map gives this code status 409 and the
    /// Conflict category, so category queries and status lookups treat it as a conflict.
    /// </summary>
    public const string DUPLICATE_KEY = "DUPLICATE_KEY";
    /// <summary>
    /// Maps to 400 and the Validation category, which is what FromErrorCode returns for it; the
    /// ConstraintViolation factory hard-codes the same 400.
    /// </summary>
    public const string CONSTRAINT_VIOLATION = "CONSTRAINT_VIOLATION";

    /// <summary>
    /// Security errors - 401 Unauthorized, 403 Forbidden
    /// </summary>
    public const string UNAUTHENTICATED = "UNAUTHENTICATED";
    /// <summary>
    /// Maps to 403, the same as PERMISSION_DENIED, whereas UNAUTHENTICATED and INVALID_API_KEY map
    /// to 401.
    /// </summary>
    public const string UNAUTHORIZED = "UNAUTHORIZED";
    public const string PERMISSION_DENIED = "PERMISSION_DENIED";
    public const string INVALID_API_KEY = "INVALID_API_KEY";
    /// <summary>
    /// The only security code flagged retryable in the map, with status 401.
    /// </summary>
    public const string TOKEN_EXPIRED = "TOKEN_EXPIRED";

    /// <summary>
    /// Not found errors - 404 Not Found
    /// </summary>
    public const string COLLECTION_NOT_FOUND = "COLLECTION_NOT_FOUND";
    public const string ITEM_NOT_FOUND = "ITEM_NOT_FOUND";
    public const string FIELD_NOT_FOUND = "FIELD_NOT_FOUND";

    /// <summary>
    /// Conflict errors - 409 Conflict
    /// </summary>
    public const string CONFLICT = "CONFLICT";
    /// <summary>
    /// Maps to 409 with the Conflict category, like CONFLICT and DUPLICATE_KEY.
    /// </summary>
    public const string ALREADY_EXISTS = "ALREADY_EXISTS";

    /// <summary>
    /// Query errors - 400 Bad Request
    /// </summary>
    public const string QUERY_TOO_COMPLEX = "QUERY_TOO_COMPLEX";
    /// <summary>
    /// Maps to 408 and is flagged retryable, unlike the other query codes, which are 400 and not
    /// retryable.
    /// </summary>
    public const string QUERY_TIMEOUT = "QUERY_TIMEOUT";
    public const string MAX_DEPTH_EXCEEDED = "MAX_DEPTH_EXCEEDED";
    public const string MAX_PAGE_SIZE_EXCEEDED = "MAX_PAGE_SIZE_EXCEEDED";

    /// <summary>
    /// Rate limiting errors - 429 Too Many Requests
    /// </summary>
    public const string RATE_LIMITED = "RATE_LIMITED";
    /// <summary>
    /// Carries the same 429 status, retry flag and category as RATE_LIMITED; only its message
    /// differs.
    /// </summary>
    public const string TOO_MANY_REQUESTS = "TOO_MANY_REQUESTS";

    /// <summary>
    /// Database errors - 500 Internal Server Error
    /// </summary>
    public const string DATABASE_ERROR = "DATABASE_ERROR";
    /// <summary>
    /// Mapped to 503, while DATABASE_TIMEOUT maps to 504 and the other two database codes to 500;
    /// all four are retryable.
    /// </summary>
    public const string DATABASE_CONNECTION_FAILED = "DATABASE_CONNECTION_FAILED";
    public const string DATABASE_TIMEOUT = "DATABASE_TIMEOUT";
    public const string TRANSACTION_FAILED = "TRANSACTION_FAILED";

    /// <summary>
    /// Internal server errors - 500 Internal Server Error
    /// </summary>
    public const string INTERNAL_SERVER_ERROR = "INTERNAL_SERVER_ERROR";
    /// <summary>
    /// In this group only INTERNAL_SERVER_ERROR is not retryable; the other three map to 503 or 504
    /// and are retryable.
    /// </summary>
    public const string SERVICE_UNAVAILABLE = "SERVICE_UNAVAILABLE";
    public const string OPERATION_TIMED_OUT = "OPERATION_TIMED_OUT";
    public const string SERVICE_DEGRADATION = "SERVICE_DEGRADATION";

    /// <summary>
    /// Serialization errors - 400 Bad Request
    /// </summary>
    public const string SERIALIZATION_ERROR = "SERIALIZATION_ERROR";
    /// <summary>
    /// All three serialization codes map to 400 and are not retryable, so a serialization failure
    /// is reported as a client error.
    /// </summary>
    public const string DESERIALIZATION_ERROR = "DESERIALIZATION_ERROR";
    public const string JSON_PARSING_ERROR = "JSON_PARSING_ERROR";

    /// <summary>
    /// Migration errors
    /// </summary>
    public const string SCHEMA_MIGRATION_FAILED = "SCHEMA_MIGRATION_FAILED";
    /// <summary>
    /// Maps to 400, while the two migration-failure codes map to 500; none of the migration codes
    /// is retryable.
    /// </summary>
    public const string INCOMPATIBLE_SCHEMA = "INCOMPATIBLE_SCHEMA";
    public const string DATA_MIGRATION_FAILED = "DATA_MIGRATION_FAILED";

    /// <summary>
    /// Holds one ErrorInfo per built-in code, keyed by the constants above with the default
    /// ordinal, case-sensitive string comparison. It is shared by every caller and changed by
    /// RegisterCustomErrorCode, and GetAllErrorCodes hands out its live Keys collection rather than
    /// a snapshot. The collection initializer calls Add, so a repeated key here would throw when
    /// the type initializes.
    /// </summary>
    private static readonly Dictionary<string, ErrorInfo> _errorCodeMap = new()
    {
        // Validation errors
        { VALIDATION_ERROR, new ErrorInfo { StatusCode = 400, Message = "A validation error occurred.", IsRetryable = false, Category = ErrorCategory.Validation } },
        { REQUIRED_FIELD_MISSING, new ErrorInfo { StatusCode = 400, Message = "A required field is missing.", IsRetryable = false, Category = ErrorCategory.Validation } },
        { INVALID_TYPE, new ErrorInfo { StatusCode = 400, Message = "Invalid type for the field.", IsRetryable = false, Category = ErrorCategory.Validation } },
        { INVALID_FILTER, new ErrorInfo { StatusCode = 400, Message = "The filter expression is invalid.", IsRetryable = false, Category = ErrorCategory.Validation } },
        { INVALID_SORT, new ErrorInfo { StatusCode = 400, Message = "The sort expression is invalid.", IsRetryable = false, Category = ErrorCategory.Validation } },
        { INVALID_PAGINATION, new ErrorInfo { StatusCode = 400, Message = "Invalid pagination parameters.", IsRetryable = false, Category = ErrorCategory.Validation } },
        { SCHEMA_MISMATCH, new ErrorInfo { StatusCode = 400, Message = "The data schema does not match the expected schema.", IsRetryable = false, Category = ErrorCategory.Validation } },
        { DUPLICATE_KEY, new ErrorInfo { StatusCode = 409, Message = "A duplicate key violation occurred.", IsRetryable = false, Category = ErrorCategory.Conflict } },
        { CONSTRAINT_VIOLATION, new ErrorInfo { StatusCode = 400, Message = "A constraint violation occurred.", IsRetryable = false, Category = ErrorCategory.Validation } },

        // Security errors
        { UNAUTHENTICATED, new ErrorInfo { StatusCode = 401, Message = "Authentication is required.", IsRetryable = false, Category = ErrorCategory.Security } },
        { UNAUTHORIZED, new ErrorInfo { StatusCode = 403, Message = "You do not have permission to perform this operation.", IsRetryable = false, Category = ErrorCategory.Security } },
        { PERMISSION_DENIED, new ErrorInfo { StatusCode = 403, Message = "Permission denied.", IsRetryable = false, Category = ErrorCategory.Security } },
        { INVALID_API_KEY, new ErrorInfo { StatusCode = 401, Message = "Invalid API key.", IsRetryable = false, Category = ErrorCategory.Security } },
        { TOKEN_EXPIRED, new ErrorInfo { StatusCode = 401, Message = "Token has expired.", IsRetryable = true, Category = ErrorCategory.Security } },

        // Not found errors
        { COLLECTION_NOT_FOUND, new ErrorInfo { StatusCode = 404, Message = "The specified collection was not found.", IsRetryable = false, Category = ErrorCategory.NotFound } },
        { ITEM_NOT_FOUND, new ErrorInfo { StatusCode = 404, Message = "The requested item was not found.", IsRetryable = false, Category = ErrorCategory.NotFound } },
        { FIELD_NOT_FOUND, new ErrorInfo { StatusCode = 404, Message = "The specified field was not found.", IsRetryable = false, Category = ErrorCategory.NotFound } },

        // Conflict errors
        { CONFLICT, new ErrorInfo { StatusCode = 409, Message = "A conflict occurred during the operation.", IsRetryable = false, Category = ErrorCategory.Conflict } },
        { ALREADY_EXISTS, new ErrorInfo { StatusCode = 409, Message = "The resource already exists.", IsRetryable = false, Category = ErrorCategory.Conflict } },

        // Query errors
        { QUERY_TOO_COMPLEX, new ErrorInfo { StatusCode = 400, Message = "The query is too complex. Please reduce the number of fields or the depth of nested queries.", IsRetryable = false, Category = ErrorCategory.Query } },
        { QUERY_TIMEOUT, new ErrorInfo { StatusCode = 408, Message = "The query timed out.", IsRetryable = true, Category = ErrorCategory.Query } },
        { MAX_DEPTH_EXCEEDED, new ErrorInfo { StatusCode = 400, Message = "The maximum query depth has been exceeded.", IsRetryable = false, Category = ErrorCategory.Query } },
        { MAX_PAGE_SIZE_EXCEEDED, new ErrorInfo { StatusCode = 400, Message = "The requested page size exceeds the maximum allowed.", IsRetryable = false, Category = ErrorCategory.Query } },

        // Rate limiting errors
        { RATE_LIMITED, new ErrorInfo { StatusCode = 429, Message = "Rate limit exceeded. Please try again later.", IsRetryable = true, Category = ErrorCategory.RateLimiting } },
        { TOO_MANY_REQUESTS, new ErrorInfo { StatusCode = 429, Message = "Too many requests. Please try again later.", IsRetryable = true, Category = ErrorCategory.RateLimiting } },

        // Database errors
        { DATABASE_ERROR, new ErrorInfo { StatusCode = 500, Message = "A database error occurred.", IsRetryable = true, Category = ErrorCategory.Database } },
        { DATABASE_CONNECTION_FAILED, new ErrorInfo { StatusCode = 503, Message = "Failed to connect to the database.", IsRetryable = true, Category = ErrorCategory.Database } },
        { DATABASE_TIMEOUT, new ErrorInfo { StatusCode = 504, Message = "Database operation timed out.", IsRetryable = true, Category = ErrorCategory.Database } },
        { TRANSACTION_FAILED, new ErrorInfo { StatusCode = 500, Message = "Transaction failed.", IsRetryable = true, Category = ErrorCategory.Database } },

        // Internal server errors
        { INTERNAL_SERVER_ERROR, new ErrorInfo { StatusCode = 500, Message = "An internal server error occurred.", IsRetryable = false, Category = ErrorCategory.Server } },
        { SERVICE_UNAVAILABLE, new ErrorInfo { StatusCode = 503, Message = "Service is temporarily unavailable.", IsRetryable = true, Category = ErrorCategory.Server } },
        { OPERATION_TIMED_OUT, new ErrorInfo { StatusCode = 504, Message = "The operation timed out.", IsRetryable = true, Category = ErrorCategory.Server } },
        { SERVICE_DEGRADATION, new ErrorInfo { StatusCode = 503, Message = "Service is operating in a degraded state.", IsRetryable = true, Category = ErrorCategory.Server } },

        // Serialization errors
        { SERIALIZATION_ERROR, new ErrorInfo { StatusCode = 400, Message = "Failed to serialize the data.", IsRetryable = false, Category = ErrorCategory.Serialization } },
        { DESERIALIZATION_ERROR, new ErrorInfo { StatusCode = 400, Message = "Failed to deserialize the data.", IsRetryable = false, Category = ErrorCategory.Serialization } },
        { JSON_PARSING_ERROR, new ErrorInfo { StatusCode = 400, Message = "Failed to parse JSON data.", IsRetryable = false, Category = ErrorCategory.Serialization } },

        // Migration errors
        { SCHEMA_MIGRATION_FAILED, new ErrorInfo { StatusCode = 500, Message = "Schema migration failed.", IsRetryable = false, Category = ErrorCategory.Migration } },
        { INCOMPATIBLE_SCHEMA, new ErrorInfo { StatusCode = 400, Message = "Incompatible schema version.", IsRetryable = false, Category = ErrorCategory.Migration } },
        { DATA_MIGRATION_FAILED, new ErrorInfo { StatusCode = 500, Message = "Data migration failed.", IsRetryable = false, Category = ErrorCategory.Migration } }
    };

    /// <summary>
    /// Gets information about an error code.
    /// </summary>
    public static ErrorInfo GetErrorInfo(string errorCode)
    {
        // A hit returns the shared ErrorInfo instance from the map; its properties are init-only,
        // so callers cannot alter the entry through it. A null code makes TryGetValue throw
        // ArgumentNullException instead of reaching the fallback.
        if (_errorCodeMap.TryGetValue(errorCode, out var info))
            return info;
        // Any code not in the map, such as a misspelled or differently cased one like
        // "rate_limited", gets a new fallback object: 500, not retryable, Server category.
        // IsRetryable and GetStatusCode therefore return false and 500 for it.
        return new ErrorInfo { StatusCode = 500, Message = "An unknown error occurred.", IsRetryable = false, Category = ErrorCategory.Server };
    }

    /// <summary>
    /// Gets all available error codes.
    /// </summary>
    public static IEnumerable<string> GetAllErrorCodes() => _errorCodeMap.Keys;

    /// <summary>
    /// Gets error codes by category.
    /// </summary>
    public static IEnumerable<string> GetErrorCodesByCategory(ErrorCategory category) =>
        _errorCodeMap.Where(kvp => kvp.Value.Category == category).Select(kvp => kvp.Key);

    /// <summary>
    /// Checks if an error code is retryable.
    /// </summary>
    public static bool IsRetryable(string errorCode) => GetErrorInfo(errorCode).IsRetryable;

    /// <summary>
    /// Gets the HTTP status code for an error code.
    /// </summary>
    public static int GetStatusCode(string errorCode) => GetErrorInfo(errorCode).StatusCode;

    /// <summary>
    /// Registers a custom error code.
    /// </summary>
    public static void RegisterCustomErrorCode(
        string errorCode,
        int statusCode,
        string message,
        bool isRetryable = false,
        ErrorCategory category = ErrorCategory.Server)
    {
        // The indexer adds the code or overwrites an existing entry, built-in ones included, so
        // registering "RATE_LIMITED" with 503 changes what GetStatusCode and FromErrorCode return
        // for it from then on. Factory methods that hard-code their status are not affected.
        _errorCodeMap[errorCode] = new ErrorInfo
        {
            StatusCode = statusCode,
            Message = message,
            IsRetryable = isRetryable,
            Category = category
        };
    }

    /// <summary>
    /// Immutable description of one code; with init-only setters an entry can only be replaced in
    /// the map, not edited in place.
    /// </summary>
    public class ErrorInfo
    {
        /// <summary>
        /// HTTP status to report; the built-in entries use 400, 401, 403, 404, 408, 409, 429, 500,
        /// 503 and 504.
        /// </summary>
        public int StatusCode { get; init; }
        /// <summary>
        /// Defaults to empty when an initializer omits it; RegisterCustomErrorCode always assigns
        /// the caller's message, null included.
        /// </summary>
        public string Message { get; init; } = string.Empty;
        /// <summary>
        /// Read by IsRetryable; true in the map for QUERY_TIMEOUT, the rate-limiting codes, all
        /// database codes, the three non-internal server codes and TOKEN_EXPIRED.
        /// </summary>
        public bool IsRetryable { get; init; }
        /// <summary>
        /// Grouping used by GetErrorCodesByCategory; it need not follow the status, as
        /// DUPLICATE_KEY shows.
        /// </summary>
        public ErrorCategory Category { get; init; }
    }

    /// <summary>
    /// Every member is used by at least one built-in entry, so each category query over the
    /// built-in map returns at least one code; Server is also the category for unknown codes and
    /// the default for custom ones.
    /// </summary>
    public enum ErrorCategory
    {
        Validation,
        Security,
        NotFound,
        Conflict,
        Query,
        RateLimiting,
        Database,
        Server,
        Serialization,
        Migration
    }
}
