/*
 * Test models that carry data-annotation and UniField/UniCollection attributes, and two tests that
 * check SchemaValidator's results against them. The async test expects ValidateAsync to report
 * errors in property declaration order, with dotted paths for nested objects and indexed paths for
 * list items. It also covers null input, IValidatableObject results and a back-reference cycle.
 * The second test expects ValidateSchemaDefinition to flag bad or missing model attributes as
 * errors or warnings.
 */
using System.ComponentModel.DataAnnotations;
using fenritor.Client.Attributes;
using fenritor.Client.Migrations;
using fenritor.Client.Validation;
using Xunit;

namespace fenritor.Tests;

/// <summary>
/// Customer has no UniCollection or UniField attribute, so the schema test expects
/// MISSING_COLLECTION_ATTRIBUTE and MISSING_FIELD_ATTRIBUTE warnings for it.
/// </summary>
public class Customer
{
    [Required]
    public string? Name { get; set; }
}

public class OrderLine
{
    [Range(1, 100)]
    public int Quantity { get; set; }

    /// <summary>
    /// The string bounds are parsed as decimal, so the loop case's Price of 1000 is above 999.99.
    /// </summary>
    [Range(typeof(decimal), "0", "999.99")]
    public decimal Price { get; set; }

    /// <summary>
    /// This back-reference lets a line point at its own order in the cycle case.
    /// </summary>
    public Order? Order { get; set; }
}

[UniCollection("Orders")]
public class Order
{
    [UniField("code", IsRequired = true)]
    public string? Code { get; set; }

    [UniField("note")]
    [StringLength(5, MinimumLength = 2)]
    public string? Note { get; set; }

    [UniField("priority")]
    [Range(1.0, 9.5)]
    public double Priority { get; set; }

    [UniField("customer")]
    public Customer? Customer { get; set; }

    [UniField("lines")]
    public List<OrderLine> Lines { get; set; } = [];
}

/// <summary>
/// The empty collection name is what yields the INVALID_COLLECTION_NAME error.
/// </summary>
[UniCollection("")]
public class Nameless
{
    /// <summary>
    /// A nullable int marked IsRequired draws NULLABLE_REQUIRED_FIELD, and Loose, which has no
    /// UniField, draws MISSING_FIELD_ATTRIBUTE.
    /// </summary>
    [UniField("size", IsRequired = true)]
    public int? Size { get; set; }

    public string? Loose { get; set; }
}

public class Stay : IValidatableObject
{
    public int From { get; set; }
    public int To { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Only To strictly below From fails, so equal values pass, and the result names To as its
        // member.
        if (To < From)
            yield return new ValidationResult("To is before From.", [nameof(To)]);
    }
}

public class ValidationTests
{
    [Fact]
    public async Task Validate_ReportsRequiredLengthAndRangeErrorsInNestedObjectsAndCollections()
    {
        // Each field breaks one rule: Code is missing, "too long" has 8 characters against a limit
        // of 5, 10 exceeds 9.5, Customer.Name is null and the second line's Quantity 0 is below 1.
        var order = new Order
        {
            Note = "too long",
            Priority = 10,
            Customer = new Customer(),
            Lines = [new OrderLine { Quantity = 5 }, new OrderLine { Quantity = 0 }]
        };

        var result = await new SchemaValidator().ValidateAsync(order);

        Assert.False(result.IsValid);
        Assert.Equal(
            ["Code:REQUIRED_FIELD_MISSING", "Note:STRING_LENGTH_INVALID", "Priority:RANGE_INVALID", "Customer.Name:REQUIRED_FIELD_MISSING", "Lines[1].Quantity:RANGE_INVALID"],
            result.Errors.Select(e => $"{e.PropertyName}:{e.ErrorCode}"));
        Assert.True((await new SchemaValidator().ValidateAsync(new Order { Code = "A1", Note = "ok", Priority = 2 })).IsValid);
        // A null argument is expected to give exactly one error, named "data".
        Assert.Equal("data", Assert.Single((await new SchemaValidator().ValidateAsync((object)null!)).Errors).PropertyName);
        var own = Assert.Single((await new SchemaValidator().ValidateAsync(new Stay { From = 3, To = 1 })).Errors);
        Assert.Equal(("To", "To is before From."), (own.PropertyName, own.ErrorMessage));

        // The line links back to its order, yet only the price error is expected, so revisiting
        // the order adds no repeated errors.
        var looped = new Order { Code = "A2", Note = "ok", Priority = 2 };
        looped.Lines = [new OrderLine { Quantity = 1, Price = 1000, Order = looped }];
        Assert.Equal(["Lines[0].Price:RANGE_INVALID"], (await new SchemaValidator().ValidateAsync(looped)).Errors.Select(e => $"{e.PropertyName}:{e.ErrorCode}"));
    }

    [Fact]
    public void ValidateSchemaDefinition_ChecksTheModelsAttributes()
    {
        var validator = new SchemaValidator(new SchemaMigrationService());

        var order = validator.ValidateSchemaDefinition(typeof(Order));
        Assert.True(order.IsValid);
        Assert.Empty(order.Warnings);

        var nameless = validator.ValidateSchemaDefinition(typeof(Nameless));
        Assert.Equal(["INVALID_COLLECTION_NAME"], nameless.Errors.Select(e => e.ErrorCode));
        Assert.Equal(["NULLABLE_REQUIRED_FIELD", "MISSING_FIELD_ATTRIBUTE"], nameless.Warnings.Select(w => w.WarningCode));
        Assert.Equal(["MISSING_COLLECTION_ATTRIBUTE", "MISSING_FIELD_ATTRIBUTE"], validator.ValidateSchemaDefinition(typeof(Customer)).Warnings.Select(w => w.WarningCode));
    }
}
