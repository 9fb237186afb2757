namespace Dacryptero.Search.AST;

public abstract class AstBase
{
    /// <summary>
    /// Transforms the children first and then the node itself; returns null where nothing changed,
    /// else the node that takes this one's place.
    /// </summary>
    public abstract AstBase? Transform(Func<AstBase, AstBase?> transformer);

    /// <summary>
    /// Returns null where the searchable does not match, else the score and what was found.
    /// </summary>
    public abstract (double Score, List<ResultFound> Found)? Evaluate(ISearchable searchable);

    /// <summary>
    /// Adds the words of the subtree and tells whether the subtree holds nothing but words and
    /// groups without options.
    /// </summary>
    public virtual bool CollectWords(List<string> words)
    {
        return false;
    }

    /// <summary>
    /// Sums the hits of SingleFieldSearcher; null where none hit.
    /// </summary>
    protected static (double Score, List<ResultFound> Found)? Sum(IEnumerable<(double foundQuality, ResultFound? foundInfo)> hits)
    {
        double score = 0;
        var found = new List<ResultFound>();
        foreach (var (quality, info) in hits)
        {
            if (info is null) continue;
            score += quality;
            found.Add(info);
        }
        return found.Count > 0 ? (score, found) : null;
    }
}
