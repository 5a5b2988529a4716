/*
 * Holds a static catalog that maps string error codes to an ErrorInfo holding an HTTP status code,
 * a default message, a retry flag and a category. The constants name the codes and key the private
 * dictionary, which is filled once when the type initializes. Every lookup helper goes through
 * GetErrorInfo, which falls back to a generic 500 Server entry for any code it does not hold.
 * RegisterCustomErrorCode writes into the same dictionary, so later lookups, enumeration and
 * category queries all see what it adds or replaces. Codes match case-sensitively under the
 * dictionary's default string comparer.
 */
using System.Collections.Generic;
using System.Linq;

namespace fenritor.Client.Exceptions
{
    /// <summary>
    /// Each constant's value is spelled exactly as its name, so a code received as text matches the
    /// constant and its dictionary key directly.
    /// </summary>
    public static class ErrorCodes
    {
        // Validation Errors (400)
        public const string VALIDATION_ERROR = "VALIDATION_ERROR";
        public const string REQUIRED_FIELD_MISSING = "REQUIRED_FIELD_MISSING";
        public const string INVALID_TYPE = "INVALID_TYPE";
        public const string INVALID_FILTER = "INVALID_FILTER";
        public const string INVALID_SORT = "INVALID_SORT";
        public const string INVALID_PAGINATION = "INVALID_PAGINATION";
        public const string SCHEMA_MISMATCH = "SCHEMA_MISMATCH";
        /// <summary>
        /// Although it sits with the validation constants, DUPLICATE_KEY maps to 409 with the
        /// Conflict category, so GetErrorCodesByCategory(Validation) does not return it.
        /// </summary>
        public const string DUPLICATE_KEY = "DUPLICATE_KEY";
        public const string CONSTRAINT_VIOLATION = "CONSTRAINT_VIOLATION";

        // Security Errors (401, 403)
        public const string UNAUTHENTICATED = "UNAUTHENTICATED";
        /// <summary>
        /// UNAUTHORIZED maps to 403, like PERMISSION_DENIED, while UNAUTHENTICATED, INVALID_API_KEY
        /// and TOKEN_EXPIRED map to 401.
        /// </summary>
        public const string UNAUTHORIZED = "UNAUTHORIZED";
        public const string PERMISSION_DENIED = "PERMISSION_DENIED";
        public const string INVALID_API_KEY = "INVALID_API_KEY";
        /// <summary>
        /// TOKEN_EXPIRED is the only security code marked retryable.
        /// </summary>
        public const string TOKEN_EXPIRED = "TOKEN_EXPIRED";

        // Not Found Errors (404)
        public const string COLLECTION_NOT_FOUND = "COLLECTION_NOT_FOUND";
        /// <summary>
        /// All three not-found codes map to 404 and are not retryable.
        /// </summary>
        public const string ITEM_NOT_FOUND = "ITEM_NOT_FOUND";
        public const string FIELD_NOT_FOUND = "FIELD_NOT_FOUND";

        // Conflict Errors (409)
        public const string CONFLICT = "CONFLICT";
        /// <summary>
        /// Both conflict codes map to 409 and are not retryable, matching DUPLICATE_KEY.
        /// </summary>
        public const string ALREADY_EXISTS = "ALREADY_EXISTS";

        // Query Errors (400, 408)
        public const string QUERY_TOO_COMPLEX = "QUERY_TOO_COMPLEX";
        /// <summary>
        /// QUERY_TIMEOUT maps to 408 and is the only retryable query code; the other three query
        /// codes are 400.
        /// </summary>
        public const string QUERY_TIMEOUT = "QUERY_TIMEOUT";
        public const string MAX_DEPTH_EXCEEDED = "MAX_DEPTH_EXCEEDED";
        public const string MAX_PAGE_SIZE_EXCEEDED = "MAX_PAGE_SIZE_EXCEEDED";

        // Rate Limiting (429)
        public const string RATE_LIMITED = "RATE_LIMITED";
        /// <summary>
        /// Both rate-limiting codes map to 429 and are retryable.
        /// </summary>
        public const string TOO_MANY_REQUESTS = "TOO_MANY_REQUESTS";

        // Database Errors (500, 503, 504)
        public const string DATABASE_ERROR = "DATABASE_ERROR";
        /// <summary>
        /// All four database codes are retryable: connection failure maps to 503, timeout to 504,
        /// and the general error and transaction failure to 500.
        /// </summary>
        public const string DATABASE_CONNECTION_FAILED = "DATABASE_CONNECTION_FAILED";
        public const string DATABASE_TIMEOUT = "DATABASE_TIMEOUT";
        public const string TRANSACTION_FAILED = "TRANSACTION_FAILED";

