using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using fenritor.Client.Encryption;

namespace fenritor.Client.Attributes;

/// <summary>
/// Provides JSON serialization options with Uni converters baked in.
/// </summary>
public static class FenritorJsonSerializerOptions
{
    /// <summary>
    /// The shared default options instance used by most client API calls. It carries the same
    /// converters as <see cref="Create()"/> (UniFieldJsonConverterFactory, EnumJsonConverterFactory,
    /// DateTimeConverter, DateTimeOffsetConverter) with no encryption service wired in, and is read-only.
    /// </summary>
    public static JsonSerializerOptions Default => DefaultOptions.Value;

    /// <summary>
    /// Built on first use of Default. Lazy's default thread-safe mode means concurrent first
    /// callers all receive the same instance.
    /// </summary>
    private static readonly Lazy<JsonSerializerOptions> DefaultOptions = new(() =>
    {
        var created = Create(null);
        // Freezing stops any caller from changing the shared settings or converters. MakeReadOnly
        // throws when no TypeInfoResolver is set, so populateMissingResolver supplies the default
        // reflection resolver first.
        created.MakeReadOnly(populateMissingResolver: true);
        return created;
    });

    /// <summary>
    /// Creates JsonSerializerOptions with all Fenritor converters including field encryption support.
    /// </summary>
    /// <returns>Configured JsonSerializerOptions for Fenritor serialization.</returns>
    public static JsonSerializerOptions Create()
    {
        // Returns a new, mutable instance on each call, unlike the frozen Default.
        return Create(null);
    }

    /// <summary>
    /// Creates JsonSerializerOptions with all Fenritor converters including field encryption support.
    /// </summary>
    /// <param name="encryptionService">Optional encryption service for encrypting/decrypting field values</param>
    /// <returns>Configured JsonSerializerOptions for Fenritor serialization.</returns>
    public static JsonSerializerOptions Create(FieldEncryptionService? encryptionService)
    {
        // System.Text.Json uses the first converter that can handle a type, so list order decides
        // precedence where these overlap. IgnoreCycles writes null for a repeated reference
        // instead of throwing.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            Converters =
            {
                new UniFieldJsonConverterFactory(encryptionService),
                new EnumJsonConverterFactory(),
                new DateTimeConverter(),
                new DateTimeOffsetConverter()
            }
        };

        return options;
    }
}
