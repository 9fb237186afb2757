namespace Dacryptero.Search
{
    public enum FoundType
    {
        /// <summary>
        /// Whether a search term matched a built-in field or a schema attribute.
        /// </summary>
        Field,
        Attribute
    }
}
