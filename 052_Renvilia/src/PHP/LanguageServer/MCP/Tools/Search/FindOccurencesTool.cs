/*
 * Implements the MCP tool that lists every place a named PHP symbol is referenced or declared
 * across the workspace. CallAsync maps the requested kind to a node kind, splits an optional
 * "Type::" prefix off the name and validates the identifier that remains. When a type prefix is
 * present, it narrows the node kind to the matching member form. The resulting NodeInfo is
 * resolved against the root project over the entire workspace. CreateOutput then turns each
 * reference into a file path with a 0-based start line and column.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.LanguageServer.MCP.Protocol;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using STT = Renvilia.PHP.Text;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer.MCP.Tools.Search;

internal class FindOccurencesTool(IMcpToolProvider p) : CommonMcpTool<
    FindOccurencesTool.FindOccurencesInput,
    IList<FindOccurencesTool.FindOccurencesOutputNode>>(p)
{
    /// <summary>
    /// Uses the provider's host, which for catalog-created tools is the catalog's workspace host.
    /// </summary>
    private IWorkspaceHost WorkspaceHost => Provider.Host;
    public class FindOccurencesInput
    {
        [JsonRequired]
        [JsonPropertyName("symbolFqn")]
        [Description("The symbol name to find occurrences for. This must be a valid fully qualified identifier (in case of class or function, it must contain full namespaced name).")]
        public string SymbolFqn { get; set; }

        /// <summary>
        /// Additional filter specifying the kind of symbol to find occurrences for. Must be one of: `class`, `trait`, `interface`, `enum`, `function`, `constant` or `variable`.
        /// </summary>
        [JsonRequired]
        [JsonPropertyName("kind")]
        [JsonEnumProperty(new string[] {
            "class",
            "function",
            "variable",
            "constant",
            })]
        [Description("The kind of symbol to find occurrences for.")]
        public string Kind { get; set; }
    }

    /// <summary>
    /// One occurrence, reported by the start of its span only; the end of the span is not returned.
    /// </summary>
    public class FindOccurencesOutputNode
    {
        [JsonRequired]
        [JsonPropertyName("uri")]
        [Description("The file path where the occurrence was found.")]
        public string Uri { get; set; }

        [JsonRequired]
        [JsonPropertyName("line")]
        [Description("The 0-based line number of the occurrence.")]
        public int Line { get; set; }

        [JsonRequired]
        [JsonPropertyName("column")]
        [Description("The 0-based column number of the occurrence.")]
        public int Column { get; set; }

        /// <summary>
        /// Omitted from the JSON when null, which in CreateOutput means the reference is not a
        /// declaration.
        /// </summary>
        [JsonPropertyName("notes")]
        [Description("Optional notes to the search occurrence.")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Notes { get; set; }
    }

    public override async ValueTask<IList<FindOccurencesOutputNode>> CallAsync(FindOccurencesInput arguments, List<TextContentModel> buffer, CancellationToken ct)
    {
        var symbolName = arguments.SymbolFqn;
        var kind = arguments.Kind;

        // parse Kind
        var kindValue = kind switch
        {
            "class" or "trait" or "interface" or "enum" => NodeKind.ClassOrInterfaceName,
            "function" => NodeKind.FunctionName,
            "variable" => NodeKind.DirectVarUse,
            "constant" => NodeKind.ConstantUse,
            _ => throw new ArgumentException("Unexpected kind: " + kind),
        };

        List<QualifiedName> typesPath = new();

        if (string.IsNullOrEmpty(symbolName))
        {
            throw new ArgumentException("Symbol name cannot be null or empty.");
        }

        // parse optional types path followed by `::`
        var index = symbolName.IndexOf("::", StringComparison.Ordinal);
        if (index >= 0)
        {
            var typeName = symbolName.AsSpan()[..index];
            if (SyntaxFacts.IsValidIdentifier(typeName, allowFQN: true) == false)
            {
                throw new ArgumentException("Symbol type name before :: must be a valid fully qualified type name.");
            }

            typesPath.Add(QualifiedName.Parse(typeName, true));
            // Skips the two separator characters so that symbolName holds only the member part.
            symbolName = symbolName[(index + "::".Length)..];
        }

        switch (kindValue)
        {
            // A class search keeps its node kind even when a type prefix was given.
            case NodeKind.ClassOrInterfaceName:
                if (SyntaxFacts.IsValidIdentifier(symbolName.AsSpan(), allowFQN: true) == false)
                {
                    throw new ArgumentException("Symbol name must be a valid fully qualified type name.");
                }
                break;
            case NodeKind.FunctionName:
                if (SyntaxFacts.IsValidIdentifier(symbolName.AsSpan(), allowFQN: true) == false)
                {
                    throw new ArgumentException("Symbol name must be a valid fully qualified function name.");
                }
                // "Foo::bar" with kind "function" is searched as a member of Foo, matching either
                // method uses or property uses through the combined flags.
                if (typesPath.Count > 0)
                {
                    kindValue = NodeKind.MethodUse | NodeKind.PropertyUse;
                }
                break;
            case NodeKind.DirectVarUse:
                // A leading '$' is optional: "$count" and "count" both become "count". Namespaced
                // names are not accepted for variables.
                if (symbolName.StartsWith('$'))
                {
                    symbolName = symbolName[1..];
                }
                if (SyntaxFacts.IsValidIdentifier(symbolName.AsSpan(), allowFQN: false) == false)
                {
                    throw new ArgumentException("Symbol name must be a valid variable name.");
                }
                // "Foo::$count" becomes an IndirectVarUse search for "count" scoped to Foo.
                if (typesPath.Count > 0)
                {
                    kindValue = NodeKind.IndirectVarUse;
                }
                break;
            case NodeKind.ConstantUse:
                if (SyntaxFacts.IsValidIdentifier(symbolName.AsSpan(), allowFQN: true) == false)
                {
                    throw new ArgumentException("Symbol name must be a valid fully qualified constant name.");
                }
                // "Foo::BAR" becomes a ClassConstantUse search, while a bare "BAR" stays a plain
                // ConstantUse search.
                if (typesPath.Count > 0)
                {
                    kindValue = NodeKind.ClassConstantUse;
                }
                break;
            default:
                throw new ArgumentException($"Unexpected node kind: {kindValue}");
        }

        // The type path, which is empty when no "::" was given, qualifies the member name during
        // resolution.
        var nodeInfo = NodeInfo.Create(null, symbolName, typesPath.ToArray(), kindValue);

        // The scope is the whole workspace, starting from the root project, so results are not
        // limited to a single file or project.
        var occurences = NodeUtils.ResolveReferences(WorkspaceHost, WorkspaceHost.RootProject, nodeInfo, ResolveScope.EntireWorkspace);

        return CreateOutput(occurences);
    }

    /// <summary>
    /// Keeps the order and count of the references as produced, with no deduplication.
    /// </summary>
    private static IList<FindOccurencesOutputNode> CreateOutput(IEnumerable<NodeReference> references)
    {
        var result = new List<FindOccurencesOutputNode>();
        foreach (var reference in references)
        {
            var sourceUnit = reference.File.GetSourceUnit();
            // Maps the reference span through the source unit's text mapping, so the line and
            // column refer to the file's source text.
            var sourceLocation = sourceUnit.TextMapping.MapToSourceRange(reference.Span);
            var outputNode = new FindOccurencesOutputNode()
            {
                Uri = reference.File.FileName,
                Line = sourceLocation.Start.Line,
                Column = sourceLocation.Start.Character,
                Notes = reference.IsDeclaration ? $"This is a symbol declaration." : null,
            };
            result.Add(outputNode);
        }
        return result;
    }

    /// <summary>
    /// The input and output serialization metadata come from separate reader and writer contexts.
    /// </summary>
    protected override System.Text.Json.Serialization.Metadata.JsonTypeInfo<FindOccurencesInput> InputTypeInfo => RpcContext.Reader.FindOccurencesInput;

    protected override System.Text.Json.Serialization.Metadata.JsonTypeInfo<IList<FindOccurencesOutputNode>> OutputTypeInfo => RpcContext.Writer.IListFindOccurencesOutputNode;
}
