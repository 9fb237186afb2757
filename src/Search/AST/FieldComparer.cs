/*
 * Ways a search condition compares a field: equality, ordering, substring, prefix, suffix or
 * regex.
 */
namespace Dacryptero.Search.AST
{
    public enum FieldComparer
    {
        Equality,
        LowerOrEqual,
        Lower,
        HigherOrEqual,
        Higher,
        Contains,
        StartWith,
        EndsWith,
        Regex
    }
}
