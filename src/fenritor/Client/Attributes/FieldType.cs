/*
 * Enumerates the value kinds a property can be tagged with, including an Auto member.
 */
namespace fenritor.Client.Attributes;

public enum FieldType
{
    String,

    Text,

    Integer,

    Long,

    Number,

    Boolean,

    DateTimeOffset,

    DateTime,

    Date,

    Time,

    Uuid,

    Bytes,

    Json,

    Auto
}
