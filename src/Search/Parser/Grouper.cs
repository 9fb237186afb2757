/*
 * Turns a flat token stream into a tree of groups, nested first by parentheses and then by binary
 * operator. GroupTokens keeps a stack of open groups while reading tokens, and each group is split
 * by operator when it closes, with the root split last. GroupByOperator splits a group's entries
 * at the first operator of OperatorOrder that appears among them and recurses into each piece with
 * the remaining operators, so earlier operators in the list bind more loosely.
 */
namespace Dacryptero.Search.Parser;

public partial class Grouper
{
    /// <summary>
    /// "|" and "||" are distinct tokens, so "a || b | c" is split on "|" first, into a piece
    /// holding "a || b" and a piece holding "c".
    /// </summary>
    private static ReadOnlyMemory<string> OperatorOrder = new[]
    {
        "|", "||", "&", "&&", "^"
    };

    public Group GroupTokens(string source, IEnumerable<Token> tokens)
    {
        var rootGroup = new Group();
        var groupStack = new Stack<Group>();
        var currentGroup = rootGroup;
        foreach (var token in tokens)
        {
            switch (token.Type)
            {
                case TokenType.GroupStart:
                    {
                        var oldGroup = currentGroup;
                        groupStack.Push(currentGroup);
                        currentGroup = new Group();
                        oldGroup.Entries.Add(currentGroup);
                        break;
                    }
                case TokenType.GroupEnd:
                    {
                        // A GroupEnd with no open group is ignored instead of throwing; groups
                        // left open at the end are closed after the last token.
                        if (groupStack.Count > 0)
                        {
                            GroupByOperator(source, currentGroup, OperatorOrder);
                            currentGroup = groupStack.Pop();
                        }

                        break;
                    }
                default:
                    {
                        currentGroup.Entries.Add(new TokenEntry(token));
                        break;
                    }
            }
        }
        while (groupStack.Count > 0)
        {
            GroupByOperator(source, currentGroup, OperatorOrder);
            currentGroup = groupStack.Pop();
        }
        GroupByOperator(source, rootGroup, OperatorOrder);
        return rootGroup;
    }

    /// <summary>
    /// Looks for op only among this group's direct token entries, comparing each token's source
    /// text; nested Groups are not searched. When op is absent the rest of the list is tried, and
    /// with an empty list the group is left unchanged.
    /// </summary>
    private void GroupByOperator(string source, Group group, ReadOnlyMemory<string> operators)
    {
        if (operators.Length == 0) return;
        var op = operators.Span[0];

        if (!group.Entries.Any(x => x is TokenEntry { Token: { Type: TokenType.Operator, } token} && source[token.Range] == op))
        {
            GroupByOperator(source, group, operators[1..]);
            return;
        }
        // Splits at every occurrence of op and recurses into each non-empty piece. Example: "a | b
        // & c" gives Operator "|" and entries [Group(a), Group(b & c)], the second split again on
        // "&". A leading, trailing or doubled operator leaves an empty Group in the list.
        group.Operator = op;
        var newEntries = new List<IEntry>();
        var newGroup = new Group();
        newEntries.Add(newGroup);
        foreach (var entry in group.Entries)
        {
            if (entry is TokenEntry { Token: { Type: TokenType.Operator, Range: var range } } &&
                source[range] == op)
            {
                if (newGroup.Entries.Count > 0)
                {
                    GroupByOperator(source, newGroup, operators[1..]);
                }
                newGroup = new Group();
                newEntries.Add(newGroup);
            }
            else
            {
                newGroup.Entries.Add(entry);
            }
        }

        if (newGroup.Entries.Count > 0)
        {
            GroupByOperator(source, newGroup, operators[1..]);
        }
        // Entries are replaced on the same Group object, so the reference already held in the
        // parent's Entries stays valid.
        group.Entries = newEntries;

    }

    public class TokenEntry : IEntry
    {
        public Token Token { get; }
        public TokenEntry(Token token)
        {
            Token = token;
        }

    }
    public class Group : IEntry
    {
        /// <summary>
        /// Operator stays null for a group that contains none of the operators; otherwise Entries
        /// holds one subgroup per operand.
        /// </summary>
        public string? Operator { get; set; }
        public List<IEntry> Entries { get; set; } = new();

        public Group(string? @operator = null)
        {
            Operator = @operator;
        }
    }
}