        // Server Errors (500, 503, 504)
        public const string INTERNAL_SERVER_ERROR = "INTERNAL_SERVER_ERROR";
        /// <summary>
        /// INTERNAL_SERVER_ERROR is the only server code that is not retryable; the 503 and 504
        /// codes in this group are retryable.
        /// </summary>
        public const string SERVICE_UNAVAILABLE = "SERVICE_UNAVAILABLE";
        public const string OPERATION_TIMED_OUT = "OPERATION_TIMED_OUT";
        public const string SERVICE_DEGRADATION = "SERVICE_DEGRADATION";

        // Serialization Errors (400, 500)
        public const string SERIALIZATION_ERROR = "SERIALIZATION_ERROR";
        /// <summary>
        /// All three serialization codes map to 400 in the table below, SERIALIZATION_ERROR
        /// included.
        /// </summary>
        public const string DESERIALIZATION_ERROR = "DESERIALIZATION_ERROR";
        public const string JSON_PARSING_ERROR = "JSON_PARSING_ERROR";

        // Migration Errors (500)
        public const string SCHEMA_MIGRATION_FAILED = "SCHEMA_MIGRATION_FAILED";
        /// <summary>
        /// INCOMPATIBLE_SCHEMA maps to 400, while both migration failure codes map to 500; none of
        /// the three is retryable.
        /// </summary>
        public const string INCOMPATIBLE_SCHEMA = "INCOMPATIBLE_SCHEMA";
        public const string DATA_MIGRATION_FAILED = "DATA_MIGRATION_FAILED";

