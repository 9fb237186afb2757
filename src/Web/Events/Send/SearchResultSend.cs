/*
 * Sends a search's sort settings and its results in one message: "sort" as written by SortConfig,
 * then a "results" array with each result's own JSON, in list order.
 */
using System.Text.Json;
using Dacryptero.Search;
using Dacryptero.Search.Sorting;

namespace Dacryptero.Web.Events.Send
{
    public class SearchResultSend : SendBase
    {
        public SortConfig SortConfig { get; }

        public List<SearchResult> Results { get; }

        public SearchResultSend(SortConfig sortConfig, List<SearchResult> results)
        {
            this.SortConfig = sortConfig;
            this.Results = results;
        }

        protected override void WriteJsonContent(Utf8JsonWriter writer)
        {
            writer.WritePropertyName("sort");
            this.SortConfig.WriteTo(writer);
            writer.WriteStartArray("results");
            this.Results.ForEach(x => x.WriteTo(writer));
            writer.WriteEndArray();
        }
    }
}
