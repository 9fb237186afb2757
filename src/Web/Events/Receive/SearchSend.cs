/*
 * Parses the client's query into a syntax tree and takes sort options from its top group. It then
 * runs the search across the session's databases and sends all results in one message.
 */
using System.Text.Json;
using Dacryptero.Search.AST;
using Dacryptero.Search.Parser;
using Dacryptero.Search.Sorting;
using Dacryptero.Web.Events.Send;

namespace Dacryptero.Web.Events.Receive
{
    /// <summary>
    /// Searches the databases of the session with the query language.
    /// </summary>
    public class SearchSend : ReceiveBase
    {
        public string Query { get; private set; } = "";

        public override async Task Execute(ExecuteArgs args)
        {
            // Tokens are grouped, then turned into a tree together with the query text, then
            // transformed. Anything thrown here reaches the client as an error notification.
            var ast = new AstTransformer().Transform(new Grouper().ToAst(this.Query, new Grouper().GroupTokens(this.Query, Tokenizer.Tokenize(this.Query))));

            var sortConfig = new SortConfig();
            if (ast is Group group)
                sortConfig.Options.AddRange(group.Options.OfType<SortOption>());
            sortConfig.Optimize();

            // The extended pass runs only after the sort options were read from the first pass's
            // tree.
            ast = new AstTransformer { ExtendedTransformation = true }.Transform(ast);

            var results = new List<Search.SearchResult>();
            await foreach (var result in args.Data.DoSearch(ast, sortConfig).ConfigureAwait(false))
                results.Add(result);
            await args.Connection.Send(new SearchResultSend(sortConfig, results)).ConfigureAwait(false);
        }

        public override void ReadJsonContent(JsonElement json)
        {
            this.Query = json.GetProperty("query").GetString() ?? "";
        }
    }
}
