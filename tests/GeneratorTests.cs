/*
 * Tests for the data generator. End-to-end runs of Program.GenerateAsync fill a server database,
 * with name and wiki text served by a local source server. Unit checks cover the Markow chain and
 * test PersonGenerator output against a generated schema. The end-to-end tests share ServerFixture
 * and read their results back through the search protocol and the database controller.
 */
using Dacryptero.Data.Generator;
using Dacryptero.Data.Schema;
using Dacryptero.DB;
using LiteDB;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dacryptero.Tests;

[Collection("server")]
public class GeneratorTests
{
    readonly ServerFixture server;

    public GeneratorTests(ServerFixture server) => this.server = server;

    /// <summary>
    /// A Serilog sink that keeps each rendered log message, so a test can assert on exact log text.
    /// </summary>
    sealed class Messages : List<string>, ILogEventSink
    {
        public void Emit(LogEvent logEvent) => Add(logEvent.RenderMessage());
    }

    static async Task<string[]> SearchIdsAsync(Client client, string query)
    {
        await client.SendAsync("SearchSend", new { query });
        var reply = await client.ExpectAsync("SearchResultSend");
        return reply.GetProperty("results").EnumerateArray().Select(x => x.GetProperty("id").GetString()!).ToArray();
    }

    [Fact]
    public async Task GenerateFillsDatabaseFromStandInSources()
    {
        // The generator's source addresses are static. Pointing them at the local server on a free
        // port therefore changes them for every later test in the process.
        int port = ServerFixture.FreePort();
        await using var sources = Stubs.SourceServer.Start(port);
        NameGenerator.Source = $"http://localhost:{port}/names/";
        WikiMarkow.ApiSource = $"http://localhost:{port}/w/api.php";
        var (_, key, recovery) = await server.RegisterAsync("gen", "gene", "pw");

        // Generation receives the database name, a count of three persons and the recovery key,
        // and returns exit code 0 on success.
        Assert.Equal(0, await Program.GenerateAsync(server.App.Configuration, "gen", 3, recovery));

        var (client, error) = await server.LoginAsync(key, "gene", "pw");
        Assert.Null(error);
        var db = DBController.Controllers["gen"];
        var schema = SchemaCollection.Schemas[db.Config.RoleSchema];
        var persons = new List<Data.Person>();
        // Persons are reached by searching for interviews, walking each interview's raw people,
        // and then loading each full record.
        foreach (var interview in await SearchIdsAsync(client, "type:interview"))
            await foreach (var raw in db.EnumerateRawPeopleFromInterviewAsync(new ObjectId(interview)))
                persons.Add((await db.GetPersonAsync(raw.Value.Id))!.Value.Value);
        Assert.Equal(3, persons.Count);
        // Every role attribute is present exactly once, split between the public attributes and
        // the confidential ones.
        Assert.All(persons, p => Assert.Equal(schema.CombinedRoles[p.Role].Attributes.Count, p.Attributes.Count + p.ConfData!.Attributes.Count));
        // Deleted persons are skipped, and every other person must be found by searching for its
        // name.
        foreach (var person in persons.Where(x => !x.Deleted))
            Assert.Contains(person.Id.ToString(), await SearchIdsAsync(client, person.ConfData!.Name));
    }

    [Fact]
    public async Task WrongKeyIsRefusedAndNothingWritten()
    {
        var (client, _, recovery) = await server.RegisterAsync("genwrong", "gwen", "pw");
        var messages = new Messages();
        // Replacing the global logger captures the generator's messages, and the logger stays
        // replaced after the test.
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(messages).CreateLogger();
        // Only the last character changes: a trailing '0' becomes '1' and anything else becomes
        // '0'. A key ending in '7' therefore ends in '0'.
        var wrong = recovery[..^1] + (recovery[^1] == '0' ? '1' : '0');

        Assert.Equal(1, await Program.GenerateAsync(server.App.Configuration, "genwrong", 2, wrong));
        Assert.Equal(1, await Program.GenerateAsync(server.App.Configuration, "genwrong", 2, "not hex"));
        // Contains on the list needs the whole rendered message to match.
        Assert.Contains("The key does not open the database \"genwrong\"", messages);
        // Neither run wrote any person or interview.
        Assert.Empty(await SearchIdsAsync(client, "type:person | type:interview"));
    }

    [Fact]
    public void MarkowEmptyYieldsNothing() => Assert.Empty(new Markow<string>(Array.Empty<string>()).Generate(new Random(1)));

    [Fact]
    public void MarkowFollowsSeenSuccessionsAndRestartsWhereNoFollower()
    {
        // The seen successions are (a,b), (b,a) and (a,c). The token c has no follower, so the
        // chain restarts after c, and over 500 tokens with seed 3 every token appears after c.
        string[] tokens = { "a", "b", "a", "c" };
        var seen = tokens.Zip(tokens.Skip(1)).ToHashSet();
        var output = new Markow<string>(tokens).Generate(new Random(3)).Take(500).ToArray();
        var pairs = output.Zip(output.Skip(1)).ToArray();

        Assert.All(pairs.Where(x => x.First != "c"), x => Assert.Contains(x, seen));
        Assert.Equal(new[] { "a", "b", "c" }, pairs.Where(x => x.First == "c").Select(x => x.Second).Distinct().Order());
    }

    [Fact]
    public void PersonsFollowTheirSchema()
    {
        var schema = new SchemaGenerator().GenerateFile("");
        var wiki = new WikiMarkow("t", new Markow<string>(new[] { "one ", "two ", "three. " }));
        var generator = new PersonGenerator(new[] { wiki }, new NameGenerator(new[] { "Ann" }, new[] { "Lee" }), new CityGenerator(new[] { "Town" }), schema, new Random(7));

        for (int i = 0; i < 10; i++)
        {
            var p = generator.Generate();
            var role = schema.CombinedRoles[p.Role];
            Assert.InRange(p.Modified, p.Created, DateTime.UtcNow);
            // Non-protected attributes go to Attributes and protected ones go to ConfData, each in
            // the role's key order.
            Assert.Equal(role.Attributes.Where(x => !x.Value.Protected).Select(x => x.Key), p.Attributes.Select(x => x.Key));
            Assert.Equal(role.Attributes.Where(x => x.Value.Protected).Select(x => x.Key), p.ConfData!.Attributes.Select(x => x.Key));
            foreach (var a in p.Attributes.Concat(p.ConfData.Attributes))
            {
                // RecentEntry is the last entry object itself, and entry dates ascend.
                Assert.Same(a.RecentEntry, a.Entries[^1]);
                Assert.Equal(a.Entries.Select(x => x.Date).Order(), a.Entries.Select(x => x.Date));
                var v = a.RecentEntry.Value;
                // The stored BSON type follows the schema type, and any other type is stored as a
                // string.
                Assert.True(role.Attributes[a.Key].Type switch
                {
                    SchemaAttributeType.Bool => v.IsBoolean,
                    SchemaAttributeType.DateTime => v.IsDateTime,
                    SchemaAttributeType.Int => v.IsInt32,
                    SchemaAttributeType.Number => v.IsDouble,
                    _ => v.IsString,
                });
            }
        }
    }
}
