/*
 * An option that matches a searchable's attribute parts by name, using the comparer and value.
 */
namespace Dacryptero.Search.AST;

public class AttributeOption : FieldOptionBase
{
    public AttributeOption(string name, FieldComparer comparer, string? value)
        : base(FoundType.Attribute, name, comparer, value)
    {
    }
}
