/*
 * Builds a text generator from the plain-text introduction of a wiki page. GetWikiMarkowAsync
 * requests that extract from the configured API, splits it into tokens and feeds the token
 * sequence to a Markow<string>. Generate then joins generated tokens up to a length limit.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace Dacryptero.Data.Generator
{
    public class WikiMarkow
    {
        /// <summary>
        /// Each token is either a word with its trailing whitespace or a run of non-word
        /// characters, so joining tokens restores the original spacing.
        /// </summary>
        private static Regex splitter = new(@"\w+\s*|\W+", RegexOptions.Compiled);

        public string Source { get; }

        /// <summary>
        /// The URL of the wiki API; the start sets it from Generator:WikiSource.
        /// </summary>
        public static string ApiSource { get; set; } = "https://en.wikipedia.org/w/api.php";

        public Markow<string> Markow { get; }

        public WikiMarkow(string source, Markow<string> markow)
        {
            this.Source = source;
            this.Markow = markow;
        }

        public static async Task<WikiMarkow> GetWikiMarkowAsync(string title)
        {
            Serilog.Log.Verbose("Build Wiki Markow for {title}", title);

            string url = ApiSource + "?action=query&format=json&titles=" +
                HttpUtility.UrlEncode(title) + "&prop=extracts&exintro&explaintext";

            using var webClient = new System.Net.WebClient();
            using var document = JsonDocument.Parse(await webClient.DownloadDataTaskAsync(url).ConfigureAwait(false));
            JsonElement rootElement = document.RootElement;

            // Takes the first entry under query.pages; a missing property or an empty page set
            // throws.
            var textElement = rootElement
                .GetProperty("query")
                .GetProperty("pages")
                .EnumerateObject().First()
                .Value
                .GetProperty("extract");

            string? text = textElement.GetString();

            Markow<string> markow = new(splitter.Matches(text ?? "").Select(x => x.Value));

            return new WikiMarkow(title, markow);
        }

        public string Generate(int length, Random? rng = null)
        {
            StringBuilder sb = new(length);

            foreach (string word in this.Markow.Generate(rng))
            {
                // Stops at the first token that would overflow, so with a limit of 10 and tokens
                // "Hello " and "world" the result is "Hello ", since 6 + 5 = 11 exceeds 10.
                if (sb.Length + word.Length > length)
                    break;

                sb.Append(word);
            }

            return sb.ToString();
        }
    }
}
