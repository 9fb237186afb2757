using LiteDB;

namespace Dacryptero.Search;

/// <summary>
/// One value of a searchable that the search matches against: a field or an attribute by name.
/// </summary>
public readonly struct SearchPart {
    public FoundType Type { get; }
    public string Name { get; }
    public BsonValue Value { get; }

    public SearchPart(FoundType type, string name, BsonValue value) {
        Type = type;
        Name = name;
        Value = value;
    }
}
