/*
 * Starts the program in one of two modes: it always builds the web app first, loading the FIDO2
 * settings, generator sources, schema and databases, then either fills a database with generated
 * test data or runs the server. The server accepts WebSocket connections at /ws and hands each one
 * to a WebSocketConnection that shares one Fido2Configuration. Generation opens a database with
 * its recovery key in hex, then creates persons, groups them into interviews, stores them and
 * indexes them. It returns 1 when the database is unknown or the key does not open it, and 0
 * otherwise.
 */
using Dacryptero.Data;
using Dacryptero.Data.Generator;
using Dacryptero.Data.Schema;
using Dacryptero.DB;
using Dacryptero.Notifications;
using Dacryptero.Web;
using Fido2NetLib;
using Serilog;

namespace Dacryptero
{
    public static class Program
    {
        /// <summary>
        /// Serves the WebSocket at /ws, or with "generate &lt;database&gt; &lt;count&gt; &lt;recovery key in hex&gt;" fills a database with test data.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // The logger is set before BuildAsync so that database loading can already log to the
            // console.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Console().CreateLogger();
            var app = await BuildAsync(args).ConfigureAwait(false);
            // The list pattern needs at least four arguments and ignores any after the key.
            // BuildAsync has already run, so the databases are loaded here too; int.Parse throws
            // on a count that is not a number.
            if (args is ["generate", var database, var count, var key, ..])
                return await GenerateAsync(app.Configuration, database, int.Parse(count), key).ConfigureAwait(false);
            await app.RunAsync().ConfigureAwait(false);
            return 0;
        }

        public static async Task<WebApplication> BuildAsync(string[] args)
        {
            // The content root is the executable's folder, not the working directory, so
            // configuration files are found next to the binary.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var config = builder.Configuration;
            // One configuration is built at startup and is shared by every connection.
            var fido2 = new Fido2Configuration
            {
                RPID = config["Fido2:ServerDomain"]!,
                RPName = config["Fido2:ServerName"]!,
                Origins = config.GetSection("Fido2:Origins").Get<HashSet<string>>()!,
            };
            // These static sources must be set before any generator fetches data, which happens
            // only later, in GenerateAsync.
            NameGenerator.Source = config["Generator:NameSource"]!;
            WikiMarkow.ApiSource = config["Generator:WikiSource"]!;

            // The generated schema is registered before the databases load, and under its own
            // Path, so a database whose RoleSchema names that path can find it.
            var schema = new SchemaGenerator().GenerateFile("");
            SchemaCollection.Schemas[schema.Path] = schema;
            await DBController.LoadAsync(config["Data"]!).ConfigureAwait(false);

            var app = builder.Build();
            app.UseWebSockets();
            app.Map("/ws", async context =>
            {
                // Plain HTTP requests to /ws get 400 and nothing else.
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
                // The socket is disposed only after Run completes, so the connection lives as long
                // as Run does.
                using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
                await new WebSocketConnection(socket, fido2).Run().ConfigureAwait(false);
            });
            return app;
        }

        /// <summary>
        /// Makes count persons with the database's schema, a few to each generated interview, and indexes them.
        /// </summary>
        public static async Task<int> GenerateAsync(IConfiguration config, string database, int count, string key)
        {
            // Only databases that LoadAsync found at startup can be filled.
            if (!DBController.Controllers.TryGetValue(database, out var controller))
            {
                Log.Error("There is no database {database}", database);
                return 1;
            }
            byte[] keyBytes;
            try
            {
                keyBytes = Convert.FromHexString(key);
            }
            catch (FormatException)
            {
                // A key that is not valid hex becomes an empty array instead of throwing, so it
                // reaches the same Decrypt check and error message as a wrong key.
                keyBytes = Array.Empty<byte>();
            }
            if (!controller.Decrypt(keyBytes, false))
            {
                Log.Error("The key does not open the database {database}", database);
                return 1;
            }

            var rng = new Random();
            // All configured wiki titles are fetched at the same time, and the code waits for all
            // of them.
            var wiki = await Task.WhenAll(config.GetSection("Generator:WikiTitles").Get<string[]>()!.Select(WikiMarkow.GetWikiMarkowAsync)).ConfigureAwait(false);
            var names = await NameGenerator.GetNameGeneratorAsync().ConfigureAwait(false);
            var cities = await CityGenerator.GetCityGeneratorAsync().ConfigureAwait(false);
            // The person generator uses the schema that the database's config names as its role
            // schema.
            var persons = new PersonGenerator(wiki, names, cities, SchemaCollection.Schemas[controller.Config.RoleSchema], rng);
            var interviews = new InterviewGenerator(wiki, names, cities, rng);
            var transmitter = new LogTransmitter();

            Interview? interview = null;
            int size = 0;
            for (int i = 0; i < count; i++)
            {
                // A new interview starts when there is none yet or when the current one lists size
                // persons. With size 3, three persons share an interview and the fourth gets a new
                // one.
                if (interview == null || interview.Person.Count >= size)
                {
                    interview = interviews.Generate();
                    // Next(1, 5) gives 1 to 4 persons for each interview.
                    size = rng.Next(1, 5);
                    interview.PerformIndex(controller, false, transmitter);
                }
                var person = persons.Generate();
                // The person is linked to the interview and the interview to the person before
                // anything is stored, so both records refer to each other.
                person.ConfData!.Interview = interview;
                interview.Person.Add(person.Id);

                await controller.UpdatePersonAsync(person).ConfigureAwait(false);
                foreach (var attribute in person.Attributes)
                    await controller.UpdateAttributeAsync(person, attribute, false).ConfigureAwait(false);
                foreach (var attribute in person.ConfData.Attributes)
                    await controller.UpdateAttributeAsync(person, attribute, true).ConfigureAwait(false);
                // The interview is stored again after each person so that its stored person list
                // stays current.
                await controller.UpdateInterviewAsync(interview).ConfigureAwait(false);
                person.PerformIndex(controller, false, false, transmitter);
                Log.Information("Generated person {name} ({role})", person.ConfData.Name, person.Role);
            }
            return 0;
        }
    }
}
