/*
 * Base for nodes that hold child nodes in Items. Transform rewrites the children in place before
 * it offers the node itself to the transformer. CollectWords and EvaluateItems walk all children,
 * and the group subclasses decide from the counts and scores whether they hold.
 */
namespace Dacryptero.Search.AST;

public abstract class AstCollectionBase : AstBase
{
    public List<AstBase> Items { get; } = new();

    public override AstBase? Transform(Func<AstBase, AstBase?> transformer)
    {
        var changed = false;
        for (var index = 0; index < Items.Count; index++)
        {
            // A null from a child means it did not change, so the old child stays.
            if (Items[index].Transform(transformer) is not { } item) continue;
            Items[index] = item;
            changed = true;
        }
        // The transformer's replacement wins. Otherwise the node reports itself when any child
        // changed, and null when nothing did.
        return transformer(this) ?? (changed ? this : null);
    }

    public override bool CollectWords(List<string> words)
    {
        var onlyWords = true;
        foreach (var item in Items)
        {
            // The &= visits every item, so the words of all items are collected even after one
            // item returns false.
            onlyWords &= item.CollectWords(words);
        }
        return onlyWords;
    }

    /// <summary>
    /// Evaluates every item: how many hold, the sum and the maximum of their scores and all their
    /// founds.
    /// </summary>
    protected (int Count, double Sum, double Max, List<ResultFound> Found) EvaluateItems(ISearchable searchable)
    {
        var count = 0;
        // The maximum starts at 0, so it stays 0 when no item holds.
        double sum = 0, max = 0;
        var found = new List<ResultFound>();
        foreach (var item in Items)
        {
            if (item.Evaluate(searchable) is not { } result) continue;
            count++;
            sum += result.Score;
            max = Math.Max(max, result.Score);
            found.AddRange(result.Found);
        }
        return (count, sum, max, found);
    }
}
