/*
 * A free search word. It is tried against every search part of the searchable, whatever its type
 * or name. Its score is the sum of the hits, and it does not hold when no part hits.
 */
namespace Dacryptero.Search.AST;

public class Word : AstBase
{
    public string Text { get; }

    public Word(string text)
    {
        Text = text;
    }

    public override AstBase? Transform(Func<AstBase, AstBase?> transformer)
    {
        return transformer(this);
    }

    public override (double Score, List<ResultFound> Found)? Evaluate(ISearchable searchable)
    {
        return Sum(searchable.GetSearchParts().Select(x => SingleFieldSearcher.Search(x.Type, x.Name, x.Value, Text)));
    }

    public override bool CollectWords(List<string> words)
    {
        words.Add(Text);
        // True tells the enclosing groups that this subtree is made only of words.
        return true;
    }
}