        /// <summary>
        /// Starts with 39 entries, one for each constant above. Indexer initializers assign rather
        /// than add, so a repeated key would keep its last entry instead of throwing during type
        /// initialization. RegisterCustomErrorCode changes this same instance at runtime.
        /// </summary>
        private static readonly Dictionary<string, ErrorInfo> _errorCodeMap = new()
        {
            // Validation Errors (400)
            [VALIDATION_ERROR] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "A validation error occurred.",
                IsRetryable = false,
                Category = ErrorCategory.Validation
            },
            [REQUIRED_FIELD_MISSING] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "A required field is missing.",
                IsRetryable = false,
                Category = ErrorCategory.Validation
            },
            [INVALID_TYPE] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "Invalid type for the field.",
                IsRetryable = false,
                Category = ErrorCategory.Validation
            },
            [INVALID_FILTER] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "The filter expression is invalid.",
                IsRetryable = false,
                Category = ErrorCategory.Validation
            },
            [INVALID_SORT] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "The sort expression is invalid.",
                IsRetryable = false,
                Category = ErrorCategory.Validation
            },
            [INVALID_PAGINATION] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "Invalid pagination parameters.",
                IsRetryable = false,
                Category = ErrorCategory.Validation
            },
            [SCHEMA_MISMATCH] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "The data schema does not match the expected schema.",
                IsRetryable = false,
                Category = ErrorCategory.Validation
            },
            [DUPLICATE_KEY] = new ErrorInfo
            {
                StatusCode = 409,
                Message = "A duplicate key violation occurred.",
                IsRetryable = false,
                Category = ErrorCategory.Conflict
            },
            [CONSTRAINT_VIOLATION] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "A constraint violation occurred.",
                IsRetryable = false,
                Category = ErrorCategory.Validation
            },

            // Security Errors (401, 403)
            [UNAUTHENTICATED] = new ErrorInfo
            {
                StatusCode = 401,
                Message = "Authentication is required.",
                IsRetryable = false,
                Category = ErrorCategory.Security
            },
            [UNAUTHORIZED] = new ErrorInfo
            {
                StatusCode = 403,
                Message = "You do not have permission to perform this operation.",
                IsRetryable = false,
                Category = ErrorCategory.Security
            },
            [PERMISSION_DENIED] = new ErrorInfo
            {
                StatusCode = 403,
                Message = "Permission denied.",
                IsRetryable = false,
                Category = ErrorCategory.Security
            },
            [INVALID_API_KEY] = new ErrorInfo
            {
                StatusCode = 401,
                Message = "Invalid API key.",
                IsRetryable = false,
                Category = ErrorCategory.Security
            },
            [TOKEN_EXPIRED] = new ErrorInfo
            {
                StatusCode = 401,
                Message = "Token has expired.",
                IsRetryable = true,
                Category = ErrorCategory.Security
            },

            // Not Found Errors (404)
            [COLLECTION_NOT_FOUND] = new ErrorInfo
            {
                StatusCode = 404,
                Message = "The specified collection was not found.",
                IsRetryable = false,
                Category = ErrorCategory.NotFound
            },
            [ITEM_NOT_FOUND] = new ErrorInfo
            {
                StatusCode = 404,
                Message = "The requested item was not found.",
                IsRetryable = false,
                Category = ErrorCategory.NotFound
            },
            [FIELD_NOT_FOUND] = new ErrorInfo
            {
                StatusCode = 404,
                Message = "The specified field was not found.",
                IsRetryable = false,
                Category = ErrorCategory.NotFound
            },

            // Conflict Errors (409)
            [CONFLICT] = new ErrorInfo
            {
                StatusCode = 409,
                Message = "A conflict occurred during the operation.",
                IsRetryable = false,
                Category = ErrorCategory.Conflict
            },
            [ALREADY_EXISTS] = new ErrorInfo
            {
                StatusCode = 409,
                Message = "The resource already exists.",
                IsRetryable = false,
                Category = ErrorCategory.Conflict
            },

            // Query Errors (400, 408)
            [QUERY_TOO_COMPLEX] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "The query is too complex. Please reduce the number of fields or the depth of nested queries.",
                IsRetryable = false,
                Category = ErrorCategory.Query
            },
            [QUERY_TIMEOUT] = new ErrorInfo
            {
                StatusCode = 408,
                Message = "The query timed out.",
                IsRetryable = true,
                Category = ErrorCategory.Query
            },
            [MAX_DEPTH_EXCEEDED] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "The maximum query depth has been exceeded.",
                IsRetryable = false,
                Category = ErrorCategory.Query
            },
            [MAX_PAGE_SIZE_EXCEEDED] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "The requested page size exceeds the maximum allowed.",
                IsRetryable = false,
                Category = ErrorCategory.Query
            },

            // Rate Limiting (429)
            [RATE_LIMITED] = new ErrorInfo
            {
                StatusCode = 429,
                Message = "Rate limit exceeded. Please try again later.",
                IsRetryable = true,
                Category = ErrorCategory.RateLimiting
            },
            [TOO_MANY_REQUESTS] = new ErrorInfo
            {
                StatusCode = 429,
                Message = "Too many requests. Please try again later.",
                IsRetryable = true,
                Category = ErrorCategory.RateLimiting
            },

            // Database Errors (500, 503, 504)
            [DATABASE_ERROR] = new ErrorInfo
            {
                StatusCode = 500,
                Message = "A database error occurred.",
                IsRetryable = true,
                Category = ErrorCategory.Database
            },
            [DATABASE_CONNECTION_FAILED] = new ErrorInfo
            {
                StatusCode = 503,
                Message = "Failed to connect to the database.",
                IsRetryable = true,
                Category = ErrorCategory.Database
            },
            [DATABASE_TIMEOUT] = new ErrorInfo
            {
                StatusCode = 504,
                Message = "Database operation timed out.",
                IsRetryable = true,
                Category = ErrorCategory.Database
            },
            [TRANSACTION_FAILED] = new ErrorInfo
            {
                StatusCode = 500,
                Message = "Transaction failed.",
                IsRetryable = true,
                Category = ErrorCategory.Database
            },

            // Server Errors (500, 503, 504)
            [INTERNAL_SERVER_ERROR] = new ErrorInfo
            {
                StatusCode = 500,
                Message = "An internal server error occurred.",
                IsRetryable = false,
                Category = ErrorCategory.Server
            },
            [SERVICE_UNAVAILABLE] = new ErrorInfo
            {
                StatusCode = 503,
                Message = "Service is temporarily unavailable.",
                IsRetryable = true,
                Category = ErrorCategory.Server
            },
            [OPERATION_TIMED_OUT] = new ErrorInfo
            {
                StatusCode = 504,
                Message = "The operation timed out.",
                IsRetryable = true,
                Category = ErrorCategory.Server
            },
            [SERVICE_DEGRADATION] = new ErrorInfo
            {
                StatusCode = 503,
                Message = "Service is operating in a degraded state.",
                IsRetryable = true,
                Category = ErrorCategory.Server
            },

            // Serialization Errors (400, 500)
            [SERIALIZATION_ERROR] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "Failed to serialize the data.",
                IsRetryable = false,
                Category = ErrorCategory.Serialization
            },
            [DESERIALIZATION_ERROR] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "Failed to deserialize the data.",
                IsRetryable = false,
                Category = ErrorCategory.Serialization
            },
            [JSON_PARSING_ERROR] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "Failed to parse JSON data.",
                IsRetryable = false,
                Category = ErrorCategory.Serialization
            },

            // Migration Errors (500)
            [SCHEMA_MIGRATION_FAILED] = new ErrorInfo
            {
                StatusCode = 500,
                Message = "Schema migration failed.",
                IsRetryable = false,
                Category = ErrorCategory.Migration
            },
            [INCOMPATIBLE_SCHEMA] = new ErrorInfo
            {
                StatusCode = 400,
                Message = "Incompatible schema version.",
                IsRetryable = false,
                Category = ErrorCategory.Migration
            },
            [DATA_MIGRATION_FAILED] = new ErrorInfo
            {
                StatusCode = 500,
                Message = "Data migration failed.",
                IsRetryable = false,
                Category = ErrorCategory.Migration
            }
        };

        /// <summary>
        /// Returns the stored instance for a known code. For any other code it builds a new entry
        /// with status 500, not retryable, category Server; for example, "NOPE" gives 500 and
        /// IsRetryable false. A null code makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public static ErrorInfo GetErrorInfo(string errorCode)
        {
            if (_errorCodeMap.TryGetValue(errorCode, out var errorInfo))
            {
                return errorInfo;
            }

            // Built fresh on each call rather than stored, so an unknown code never enters the map
            // and never appears in GetAllErrorCodes.
            return new ErrorInfo
            {
                StatusCode = 500,
                Message = "An unknown error occurred.",
                IsRetryable = false,
                Category = ErrorCategory.Server
            };
        }

        /// <summary>
        /// Returns the dictionary's live key collection rather than a copy, so codes registered
        /// after the call also appear when it is enumerated.
        /// </summary>
        public static IEnumerable<string> GetAllErrorCodes() => _errorCodeMap.Keys;

        /// <summary>
        /// The query is lazy and filters entries only when enumerated, so it reflects any
        /// registrations made before then. For example, Migration yields the three migration codes.
        /// </summary>
        public static IEnumerable<string> GetErrorCodesByCategory(ErrorCategory category)
        {
            return _errorCodeMap
                .Where(kvp => kvp.Value.Category == category)
                .Select(kvp => kvp.Key);
        }

        /// <summary>
        /// An unregistered code reads as not retryable through the GetErrorInfo fallback.
        /// </summary>
        public static bool IsRetryable(string errorCode)
        {
            return GetErrorInfo(errorCode).IsRetryable;
        }

        /// <summary>
        /// An unregistered code reads as 500 through the GetErrorInfo fallback.
        /// </summary>
        public static int GetStatusCode(string errorCode)
        {
            return GetErrorInfo(errorCode).StatusCode;
        }

        /// <summary>
        /// Adds a new code or replaces an existing one, built-in codes included. For example,
        /// registering VALIDATION_ERROR with 422 makes GetStatusCode(VALIDATION_ERROR) return 422
        /// from then on. The status code and message are stored without any checks, and the
        /// category defaults to Server, like the unknown-code fallback.
        /// </summary>
        public static void RegisterCustomErrorCode(
            string errorCode,
            int statusCode,
            string message,
            bool isRetryable = false,
            ErrorCategory category = ErrorCategory.Server)
        {
            // The indexer overwrites any existing entry instead of throwing, and a null errorCode
            // throws ArgumentNullException.
            _errorCodeMap[errorCode] = new ErrorInfo
            {
                StatusCode = statusCode,
                Message = message,
                IsRetryable = isRetryable,
                Category = category
            };
        }

        /// <summary>
        /// Its properties are init-only, so an instance handed out by GetErrorInfo cannot be
        /// changed; only RegisterCustomErrorCode can change what a code maps to, by replacing the
        /// whole entry.
        /// </summary>
        public class ErrorInfo
        {
            public int StatusCode { get; init; }
            /// <summary>
            /// Defaults to empty, so an ErrorInfo built without a message holds an empty string.
            /// </summary>
            public string Message { get; init; } = string.Empty;
            public bool IsRetryable { get; init; }
            /// <summary>
            /// An ErrorInfo built without a category gets the enum default, Validation, because
            /// that is its first member.
            /// </summary>
            public ErrorCategory Category { get; init; }
        }

        /// <summary>
        /// Serves as the grouping key for GetErrorCodesByCategory. Server is the category used both
        /// by the unknown-code fallback and by RegisterCustomErrorCode when none is given.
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
}
