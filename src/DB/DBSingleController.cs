/*
 * Serves one database that is split over two LiteDB files. plain.db opens in the constructor.
 * conf.db is null until Decrypt gets a key whose SHA-512 matches the config. A person record lives
 * in plain.db, and its confidential part and confidential attributes live in conf.db under the
 * same id. Interviews, files and confidential index entries need conf.db, so their reads yield
 * nothing and their writes are skipped while it is closed. A search first picks candidates, either
 * by index substring matches or by taking every record. It then evaluates the AST on each
 * candidate, drops deleted records, and sorts by the sort config.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Dacryptero.Data;
using Dacryptero.Notifications;
using Dacryptero.Search;
using Dacryptero.Search.AST;
using Dacryptero.Search.Sorting;
using LiteDB;
using Attribute = Dacryptero.Data.Attribute;

namespace Dacryptero.DB
{
    /// <summary>
    /// One database: plain.db, always open, and conf.db, open once it is decrypted with the database key.
    /// </summary>
    public class DBSingleController : IDBDataQuery, IDisposable
    {
        public DBConfig Config { get; }

        readonly LiteDatabase plain;

        /// <summary>
        /// Null until Decrypt succeeds. IsOpen, Db and every confidential read or write test this
        /// field.
        /// </summary>
        LiteDatabase? conf;

        public bool IsOpen => this.conf != null;

        public DBSingleController(DBConfig config)
        {
            this.Config = config;
            this.plain = new LiteDatabase(Path.Combine(config.Folder, "plain.db"));
        }

        /// <summary>
        /// Opens conf.db with the database key; false where the key doesn't match RecoveryKeyHash. create makes conf.db anew.
        /// </summary>
        public bool Decrypt(byte[] key, bool create)
        {
            // The hash is checked before the open test, so a wrong key returns false even when
            // conf.db is already open.
            if (!SHA512.HashData(key).AsSpan().SequenceEqual(this.Config.RecoveryKeyHash.Span))
                return false;
            // Once conf.db is open, a right key returns true and keeps the current connection, and
            // create is then ignored.
            if (this.conf != null)
                return true;

            string path = Path.Combine(this.Config.Folder, "conf.db");
            // create discards any existing conf.db. File.Delete does not throw when the file is
            // missing.
            if (create)
                System.IO.File.Delete(path);
            // The LiteDB password is the Base64 of the key, so only the same key bytes reopen this
            // file.
            this.conf = new LiteDatabase(new ConnectionString { Filename = path, Password = Convert.ToBase64String(key) });
            return true;
        }

        public void Dispose()
        {
            this.conf?.Dispose();
            this.plain.Dispose();
        }

        /// <summary>
        /// With confidential set and conf.db closed, this throws instead of quietly writing to
        /// plain.db.
        /// </summary>
        LiteDatabase Db(bool confidential) => confidential ? this.conf ?? throw new InvalidOperationException("the confidential database is closed") : this.plain;

        /// <summary>
        /// Attributes and ConfData are BsonIgnore, so they are filled here from their own
        /// collections. ConfData stays null while conf.db is closed or when the person has no
        /// confidential record.
        /// </summary>
        Person LoadPerson(Person person)
        {
            person.Attributes = this.plain.GetCollection<Attribute>("attributes").Find(x => x.PersonId == person.Id).ToList();
            if (this.conf != null)
            {
                person.ConfData = this.conf.GetCollection<ConfData>("persons").FindById(person.Id);
                if (person.ConfData != null)
                    person.ConfData.Attributes = this.conf.GetCollection<Attribute>("attributes").Find(x => x.PersonId == person.Id).ToList();
            }
            return person;
        }

        public Task<DBValue<Person>?> GetPersonAsync(ObjectId id, CancellationToken cancellationToken = default)
        {
            var person = this.plain.GetCollection<Person>("persons").FindById(id);
            return Task.FromResult(person == null ? null : (DBValue<Person>?)new DBValue<Person>(this, this.LoadPerson(person)));
        }

        /// <summary>
        /// Only the plain fields are written here, because the attribute lists are ignored;
        /// attributes go through UpdateAttributeAsync. ConfData takes the person's id so that
        /// LoadPerson finds it by FindById. While conf.db is closed, ConfData is skipped and true
        /// is still returned.
        /// </summary>
        public Task<DBValue<bool>?> UpdatePersonAsync(Person person, CancellationToken cancellationToken = default)
        {
            this.plain.GetCollection<Person>("persons").Upsert(person);
            if (person.ConfData != null && this.conf != null)
            {
                person.ConfData.Id = person.Id;
                this.conf.GetCollection<ConfData>("persons").Upsert(person.ConfData);
            }
            return Task.FromResult<DBValue<bool>?>(new DBValue<bool>(this, true));
        }

        /// <summary>
        /// Stores the attribute in the database that confidential names, and the person's record.
        /// </summary>
        public Task UpdateAttributeAsync(Person person, Attribute attribute, bool confidential)
        {
            // PersonId is set first. With confidential set and conf.db closed, Db throws at this
            // point, so neither the attribute nor the person is stored.
            attribute.PersonId = person.Id;
            this.Db(confidential).GetCollection<Attribute>("attributes").Upsert(attribute);
            this.plain.GetCollection<Person>("persons").Upsert(person);
            return Task.CompletedTask;
        }

        public Task<DBValue<Data.File>?> GetFileAsync(ObjectId id, CancellationToken cancellationToken = default)
        {
            // Include resolves the referenced FileEntry documents. The result is null when conf.db
            // is closed or no file has that id.
            var file = this.conf?.GetCollection<Data.File>("files").Include(x => x.Entries).FindById(id);
            return Task.FromResult(file == null ? null : (DBValue<Data.File>?)new DBValue<Data.File>(this, file));
        }

        public Task<DBValue<FileEntry>?> GetFileEntryAsync(ObjectId id, CancellationToken cancellationToken = default)
        {
            var entry = this.conf?.GetCollection<FileEntry>("fileEntries").FindById(id);
            return Task.FromResult(entry == null ? null : (DBValue<FileEntry>?)new DBValue<FileEntry>(this, entry));
        }

        public async IAsyncEnumerable<DBValue<Data.File>> EnumerateFilesAsync(ObjectId person, ObjectId root, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (this.conf == null)
                yield break;
            foreach (var file in this.conf.GetCollection<Data.File>("files").Include(x => x.Entries).Find(x => x.Person == person && x.Root == root))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new DBValue<Data.File>(this, file);
            }
        }

        public Task<DBValue<bool>?> UpdateFile(Data.File file, CancellationToken cancellationToken = default)
        {
            if (this.conf == null)
                return Task.FromResult<DBValue<bool>?>(null);
            // The entries are stored before the file that refers to them. All file index entries
            // of this id are then removed, and the name is indexed again in conf.db. Error
            // notifications go to the log.
            this.conf.GetCollection<FileEntry>("fileEntries").Upsert(file.Entries);
            this.conf.GetCollection<Data.File>("files").Upsert(file);
            this.conf.GetCollection<IndexEntry>("index").DeleteMany(x => x.Source == IndexSource.Files && x.Target == file.Id);
            this.SetIndex(IndexSource.Files, file.Id, file.Name, true, false, new LogTransmitter());
            return Task.FromResult<DBValue<bool>?>(new DBValue<bool>(this, true));
        }

        public Task<DBValue<Interview>?> GetInterviewAsync(ObjectId id, CancellationToken cancellationToken = default)
        {
            var interview = this.conf?.GetCollection<Interview>("interviews").FindById(id);
            return Task.FromResult(interview == null ? null : (DBValue<Interview>?)new DBValue<Interview>(this, interview));
        }

        public Task<DBValue<bool>?> UpdateInterviewAsync(Interview interview, CancellationToken cancellationToken = default)
        {
            if (this.conf == null)
                return Task.FromResult<DBValue<bool>?>(null);
            this.conf.GetCollection<Interview>("interviews").Upsert(interview);
            return Task.FromResult<DBValue<bool>?>(new DBValue<bool>(this, true));
        }

        /// <summary>
        /// The persons are raw: they are not passed through LoadPerson, so their Attributes are
        /// empty and ConfData is null. Ids with no person are skipped, and nothing is yielded while
        /// conf.db is closed.
        /// </summary>
        public async IAsyncEnumerable<DBValue<Person>> EnumerateRawPeopleFromInterviewAsync(ObjectId interview, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var found = this.conf?.GetCollection<Interview>("interviews").FindById(interview);
            if (found == null)
                yield break;
            var persons = this.plain.GetCollection<Person>("persons");
            foreach (var id in found.Person)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var person = persons.FindById(id);
                if (person != null)
                    yield return new DBValue<Person>(this, person);
            }
        }

        /// <summary>
        /// Adds, or removes, the index entry of one value in the database that confidential names; none for an empty value.
        /// </summary>
        public void SetIndex(IndexSource source, ObjectId target, string value, bool confidential, bool remove, ITransmitter transmitter)
        {
            // A null or empty value adds and removes nothing. A closed conf.db gives a
            // notification rather than an exception.
            if (string.IsNullOrEmpty(value))
                return;
            if (confidential && this.conf == null)
            {
                transmitter.SendNotification(Notification.Error("index not updated", "the confidential database of " + this.Config.Name + " is closed"));
                return;
            }
            var index = this.Db(confidential).GetCollection<IndexEntry>("index");
            // Removal deletes every entry with this source, target and value, so duplicates go
            // together.
            if (remove)
                index.DeleteMany(x => x.Source == source && x.Target == target && x.Value == value);
            else
                index.Insert(new IndexEntry { Source = source, Target = target, Value = value });
        }

        /// <summary>
        /// With old "A" and new "B", the entries for "A" are removed and one entry for "B" is
        /// added. When both are equal, any duplicates end up as one entry.
        /// </summary>
        public void ReplaceIndex(IndexSource source, ObjectId target, string oldValue, string newValue, bool confidential, ITransmitter transmitter)
        {
            this.SetIndex(source, target, oldValue, confidential, true, transmitter);
            this.SetIndex(source, target, newValue, confidential, false, transmitter);
        }

        /// <summary>
        /// With words, every index entry of plain.db, and of conf.db when open, is checked for a
        /// case-insensitive substring. For example, the word "erl" matches "Berlin". The set keeps
        /// each record once. Without words, every person, interview and file becomes a candidate.
        /// </summary>
        IEnumerable<ISearchable> Candidates(AstBase ast)
        {
            var words = new List<string>();
            if (ast.CollectWords(words) && words.Count > 0)
            {
                var found = new HashSet<(IndexSource, ObjectId)>();
                foreach (var db in this.conf == null ? new[] { this.plain } : new[] { this.plain, this.conf })
                    foreach (var entry in db.GetCollection<IndexEntry>("index").FindAll())
                        if (words.Any(w => entry.Value.Contains(w, StringComparison.OrdinalIgnoreCase)))
                            found.Add((entry.Source, entry.Target));
                return found.Select(x => this.Find(x.Item1, x.Item2)).OfType<ISearchable>();
            }

            IEnumerable<ISearchable> all = this.plain.GetCollection<Person>("persons").FindAll().Select(this.LoadPerson);
            if (this.conf != null)
                all = all.Concat(this.conf.GetCollection<Interview>("interviews").FindAll())
                    .Concat(this.conf.GetCollection<Data.File>("files").FindAll());
            return all;
        }

        /// <summary>
        /// Persons come back loaded. Interviews, and every other source, which falls to files, come
        /// back null while conf.db is closed; the OfType call in Candidates drops those nulls.
        /// </summary>
        ISearchable? Find(IndexSource source, ObjectId id) => source switch
        {
            IndexSource.Persons => this.plain.GetCollection<Person>("persons").FindById(id) is { } p ? this.LoadPerson(p) : null,
            IndexSource.Interviews => this.conf?.GetCollection<Interview>("interviews").FindById(id),
            _ => this.conf?.GetCollection<Data.File>("files").FindById(id),
        };

        /// <summary>
        /// Only these three types can count as deleted.
        /// </summary>
        static bool IsDeleted(ISearchable item) => item is Person { Deleted: true } or Interview { Deleted: true } or Data.File { Deleted: true };

        /// <summary>
        /// A candidate is kept only when Evaluate returns a match. Its score is used both for the
        /// result and for its sort values.
        /// </summary>
        internal List<SearchResult> Search(AstBase ast, SortConfig sortConfig, CancellationToken cancellationToken)
        {
            var results = new List<SearchResult>();
            foreach (var item in this.Candidates(ast))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsDeleted(item) || ast.Evaluate(item) is not { } match)
                    continue;
                results.Add(new SearchResult(item, match.Score, match.Found, SortInfo.FromSearchable(item, sortConfig, match.Score)));
            }
            return results;
        }

        /// <summary>
        /// Orders the results by the options of the config, in their order; null sorts first.
        /// </summary>
        internal static IEnumerable<SearchResult> Order(List<SearchResult> results, SortConfig sortConfig)
        {
            // The list is sorted in place and returned as is. Each SortInfo needs at least one
            // entry per sort option.
            results.Sort((a, b) =>
            {
                for (int i = 0; i < sortConfig.Options.Count; i++)
                {
                    var (x, y) = (a.SortInfo.Entries.Span[i], b.SortInfo.Entries.Span[i]);
                    // A string comparison is used when either side has a string. Otherwise the
                    // doubles are compared, and in both cases null ranks lowest. For example,
                    // ascending by name puts "alice" before "Bob".
                    int c = x.StringValue != null || y.StringValue != null
                        ? string.Compare(x.StringValue, y.StringValue, StringComparison.OrdinalIgnoreCase)
                        : Nullable.Compare(x.DoubleValue, y.DoubleValue);
                    if (c != 0)
                        return sortConfig.Options[i].Direction == SortOption.SortDirection.Descending ? -c : c;
                }
                return 0;
            });
            return results;
        }

        /// <summary>
        /// All results are gathered and sorted before the first one is yielded. Cancellation is
        /// checked only during that gathering.
        /// </summary>
        public async IAsyncEnumerable<SearchResult> DoSearch(AstBase ast, SortConfig sortConfig, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var result in Order(this.Search(ast, sortConfig, cancellationToken), sortConfig))
                yield return result;
        }
    }
}
