namespace Dacryptero.Search.AST;

public class OrGroup : AstCollectionBase
{
    /// <summary>
    /// Scores with the maximum of the items' scores instead of their sum.
    /// </summary>
    public bool CalcMaximum { get; init; }

    public override (double Score, List<ResultFound> Found)? Evaluate(ISearchable searchable)
    {
        var items = EvaluateItems(searchable);
        if (items.Count == 0) return null;
        return (CalcMaximum ? items.Max : items.Sum, items.Found);
    }
}
