namespace fenritor.Client.Attributes;

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed partial class UniCollectionAttribute : Attribute
{
    public string Name { get; }

    /// <summary>
    /// A null name is not rejected here. The encryption service would then fall back to the type
    /// name.
    /// </summary>
    public UniCollectionAttribute(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Gets or sets the labels associated with the object.
    /// </summary>
    public string[]? Labels { get; init; }

    /// <summary>
    /// Marks data of this collection as ephemeral.
    /// </summary>
    public bool Volatile { get; init; }

    /// <summary>
    /// Server-side hint: field used to group documents of this kind.
    /// </summary>
    public string? GroupField { get; init; }

    /// <summary>
    /// Server-side hint: retention window in seconds for volatile collections.
    /// </summary>
    public int TtlSeconds { get; init; }
}
