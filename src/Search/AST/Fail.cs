/*
 * A node that never holds: Evaluate always returns null. The parser uses the shared Default for an
 * option that cannot hold.
 */
namespace Dacryptero.Search.AST;

public class Fail : AstBase
{
    public static Fail Default { get; } = new();

    public override AstBase? Transform(Func<AstBase, AstBase?> transformer)
    {
        return transformer(this);
    }

    public override (double Score, List<ResultFound> Found)? Evaluate(ISearchable searchable)
    {
        return null;
    }
}
