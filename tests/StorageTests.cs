/*
 * Storage tests write through a single-database controller in a fresh temporary folder, keyed by a
 * random 32-byte key whose SHA-512 hash sits in the config, then reopen the files to check what
 * persisted. Each write happens inside a using block, so the controller is disposed before a
 * second controller or a raw LiteDatabase reads the same files. The last two tests cover the
 * schema generator's combined roles and the nested TreeCollection's count and enumeration order.
 */
using System.Security.Cryptography;
using Dacryptero.Data;
using Dacryptero.Data.Generator;
using Dacryptero.DB;
using Dacryptero.Notifications;
using Dacryptero.Search;
using Dacryptero.Search.Parser;
using Dacryptero.Search.Sorting;
using LiteDB;
using Xunit;
using Attribute = Dacryptero.Data.Attribute;

namespace Dacryptero.Tests;

public class StorageTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own key and its own
    /// temporary folder.
    /// </summary>
    readonly byte[] key = RandomNumberGenerator.GetBytes(32);
    readonly DBConfig config;

    public StorageTests()
    {
        // The config stores only the SHA-512 hash of the key, while Open passes the raw key to
        // Decrypt.
        config = new DBConfig { Name = "t", Folder = Directory.CreateTempSubdirectory().FullName, RecoveryKeyHash = SHA512.HashData(key) };
    }

    /// <summary>
    /// Passing decrypt false returns a controller with no key, which shows what stays readable
    /// without it.
    /// </summary>
    DBSingleController Open(bool decrypt = true)
    {
        var db = new DBSingleController(config);
        if (decrypt)
            Assert.True(db.Decrypt(key, false));
        return db;
    }

    [Fact]
    public async Task FilesThroughTheController()
    {
        var person = ObjectId.NewObjectId();
        var root = ObjectId.NewObjectId();
        var file = new Data.File { Person = person, Root = root, Name = "notes.txt", Entries = { new FileEntry { Data = new byte[] { 1, 2 } }, new FileEntry { Data = new byte[] { 3 } } } };
        using (var db = Open())
        {
            Assert.True(((await db.UpdateFile(file))!).Value.Value);
            // These two decoy files share only the person or only the root, so enumerating by both
            // must yield just notes.txt.
            await db.UpdateFile(new Data.File { Person = person, Root = ObjectId.NewObjectId(), Name = "other" });
            await db.UpdateFile(new Data.File { Person = ObjectId.NewObjectId(), Root = root, Name = "foreign" });
        }

        // A second controller on the same folder proves the file and its entries were written to
        // disk.
        using var reopened = Open();
        var stored = (await reopened.GetFileAsync(file.Id))!.Value.Value;
        Assert.Equal("notes.txt", stored.Name);
        Assert.Equal(new byte[] { 3 }, stored.Entries[1].Data);
        Assert.Equal(new byte[] { 1, 2 }, (await reopened.GetFileEntryAsync(file.Entries[0].Id))!.Value.Value.Data);
        var listed = new List<string>();
        await foreach (var f in reopened.EnumerateFilesAsync(person, root))
            listed.Add(f.Value.Name);
        Assert.Equal(new[] { "notes.txt" }, listed);
        // An unknown id yields null rather than throwing.
        Assert.Null(await reopened.GetFileAsync(ObjectId.NewObjectId()));

        var session = new Session.Session();
        session.AddController(reopened);
        // The file's owner is stored as a person record before the file is updated through the
        // session.
        await reopened.UpdatePersonAsync(new Person { Id = person });
        file.Name = "consent-form.pdf";
        Assert.NotNull(await session.UpdateFile(file));
        // The search for "consent" must match the new name, and after the rename it must find
        // nothing, so the update also removes stale index entries.
        Assert.Equal(file.Id, Assert.Single(await SearchAsync(session, "consent")).Id);
        file.Name = "agreement.pdf";
        await session.UpdateFile(file);
        Assert.Empty(await SearchAsync(session, "consent"));
        Assert.Equal(file.Id, Assert.Single(await SearchAsync(session, "agreement")).Id);
    }

    static async Task<List<SearchResult>> SearchAsync(Session.Session session, string query)
    {
        // The query passes through Tokenize, GroupTokens and ToAst, with the raw text given again,
        // and then through the extended AstTransformer.
        var ast = new AstTransformer { ExtendedTransformation = true }.Transform(new Grouper().ToAst(query, new Grouper().GroupTokens(query, Tokenizer.Tokenize(query))));
        var results = new List<SearchResult>();
        await foreach (var result in session.DoSearch(ast, new SortConfig()))
            results.Add(result);
        return results;
    }

    [Fact]
    public async Task PersonsKeepTheirPartsAndConfDbNeedsTheKey()
    {
        var interview = new Interview { Location = "Oslo", Interviewer = "Ivy", Time = new DateTime(2020, 1, 2) };
        var person = new Person { Role = "r", ConfData = new() { Name = "Ann", Contact = "ann@x", Interview = interview } };
        var plainAttr = new Attribute { Key = "a", RecentEntry = new() { Value = 5 } };
        var confAttr = new Attribute { Key = "b", RecentEntry = new() { Value = "secret" } };
        interview.Person.Add(person.Id);
        using (var db = Open(decrypt: false))
        {
            // A random wrong key is rejected and the controller stays closed, and the real key
            // then opens it.
            Assert.False(db.Decrypt(RandomNumberGenerator.GetBytes(32), true));
            Assert.False(db.IsOpen);
            Assert.True(db.Decrypt(key, true));
            await db.UpdateInterviewAsync(interview);
            await db.UpdatePersonAsync(person);
            await db.UpdateAttributeAsync(person, plainAttr, false);
            await db.UpdateAttributeAsync(person, confAttr, true);
        }

        // conf.db is encrypted, so opening it without a password makes LiteDB throw.
        Assert.Throws<LiteException>(() => new LiteDatabase(Path.Combine(config.Folder, "conf.db")).GetCollectionNames().ToList());

        // Without the key, the person loads with ConfData null and only the plain attribute, and
        // the interview, which is not readable here, comes back null.
        using (var closed = Open(decrypt: false))
        {
            var raw = (await closed.GetPersonAsync(person.Id))!.Value.Value;
            Assert.Null(raw.ConfData);
            Assert.Equal(5, raw.Attributes.Single().RecentEntry.Value.AsInt32);
            Assert.Null(await closed.GetInterviewAsync(interview.Id));
        }

        using var open = Open();
        var full = (await open.GetPersonAsync(person.Id))!.Value.Value;
        Assert.Equal("Ann", full.ConfData!.Name);
        Assert.Equal(interview.Id, full.ConfData.Interview.Id);
        Assert.Equal("secret", full.ConfData.Attributes.Single().RecentEntry.Value.AsString);
        Assert.Equal("Oslo", (await open.GetInterviewAsync(interview.Id))!.Value.Value.Location);
        var people = new List<Person>();
        await foreach (var p in open.EnumerateRawPeopleFromInterviewAsync(interview.Id))
            people.Add(p.Value);
        // Raw enumeration leaves ConfData null even when the controller holds the key.
        Assert.Null(Assert.Single(people).ConfData);
    }

    [Fact]
    public void IndexFollowsSetReplaceAndPerformIndex()
    {
        var log = new LogTransmitter();
        var person = new Person { Role = "r", ConfData = new() { Name = "Ann", Contact = "c" } };
        var id = ObjectId.NewObjectId();
        using (var db = Open())
        {
            // Trace: "one" and "two" are set, "one" is replaced by "three", and the last call with
            // the final flag true removes "two", so the plain index ends up holding only "three".
            db.SetIndex(IndexSource.Interviews, id, "one", false, false, log);
            db.SetIndex(IndexSource.Interviews, id, "two", false, false, log);
            db.ReplaceIndex(IndexSource.Interviews, id, "one", "three", false, log);
            db.SetIndex(IndexSource.Interviews, id, "two", false, true, log);
            // Across both PerformIndex calls, the conf index ends up holding Name and Contact once
            // each, and the plain index gains nothing from the person.
            person.PerformIndex(db, false, false, log);
            person.PerformIndex(db, true, true, log);
        }

        using var plain = new LiteDatabase(Path.Combine(config.Folder, "plain.db"));
        Assert.Equal(new[] { "three" }, plain.GetCollection<IndexEntry>("index").FindAll().Select(x => x.Value));
        // The conf.db password is the key encoded as Base64.
        using var conf = new LiteDatabase(new ConnectionString { Filename = Path.Combine(config.Folder, "conf.db"), Password = Convert.ToBase64String(key) });
        Assert.Equal(new[] { "Ann", "c" }, conf.GetCollection<IndexEntry>("index").FindAll().Select(x => x.Value).OrderBy(x => x));
    }

    [Fact]
    public void CombinedRolesHoldInheritedAttributes()
    {
        var schema = new SchemaGenerator().GenerateFile("");
        Assert.Equal(new[] { "many attributes", "long queue" }, schema.CombinedRoles.Keys);
        var many = schema.CombinedRoles["many attributes"].Attributes;
        // Each of the 26 attribute groups contributes 7 attributes, giving 182.
        Assert.Equal(26 * 7, many.Count);
        Assert.True(many["q1_r0_bMultiLine"].Protected);
        Assert.Equal(7, schema.CombinedRoles["long queue"].Attributes.Count);
    }
}

public class TreeCollectionTests
{
    [Fact]
    public void NestedTreesCountAndEnumerateDepthFirst()
    {
        // Count is 6 because only leaf values are counted, and the empty subtree adds nothing.
        // Enumeration is depth-first, giving 1, 2, 3, 4, 5, 6.
        var tree = new Collections.TreeCollection<int>(
            new Collections.TreeCollection<int>(1, 2),
            new Collections.TreeCollection<int>(new Collections.TreeCollection<int>(3), new Collections.TreeCollection<int>()),
            new Collections.TreeCollection<int>(new[] { 4, 5, 6 }.AsSpan()));
        Assert.Equal(6, tree.Count);
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, tree);
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, tree.ToArray());
        // An empty tree converts to an empty array.
        Assert.Empty(new Collections.TreeCollection<int>().ToArray());
    }
}
