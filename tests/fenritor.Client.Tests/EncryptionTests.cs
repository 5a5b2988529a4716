/*
 * Tests field-level encryption in the client. A model marks a text field and an int field as
 * encrypted, and clients are given a base64 master key through their options. The first test reads
 * the stored row over plain HTTP to confirm the encrypted values never appear in clear text. It
 * then reads the same row through the client to get plain values back. The second test shows a
 * wrong key failing while JSON is read, and a client with no key refusing to write such a model.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using fenritor.Client.Attributes;
using Xunit;

namespace fenritor.Tests;

[UniCollection("Patients")]
public class Patient
{
    [UniSystemField("id")]
    public string? Id { get; set; }

    [UniField("name")]
    public string Name { get; set; } = string.Empty;

    [UniField("ssn", IsEncrypted = true)]
    public string? Ssn { get; set; }

    /// <summary>
    /// Encrypted despite being an int, so its stored form is a string and not a number.
    /// </summary>
    [UniField("visits", IsEncrypted = true)]
    public int Visits { get; set; }
}

public class EncryptionTests
{
    /// <summary>
    /// One random 256-bit key shared by every client built with it in this class, so a writer and a
    /// reader using Key agree.
    /// </summary>
    private static readonly string Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    [Fact]
    public async Task EncryptedFields_TravelAndRestAsCiphertextAndReadBackPlain()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client(options => options.FieldEncryptionMasterKeyBase64 = Key);
        await client.CreateCollectionAsync<Patient>();

        var created = await client.CreateAsync(new Patient { Name = "Ann", Ssn = "123-45-6789", Visits = 7 });

        using var http = new HttpClient();
        var stored = JsonNode.Parse(await http.GetStringAsync($"{server.Url}/api/v1/collections/Patients/{created.Id}"))!["Data"]!;
        Assert.Equal("Ann", (string?)stored["name"]);
        Assert.DoesNotContain("123-45-6789", stored.ToJsonString());
        // The int 7 is stored as a JSON string, because ciphertext replaces the numeric value.
        Assert.Equal(JsonValueKind.String, stored["visits"]!.GetValueKind());

        var read = (await client.GetByIdAsync<Patient>(created.Id!))!;
        Assert.Equal(("Ann", "123-45-6789", 7), (read.Name, read.Ssn, read.Visits));
    }

    [Fact]
    public async Task EncryptedFields_FailWithAWrongKeyAndAreRefusedWithoutOne()
    {
        await using var server = await TestServer.StartAsync();
        var writer = server.Client(options => options.FieldEncryptionMasterKeyBase64 = Key);
        await writer.CreateCollectionAsync<Patient>();
        var created = await writer.CreateAsync(new Patient { Name = "Bo", Ssn = "987" });

        // A fresh random key almost surely differs from Key, so decrypting "ssn" fails during
        // deserialization.
        var wrongKey = server.Client(options => options.FieldEncryptionMasterKeyBase64 = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        var error = await Assert.ThrowsAsync<JsonException>(() => wrongKey.GetByIdAsync<Patient>(created.Id!));
        Assert.Contains("Failed to decrypt property 'ssn'", error.Message);

        var noKey = server.Client();
        // The refusal surfaces as HttpRequestException, with the client's
        // InvalidOperationException as its inner exception.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => noKey.CreateAsync(new Patient { Name = "Cy", Ssn = "1" }));
        Assert.Contains("no field encryption key is configured", Assert.IsType<InvalidOperationException>(refused.InnerException).Message);
    }
}
