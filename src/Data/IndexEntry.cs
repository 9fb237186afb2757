using LiteDB;

namespace Dacryptero.Data
{
    /// <summary>
    /// One string value of a record, for the search to find its candidates.
    /// </summary>
    public class IndexEntry
    {
        public ObjectId Id { get; set; } = ObjectId.NewObjectId();

        public IndexSource Source { get; set; }

        public ObjectId Target { get; set; } = ObjectId.Empty;

        public string Value { get; set; } = "";
    }
}
