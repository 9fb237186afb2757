/*
 * A node that always holds, scoring 0 with nothing found.
 */
namespace Dacryptero.Search.AST;

public class Succeed : AstBase
{
    public static Succeed Default { get; } = new();

    public override AstBase? Transform(Func<AstBase, AstBase?> transformer)
    {
        return transformer(this);
    }

    public override (double Score, List<ResultFound> Found)? Evaluate(ISearchable searchable)
    {
        return (0, new List<ResultFound>());
    }
}
