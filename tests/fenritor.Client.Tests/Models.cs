/*
 * Attribute-mapped models that the client tests store and query. UniField maps a property to a
 * stored field name, and UniSystemField binds a property to a value the server keeps, such as id,
 * index, timestamps or version. Book references Author and carries labels. Note holds its system
 * fields in nullable numbers, and Reading is a volatile collection grouped by its room field with
 * a 60-second retention.
 */
using fenritor.Client.Attributes;

namespace fenritor.Tests;

public enum Kind { Novel, ShortStory }

[UniCollection("Authors")]
public class Author
{
    [UniSystemField("id")]
    public string? Id { get; set; }

    [UniField("name", IsRequired = true)]
    public string Name { get; set; } = string.Empty;
}

[UniCollection("Books", Labels = ["team=library", "tier=gold"])]
public class Book
{
    [UniSystemField("id")]
    public string? Id { get; set; }

    [UniSystemField("index")]
    public long Index { get; set; }

    [UniSystemField("createdAt")]
    public DateTime? CreatedAt { get; set; }

    [UniSystemField("updatedAt")]
    public DateTimeOffset? UpdatedAt { get; set; }

    [UniSystemField("version")]
    public string? Version { get; set; }

    [UniField("title", IsRequired = true)]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Marks pages as indexed. The query tests filter and sort Books on Pages.
    /// </summary>
    [UniField("pages", IsIndexed = true)]
    public int Pages { get; set; }

    [UniField("kind")]
    public Kind Kind { get; set; }

    [UniField("published")]
    public DateTime Published { get; set; }

    [UniField("inPrint")]
    public bool InPrint { get; set; }

    /// <summary>
    /// Links AuthorId to Author. The query tests store "a" and "b" here without creating those
    /// authors.
    /// </summary>
    [UniReference(typeof(Author))]
    public string? AuthorId { get; set; }

    /// <summary>
    /// The volatile tests put Books with Group set and read them back by that value, since Book's
    /// collection names no GroupField.
    /// </summary>
    [UniField("Group_")]
    public string? Group { get; set; }
}

/// <summary>System fields held in nullable numbers, as UniSystemFieldAttribute's example has them.</summary>
[UniCollection("Notes")]
public class Note
{
    [UniSystemField("id")]
    public string? Id { get; set; }

    /// <summary>
    /// The system index and version are held here as nullable longs, whereas Book keeps the version
    /// in a string.
    /// </summary>
    [UniSystemField("index")]
    public long? Index { get; set; }

    [UniSystemField("version")]
    public long? Version { get; set; }

    [UniField("text")]
    public string Text { get; set; } = string.Empty;
}

/// <summary>A volatile kind grouped by its own field, with a retention window.</summary>
[UniCollection("Readings", Volatile = true, GroupField = "room", TtlSeconds = 60)]
public class Reading
{
    [UniField("room")]
    public string Room { get; set; } = string.Empty;

    [UniField("celsius")]
    public double Celsius { get; set; }
}
