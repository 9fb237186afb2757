using System.Globalization;

namespace Dacryptero.Search.AST;

/// <summary>
/// Compares the search parts of one type and name with a value; the typed values are parsed from
/// Value and are null where it cannot be read as that type.
/// </summary>
public abstract class FieldOptionBase : OptionBase
{
    public FoundType Type { get; }
    public string Name { get; }
    public FieldComparer Comparer { get; }
    public string? Value { get; }
    public long? LongValue { get; }
    public double? DoubleValue { get; }
    public bool? BoolValue { get; }
    public DateTime? DateTimeValue { get; }

    protected FieldOptionBase(FoundType type, string name, FieldComparer comparer, string? value)
    {
        Type = type;
        Name = name;
        Comparer = comparer;
        Value = value;
        LongValue = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : null;
        DoubleValue = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
        BoolValue = bool.TryParse(value, out var b) ? b : null;
        DateTimeValue = DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;
    }

    public override (double Score, List<ResultFound> Found)? Evaluate(ISearchable searchable)
    {
        return Sum(searchable.GetSearchParts()
            .Where(x => x.Type == Type && string.Equals(x.Name, Name, StringComparison.OrdinalIgnoreCase))
            .Select(x => SingleFieldSearcher.Search(x.Type, x.Name, x.Value, this)));
    }
}
