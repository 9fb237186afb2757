namespace Dacryptero.Search.AST
{
    public enum FieldComparer
    {
        /// <summary>
        /// The four ordering comparers apply to ordered values, and the last four apply to text.
        /// </summary>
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
