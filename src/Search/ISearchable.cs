using LiteDB;

namespace Dacryptero.Search
{
    /// <summary>
    /// Implemented by classes which can be searched 
    /// </summary>
    public interface ISearchable
    {
        /// <summary>
        /// This id identifies the result that appears in the search output.
        /// </summary>
        public ObjectId Id { get; }

        /// <summary>
        /// Returns the parts that the search matches against.
        /// </summary>
        IEnumerable<SearchPart> GetSearchParts();

        SearchResultType ResultType { get; }

        /// <summary>
        /// Function that is called by the "name" property.
        /// will be called on the server side
        /// </summary>
        string GetName();

        /// <summary>
        /// Function that is called by the "role" property.
        /// will be called on the server side
        /// </summary>
        string GetRole();

        /// <summary>
        /// Function that is called by the "Info" property.
        /// will be called on the client side.
        /// the first tuple value is the type name, the second the contents
        /// </summary>
        List<(string type, string content)> GetInfo();
    }
}
