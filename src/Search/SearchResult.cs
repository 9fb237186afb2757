/*
 * Captures one matched searchable, with its score, what was found and its sort info, and writes it
 * as the JSON object sent to the client. The name, role and info are read once, in the
 * constructor, and WriteTo uses those stored values.
 */
using System.Text.Json;
using Dacryptero.Search.Sorting;
using LiteDB;

namespace Dacryptero.Search;

/// <summary>
/// One matched searchable as it is sent to the client.
/// </summary>
public class SearchResult {
    public SearchResultType ResultType { get; }
    public ObjectId Id { get; }
    public string Name { get; }
    public string Role { get; }
    public List<(string type, string content)> Info { get; }
    public double Score { get; }
    public List<ResultFound> Found { get; }
    public SortInfo SortInfo { get; }

    /// <summary>
    /// The constructor calls the searchable's getters here, so later changes to the searchable do
    /// not show in this result.
    /// </summary>
    public SearchResult(ISearchable searchable, double score, List<ResultFound> found, SortInfo sortInfo) {
        ResultType = searchable.ResultType;
        Id = searchable.Id;
        Name = searchable.GetName();
        Role = searchable.GetRole();
        Info = searchable.GetInfo();
        Score = score;
        Found = found;
        SortInfo = sortInfo;
    }

    public void WriteTo(Utf8JsonWriter writer) {
        writer.WriteStartObject();
        writer.WriteString("type", ResultType.ToString().ToLowerInvariant());
        // The ObjectId is written in its string form.
        writer.WriteString("id", Id.ToString());
        writer.WriteString("name", Name);
        writer.WriteString("role", Role);
        writer.WriteStartArray("info");

        // Each info pair becomes an object with "type" and "content".
        foreach (var (type, content) in Info) {
            writer.WriteStartObject();
            writer.WriteString("type", type);
            writer.WriteString("content", content);
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
        writer.WriteNumber("score", Score);
        writer.WriteStartArray("found");

        foreach (var found in Found) {
            found.WriteTo(writer);
        }

        writer.WriteEndArray();
        // The sort info is written under "sort" by its own WriteTo.
        writer.WritePropertyName("sort");
        SortInfo.WriteTo(writer);
        writer.WriteEndObject();
    }
}
