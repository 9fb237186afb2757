namespace Dacryptero.Search
{
    public enum SearchResultType
    {
        /// <summary>
        /// Tells which kind of record a search hit points to.
        /// </summary>
        Interview,
        Person,
        File,
    }
}
