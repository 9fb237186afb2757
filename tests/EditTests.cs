/*
 * Integration tests that drive the running server through its WebSocket protocol. Each test seeds
 * a fresh database with SeedAsync, sends edit or search messages as JSON with a $type field, and
 * reads replies with Client.ExpectAsync, which skips messages of other types. Each edit is checked
 * three ways: the EditAccept or EditDenied reply, the stored record read straight from the
 * DBSingleController, and follow-up searches that show the search index changed with it. A second
 * connection is used to observe notifications that are broadcast on deletes.
 */
using System.Text.Json;
using Dacryptero.Data;
using Dacryptero.DB;
using Dacryptero.Notifications;
using Dacryptero.Web;
using Fido2NetLib;
using LiteDB;
using Xunit;

namespace Dacryptero.Tests;

/// <summary>
/// Joining the server collection gives this class the single shared ServerFixture, so database
/// names must stay distinct across every test in the collection.
/// </summary>
[Collection("server")]
public class EditTests
{
    readonly ServerFixture server;

    public EditTests(ServerFixture server) => this.server = server;

    /// <summary>
    /// A signed-in connection to a new database with one interview of two persons.
    /// </summary>
    async Task<(Client Client, DBSingleController Db, Person Ann, Person Bob, Interview Interview)> SeedAsync(string database)
    {
        // The user name is derived from the database name, so each seeded database gets its own
        // account. The key and the recovery key are discarded.
        var (client, _, _) = await server.RegisterAsync(database, database + "-user", "pw");
        // Registration has already opened the database, so its controller can be looked up by
        // name.
        var db = DBController.Controllers[database];
        var log = new LogTransmitter();
        var interview = new Interview { Time = new DateTime(2021, 5, 3), Location = "Springfield", Interviewer = "Ivy Lee" };
        // Both persons point at the same interview. Their creation years fall on either side of
        // the created filter in the search test. The first person's role doubles as a search
        // target.
        var ann = new Person { Created = new DateTime(2020, 1, 1), Role = "many attributes", ConfData = new() { Name = "Ann Smith", Contact = "ann@example.org", Interview = interview } };
        var bob = new Person { Created = new DateTime(2022, 1, 1), Role = "long queue", ConfData = new() { Name = "Bob Jones", Contact = "Shelbyville", Interview = interview } };
        // The interview keeps the ids of its persons, and deleting a person must remove its id
        // from this list.
        interview.Person.AddRange(new[] { ann.Id, bob.Id });
        // Each record is saved before PerformIndex runs on it, and all of them share one log
        // transmitter.
        await db.UpdateInterviewAsync(interview);
        interview.PerformIndex(db, false, log);
        foreach (var p in new[] { ann, bob })
        {
            await db.UpdatePersonAsync(p);
            p.PerformIndex(db, false, false, log);
        }
        return (client, db, ann, bob, interview);
    }

    /// <summary>
    /// Sends one search and returns the results array of the next SearchResultSend, skipping any
    /// other message types that arrive in between.
    /// </summary>
    static async Task<List<JsonElement>> SearchAsync(Client client, string query)
    {
        await client.SendAsync("SearchSend", new { query });
        return (await client.ExpectAsync("SearchResultSend")).GetProperty("results").EnumerateArray().ToList();
    }

