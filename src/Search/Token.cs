/*
 * An immutable token holding a Range and a TokenType, with value equality over both fields and a
 * hash built from the same two, so equal tokens hash alike.
 */
namespace Dacryptero.Search;

public readonly struct Token {
    public Range Range { get; }
    public TokenType Type { get; }

    public Token(Range range, TokenType type) {
        Range = range;
        Type = type;
    }

    public override bool Equals(object? obj) {
        if (obj is Token token && Range.Equals(token.Range)) {
            return Type == token.Type;
        }

        return false;
    }
    
    public override int GetHashCode() {
        return HashCode.Combine(Range, Type);
    }

    public static bool operator ==(Token left, Token right) {
        return left.Equals(right);
    }

    public static bool operator !=(Token left, Token right) {
        return !left.Equals(right);
    }
}
