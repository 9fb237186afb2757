/*
 * Holds the databases opened on one connection, keyed by name, and answers each data query by
 * asking them in turn. Lookups and updates return the first non-null answer, so an id is served by
 * whichever database holds it. Updates first check that a database holds the record (for files,
 * the file's person), so each write goes only to a database that passes that check. Enumerations
 * chain each database's results, and search merges all results before sorting them once.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Dacryptero.Data;
using Dacryptero.DB;
using Dacryptero.Search;
using Dacryptero.Search.AST;
using Dacryptero.Search.Sorting;
using LiteDB;

namespace Dacryptero.Session
{
    /// <summary>
    /// The databases opened on one connection, and the users who opened them.
    /// </summary>
    public class Session : IDBDataQuery
    {
        readonly ConcurrentDictionary<string, DBSingleController> controllers = new();

        public IEnumerable<DBSingleController> Controllers => this.controllers.Values;

        /// <summary>
        /// A bag, so a name can appear more than once; InfoSend removes repeats when it reports
        /// them.
        /// </summary>
        public ConcurrentBag<string> Usernames { get; } = new();

        public void AddController(DBSingleController controller)
        {
            // Indexer assignment, not TryAdd: adding a controller whose name is already present
            // replaces the earlier one instead of throwing.
            this.controllers[controller.Config.Name] = controller;
        }

        /// <summary>
        /// Asks each controller in turn and stops at the first non-null result; with no controllers
        /// or no hit it gives null. T is a struct, so T? is Nullable&lt;T&gt; and the `is { }`
        /// pattern unwraps it. ConcurrentDictionary does not define its enumeration order, so an id
        /// present in two databases may be served by either.
        /// </summary>
        async Task<T?> FirstAsync<T>(Func<DBSingleController, Task<T?>> query) where T : struct
        {
            foreach (var controller in this.Controllers)
            {
                if (await query(controller).ConfigureAwait(false) is { } value)
                    return value;
            }
            return null;
        }

        public Task<DBValue<Person>?> GetPersonAsync(ObjectId id, CancellationToken cancellationToken = default)
            => this.FirstAsync(x => x.GetPersonAsync(id, cancellationToken));

        /// <summary>
        /// Returning null when the person is missing lets FirstAsync move on to the next
        /// controller, so the update runs only in a database that already holds this person id.
        /// </summary>
        public Task<DBValue<bool>?> UpdatePersonAsync(Person person, CancellationToken cancellationToken = default)
            => this.FirstAsync(async x => (await x.GetPersonAsync(person.Id, cancellationToken).ConfigureAwait(false)).HasValue ? await x.UpdatePersonAsync(person, cancellationToken).ConfigureAwait(false) : null);

        public Task<DBValue<Data.File>?> GetFileAsync(ObjectId id, CancellationToken cancellationToken = default)
            => this.FirstAsync(x => x.GetFileAsync(id, cancellationToken));

        public Task<DBValue<FileEntry>?> GetFileEntryAsync(ObjectId id, CancellationToken cancellationToken = default)
            => this.FirstAsync(x => x.GetFileEntryAsync(id, cancellationToken));

        /// <summary>
        /// Yields every controller's files for this person and root, one controller after another,
        /// never interleaved.
        /// </summary>
        public async IAsyncEnumerable<DBValue<Data.File>> EnumerateFilesAsync(ObjectId person, ObjectId root, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var controller in this.Controllers)
                await foreach (var file in controller.EnumerateFilesAsync(person, root, cancellationToken).ConfigureAwait(false))
                    yield return file;
        }

        /// <summary>
        /// The guard looks up the file's person, not the file itself, so the file is written to the
        /// first database holding that person.
        /// </summary>
        public Task<DBValue<bool>?> UpdateFile(Data.File file, CancellationToken cancellationToken = default)
            => this.FirstAsync(async x => (await x.GetPersonAsync(file.Person, cancellationToken).ConfigureAwait(false)).HasValue ? await x.UpdateFile(file, cancellationToken).ConfigureAwait(false) : null);

        public Task<DBValue<Interview>?> GetInterviewAsync(ObjectId id, CancellationToken cancellationToken = default)
            => this.FirstAsync(x => x.GetInterviewAsync(id, cancellationToken));

        public Task<DBValue<bool>?> UpdateInterviewAsync(Interview interview, CancellationToken cancellationToken = default)
            => this.FirstAsync(async x => (await x.GetInterviewAsync(interview.Id, cancellationToken).ConfigureAwait(false)).HasValue ? await x.UpdateInterviewAsync(interview, cancellationToken).ConfigureAwait(false) : null);

        public async IAsyncEnumerable<DBValue<Person>> EnumerateRawPeopleFromInterviewAsync(ObjectId interview, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var controller in this.Controllers)
                await foreach (var person in controller.EnumerateRawPeopleFromInterviewAsync(interview, cancellationToken).ConfigureAwait(false))
                    yield return person;
        }

        /// <summary>
        /// Results from all controllers are collected into one list and ordered together by
        /// DBSingleController.Order, so the sort holds across databases rather than per database;
        /// the Search calls run synchronously inside ToList.
        /// </summary>
        public async IAsyncEnumerable<SearchResult> DoSearch(AstBase ast, SortConfig sortConfig, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var results = this.Controllers.SelectMany(x => x.Search(ast, sortConfig, cancellationToken)).ToList();
            foreach (var result in DBSingleController.Order(results, sortConfig))
                yield return result;
        }
    }
}
