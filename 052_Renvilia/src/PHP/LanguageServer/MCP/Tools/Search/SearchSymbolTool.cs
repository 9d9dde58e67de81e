using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.LanguageServer.MCP;
using Renvilia.PHP.LanguageServer.MCP.Protocol;
using Renvilia.PHP.LanguageServer.Protocol;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace Renvilia.PHP.LanguageServer.MCP.Tools.Search
{
    /// <summary>
    /// Tool that searches workspace symbols and returns each match with its kind, declaration
    /// location, documentation and a declaration header.
    /// </summary>
    internal class SearchSymbolTool(IMcpToolProvider host) : CommonMcpTool<SearchSymbolTool.SearchSymbolInput, IList<SearchSymbolTool.SearchSymbolOutputNode>>(host)
    {
        /// <inheritdoc />
        public override async ValueTask<IList<SearchSymbolOutputNode>> CallAsync(SearchSymbolInput arguments, List<TextContentModel> outputContent, CancellationToken ct)
        {
            // A null query is treated as empty, and surrounding whitespace is dropped so it does
            // not take part in matching.
            var query = arguments.Query?.Trim() ?? string.Empty;
            // Zero or negative limits fall back to 100, so a client sending 0 gets the default
            // rather than an empty result.
            var limit = arguments.Limit > 0
                ? arguments.Limit
                : 100;

            // Results that do not carry a span are dropped before the limit is applied, so the
            // limit counts only symbols that can report a location.
            return SymbolSearchService.SearchSymbols(query, false)
                .OfType<INodeWithSpan>()
                .Take(limit)
                .Select(n => SearchSymbolOutputNode.From(n))
                .ToList();
        }

        protected override JsonTypeInfo<SearchSymbolInput> InputTypeInfo => RpcContext.Reader.SearchSymbolInput;

        protected override JsonTypeInfo<IList<SearchSymbolOutputNode>> OutputTypeInfo => RpcContext.Writer.IListSearchSymbolOutputNode;

        /// <summary>
        /// Input arguments; the query is required and is sent as "q" on the wire.
        /// </summary>
        public class SearchSymbolInput
        {
            /// <summary>
            /// The search query.
            /// Can be a short name, a fully qualified name, or a fragment of a name.
            /// Use double colon (::) to separate declaring type and member name.
            /// Prefix identifier with dollar ($) to indicate a variable or a property.
            /// </summary>
            [JsonPropertyName("q")]
            [JsonRequired]
            [Description("The search query.\r\nCan be a short name, a fully qualified name, or a fragment of a name.\r\nUse double colon (::) to separate declaring type and member name.\r\nPrefix identifier with dollar ($) to indicate a variable or a property.")]
            public required string Query { get; set; }

            /// <summary>
            /// Maximum number of results to return.
            /// Default is 100.
            /// </summary>
            [JsonPropertyName("limit")]
            [Description("The maximum number of results to return. Default is 100.")]
            public int Limit { get; set; } = 100;
        }

        /// <summary>
        /// One search hit as returned to the client.
        /// </summary>
        public class SearchSymbolOutputNode
        {
            /// <summary>
            /// The fully qualified name of the symbol.
            /// </summary>
            [JsonPropertyName("symbolFqn")]
            [Description("The fully qualified name of the symbol.")]
            [JsonRequired]
            public required string SymbolFqn { get; set; }

            /// <summary>
            /// Symbol kind (e.g. class, method, function, constant, field, variable).
            /// </summary>
            [JsonPropertyName("kind")]
            [Description("The kind of the symbol (e.g., class, method, field).")]
            [JsonRequired]
            public required string Kind { get; set; }

            /// <summary>
            /// Location of the symbol declaration, 0-based.
            /// </summary>
            [JsonPropertyName("location")]
            [Description("The location of the symbol declaration. Line and character are 0-based.")]
            public Location? Location { get; set; }

            /// <summary>
            /// Optional symbol documentation summary.
            /// </summary>
            [JsonPropertyName("documentation")]
            [Description("Optional symbol documentation from PHPDoc, inferred from the code, or from PHP manual.")]
            public string? Documentation { get; set; }

            /// <summary>
            /// Code fragment showing the symbol declaration.
            /// </summary>
            [JsonPropertyName("declaration")]
            [Description("Optional symbol declaration snippet.")]
            public string? Declaration { get; set; }

            /// <summary>
            /// Creates the output node for the given symbol node.
            /// </summary>
            public static SearchSymbolOutputNode From(INodeWithSpan n)
            {
                // NodeKind is a flag set: the low bits picked out by MaskSymbolKind give the
                // symbol kind, and the Member bit tells members apart from global declarations.
                var kind = n.Kind;
                // Uses the start of the node's span (max: false), so the reported location points
                // at where the declaration begins.
                var locationStart = NodeUtils.ToLocation(n, false);

                // Functions get a full header with type hints, parameter names and modifiers other
                // than abstract; every other node uses its generic header.
                return new SearchSymbolOutputNode
                {
                    SymbolFqn = NodeUtils.GetSymbolFqn(n),

                    Location = locationStart,

                    Kind = (kind & PHP.Nodes.NodeKind.MaskSymbolKind) switch
                    {
                        NodeKind.Class => "class",
                        NodeKind.Function => (kind & NodeKind.Member) != 0 ? "method" : "function",
                        NodeKind.Constant => (kind & NodeKind.Member) != 0 ? "constant" : "constant",
                        NodeKind.Field => (kind & NodeKind.Member) != 0 ? "field" : "variable",
                        _ => kind.ToString(),
                    },

                    Documentation = n.Summary,

                    Declaration = n.Original() is IFunctionNode functionNode ? functionNode.HeaderString(
                        typehint: TypeHintKind.Param,
                        returnTypeHint: TypeHintKind.Return,
                        modifiersMask: PhpMemberAttributes.All & ~PhpMemberAttributes.Abstract)
                    : n.ConstructNodeHeader(),
                };
            }
        }
    }
}
