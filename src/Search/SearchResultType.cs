/*
 * Record kinds a search result can point to: interview, person or file.
 */
namespace Dacryptero.Search
{
    public enum SearchResultType
    {
        Interview,
        Person,
        File,
    }
}
