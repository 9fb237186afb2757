/*
 * Unit tests of the search pipeline, run without a server. Tokenizer splits the query, Grouper
 * groups the tokens and builds the AST, AstTransformer simplifies it, and Evaluate scores one
 * ISearchable record. Further tests cover SingleFieldSearcher previews, SortConfig.Optimize and
 * the JSON that SearchResult writes. Parse and Transform chain these steps, and Dump and Preview
 * turn results into short strings so each case fits in one InlineData row.
 */
using System.Text;
using System.Text.Json;
using Dacryptero.Search;
using Dacryptero.Search.AST;
using Dacryptero.Search.Parser;
using Dacryptero.Search.Sorting;
using LiteDB;
using Xunit;

namespace Dacryptero.Tests;

public class SearchTests
{
    /// <summary>
    /// A minimal ISearchable whose type, role and search parts come from the constructor. Each
    /// instance gets a new ObjectId and the same fixed name.
    /// </summary>
    private sealed class Record(SearchResultType type, string role, params SearchPart[] parts) : ISearchable
    {
        public ObjectId Id { get; } = ObjectId.NewObjectId();
        public SearchResultType ResultType => type;
        public IEnumerable<SearchPart> GetSearchParts() => parts;
        public string GetName() => "John";
        public string GetRole() => role;
        public List<(string type, string content)> GetInfo() => new() { ("role", role) };
    }

    /// <summary>
    /// The record every evaluation runs against: a name field, a created date field and an age
    /// attribute of 42, with role Admin.
    /// </summary>
    private static readonly Record John = new(SearchResultType.Person, "Admin",
        new SearchPart(FoundType.Field, "name", "John Smith"),
        new SearchPart(FoundType.Field, "created", new DateTime(2021, 5, 3, 10, 0, 0)),
        new SearchPart(FoundType.Attribute, "age", 42));

    /// <summary>
    /// Grouper needs the query text as well as the tokens, because tokens only hold ranges into
    /// that text.
    /// </summary>
    private static AstBase Parse(string query) =>
        new Grouper().ToAst(query, new Grouper().GroupTokens(query, Tokenizer.Tokenize(query)));

    private static AstBase Transform(string query, bool extended = false) =>
        new AstTransformer { ExtendedTransformation = extended }.Transform(Parse(query));

    private static string Join(IEnumerable<AstBase> items) => string.Join(",", items.Select(Dump));

    /// <summary>
    /// Compact form of an AST. A Group prints as parentheses holding its options (sort options by
    /// their text, others by type name) and then its items. &amp;&amp; and || mark groups that take
    /// the maximum score. A word prints as its text, and any other node, such as Fail or Succeed,
    /// prints as its type name. For example, a | b &amp; c dumps as |[(a),&amp;[(b),(c)]].
    /// </summary>
    private static string Dump(AstBase ast) => ast switch
    {
        Group g => "(" + string.Join(" ", g.Options.Select(o => o is SortOption ? o.ToString() : o.GetType().Name)
            .Concat(g.Items.Select(Dump))) + ")",
        AndGroup a => (a.CalcMaximum ? "&&[" : "&[") + Join(a.Items) + "]",
        OrGroup o => (o.CalcMaximum ? "||[" : "|[") + Join(o.Items) + "]",
        XorGroup x => "^[" + Join(x.Items) + "]",
        Negation n => "!" + Dump(n.Item),
        Word w => w.Text,
        _ => ast.GetType().Name,
    };

    /// <summary>
    /// Writes - when nothing was found. Otherwise each preview part is written as the first letter
    /// of its type plus its text, joined by |. A T part holds the matched text.
    /// </summary>
    private static string Preview(ResultFound? found) =>
        found is null ? "-" : string.Join("|", found.Preview.Select(p => p.Type.ToString()[0] + (p.Text ?? "")));

