using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.LanguageServer.Text;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.LanguageServer.Services;

/// <summary>
/// Used to pass data between <see cref="CallHierarchyProvider.PrepareCallHierarchyAsync"/>, <see cref="CallHierarchyProvider.ProvideIncomingCallsAsync(CallHierarchyItem, CancellationToken)"/>
/// and <see cref="CallHierarchyProvider.ProvideOutgoingCallsAsync(CallHierarchyItem, CancellationToken)"/> calls.
/// </summary>
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Passed to and from LSP client.")]
internal class CallHierarchyItemData {
    /// <summary>
    /// <see cref="Renvilia.LanguageServer.TextDocument.ClientUri"/>.
    /// </summary>
    [JsonPropertyName("uri")]
    public string? Uri { get; set; }

    /// <summary>
    /// <see cref="Renvilia.PHP.CodeSense.Parser.INodeInfo.ElementName"/>.
    /// </summary>
    [JsonPropertyName("name")]
    public string? ElementName { get; set; }

    /// <summary>
    /// <see cref="Renvilia.PHP.CodeSense.Parser.INodeInfo.NodeKind"/>.
    /// </summary>
    [JsonPropertyName("kind")]
    public NodeKind NodeKind { get; set; }

    /// <summary>
    /// <see cref="Renvilia.PHP.CodeSense.Parser.INodeInfo.TypeNames"/>.
    /// </summary>
    [JsonPropertyName("memberOf")]
    public string[]? MemberOf { get; set; }

    /// <summary>
    /// Every other Create overload funnels into this one, so a null node is rejected here for all
    /// of them.
    /// </summary>
    public static CallHierarchyItemData Create(Renvilia.PHP.CodeSense.Parser.INodeInfo node) {
        // Any change to the fields set here must be mirrored in ToNodeInfo, because the record
        // only round-trips through the JSON property names declared above.
        ArgumentNullException.ThrowIfNull(node, nameof(node));

        // Uri takes the file name rather than a client URI, and MemberOf stays null when the node
        // has no type names, so it is never an empty array in that case.
        return new() {
            Uri = node.File.FileName,
            ElementName = node.ElementName,
            NodeKind = node.NodeKind,
            MemberOf = node.TypeNames?.SelectToArray(fqn => fqn.ToString())
        };
    }

    /// <summary>
    /// Creates data for given file, which must be semantically analyzed (call <see cref="PhpSourceUnit.EnsureAnalysis"/>).
    /// </summary>
    public static CallHierarchyItemData Create(PhpSourceUnit sourceFile) => Create(NodeInfo.Create(sourceFile.Ast));

    /// <summary>
    /// Creates data for given method. If not top-level, its a part of PHP file of which AST is available on given node.
    /// </summary>
    public static CallHierarchyItemData Create(IFunctionDeclaration method) => Create(NodeInfo.Create(method));

    /// <summary>
    /// Tries to reconstruct <see cref="Renvilia.PHP.CodeSense.Parser.INodeInfo"/> using current data.
    /// </summary>
    public Renvilia.PHP.CodeSense.Parser.INodeInfo? ToNodeInfo(IWorkspaceHost workspaceHost) {
        // When Uri is null the root project is used, yet fileName still receives the null Uri
        // through the null-forgiving operator; ElementName is passed the same way without any
        // check.
        return NodeInfo.Create(
            (global::PHP.VisualStudio.Language.Nodes.Project.Containers.ProjectContainer)(Uri != null ? workspaceHost.ResolveProjectContainer(Uri) : workspaceHost.RootProject),
            Uri!, ElementName!, MemberOf, NodeKind);
    }
}
