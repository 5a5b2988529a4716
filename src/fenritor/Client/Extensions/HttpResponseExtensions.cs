using System.Net.Http.Json;
using System.Text.Json;

namespace fenritor.Client.Extensions;

/// <summary>
/// Extension methods for working with HttpResponseMessage.
/// </summary>
public static class HttpResponseExtensions
{
    /// <summary>
    /// Reads the content as JSON and throws HttpRequestException if the response indicates failure.
    /// </summary>
    public static async Task<T> ReadAndThrowIfNotSuccessAsync<T>(this HttpResponseMessage response, JsonSerializerOptions options, string? requestContent = null, CancellationToken cancellationToken = default)
    {
        if (!response.IsSuccessStatusCode)
        {
            // The body is read as text before anything else, so an error reply that is not JSON
            // still shows in the message.
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            var errorMessage = $"Response status code does not indicate success: {response.StatusCode}.";
            if (!string.IsNullOrEmpty(requestContent))
            {
                // The request is included only when given, so callers can leave bodies out of
                // errors.
                errorMessage += $"\nRequest: {requestContent}";
            }
            errorMessage += $"\nResponse: {responseContent}";
            // The status code is set on the exception, so callers can branch on it without parsing
            // the message.
            throw new HttpRequestException(errorMessage, null, response.StatusCode);
        }

        // A JSON null body becomes null despite the non-null return type; the ! only silences the
        // warning.
        return (await response.Content.ReadFromJsonAsync<T>(options, cancellationToken))!;
    }

    /// <summary>
    /// Reads content as JSON if the response is successful, otherwise returns default(T).
    /// </summary>
    public static async Task<T?> ReadIfSuccessAsync<T>(this HttpResponseMessage response, JsonSerializerOptions options, CancellationToken cancellationToken = default)
    {
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<T>(options, cancellationToken);
        }

        // Failure gives default, so a reference type and a failed call both read as null, and a
        // value type as its zero.
        return default;
    }

    /// <summary>
    /// Gets the request content for error logging by serializing it as JSON.
    /// </summary>
    public static string GetRequestContentAsString<T>(this T entity, JsonSerializerOptions options)
    {
        try
        {
            return JsonSerializer.Serialize(entity, options);
        }
        catch
        {
            // Serialization failures are swallowed so building an error message can never throw
            // over the original failure.
            return "<serialization failed>";
        }
    }

    /// <summary>
    /// Checks if response indicates success (2xx status code).
    /// </summary>
    public static bool IsSuccess(this HttpResponseMessage response) => response.IsSuccessStatusCode;

    /// <summary>
    /// Checks if response indicates not found (404).
    /// </summary>
    public static bool IsNotFound(this HttpResponseMessage response) => response.StatusCode == System.Net.HttpStatusCode.NotFound;

    /// <summary>
    /// Checks if response has content.
    /// </summary>
    public static bool HasContent(this HttpResponseMessage response) => response.Content?.Headers.ContentLength > 0 || response.Content?.Headers.ContentLength == null;

    /// <summary>
    /// Gets the reason phrase or status code as string.
    /// </summary>
    public static string GetReasonPhrase(this HttpResponseMessage response) => string.IsNullOrEmpty(response.ReasonPhrase) ? response.StatusCode.ToString() : response.ReasonPhrase;
}
