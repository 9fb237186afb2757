/*
 * Holds only when the searchable's role equals Role, ignoring case.
 */
namespace Dacryptero.Search.AST;

public class RoleOption : OptionBase
{
    public string Role { get; }

    public RoleOption(string role)
    {
        Role = role;
    }

    public override (double Score, List<ResultFound> Found)? Evaluate(ISearchable searchable)
    {
        if (!string.Equals(searchable.GetRole(), Role, StringComparison.OrdinalIgnoreCase)) return null;
        // The score is 0, so a role filter narrows the results without changing their scores.
        return (0, new List<ResultFound>());
    }
}