    /// <summary>
    /// A quoted phrase becomes one word without its quotes. An option splits into name and value,
    /// and a regex value is kept whole even when it contains |. Operators are single tokens in both
    /// their short and doubled forms.
    /// </summary>
    [Theory]
    [InlineData("a \"b c\"", "Word:a Word:b c")]
    [InlineData("name:\"John Smith\" x:~^jo|an", "OptionName:name OptionValue:John Smith OptionName:x OptionValue:~^jo|an")]
    [InlineData("!(a||b)&c&&d^e|f", "Negation:! GroupStart:( Word:a Operator:|| Word:b GroupEnd:) Operator:& Word:c Operator:&& Word:d Operator:^ Word:e Operator:| Word:f")]
    [InlineData("(sort:-name created:>=2021-05-03T10:00)", "GroupStart:( OptionName:sort OptionValue:-name OptionName:created OptionValue:>=2021-05-03T10:00 GroupEnd:)")]
    public void TokenizerSplitsQuery(string query, string expected)
    {
        var tokens = Tokenizer.Tokenize(query).Select(t => $"{t.Type}:{query[t.Range]}");
        Assert.Equal(expected, string.Join(" ", tokens));
    }

    /// <summary>
    /// Plain words form one group, and &amp; binds tighter than |. Options are pulled into the
    /// group's option list ahead of its items wherever they appear. An unknown type value turns the
    /// whole query into Fail.
    /// </summary>
    [Theory]
    [InlineData("a b", "(a b)")]
    [InlineData("a | b & c", "|[(a),&[(b),(c)]]")]
    [InlineData("a && b || c ^ d", "||[&&[(a),(b)],^[(c),(d)]]")]
    [InlineData("!a !(b | c)", "(!a !|[(b),(c)])")]
    [InlineData("!!type:person a role:x", "(RoleOption !!(TypeOption) a)")]
    [InlineData("a type:nothing", "Fail")]
    public void GrouperBuildsAst(string query, string expected)
    {
        Assert.Equal(expected, Dump(Parse(query)));
    }

    /// <summary>
    /// Known field names are matched without case and stored lowercase, while other names become
    /// attribute options. A leading comparison sign or ~ selects the comparer. A trailing * means
    /// starts-with, a leading * means ends-with, and a bare value means contains.
    /// </summary>
    [Theory]
    [InlineData("NAME:<=5", typeof(FieldOption), "name", FieldComparer.LowerOrEqual, "5")]
    [InlineData("age:>=5", typeof(AttributeOption), "age", FieldComparer.HigherOrEqual, "5")]
    [InlineData("age:<5", typeof(AttributeOption), "age", FieldComparer.Lower, "5")]
    [InlineData("age:>5", typeof(AttributeOption), "age", FieldComparer.Higher, "5")]
    [InlineData("age:=5", typeof(AttributeOption), "age", FieldComparer.Equality, "5")]
    [InlineData("name:~j.*", typeof(FieldOption), "name", FieldComparer.Regex, "j.*")]
    [InlineData("name:jo*", typeof(FieldOption), "name", FieldComparer.StartWith, "jo")]
    [InlineData("name:*jo", typeof(FieldOption), "name", FieldComparer.EndsWith, "jo")]
    [InlineData("name:jo", typeof(FieldOption), "name", FieldComparer.Contains, "jo")]
    public void GrouperReadsFieldOptions(string query, Type type, string name, FieldComparer comparer, string value)
    {
        var option = Assert.IsAssignableFrom<FieldOptionBase>(Assert.Single(((Group)Parse(query)).Options));
        Assert.Equal((type, name, comparer, value), (option.GetType(), option.Name, option.Comparer, option.Value));
    }

    /// <summary>
    /// A sort key names one of three targets. A field is lowercased and keeps its - for descending.
    /// An attribute keeps its case. The third target is the score.
    /// </summary>
    [Theory]
    [InlineData("sort:-Name", SortOption.SortTarget.Field, "sort:-name")]
    [InlineData("sort:score", SortOption.SortTarget.Score, "sort:score")]
    [InlineData("sort:Age", SortOption.SortTarget.Attribute, "sort:Age")]
    public void GrouperReadsSortOptions(string query, SortOption.SortTarget target, string text)
    {
        var option = Assert.IsType<SortOption>(Assert.Single(((Group)Parse(query)).Options));
        Assert.Equal((target, text), (option.Target, option.ToString()));
    }

