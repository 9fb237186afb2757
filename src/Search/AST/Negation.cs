/*
 * Inverts its one child: it holds exactly when the child does not hold.
 */
namespace Dacryptero.Search.AST;

public class Negation : AstBase
{
    public AstBase Item { get; set; }

    public Negation(AstBase item)
    {
        Item = item;
    }

    public override AstBase? Transform(Func<AstBase, AstBase?> transformer)
    {
        var item = Item.Transform(transformer);
        if (item is not null) Item = item;
        // Reports itself as changed when the child was replaced, even if the transformer leaves
        // this node alone.
        return transformer(this) ?? (item is null ? null : this);
    }

    public override (double Score, List<ResultFound> Found)? Evaluate(ISearchable searchable)
    {
        if (Item.Evaluate(searchable) is not null) return null;
        // A match through negation scores 1 and points to nothing found.
        return (1, new List<ResultFound>());
    }
}
