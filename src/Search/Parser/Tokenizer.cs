namespace Dacryptero.Search.Parser;

public static class Tokenizer
{
    /// <summary>
    /// Characters that end an unquoted word; a value may hold any of them but parentheses and
    /// quotes, so "name:~^jo|ann" keeps its regex and "(type:person)" still closes.
    /// </summary>
    private const string WordEnd = "()!|&^\":";
    private const string ValueEnd = "()\"";

    public static List<Token> Tokenize(string source)
    {
        var tokens = new List<Token>();
        var index = 0;
        while (index < source.Length)
        {
            var c = source[index];
            var type = c switch
            {
                '(' => TokenType.GroupStart,
                ')' => TokenType.GroupEnd,
                '!' => TokenType.Negation,
                '|' or '&' or '^' => TokenType.Operator,
                _ => TokenType.Word,
            };
            if (char.IsWhiteSpace(c))
            {
                index++;
            }
            else if (type != TokenType.Word)
            {
                // "||" and "&&" are one token; "^^" is two.
                var length = c is '|' or '&' && index + 1 < source.Length && source[index + 1] == c ? 2 : 1;
                tokens.Add(new Token(index..(index + length), type));
                index += length;
            }
            else
            {
                var word = ReadText(source, ref index, WordEnd);
                if (index < source.Length && source[index] == ':')
                {
                    index++;
                    tokens.Add(new Token(word, TokenType.OptionName));
                    tokens.Add(new Token(ReadText(source, ref index, ValueEnd), TokenType.OptionValue));
                }
                else
                {
                    tokens.Add(new Token(word, TokenType.Word));
                }
            }
        }
        return tokens;
    }

    /// <summary>
    /// Reads a quoted text up to its closing quote, or an unquoted one up to whitespace or one of
    /// <paramref name="end"/>; the range leaves the quotes out.
    /// </summary>
    private static Range ReadText(string source, ref int index, string end)
    {
        if (index < source.Length && source[index] == '"')
        {
            var quoted = ++index;
            while (index < source.Length && source[index] != '"') index++;
            var range = quoted..index;
            if (index < source.Length) index++;
            return range;
        }
        var start = index;
        while (index < source.Length && !char.IsWhiteSpace(source[index]) && !end.Contains(source[index])) index++;
        return start..index;
    }
}
