/*
 * Defines model kinds at numbered schema versions with steps that move data between versions, then
 * tests SchemaMigrationService and VersionAwareJsonConverterFactory on them. Person's two steps
 * are found by scanning the test assembly. Account's version and step come from its own
 * attributes, so a fresh service handles it. Draft's steps are registered by hand and record which
 * ones ran, which exposes the chosen path. Contact's step turns a ContactV1 into a new Contact
 * instead of editing the object it is given.
 */
using System.Text.Json;
using fenritor.Client.Attributes;
using fenritor.Client.Migrations;
using Xunit;

namespace fenritor.Tests;

/// <summary>
/// The tests expect the service to report 3 as Person's current version from this attribute, and
/// the converter to leave a document marked 3 as it is.
/// </summary>
[SchemaVersion(3)]
public class Person
{
    public string First { get; set; } = string.Empty;
    public string Last { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public string? Initials { get; set; }
}

public sealed class PersonV1ToV2 : SchemaMigrationBase<Person, Person>
{
    public override int FromVersion => 1;
    public override int ToVersion => 2;
    public override string Description => "Adds the full name.";
    /// <summary>
    /// Edits the given object and returns it, so "Ada" and "Lovelace" become FullName "Ada
    /// Lovelace" on the same instance.
    /// </summary>
    public override Task<Person> MigrateAsync(Person data, CancellationToken cancellationToken = default)
    {
        data.FullName = $"{data.First} {data.Last}";
        return Task.FromResult(data);
    }
    /// <summary>
    /// Runs MigrateAsync for every item at once through Task.WhenAll, which keeps the results in
    /// input order.
    /// </summary>
    public override async Task<Person[]> MigrateBulkAsync(Person[] dataItems, CancellationToken cancellationToken = default)
        => await Task.WhenAll(dataItems.Select(item => MigrateAsync(item, cancellationToken)));
}

public sealed class PersonV2ToV3 : SchemaMigrationBase<Person, Person>
{
    public override int FromVersion => 2;
    public override int ToVersion => 3;
    public override string Description => "Adds the initials.";
    public override Task<Person> MigrateAsync(Person data, CancellationToken cancellationToken = default)
    {
        // Takes the first character of each name, so "Ada" and "Lovelace" give "AL". An empty
        // First or Last throws IndexOutOfRangeException.
        data.Initials = $"{data.First[0]}{data.Last[0]}";
        return Task.FromResult(data);
    }
    public override async Task<Person[]> MigrateBulkAsync(Person[] dataItems, CancellationToken cancellationToken = default)
        => await Task.WhenAll(dataItems.Select(item => MigrateAsync(item, cancellationToken)));
}

/// <summary>
/// Version = 2 gives the current version, and the SchemaMigration attribute names the 1→2 step, so
/// a service with nothing registered can still migrate Account.
/// </summary>
[UniCollection("Accounts", Version = 2)]
[SchemaMigration(1, 2, typeof(AccountV1ToV2))]
public class Account
{
    public string? Email { get; set; }
}

public sealed class AccountV1ToV2 : SchemaMigrationBase<Account, Account>
{
    public override int FromVersion => 1;
    public override int ToVersion => 2;
    public override string Description => "Lowers the e-mail address.";
    public override Task<Account> MigrateAsync(Account data, CancellationToken cancellationToken = default)
    {
        data.Email = data.Email?.ToLowerInvariant();
        return Task.FromResult(data);
    }
    public override Task<Account[]> MigrateBulkAsync(Account[] dataItems, CancellationToken cancellationToken = default)
        => Task.FromResult(dataItems);
}

/// <summary>A kind whose steps are registered by hand; each step notes itself on the data.</summary>
public class Draft
{
    public List<string> Steps { get; set; } = [];
}

public sealed class DraftStep(int from, int to) : SchemaMigrationBase<Draft, Draft>
{
    /// <summary>
    /// Yields a step from 0 to 0.
    /// </summary>
    public DraftStep() : this(0, 0) { }
    public override int FromVersion => from;
    public override int ToVersion => to;
    /// <summary>
    /// Gives text such as "1→2", which MigrateAsync appends to Steps so a test can read which steps
    /// ran and in what order.
    /// </summary>
    public override string Description => $"{from}→{to}";
    public override Task<Draft> MigrateAsync(Draft data, CancellationToken cancellationToken = default)
    {
        data.Steps.Add(Description);
        return Task.FromResult(data);
    }
    public override Task<Draft[]> MigrateBulkAsync(Draft[] dataItems, CancellationToken cancellationToken = default)
        => Task.FromResult(dataItems);
}

/// <summary>Version 2 renamed Mail to Email; the step reads the version 1 shape.</summary>
[SchemaVersion(2)]
public class Contact
{
    public string? Email { get; set; }
}

public class ContactV1
{
    public string? Mail { get; set; }
}

public sealed class ContactV1ToV2 : SchemaMigrationBase<ContactV1, Contact>
{
    public override int FromVersion => 1;
    public override int ToVersion => 2;
    public override string Description => "Renames Mail to Email.";
    /// <summary>
    /// Copies Mail into Email on a new Contact, because the version 1 shape is a different type.
    /// </summary>
    public override Task<Contact> MigrateAsync(ContactV1 data, CancellationToken cancellationToken = default)
        => Task.FromResult(new Contact { Email = data.Mail });
    public override Task<Contact[]> MigrateBulkAsync(ContactV1[] dataItems, CancellationToken cancellationToken = default)
        => Task.FromResult(dataItems.Select(item => new Contact { Email = item.Mail }).ToArray());
}

public class MigrationTests
{
    [Fact]
    public async Task Service_FindsAPathFromAnAssemblysMigrationsAndMigratesToTheCurrentVersion()
    {
        // Scanning the test assembly registers every step defined in this file, including
        // PersonV1ToV2 and PersonV2ToV3.
        var service = new SchemaMigrationService();
        service.RegisterMigrationsFromAssembly(typeof(MigrationTests).Assembly);

        Assert.Equal(3, service.GetCurrentSchemaVersion(typeof(Person)));
        // The path from 1 to 3 chains the two Person steps in order, 1→2 and then 2→3.
        Assert.Equal([(1, 2), (2, 3)], service.GetMigrationPath(typeof(Person), 1, 3)!.Select(m => (m.FromVersion, m.ToVersion)));

        var migrated = (Person)await service.MigrateToCurrentVersionAsync(new Person { First = "Ada", Last = "Lovelace" }, typeof(Person), 1);
        Assert.Equal(("Ada Lovelace", "AL"), (migrated.FullName, migrated.Initials));
        // Asking for a path that goes down, from 3 to 1, is expected to throw ArgumentException.
        Assert.Throws<ArgumentException>(() => service.GetMigrationPath(typeof(Person), 3, 1));
    }

