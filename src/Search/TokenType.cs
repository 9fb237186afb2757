/*
 * Token kinds in a search query: words, options, negation, operators and group brackets.
 */
namespace Dacryptero.Search
{
    public enum TokenType
    {
        Word,
        OptionName,
        OptionValue,
        Negation,
        Operator,
        GroupStart,
        GroupEnd,
    }
}
