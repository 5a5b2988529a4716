/*
 * Carries the details of a failed Fenritor API call: an HTTP status, an error code, when it
 * happened, an optional retry delay and path, and optional database and collection context.
 * Constructors that take no status leave the defaults of 500 and INTERNAL_SERVER_ERROR in place.
 * IsClientError and IsServerError sort the status into ranges. ToJson writes the whole exception
 * as indented JSON and leaves out null members, and ToString gives a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace fenritor.Client.Exceptions;

public partial class FenritorApiException : Exception
{
    /// <summary>
    /// Constructors without a status keep 500, so with IsServerError those exceptions count as
    /// server errors.
    /// </summary>
    public int StatusCode { get; set; } = 500;
    public string ErrorCode { get; set; } = "INTERNAL_SERVER_ERROR";
    /// <summary>
    /// The initializer runs when the instance is constructed, so this records creation time in UTC
    /// rather than when the exception was thrown.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public TimeSpan? RetryAfter { get; set; }
    public string[]? Path { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, object>? Context { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DatabaseError { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CollectionName { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OperationType { get; set; }

    /// <summary>
    /// The range is 400 to 499 inclusive: 404 gives true and 500 gives false. JsonIgnore keeps this
    /// derived flag out of ToJson's output.
    /// </summary>
    [JsonIgnore]
    public bool IsClientError => StatusCode >= 400 && StatusCode < 500;

    /// <summary>
    /// The range is 500 to 599 inclusive. A status outside both ranges, such as 302 or 0, makes
    /// both flags false.
    /// </summary>
    [JsonIgnore]
    public bool IsServerError => StatusCode >= 500 && StatusCode < 600;

    public FenritorApiException()
    {
    }

    public FenritorApiException(string message) : base(message)
    {
    }

    public FenritorApiException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public FenritorApiException(int statusCode, string errorCode, string message) : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public FenritorApiException(int statusCode, string errorCode, string message, Exception innerException)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public string ToJson()
    {
        // Serializing the exception itself also writes base Exception members that
        // System.Text.Json can reach; TargetSite, the method that threw, is reflection data that
        // can't be written, so it is left out.
        return JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
            {
                Modifiers = { info => info.Properties.Where(p => p.Name == nameof(TargetSite)).ToList().ForEach(p => p.ShouldSerialize = (_, _) => false) }
            }
        });
    }

    public override string ToString()
    {
        // For status 404 and code NOT_FOUND this starts "[FenritorApiException: NOT_FOUND (404)]".
        // Unlike the base ToString, it leaves out the stack trace and the inner exception.
        return $"[FenritorApiException: {ErrorCode} ({StatusCode})] {Message}";
    }
}
