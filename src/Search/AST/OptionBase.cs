/*
 * Base for leaf options: Transform only offers the node itself to the transformer, because there
 * are no children.
 */
namespace Dacryptero.Search.AST;

public abstract class OptionBase : AstBase
{
    public override AstBase? Transform(Func<AstBase, AstBase?> transformer)
    {
        return transformer(this);
    }
}
