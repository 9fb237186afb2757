/*
 * A sort request from the query. Evaluate always holds with score 0, so the option only orders
 * results and never filters them. Equality covers target, name and direction, so duplicate sort
 * requests compare equal. IsConflicting finds two requests for the same key in opposite
 * directions. WriteTo sends the request as JSON, and ToString gives it back in the query's "sort:"
 * form.
 */
using System.Text.Json;

namespace Dacryptero.Search.AST;

/// <summary>
/// Orders the results and always holds. Name is the field or attribute key, null for the score.
/// </summary>
public class SortOption : OptionBase
{
    public enum SortTarget
    {
        /// <summary>
        /// The parser chooses None for "sort:" or "sort:-" with an empty key.
        /// </summary>
        None,
        Score,
        Field,
        Attribute
    }

    public enum SortDirection
    {
        Ascending,
        Descending
    }

    public SortTarget Target { get; }
    public string? Name { get; }
    public SortDirection Direction { get; }

    public SortOption(SortTarget target, string? name, SortDirection direction)
    {
        Target = target;
        Name = name;
        Direction = direction;
    }

    public override (double Score, List<ResultFound> Found)? Evaluate(ISearchable searchable)
    {
        return (0, new List<ResultFound>());
    }

    /// <summary>
    /// Equals and GetHashCode use the same three values, so equal options hash the same in sets and
    /// dictionaries.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return obj is SortOption other && other.Target == Target && other.Name == Name && other.Direction == Direction;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Target, Name, Direction);
    }

    /// <summary>
    /// Same target and name, other direction.
    /// </summary>
    public bool IsConflicting(SortOption other)
    {
        return other.Target == Target && other.Name == Name && other.Direction != Direction;
    }

    public void WriteTo(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteString("target", Target.ToString().ToLowerInvariant());
        // Name is null for None and Score, and WriteString then writes a JSON null.
        writer.WriteString("name", Name);
        writer.WriteString("direction", Direction.ToString().ToLowerInvariant());
        writer.WriteEndObject();
    }

    public override string ToString()
    {
        var direction = Direction == SortDirection.Descending ? "-" : "";
        // Descending on attribute "age" gives "sort:-age". Ascending Score has no name and gives
        // "sort:score".
        return $"sort:{direction}{Name ?? Target.ToString().ToLowerInvariant()}";
    }
}
