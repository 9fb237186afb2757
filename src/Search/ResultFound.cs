/*
 * Records where a search term matched, as a type and name, together with a preview. The preview is
 * an ordered list of pieces marked as term, context or ellipsis. WriteTo writes the record as a
 * JSON object whose enum values are lower case.
 */
using System.Text.Json;

namespace Dacryptero.Search;

/// <summary>
/// Where a search term matched, with a preview of the matched text in its context.
/// </summary>
public class ResultFound(FoundType type, string name) {
    /// <summary>
    /// The kinds of preview pieces: the matched term, the text around it, or a gap.
    /// </summary>
    public enum FoundPreviewType {
        Term,
        Context,
        Ellipsis
    }

    /// <summary>
    /// An Ellipsis piece can leave Text null, and WriteTo then writes a JSON null.
    /// </summary>
    public class FoundPreview(FoundPreviewType type, string? text = null) {
        public FoundPreviewType Type { get; } = type;
        public string? Text { get; } = text;

        public void WriteTo(Utf8JsonWriter writer) {
            writer.WriteStartObject();
            writer.WriteString("type", Type.ToString().ToLowerInvariant());
            writer.WriteString("text", Text);
            writer.WriteEndObject();
        }
    }

    public FoundType Type { get; } = type;
    public string Name { get; } = name;
    public List<FoundPreview> Preview { get; } = new();

    public void WriteTo(Utf8JsonWriter writer) {
        writer.WriteStartObject();
        writer.WriteString("type", Type.ToString().ToLowerInvariant());
        writer.WriteString("name", Name);
        // Preview pieces are written in list order, so the client can rebuild the text from front
        // to back.
        writer.WriteStartArray("preview");

        foreach (var preview in Preview) {
            preview.WriteTo(writer);
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
    }
}
