/*
 * Picks random city names from a list; the list can be downloaded as a JSON array of strings.
 */
using System.Net;
using System.Text.Json;

namespace Dacryptero.Data.Generator
{
    public class CityGenerator
    {
        public ReadOnlyMemory<string> Cities { get; }

        public CityGenerator(ReadOnlyMemory<string> cities)
        {
            this.Cities = cities;
        }

        public string GenerateCity(Random? rng = null)
        {
            rng ??= new Random();
            // With an empty list, Next(0) returns 0 and the span index throws.
            return this.Cities.Span[rng.Next(this.Cities.Length)];
        }

        public static async Task<CityGenerator> GetCityGeneratorAsync()
        {
            Serilog.Log.Verbose("Download cities");
            var data = await new WebClient().DownloadDataTaskAsync(NameGenerator.Source + "cities.json").ConfigureAwait(false);
            // Null strings become empty and are dropped together with empty ones.
            return new CityGenerator(JsonDocument.Parse(data).RootElement
                .EnumerateArray()
                .Select(x => x.GetString() ?? "")
                .Where(x => x != "")
                .ToArray());
        }
    }
}
