/*
 * An option that matches a searchable's field parts by name.
 */
namespace Dacryptero.Search.AST;

public class FieldOption : FieldOptionBase
{
    public FieldOption(string name, FieldComparer comparer, string? value)
        : base(FoundType.Field, name, comparer, value)
    {
    }
}
