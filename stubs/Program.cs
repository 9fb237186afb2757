// Stands in for the name source (names.example/american-names/) and Wikipedia's API (/w/api.php),
// serving the files in sources/ on localhost.
namespace Stubs
{
    public static class SourceServer
    {
        public static async Task Main(string[] args)
        {
            await using WebApplication app = Start(int.Parse(args[0]));
            await app.WaitForShutdownAsync();
        }

        /// <summary>Starts the server on http://localhost:port; the caller stops and disposes it.</summary>
        public static WebApplication Start(int port)
        {
            string root = Path.Combine(AppContext.BaseDirectory, "sources");
            // The content root is sources/, so no appsettings.json of a caller changes the address.
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = root });
            builder.WebHost.UseUrls($"http://localhost:{port}");
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            WebApplication app = builder.Build();

            app.MapGet("/names/{file}", (string file) =>
            {
                string path = Path.Combine(root, "names", Path.GetFileName(file));
                return File.Exists(path) ? Results.File(path, "application/json") : Results.NotFound();
            });

            app.MapGet("/w/api.php", (string titles) =>
            {
                string path = Path.Combine(root, "wiki", Path.GetFileName(titles) + ".txt");
                if (!File.Exists(path))
                    return Results.NotFound();
                var page = new { title = titles, extract = File.ReadAllText(path) };
                return Results.Json(new { query = new { pages = new Dictionary<string, object> { ["1"] = page } } });
            });

            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }
    }
}
