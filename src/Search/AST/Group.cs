/*
 * Scores a group of a parsed search by adding up the scores and findings of all its options and
 * items, and it gives up at the first option that does not match.
 */
namespace Dacryptero.Search.AST;

/// <summary>
/// Holds where every option holds and, where it has items, at least one item holds.
/// </summary>
public class Group : AstCollectionBase
{
    public List<OptionBase> Options { get; } = new();

    public override (double Score, List<ResultFound> Found)? Evaluate(ISearchable searchable)
    {
        double score = 0;
        var found = new List<ResultFound>();
        foreach (var option in Options)
        {
            if (option.Evaluate(searchable) is not { } result) return null;
            score += result.Score;
            found.AddRange(result.Found);
        }
        var items = EvaluateItems(searchable);
        if (Items.Count > 0 && items.Count == 0) return null;
        found.AddRange(items.Found);
        return (score + items.Sum, found);
    }

    public override bool CollectWords(List<string> words)
    {
        // Any option makes the group unfit for a plain word list, even where all its items are
        // words.
        return base.CollectWords(words) && Options.Count == 0;
    }
}
