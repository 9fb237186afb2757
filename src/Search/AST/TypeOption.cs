/*
 * Holds only for searchables whose ResultType equals Type, and adds 0 to the score.
 */
namespace Dacryptero.Search.AST;

public class TypeOption : OptionBase
{
    public SearchResultType Type { get; }

    public TypeOption(SearchResultType type)
    {
        Type = type;
    }

    public override (double Score, List<ResultFound> Found)? Evaluate(ISearchable searchable)
    {
        if (searchable.ResultType != Type) return null;
        return (0, new List<ResultFound>());
    }
}