    [Fact]
    public async Task Service_ReadsTheCollectionVersionAndTheModelsMigrationAttribute()
    {
        var service = new SchemaMigrationService();

        Assert.Equal(2, service.GetCurrentSchemaVersion(typeof(Account)));
        var migrated = (Account)await service.MigrateToCurrentVersionAsync(new Account { Email = "Ann@Example.COM" }, typeof(Account), 1);
        Assert.Equal("ann@example.com", migrated.Email);
    }

    [Fact]
    public async Task Service_WithoutAPathReturnsTheDataUnchanged()
    {
        var service = new SchemaMigrationService();
        // Only the 1→2 step is known, so no chain reaches version 3.
        service.RegisterMigration(typeof(Person), new PersonV1ToV2());
        var person = new Person { First = "Bo", Last = "Ek" };

        Assert.Null(service.GetMigrationPath(typeof(Person), 1, 3));
        Assert.Same(person, await service.MigrateDataAsync(person, typeof(Person), 1, 3));
        // FullName stays null, so the reachable 1→2 step is not run on its own when the full path
        // is missing.
        Assert.Null(person.FullName);
    }

    [Fact]
    public async Task Service_RunsEachStepOnDataAtItsStartVersionOrFails()
    {
        var service = new SchemaMigrationService();
        // Of the three steps, 1→3 leads to no step that reaches 4. The path from 1 to 4 must
        // therefore be 1→2 and then 2→4.
        foreach (var (from, to) in new[] { (1, 2), (1, 3), (2, 4) })
            service.RegisterMigration(typeof(Draft), new DraftStep(from, to));

        var migrated = (Draft)await service.MigrateDataAsync(new Draft(), typeof(Draft), 1, 4);
        Assert.Equal(["1→2", "2→4"], migrated.Steps);

        // A Contact object, already in the version 2 shape, is handed in as version 1 data. The
        // test expects InvalidOperationException here rather than a result.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.MigrateDataAsync(new Contact(), typeof(Contact), 1, 2));
    }

    [Fact]
    public async Task Service_FindsPathsWhileAnotherThreadRegistersSteps()
    {
        var service = new SchemaMigrationService();
        service.RegisterMigration(typeof(Draft), new DraftStep(1, 2));

        var registering = Task.Run(() =>
        {
            // Registers the same 2→3 step 2000 times on another thread while this thread keeps
            // reading.
            for (var i = 0; i < 2000; i++)
                service.RegisterMigration(typeof(Draft), new DraftStep(2, 3));
        });
        while (!registering.IsCompleted)
            Assert.Single(service.GetMigrationPath(typeof(Draft), 1, 2)!);
        await registering;
    }

    [Fact]
    public void Converter_ReadsVersionedJsonAsTheMigratedCurrentObject()
    {
        var options = new JsonSerializerOptions { Converters = { new VersionAwareJsonConverterFactory(new SchemaMigrationService()) } };

        // A document marked version 1 is expected to come out with both Person steps applied.
        var old = JsonSerializer.Deserialize<Person>("""{"_schemaVersion":1,"First":"Grace","Last":"Hopper"}""", options)!;
        Assert.Equal(("Grace Hopper", "GH"), (old.FullName, old.Initials));

        var current = JsonSerializer.Deserialize<Person>("""{"_schemaVersion":3,"First":"Alan","Last":"Turing"}""", options)!;
        Assert.Equal(("Alan", null), (current.First, current.FullName));
        // The version 1 Contact document holds Mail, which is read in the ContactV1 shape and
        // turned into Email.
        Assert.Equal("ann@example.com", JsonSerializer.Deserialize<Contact>("""{"_schemaVersion":1,"Mail":"ann@example.com"}""", options)!.Email);

        // The expected text has no "_schemaVersion" field, so writing emits only the model's own
        // properties.
        Assert.Equal("""{"First":"Alan","Last":"Turing","FullName":null,"Initials":null}""", JsonSerializer.Serialize(current, options));
    }
}
