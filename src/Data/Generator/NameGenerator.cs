/*
 * Builds random full names from a pool of first names and a pool of last names.
 * GetNameGeneratorAsync downloads three JSON string arrays and merges the female and male
 * first-name lists into one pool. GenerateName picks a first name, up to two optional middle names
 * or initials, and a surname, and GenerateNames repeats that lazily with one shared Random.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Dacryptero.Data.Generator
{
    public class NameGenerator
    {
        public ReadOnlyMemory<string> FirstNames { get; }

        public ReadOnlyMemory<string> LastNames { get; }

        public NameGenerator(ReadOnlyMemory<string> firstNames, ReadOnlyMemory<string> lastNames)
        {
            this.FirstNames = firstNames;
            this.LastNames = lastNames;
        }

        /// <summary>
        /// A negative limit never reaches zero through the decrement, so -1 gives an endless
        /// sequence; a positive limit yields exactly that many names and 0 yields none.
        /// </summary>
        public IEnumerable<string> GenerateNames(Random? rng = null, int limit = -1)
        {
            rng ??= new Random();

            while (limit != 0)
            {
                if (limit > 0)
                    limit--;

                yield return this.GenerateName(rng);
            }
        }

        public string GenerateName(Random? rng = null)
        {
            rng ??= new Random();

            StringBuilder sb = new();

            sb.Append(this.FirstNames.Span[rng.Next(this.FirstNames.Length)]);
            sb.Append(' ');

            bool initial = false;

            // Each further middle name is added only while NextDouble stays below 0.4, so at least
            // one middle name appears 40% of the time and two appear 16% of the time.
            for (int w = 0; w < 2; w++)
            {
                if (rng.NextDouble() >= 0.4)
                    break;

                string name = this.FirstNames.Span[rng.Next(this.FirstNames.Length)];

                // Once set, initial stays true, so a full middle name may be followed by an
                // initial but never the reverse.
                initial |= rng.NextDouble() < 0.2;

                if (initial)
                {
                    sb.Append(name[0]);
                    sb.Append(". ");
                }
                else
                {
                    sb.Append(name);
                    sb.Append(' ');
                }
            }

            sb.Append(this.LastNames.Span[rng.Next(this.LastNames.Length)]);

            return sb.ToString();
        }

        /// <summary>
        /// The URL prefix of the name files; the start sets it from Generator:NameSource.
        /// </summary>
        public static string Source { get; set; } = @"https://names.example/american-names/";

        /// <summary>
        /// The three downloads run one after another on the same WebClient; if a pool ends up
        /// empty, GenerateName throws when it indexes that pool.
        /// </summary>
        public static async Task<NameGenerator> GetNameGeneratorAsync()
        {
            using WebClient wc = new();

            List<string> firstNames = new();
            Serilog.Log.Verbose("Download female first names");
            firstNames.AddRange(await GetNamesAsync(wc,
                Source + "firstnames_f.json").ConfigureAwait(false));

            Serilog.Log.Verbose("Download male first names");
            firstNames.AddRange(await GetNamesAsync(wc,
                Source + "firstnames_m.json").ConfigureAwait(false));

            Serilog.Log.Verbose("Download surnames");
            List<string> lastNames = new();
            lastNames.AddRange(await GetNamesAsync(wc,
                Source + "surnames.json").ConfigureAwait(false));

            return new NameGenerator(firstNames.ToArray(), lastNames.ToArray());
        }

        static async Task<IEnumerable<string>> GetNamesAsync(WebClient webClient, string url)
        {
            // ToList materialises the strings before the using disposes the JsonDocument, and null
            // array entries become empty strings that are then dropped.
            using var document = JsonDocument.Parse(await webClient.DownloadDataTaskAsync(url).ConfigureAwait(false));
            return document
                    .RootElement
                    .EnumerateArray()
                    .Select(x => x.GetString() ?? "")
                    .Where(x => x != "")
                    .ToList();
        }
    }
}