    /// <summary>
    /// Double negations vanish, nested groups with the same operator flatten, groups that take the
    /// maximum stay separate, and a Fail branch drops out of an OR. Type and role options joined by
    /// &amp; merge into one group, and an impossible type makes Fail. Opposite sorts on the same
    /// key cancel, sorts rise out of an OR, and negating a group reverses its sort.
    /// </summary>
    [Theory]
    [InlineData("a", "a")]
    [InlineData("!!a", "a")]
    [InlineData("a & (b & c)", "&[a,b,c]")]
    [InlineData("a & (b && c)", "&[a,&&[b,c]]")]
    [InlineData("a | type:nothing", "a")]
    [InlineData("a ^ (b | !c)", "^[a,|[b,!c]]")]
    [InlineData("type:person & role:x", "(TypeOption RoleOption)")]
    [InlineData("type:file role:x", "Fail")]
    [InlineData("sort:name sort:created sort:-name sort:role", "(sort:created sort:role)")]
    [InlineData("(a sort:name) | (b sort:role)", "(sort:name |[a,b])")]
    [InlineData("!(a sort:name)", "(sort:-name !a)")]
    public void TransformerSimplifies(string query, string expected)
    {
        Assert.Equal(expected, Dump(Transform(query)));
    }

    [Fact]
    public void ExtendedTransformationRemovesSortings()
    {
        // Extended transformation drops sort options, and a query with nothing else left becomes
        // Succeed.
        Assert.Equal("Succeed", Dump(Transform("sort:name", true)));
        Assert.Equal("a", Dump(Transform("a sort:name", true)));
    }

    /// <summary>
    /// Each row must give the same answer before and after transformation. A number matches only as
    /// a whole value, so 42 matches and 4 does not. With two matching items the xor fails, and with
    /// three it passes.
    /// </summary>
    [Theory]
    [InlineData("john", true)]
    [InlineData("mary", false)]
    [InlineData("42", true)]
    [InlineData("4", false)]
    [InlineData("2021-05", true)]
    [InlineData("age:<50", true)]
    [InlineData("AGE:>=42", true)]
    [InlineData("age:>42", false)]
    [InlineData("age:=42", true)]
    [InlineData("name:~john", true)]
    [InlineData("name:jo*", true)]
    [InlineData("name:*smith", true)]
    [InlineData("name:*john", false)]
    [InlineData("created:<2022-01-01", true)]
    [InlineData("role:admin", true)]
    [InlineData("role:user", false)]
    [InlineData("type:person", true)]
    [InlineData("type:file", false)]
    [InlineData("!mary", true)]
    [InlineData("!john", false)]
    [InlineData("john mary", true)]
    [InlineData("john & mary", false)]
    [InlineData("john | mary", true)]
    [InlineData("john ^ smith", false)]
    [InlineData("john ^ smith ^ 42", true)]
    public void EvaluateMatches(string query, bool matches)
    {
        Assert.Equal(matches, Parse(query).Evaluate(John) is not null);
        Assert.Equal(matches, Transform(query).Evaluate(John) is not null);
    }

    [Theory]
    [InlineData("john smith", 2)]
    [InlineData("john & smith", 2)]
    [InlineData("john && smith", 1)]
    [InlineData("john | smith", 2)]
    [InlineData("john || smith", 1)]
    [InlineData("!mary", 1)]
    public void EvaluateScores(string query, double score)
    {
        // A plain group, & and | add up the scores of matched items, while && and || keep only the
        // maximum. A matching negation scores 1.
        Assert.Equal(score, Parse(query).Evaluate(John)!.Value.Score);
    }

