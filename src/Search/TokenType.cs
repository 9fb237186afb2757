namespace Dacryptero.Search
{
    public enum TokenType
    {
        /// <summary>
        /// OptionName and OptionValue come in pairs, as in name:value.
        /// </summary>
        Word,
        OptionName,
        OptionValue,
        Negation,
        Operator,
        GroupStart,
        GroupEnd,
    }
}
