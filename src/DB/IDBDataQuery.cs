/*
 * Declares asynchronous data access for the stored records. It has get and update calls for
 * persons, files and interviews, a file-entry lookup, streaming enumerations of files and of an
 * interview's people, and a search driven by a parsed query tree and sort settings. Every call
 * takes a cancellation token, and single results come back as nullable DBValue wrappers.
 */
using Dacryptero.Search.Sorting;
using Dacryptero.Search;
using Dacryptero.Search.AST;
using LiteDB;

namespace Dacryptero.DB
{
    public interface IDBDataQuery
    {
        Task<DBValue<Data.Person>?> GetPersonAsync(ObjectId id, CancellationToken cancellationToken);

        Task<DBValue<bool>?> UpdatePersonAsync(Data.Person person, CancellationToken cancellationToken);



        Task<DBValue<Data.File>?> GetFileAsync(ObjectId id, CancellationToken cancellationToken);

        Task<DBValue<Data.FileEntry>?> GetFileEntryAsync(ObjectId id, CancellationToken cancellationToken);

        IAsyncEnumerable<DBValue<Data.File>> EnumerateFilesAsync(ObjectId person, ObjectId root, CancellationToken cancellationToken);

        Task<DBValue<bool>?> UpdateFile(Data.File file, CancellationToken cancellationToken);


        Task<DBValue<Data.Interview>?> GetInterviewAsync(ObjectId id, CancellationToken cancellationToken);

        Task<DBValue<bool>?> UpdateInterviewAsync(Data.Interview interview, CancellationToken cancellationToken);

        /// <summary>
        /// This function returns the associated people of an interview, but does not retrieve the encrypted information.
        /// </summary>
        IAsyncEnumerable<DBValue<Data.Person>> EnumerateRawPeopleFromInterviewAsync(ObjectId interview, CancellationToken cancellationToken);


        /// <summary>
        /// The result is an async stream, so a caller can stop reading early or cancel through the
        /// token.
        /// </summary>
        IAsyncEnumerable<SearchResult> DoSearch(AstBase ast, SortConfig sortConfig, CancellationToken cancellationToken);
    }
}
