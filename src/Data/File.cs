/*
 * Holds a named file of a person under a root, searchable by its name and dates. Its versions are
 * separate FileEntry documents, referenced by id.
 */
using Dacryptero.Search;
using LiteDB;

namespace Dacryptero.Data
{
    /// <summary>
    /// A file of a person under a root, kept in conf.db with its versions as FileEntries.
    /// </summary>
    public class File : ISearchable
    {
        public ObjectId Id { get; set; } = ObjectId.NewObjectId();

        public ObjectId Person { get; set; } = ObjectId.Empty;

        public ObjectId Root { get; set; } = ObjectId.Empty;

        public string Name { get; set; } = "";

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        public bool Deleted { get; set; }

        /// <summary>
        /// BsonRef keeps only ids here. UpdateFile stores the entries themselves, and reads use
        /// Include to load them.
        /// </summary>
        [BsonRef("fileEntries")]
        public List<FileEntry> Entries { get; set; } = new();

        [BsonIgnore]
        public SearchResultType ResultType => SearchResultType.File;

        /// <summary>
        /// Name, created and modified are the only parts a search can match for a file.
        /// </summary>
        public IEnumerable<SearchPart> GetSearchParts()
        {
            yield return new SearchPart(FoundType.Field, "name", this.Name);
            yield return new SearchPart(FoundType.Field, "created", this.Created);
            yield return new SearchPart(FoundType.Field, "modified", this.Modified);
        }

        public string GetName() => this.Name;

        /// <summary>
        /// A file has no role or extra info, so these return an empty string and an empty list.
        /// </summary>
        public string GetRole() => "";

        public List<(string type, string content)> GetInfo() => new();
    }

    public class FileEntry
    {
        public ObjectId Id { get; set; } = ObjectId.NewObjectId();

        public DateTime Created { get; set; }

        public byte[] Data { get; set; } = Array.Empty<byte>();
    }
}