    [Fact]
    public async Task SearchWithTheQueryLanguage()
    {
        var (client, _, ann, _, interview) = await SeedAsync("search");
        // A plain word matches only the first person. Its first found entry carries a preview part
        // that holds the matched text with its stored casing.
        var found = Assert.Single(await SearchAsync(client, "smith"));
        Assert.Equal(ann.Id.ToString(), found.GetProperty("id").GetString());
        Assert.Contains(found.GetProperty("found")[0].GetProperty("preview").EnumerateArray(), x => x.GetProperty("text").GetString() == "Smith");

        Assert.Equal(interview.Id.ToString(), Assert.Single(await SearchAsync(client, "type:interview")).GetProperty("id").GetString());
        // An OR of a quoted role value and a regex name option matches each person through a
        // different branch, which gives two results.
        Assert.Equal(2, (await SearchAsync(client, "role:\"many attributes\" | name:~^bob")).Count);
        // The negated word removes the first person and leaves only the second.
        Assert.Equal("Bob Jones", Assert.Single(await SearchAsync(client, "type:person !smith")).GetProperty("name").GetString());
        Assert.Equal("Bob Jones", Assert.Single(await SearchAsync(client, "created:>=2021-01-01")).GetProperty("name").GetString());

        // Sorting is reported in two places. The reply's sort array describes each sort key and
        // its direction, and each result carries its own sort values, here the creation time as a
        // JSON number.
        await client.SendAsync("SearchSend", new { query = "type:person sort:-created" });
        var reply = await client.ExpectAsync("SearchResultSend");
        Assert.Equal("descending", reply.GetProperty("sort")[0].GetProperty("direction").GetString());
        Assert.Equal(new[] { "Bob Jones", "Ann Smith" }, reply.GetProperty("results").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        Assert.Equal(JsonValueKind.Number, reply.GetProperty("results")[0].GetProperty("sort")[0].ValueKind);

        // An unmatched word gives an empty results array rather than an error.
        Assert.Empty(await SearchAsync(client, "nothing-matches-this"));
    }

    [Fact]
    public async Task EditPersonNameContactAndDelete()
    {
        var (client, db, ann, _, interview) = await SeedAsync("person");
        // This second connection never signs in, and only the delete notification is expected on
        // it.
        using var other = await server.ConnectAsync();

        // One request that changes two fields yields an EditAccept per field, name first and then
        // contact, followed by a closing EditAccept whose key is null.
        await client.SendAsync("EditPersonSend", new { id = ann.Id.ToString(), delete = false, name = "Ann Miller", contact = "new@example.org" });
        Assert.Equal("name", (await client.ExpectAsync("EditAccept")).GetProperty("key").GetString());
        Assert.Equal("contact", (await client.ExpectAsync("EditAccept")).GetProperty("key").GetString());
        Assert.Equal(JsonValueKind.Null, (await client.ExpectAsync("EditAccept")).GetProperty("key").ValueKind);
        Assert.Equal("new@example.org", (await db.GetPersonAsync(ann.Id))!.Value.Value.ConfData!.Contact);
        // The search index follows the rename: the new surname is found and the old one is gone.
        Assert.Single(await SearchAsync(client, "miller"));
        Assert.Empty(await SearchAsync(client, "smith"));
        // An empty contact is still accepted as a change. The name is left out of this request, so
        // it stays searchable.
        await client.SendAsync("EditPersonSend", new { id = ann.Id.ToString(), delete = false, contact = "" });
        Assert.Equal("contact", (await client.ExpectAsync("EditAccept")).GetProperty("key").GetString());
        await client.ExpectAsync("EditAccept");
        Assert.Single(await SearchAsync(client, "miller"));

        // The delete broadcasts a notification to other connections, so it is read on the second
        // socket before the accept on the first. The two sockets are read independently, so no
        // particular arrival order is needed.
        await client.SendAsync("EditPersonSend", new { id = ann.Id.ToString(), delete = true });
        Assert.Equal("Person deleted", (await other.ExpectAsync("Notification")).GetProperty("title").GetString());
        await client.ExpectAsync("EditAccept");
        // Deletion also removes the person's id from the interview's list, after which both the
        // name search and the role search stop finding the person.
        Assert.DoesNotContain(ann.Id, (await db.GetInterviewAsync(interview.Id))!.Value.Value.Person);
        Assert.Empty(await SearchAsync(client, "miller"));
        Assert.Empty(await SearchAsync(client, "type:person role:\"many attributes\""));

        // Editing a person that has been deleted is denied with the Generic reason.
        await client.SendAsync("EditPersonSend", new { id = ann.Id.ToString(), delete = false, name = "x" });
        Assert.Equal("Generic", (await client.ExpectAsync("EditDenied")).GetProperty("reason").GetString());
    }

    [Fact]
    public async Task EditInterviewTimeLocationInterviewerAndDelete()
    {
        var (client, db, _, _, interview) = await SeedAsync("interview");
        using var other = await server.ConnectAsync();

        // The time is sent as ISO 8601 text in UTC.
        await client.SendAsync("EditInterviewSend", new { id = interview.Id.ToString(), time = "2023-02-01T10:00:00Z", location = "Ogdenville", interviewer = "Max Power" });
        // Accepts arrive in key order (time, location, interviewer), followed by a closing accept
        // whose target is Interview.
        foreach (var key in new[] { "time", "location", "interviewer" })
            Assert.Equal(key, (await client.ExpectAsync("EditAccept")).GetProperty("key").GetString());
        Assert.Equal("Interview", (await client.ExpectAsync("EditAccept")).GetProperty("target").GetString());
        var stored = (await db.GetInterviewAsync(interview.Id))!.Value.Value;
        Assert.Equal(("Ogdenville", "Max Power", 2023), (stored.Location, stored.Interviewer, stored.Time.Year));
        Assert.Single(await SearchAsync(client, "ogdenville"));
        Assert.Empty(await SearchAsync(client, "springfield"));

        await client.SendAsync("EditInterviewSend", new { id = interview.Id.ToString(), delete = true });
        Assert.Equal("Interview deleted", (await other.ExpectAsync("Notification")).GetProperty("title").GetString());
        await client.ExpectAsync("EditAccept");
        Assert.Empty(await SearchAsync(client, "type:interview"));
    }

    [Fact]
    public async Task EditAttributeStoresTypedValuesWithHistory()
    {
        var (client, db, ann, _, _) = await SeedAsync("attribute");
        // Writing the same key twice keeps both values as history entries, oldest first.
        foreach (var value in new[] { "first text", "second text" })
        {
            await client.SendAsync("EditAttributeSend", new { id = ann.Id.ToString(), key = "q1_r3_aSingleLine", value });
            Assert.Equal("Attribute", (await client.ExpectAsync("EditAccept")).GetProperty("target").GetString());
        }
        // This key ends up in ConfData.Attributes, where it is the only entry, rather than in the
        // public attributes.
        await client.SendAsync("EditAttributeSend", new { id = ann.Id.ToString(), key = "many attributes_bMultiLine", value = "hidden" });
        await client.ExpectAsync("EditAccept");
        // A JSON integer is stored as a typed number and read back with AsInt64.
        await client.SendAsync("EditAttributeSend", new { id = ann.Id.ToString(), key = "q1_r0_aInt", value = 42 });
        await client.ExpectAsync("EditAccept");

        var person = (await db.GetPersonAsync(ann.Id))!.Value.Value;
        var text = person.Attributes.Single(x => x.Key == "q1_r3_aSingleLine");
        Assert.Equal("second text", text.RecentEntry.Value.AsString);
        Assert.Equal(new[] { "first text", "second text" }, text.Entries.Select(x => x.Value.AsString));
        Assert.Equal(42L, person.Attributes.Single(x => x.Key == "q1_r0_aInt").RecentEntry.Value.AsInt64);
        Assert.Equal("hidden", Assert.Single(person.ConfData!.Attributes).RecentEntry.Value.AsString);
        // Search sees only the most recent value, so the overwritten text no longer matches.
        Assert.Single(await SearchAsync(client, "\"second text\""));
        Assert.Empty(await SearchAsync(client, "\"first text\""));
    }

    /// <summary>
    /// Each row sends a raw request and names the reason the resulting EditDenied must carry. ANN
    /// in the request is replaced by the seeded person's id.
    /// </summary>
    [Theory]
    [InlineData("EditPersonSend", "{\"id\":\"nope\",\"delete\":false}", "IdNotFound")]
    [InlineData("EditPersonSend", "{\"id\":\"000000000000000000000000\",\"delete\":false}", "IdNotFound")]
    [InlineData("EditInterviewSend", "{\"id\":\"000000000000000000000000\"}", "IdNotFound")]
    [InlineData("EditAttributeSend", "{\"id\":\"ANN\",\"key\":\"q2_r0_aInt\",\"value\":1}", "AttributeNotAvailable")]
    [InlineData("EditAttributeSend", "{\"id\":\"ANN\",\"key\":\"q1_r0_aInt\",\"value\":\"x\"}", "InvalidValueType")]
    [InlineData("EditAttributeSend", "{\"id\":\"ANN\",\"key\":\"q1_r0_aBool\",\"value\":2.5}", "InvalidValueType")]
    public async Task EditDenials(string type, string request, string reason)
    {
        // Each row gets a database named from a hash of its type and request, so rows do not share
        // seeded data.
        var (client, _, ann, _, _) = await SeedAsync("deny" + Math.Abs((type + request).GetHashCode()));
        // The request's opening brace is cut off and replaced by one that begins with the $type
        // field. For example, EditPersonSend with {"id":"nope",...} becomes
        // {"$type":"EditPersonSend","id":"nope",...}.
        await client.SendRawAsync("{\"$type\":\"" + type + "\"," + request.Replace("ANN", ann.Id.ToString())[1..]);
        Assert.Equal(reason, (await client.ExpectAsync("EditDenied")).GetProperty("reason").GetString());
    }

    [Fact]
    public async Task NotificationsToOneConnectionAndToAll()
    {
        using var first = await server.ConnectAsync();
        using var second = await server.ConnectAsync();
        // A login answer sent without a pending login request fails. The failure notification and
        // the FidoResult go only to the sending connection.
        await first.SendAsync("FidoReceive", new { method = "login", value = 1 });
        Assert.Equal("login failed", (await first.ExpectAsync("Notification")).GetProperty("title").GetString());
        await first.ExpectAsync("FidoResult");

        // ExecuteArgs is built around any registered connection, and SendGlobalNotification
        // reaches every open connection whichever one it was built for.
        var args = new ExecuteArgs(WebSocketConnection.Connections.Keys.First(), new Fido2Configuration());
        args.SendGlobalNotification(new Notification { Title = "to all" });
        Assert.Equal("to all", (await first.ExpectAsync("Notification")).GetProperty("title").GetString());
        Assert.Equal("to all", (await second.ExpectAsync("Notification")).GetProperty("title").GetString());
        // The second connection received exactly one message, so the earlier login failure was not
        // broadcast.
        Assert.Single(second.Received);
    }
}
