/*
 * Two kinds of search match: one found in a field or one found in an attribute.
 */
namespace Dacryptero.Search
{
    public enum FoundType
    {
        Field,
        Attribute
    }
}
