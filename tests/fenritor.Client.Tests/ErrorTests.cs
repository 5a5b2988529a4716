/*
 * Tests the error side of the client library. This covers lookups in the ErrorCodes table,
 * including custom codes. It also covers FenritorApiException factories, their ToString and ToJson
 * forms, and the HttpResponseMessage extension helpers. The first two tests use no server. The
 * third sends raw requests to a TestServer and runs the extensions on the real responses.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using fenritor.Client.Attributes;
using fenritor.Client.Exceptions;
using fenritor.Client.Extensions;
using Xunit;

namespace fenritor.Tests;

public class ErrorTests
{
    [Fact]
    public void ErrorCodes_LookUpInfoCategoriesRetriesStatusesAndCustomCodes()
    {
        Assert.Equal(404, ErrorCodes.GetStatusCode(ErrorCodes.COLLECTION_NOT_FOUND));
        Assert.True(ErrorCodes.IsRetryable(ErrorCodes.RATE_LIMITED));
        Assert.False(ErrorCodes.IsRetryable(ErrorCodes.VALIDATION_ERROR));
        Assert.Contains(ErrorCodes.COLLECTION_NOT_FOUND, ErrorCodes.GetErrorCodesByCategory(ErrorCodes.ErrorCategory.NotFound));
        // An unknown code falls back to status 500 and a generic message instead of failing.
        Assert.Equal((500, "An unknown error occurred."), (ErrorCodes.GetStatusCode("NO_SUCH_CODE"), ErrorCodes.GetErrorInfo("NO_SUCH_CODE").Message));

        // Registers a custom code with its own status, retry flag and category, then checks that
        // every lookup returns those values.
        ErrorCodes.RegisterCustomErrorCode("TESTS_QUOTA", 507, "Out of room.", isRetryable: true, ErrorCodes.ErrorCategory.Database);
        Assert.Equal((507, true), (ErrorCodes.GetStatusCode("TESTS_QUOTA"), ErrorCodes.IsRetryable("TESTS_QUOTA")));
        Assert.Contains("TESTS_QUOTA", ErrorCodes.GetAllErrorCodes());
    }

    [Fact]
    public void ApiExceptionFactories_CarryCodesStatusesAndContextIntoJson()
    {
        var fromCode = FenritorApiException.FromErrorCode(ErrorCodes.DUPLICATE_KEY, "Books", new Dictionary<string, object> { ["field"] = "isbn" });
        // DUPLICATE_KEY maps to 409, and any 4xx status counts as a client error.
        Assert.Equal((409, ErrorCodes.DUPLICATE_KEY, "Books", true), (fromCode.StatusCode, fromCode.ErrorCode, fromCode.CollectionName, fromCode.IsClientError));

        var limited = FenritorApiException.RateLimited(30);
        // The retry delay in seconds is kept in Context under "retryAfter".
        Assert.Equal((429, 30), (limited.StatusCode, (int)limited.Context!["retryAfter"]));
        Assert.Equal(["title"], FenritorApiException.ValidationError("Title is required.", ["title"]).Path!);
        Assert.Equal(ErrorCodes.COLLECTION_NOT_FOUND, FenritorApiException.CollectionNotFound("Books").ErrorCode);
        // ToString prefixes the message with the type, code and status.
        Assert.Equal("[FenritorApiException: DUPLICATE_KEY (409)] " + fromCode.Message, fromCode.ToString());

        var json = JsonNode.Parse(fromCode.ToJson())!;
        Assert.Equal(("DUPLICATE_KEY", 409, "Books", "isbn"), ((string?)json["ErrorCode"], (int)json["StatusCode"]!, (string?)json["CollectionName"], (string?)json["Context"]!["field"]));
        // IsClientError is derived from the status and is left out of the JSON form.
        Assert.Null(json["IsClientError"]);

        // A factory-made exception that is actually thrown still serializes its 404 status.
        var thrown = Assert.Throws<FenritorApiException>(void () => throw FenritorApiException.NotFound("Book", "42"));
        Assert.Equal(404, (int)JsonNode.Parse(thrown.ToJson())!["StatusCode"]!);
    }

    [Fact]
    public async Task ResponseExtensions_ReadAnswersAndFailuresOfTheStandIn()
    {
        await using var server = await TestServer.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(server.Url) };
        var options = FenritorJsonSerializerOptions.Default;

        // The exists endpoint answers successfully with a body of false because Books was never
        // created.
        var exists = await http.GetAsync("/api/v1/collections/Books/exists");
        Assert.True(exists.IsSuccess() && exists.HasContent());
        Assert.False(await exists.ReadAndThrowIfNotSuccessAsync<bool>(options));

        var missing = await http.GetAsync("/api/v1/collections/Books/1");
        Assert.True(missing.IsNotFound());
        Assert.Equal("Not Found", missing.GetReasonPhrase());
        // On a failed response this helper returns null instead of throwing.
        Assert.Null(await missing.ReadIfSuccessAsync<JsonObject>(options));
        // Passing request content makes it appear in the exception message next to the server's
        // error code.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => missing.ReadAndThrowIfNotSuccessAsync<JsonObject>(options, "{\"id\":1}"));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
        Assert.Contains("Request: {\"id\":1}", error.Message);
        Assert.Contains("COLLECTION_NOT_FOUND", error.Message);
        // Serializes with the client options: the null Id is omitted and only "name" remains.
        Assert.Equal("{\"name\":\"Ann\"}", new Author { Name = "Ann" }.GetRequestContentAsString(options));
    }
}
