namespace Dacryptero.Search.AST;

/// <summary>
/// Holds where an odd number of items hold.
/// </summary>
public class XorGroup : AstCollectionBase
{
    public override (double Score, List<ResultFound> Found)? Evaluate(ISearchable searchable)
    {
        var items = EvaluateItems(searchable);
        if (items.Count % 2 == 0) return null;
        return (items.Sum, items.Found);
    }
}
