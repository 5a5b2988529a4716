using System;
using System.Linq;

namespace fenritor.Client.Attributes;

/// <summary>
/// Marks a property as a reference (foreign key) to a related entity in another collection.
/// The referenced value is the BigInt surrogate key of the target row (assigned by the server).
/// </summary>
/// <remarks>
/// <para>Example usage:</para>
/// <code>
/// [UniCollection("User")]
/// public class User { public object FenriTorId { get; set; } }
///
/// [UniCollection("Order")]
/// public class Order
/// {
///     public object FenriTorId { get; set; }
///
///     [UniReference(typeof(User))]
///     public object UserId { get; set; } // stores the referenced User's FenriTorId
/// }
/// </code>
/// </remarks>
[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
public sealed class UniReferenceAttribute : Attribute
{
    /// <summary>
    /// Gets the referenced collection name from the target type's <see cref="UniCollectionAttribute"/>.
    /// </summary>
    public string CollectionName { get; }

    /// <summary>
    /// Gets the reference key property on the target model (always "fenritor_id").
    /// </summary>
    public string ReferenceKey { get; }

    /// <summary>
    /// Gets or sets whether to cascade delete when the referenced entity is deleted.
    /// Default is false.
    /// </summary>
    public bool CascadeDelete { get; set; } = false;

    /// <summary>
    /// Gets or sets the exact foreign key field name. If not specified, uses
    /// {ReferencedCollection}Ref convention.
    /// </summary>
    public string? ForeignKeyFieldName { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="UniReferenceAttribute"/> class.
    /// </summary>
    /// <param name="collectionType">The type representing the referenced collection (must have [UniCollection] attribute).</param>
    /// <exception cref="ArgumentException">Thrown when collection type doesn't have [UniCollection] attribute.</exception>
    public UniReferenceAttribute(Type collectionType)
    {
        if (collectionType == null)
            throw new ArgumentException("Collection type cannot be null.", nameof(collectionType));

        // Inherit is false, so the attribute must sit on the target type itself. A subclass of a
        // [UniCollection] type that has no attribute of its own is rejected.
        var collectionAttr = collectionType.GetCustomAttributes(typeof(UniCollectionAttribute), false)
            .FirstOrDefault() as UniCollectionAttribute;

        // Raised when the attribute instance is constructed, which happens when it is read through
        // reflection, not at compile time.
        if (collectionAttr == null)
            throw new ArgumentException($"Type {collectionType.Name} must have [UniCollection] attribute.");

        // Drives the default foreign key name: a target named "User" gives "UserRef" unless
        // ForeignKeyFieldName is set.
        CollectionName = collectionAttr.Name;
        // Fixed for every target type; the constructor argument only contributes the collection
        // name.
        ReferenceKey = "fenritor_id";
    }

    /// <summary>
    /// Gets the FK field name, using convention or explicit override.
    /// </summary>
    public string GetForeignKeyFieldName() => ForeignKeyFieldName ?? $"{CollectionName}Ref";
}
