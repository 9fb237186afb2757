/*
 * Turns the parser's Group tree into the search AST. A group with an operator becomes an Or, And
 * or Xor collection of its subgroups. Any other group becomes an AST Group: options that are not
 * negated go to its Options, and words, subgroups and negated options go to its Items. ToOption
 * turns a name and value pair into a type, role, sort, field or attribute option.
 */
using Dacryptero.Search.AST;
using AstGroup = Dacryptero.Search.AST.Group;

namespace Dacryptero.Search.Parser;

public partial class Grouper
{
    /// <summary>
    /// The field names of the records; any other option or sort name is an attribute key.
    /// </summary>
    private static readonly HashSet<string> FieldNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "created", "modified", "role", "name", "contact", "time", "location", "interviewer"
    };

    public interface IEntry
    {
    }

    /// <summary>
    /// A group with an operator becomes the operator's collection of its parts; any other group
    /// becomes an AST Group, its options as Options and all else as Items.
    /// </summary>
    public AstBase ToAst(string source, Group group)
    {
        // "||" and "&&" score with the maximum, "|" and "&" with the sum, and any other operator
        // gives an XorGroup.
        if (group.Operator is { } op)
        {
            AstCollectionBase collection = op switch
            {
                "|" or "||" => new OrGroup { CalcMaximum = op == "||" },
                "&" or "&&" => new AndGroup { CalcMaximum = op == "&&" },
                _ => new XorGroup()
            };
            foreach (var entry in group.Entries)
            {
                // The cast requires that every entry of an operator group is itself a Group.
                collection.Items.Add(ToAst(source, (Group)entry));
            }
            return collection;
        }

        var result = new AstGroup();
        // Counts the "!" tokens seen since the last item; the next item takes all of them.
        var negations = 0;
        for (var index = 0; index < group.Entries.Count; index++)
        {
            AstBase ast;
            switch (group.Entries[index])
            {
                case Group subGroup:
                    ast = ToAst(source, subGroup);
                    break;
                case TokenEntry { Token.Type: TokenType.Negation }:
                    negations++;
                    // Several "!" in a row stack up and are applied together to the next item.
                    continue;
                case TokenEntry { Token.Type: TokenType.Word } word:
                    ast = new Word(source[word.Token.Range]);
                    break;
                case TokenEntry { Token.Type: TokenType.OptionName } name:
                    // An option name without a following value token gets an empty value.
                    var value = "";
                    if (index + 1 < group.Entries.Count && group.Entries[index + 1] is TokenEntry { Token.Type: TokenType.OptionValue } valueEntry)
                    {
                        value = source[valueEntry.Token.Range];
                        // Skips the value token so the loop does not read it again.
                        index++;
                    }
                    if (ToOption(source[name.Token.Range], value) is { } option)
                    {
                        ast = option;
                    }
                    // An option that can never hold fails the whole group, unless it is negated.
                    else if (negations == 0) return Fail.Default;
                    else ast = Fail.Default;
                    break;
                default:
                    continue;
            }

            // Only options that are not negated become the group's Options.
            if (negations == 0 && ast is OptionBase plainOption)
            {
                result.Options.Add(plainOption);
                continue;
            }
            // A negated option is put in its own group so it is evaluated as that group's option
            // under the Negation.
            if (ast is OptionBase negatedOption) ast = new AstGroup { Options = { negatedOption } };
            // Each counted "!" adds one Negation: "!!x" becomes Negation(Negation(Word x)), and
            // the count ends at 0 for the next item.
            for (; negations > 0; negations--) ast = new Negation(ast);
            result.Items.Add(ast);
        }
        return result;
    }

    /// <summary>
    /// Returns null for a type that does not exist.
    /// </summary>
    private static OptionBase? ToOption(string name, string value)
    {
        switch (name.ToLowerInvariant())
        {
            case "type":
                // An unknown type name gives null, so the whole option fails.
                return Enum.TryParse<SearchResultType>(value, true, out var type) ? new TypeOption(type) : null;
            case "role":
                return new RoleOption(value);
            case "sort":
                // "sort:-created" gives Descending with key "created", and "sort:age" gives
                // Ascending with key "age".
                var direction = value.StartsWith('-') ? SortOption.SortDirection.Descending : SortOption.SortDirection.Ascending;
                var key = direction == SortOption.SortDirection.Descending ? value[1..] : value;
                if (key.Length == 0) return new SortOption(SortOption.SortTarget.None, null, direction);
                if (key.Equals("score", StringComparison.OrdinalIgnoreCase)) return new SortOption(SortOption.SortTarget.Score, null, direction);
                // TryGetValue returns the set's own spelling, so "Created" becomes the field
                // "created".
                if (FieldNames.TryGetValue(key, out var sortField)) return new SortOption(SortOption.SortTarget.Field, sortField, direction);
                return new SortOption(SortOption.SortTarget.Attribute, key, direction);
        }

        // The arms are tried in order, so "<=" and ">=" are matched before "<" and ">". "age:>=30"
        // gives HigherOrEqual with "30", "name:jo*" gives StartWith with "jo", and "*x*" hits the
        // trailing-star arm first and gives StartWith with "*x".
        var (comparer, text) = value switch
        {
            ['<', '=', ..] => (FieldComparer.LowerOrEqual, value[2..]),
            ['>', '=', ..] => (FieldComparer.HigherOrEqual, value[2..]),
            ['<', ..] => (FieldComparer.Lower, value[1..]),
            ['>', ..] => (FieldComparer.Higher, value[1..]),
            ['=', ..] => (FieldComparer.Equality, value[1..]),
            ['~', ..] => (FieldComparer.Regex, value[1..]),
            [.., '*'] => (FieldComparer.StartWith, value[..^1]),
            ['*', ..] => (FieldComparer.EndsWith, value[1..]),
            _ => (FieldComparer.Contains, value)
        };
        // Names in FieldNames become field options with the set's spelling; any other name becomes
        // an attribute key as written.
        if (FieldNames.TryGetValue(name, out var field)) return new FieldOption(field, comparer, text);
        return new AttributeOption(name, comparer, text);
    }
}