    [Theory]
    [InlineData("john ^ mary", true, "john,mary")]
    [InlineData("john !mary", false, "john")]
    [InlineData("john type:person", false, "john")]
    [InlineData("(a | b) & c", true, "a,b,c")]
    public void CollectWordsTellsPlainWordQueries(string query, bool onlyWords, string words)
    {
        // CollectWords gathers the words even when it returns false. It returns true only when the
        // query holds nothing but words and operators, so any negation or option makes it false.
        var list = new List<string>();
        Assert.Equal(onlyWords, Transform(query).CollectWords(list));
        Assert.Equal(words, string.Join(",", list));
    }

    [Theory]
    [InlineData(FieldComparer.Contains, "smith", "CJohn |TSmith")]
    [InlineData(FieldComparer.StartWith, "jo", "TJo|Chn Smith")]
    [InlineData(FieldComparer.EndsWith, "ITH", "CJohn Sm|Tith")]
    [InlineData(FieldComparer.Regex, "sm.th", "CJohn |TSmith")]
    [InlineData(FieldComparer.Regex, @"\S+$", "CJohn |TSmith")]
    [InlineData(FieldComparer.Regex, "(", "-")]
    [InlineData(FieldComparer.Equality, "john smith", "CJohn Smith")]
    [InlineData(FieldComparer.Lower, "k", "CJohn Smith")]
    [InlineData(FieldComparer.Higher, "k", "-")]
    public void SingleFieldSearcherComparesText(FieldComparer comparer, string value, string preview)
    {
        // Matching ignores case, and the preview shows unmatched text as a C part and the match as
        // a T part. Equality and the Lower and Higher comparisons cover the whole value, so a
        // match there is one C part. An invalid regex gives no match instead of throwing.
        var option = new FieldOption("name", comparer, value);
        Assert.Equal(preview, Preview(SingleFieldSearcher.Search(FoundType.Field, "name", "John Smith", option).foundInfo));
    }

    [Fact]
    public void SingleFieldSearcherCutsLongContext()
    {
        var text = "A long sentence with plenty of words around the needle and more words behind it to cut off";
        // With long text, the context on each side is cut to a few words, and E parts at both ends
        // mark the cuts.
        var found = SingleFieldSearcher.Search(FoundType.Field, "text", text, "needle").foundInfo;
        Assert.Equal("E|C words around the |Tneedle|C and more words|E", Preview(found));
    }

    [Theory]
    [InlineData("sort:name sort:name", "sort:name")]
    [InlineData("sort:name sort:created sort:-name sort:role", "sort:created, sort:role")]
    [InlineData("sort:-name sort:name", "sort:-score")]
    public void SortConfigOptimizeReduces(string query, string expected)
    {
        // Optimize removes duplicate keys and lets opposite sorts on one key cancel. When nothing
        // is left, it falls back to descending score.
        var config = new SortConfig();
        config.Options.AddRange(((Group)Parse(query)).Options.OfType<SortOption>());
        config.Optimize();
        Assert.Equal(expected, config.ToString());
    }

    [Fact]
    public void SearchResultWritesSortInfoOfOptimizedConfig()
    {
        var config = new SortConfig();
        config.Options.AddRange(((Group)Parse("sort:-age sort:score sort:name")).Options.OfType<SortOption>());
        config.Optimize();
        // The sort values follow the optimized order: age 42, then the score of 1 from the single
        // matched word, then the name field text.
        var found = Parse("smith").Evaluate(John)!.Value;
        var result = new SearchResult(John, found.Score, found.Found, SortInfo.FromSearchable(John, config, found.Score));
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream)) result.WriteTo(writer);
        var json = JsonDocument.Parse(stream.ToArray()).RootElement;
        Assert.Equal("person", json.GetProperty("type").GetString());
        Assert.Equal("[42,1,\"John Smith\"]", json.GetProperty("sort").GetRawText());
        // Preview index 1 is the matched term, which comes after the context before it.
        Assert.Equal("term", json.GetProperty("found")[0].GetProperty("preview")[1].GetProperty("type").GetString());
    }
}
