/*
 * Value kinds a schema attribute can hold; PersonGenerator turns each one into a BSON value.
 */
namespace Dacryptero.Data.Schema
{
    public enum SchemaAttributeType
    {
        DateTime,
        SingleLine,
        MultiLine,
        Number,
        Int,
        Bool
    }
}
