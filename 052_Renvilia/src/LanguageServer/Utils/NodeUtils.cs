/*
 * Turns the PHP code model (nodes, symbol tables, token buffers and parsed source units) into
 * language-server protocol results. These results include hover text, document outlines,
 * locations, type hierarchy items, signature help, completion gating and reference or
 * implementation searches. Most request paths run the same way: an LSP position is mapped through
 * a source unit's TextMapping to a text offset, FindNodeAt turns that offset into code-sense info,
 * and ResolveVisibleNodes or ResolveCallable turns the info into bound nodes before conversion.
 * Locations run the other way, mapping node spans back with MapToSourceRange and pairing them with
 * a URI from TryGetUri. The only shared state is the static summaryCodeStrings array, and
 * ResolveNode hands its intermediate results to callers through SimpleNodeContext.
 */
using Renvilia.IntelliPhp.DeepRerank;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.Blade.Keywords;
using Renvilia.PHP.CodeSense;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.CodeSense.Tables.Implementation;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.LanguageServer;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Location = Renvilia.LanguageServer.Protocol.Location;
using Range = Renvilia.LanguageServer.Protocol.Range;
using TokenInfo = Renvilia.PHP.CodeSense.Parser.TokenInfo;
using TokensBuffer = Renvilia.PHP.CodeSense.Parser.TokensBuffer;
using CodeSenseUsage = Renvilia.PHP.CodeSense.Parser.NodeUsage;
using ProjectTypesHelper = PHP.VisualStudio.Language.Refactoring.RefactoringTypeProvider;

namespace Renvilia.LanguageServer.Utils
{
    static class NodeUtils
    {
        /// <summary>
        /// Marks up to count ranked completions as starred suggestions. Each ranked entry's Index
        /// addresses items directly, so every Index must be a valid position in items. The
        /// best-ranked entry is preselected, its label gets a star prefix, and it gets a sort
        /// prefix that puts it ahead of the rest. A null ranked list leaves items unchanged.
        /// </summary>
        public static void AddStarredSuggestions(ref ValueList<CompletionItem> items, IReadOnlyList<DeepRerankResult.Item> ranked, int count = 5)
        {
            if (!(ranked == null))
            {
                // The loop stops at whichever ends first, the ranked list or count, so five ranked
                // results with count 3 star only the first three.
                for (int rank = 0; rank < ranked.Count && rank < count; rank++)
                {
                    int index = ranked[rank].Index;
                    CompletionItem completionItem = items[index];
                    completionItem.PreSelect = rank == 0;
                    // Copies the plain label into TextEditText before the star is added, so
                    // accepting the item inserts the name without the star prefix.
                    if (completionItem.TextEdit == null && completionItem.TextEditText == null)
                    {
                        completionItem.TextEditText = completionItem.Label;
                    }

                    completionItem.Label = "★ " + completionItem.Label;
                    // With FilterText cleared, LSP clients fall back to the label for filtering,
                    // and the label now carries the star.
                    completionItem.FilterText = null;
                    // Rank is padded to four digits behind a leading space, so rank 0 becomes "
                    // 0001" and rank 2 becomes " 0003". A space orders below digits and letters
                    // under ordinal comparison.
                    completionItem._sortTextPrefix = " " + (rank + 1).ToString("D4");
                    // Stores the edited item back at the same index, so the starred entry keeps
                    // its place in the list.
                    items[index] = completionItem;
                }
            }
        }

        /// <summary>
        /// Type nodes are tested in a fixed order: interface first, then enum, then trait, and
        /// anything else counts as a class. A global code node maps to File. Every other node falls
        /// through to the NodeKind overload below.
        /// </summary>
        public static SymbolKind GetSymbolKind(this INode node)
        {
            ITypeNode typeNode = node as ITypeNode;
            if (typeNode != null)
            {
                if (!typeNode.IsInterface)
                {
                    if (!typeNode.IsEnum)
                    {
                        if (!typeNode.IsTrait)
                        {
                            return SymbolKind.Class;
                        }

                        // LSP has no symbol kind for traits, so traits are reported as Struct.
                        return SymbolKind.Struct;
                    }

                    return SymbolKind.Enum;
                }

                return SymbolKind.Interface;
            }
            else if (node is global::PHP.VisualStudio.Language.Nodes.Ast.GlobalCodeNode)
            {
                return SymbolKind.File;
            }
            else
            {
                return node.Kind.GetSymbolKind();
            }
        }

        /// <summary>
        /// Masks the kind with a fixed bit mask to pick out its main category. Variables and
        /// functions are then split by the Member flag, so Function with Member set gives Method
        /// and Variable with Member set gives Field. Types map to Class, and labels and keywords
        /// both map to Key.
        /// </summary>
        public static SymbolKind GetSymbolKind(this NodeKind kind)
        {
            switch (kind & (NodeKind)447)
            {
                default:
                    // Unmatched categories test the unmasked kind. Namespace is checked before
                    // File, so a kind carrying both flags reports Namespace, and a kind carrying
                    // neither gives SymbolKind.Null.
                    if ((kind & NodeKind.Namespace) != 0)
                    {
                        return SymbolKind.Namespace;
                    }
                    else if ((kind & NodeKind.File) != 0)
                    {
                        return SymbolKind.File;
                    }
                    else
                    {
                        return SymbolKind.Null;
                    }
                case NodeKind.Variable:
                    if ((kind & NodeKind.Member) == 0)
                    {
                        return SymbolKind.Variable;
                    }
                    else
                    {
                        return SymbolKind.Field;
                    }
                case NodeKind.Function:
                    if ((kind & NodeKind.Member) == 0)
                    {
                        return SymbolKind.Function;
                    }
                    else
                    {
                        return SymbolKind.Method;
                    }
                case NodeKind.Type:
                    return SymbolKind.Class;
                case NodeKind.Constant:
                    return SymbolKind.Constant;
                case NodeKind.Label:
                case NodeKind.Keyword:
                    return SymbolKind.Key;
            }
        }

        /// <summary>
        /// Builds hover content as a header plus a markdown summary. The summary starts from
        /// GetSummary, and optional sections are appended in a fixed order: parameters and return,
        /// internal, deprecated, see and throws, each separated by a blank line. Returns false only
        /// for a missing node or info, or for a keyword with no documentation.
        /// </summary>
        public static bool GetNodeHover(IWorkspaceHost host, ICodeSenseNodeInfo info, INode node, ICallSiteContext callSite, out MarkedString header, out string summary, bool includeParameters = false, bool includeDeprecated = true, bool fullTypeNames = false, bool extendedHeader = false, bool includeQualifiedName = false, bool includeDetails = true)
        {
            if (node == null || info == null)
            {
                summary = null;
                header = null;
                return false;
            }

            // The header gets the phpx language tag. Both branches below then replace its Value,
            // with either the function header or the node detail.
            header = new MarkedString("phpx", TryGetUri(node));
            summary = GetSummary(node, includeDetails, false);
            // Undocumented keywords produce no hover at all, while other nodes without a summary
            // still get a header.
            if (string.IsNullOrEmpty(summary) && (node.Kind & NodeKind.Keyword) != 0)
            {
                return false;
            }

            IFunctionNode functionNode = node as IFunctionNode;
            if (functionNode != null)
            {
                // fullTypeNames switches types in the signature between qualified names and short
                // names. The call site is passed through so that types bound at that call can be
                // shown.
                header.Value = global::PHP.VisualStudio.Language.Nodes.Helpers.FunctionHelpers.HeaderString(functionNode, true, TypeHintKind.Type, TypeHintKind.Type | TypeHintKind.ShortAliases, true, false, true, unchecked((PhpMemberAttributes)(-1)), false, extendedHeader, true, true, 60, info.Context.Naming, fullTypeNames ? TypeRefContext.QualifiedNameToStringType.Name : TypeRefContext.QualifiedNameToStringType.ShortName, callSite);
                // A parameter line is added only when both the name and the summary are present,
                // for example "_@param_ `$limit`: Maximum rows". A non-blank return summary
                // follows after all parameters.
                if (includeParameters)
                {
                    int paramsCount = functionNode.ParamsCount;
                    for (int j = 0; j < paramsCount; j++)
                    {
                        string parameterName = functionNode.GetParameterName(j);
                        string parameterSummary = functionNode.GetParameterSummary(j);
                        if (!string.IsNullOrEmpty(parameterName) && !string.IsNullOrWhiteSpace(parameterSummary))
                        {
                            summary = summary + "\n\n_@param_ `$" + parameterName + "`: " + parameterSummary;
                        }
                    }

                    string returnSummary = functionNode.ReturnSummary;
                    if (!string.IsNullOrWhiteSpace(returnSummary))
                    {
                        summary = summary + "\n\n_@return_ " + returnSummary;
                    }
                }
            }
            else
            {
                header.Value = node.GetNodeDetail(info.Context.Naming, callSite);
            }

            // Prepends a markdown heading to the header. Type members render as owner::member, for
            // example "# App\User::save", and other qualified nodes render their qualified name.
            // Nodes of neither shape leave the header unchanged.
            if (includeQualifiedName)
            {
                string text = null;
                ITableTypeMember iTableTypeMember = node as ITableTypeMember;
                if (iTableTypeMember != null)
                {
                    text = $"{iTableTypeMember.MemberOf}::{iTableTypeMember.MemberName}";
                }
                else
                {
                    INodeWithQualifiedName iNodeWithQualifiedName = node as INodeWithQualifiedName;
                    if (iNodeWithQualifiedName != null)
                    {
                        text = $"{iNodeWithQualifiedName.QualifiedName}";
                    }
                }

                if (text != null)
                {
                    header.Value = "# " + text + "\n" + header.Value;
                }
            }

            // Nodes flagged Internal get an @internal line. The tag's text is added only when the
            // node has a doc block whose internal tag carries non-empty text, and otherwise the
            // bare marker is written.
            if (includeDetails && (node.Kind & NodeKind.Internal) != 0)
            {
                InternalTag tag = null;
                bool hasTag = node is INodeWithDocBlock docBlockNode && docBlockNode.DocBlock.HasInternalTag(out tag);
                summary = (hasTag && !string.IsNullOrEmpty(tag.Text)) ? (summary + "\n\n_@internal_ " + tag.Text) : (summary + "\n\n_@internal_");
            }

            Version version;
            string message;
            string replacement;
            // Only the deprecation message is shown. The version and replacement returned by
            // IsDeprecated are not used here.
            if (includeDeprecated && node.IsDeprecated(host.RootProject.Environment, out version, out message, out replacement))
            {
                summary = summary + "\n\n_@deprecated_ " + message;
            }

            INodeWithSeeAlso iNodeWithSeeAlso = node as INodeWithSeeAlso;
            if (iNodeWithSeeAlso != null)
            {
                string seeAlso = iNodeWithSeeAlso.SeeAlso;
                if (!string.IsNullOrEmpty(seeAlso))
                {
                    string markdown;
                    // A see-also reference is rendered as a markdown link when
                    // TryGetSeeAlsoAsMarkdown can parse it, and otherwise as the raw text.
                    summary = summary + "\n\n_@see_ " + (TryGetSeeAlsoAsMarkdown(info, node, seeAlso, out markdown) ? markdown : seeAlso);
                }
            }

            INodeWithThrows iNodeWithThrows = node as INodeWithThrows;
            if (iNodeWithThrows != null)
            {
                IEnumerable<KeyValuePair<string, string>> exceptions = iNodeWithThrows.Exceptions;
                if (exceptions != null)
                {
                    // Each thrown exception becomes its own line, with the exception name in a
                    // code span followed by its description.
                    foreach (KeyValuePair<string, string> item in exceptions)
                    {
                        summary = summary + "\n\n_@throws_ `" + item.Key + "` " + item.Value;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Produces the markdown documentation text of a node. It first follows alias links to the
        /// aliased original, and a constructor with no summary borrows its class's summary. It then
        /// adds an origin note and an optional return line, protects magic-constant names from
        /// markdown, converts doc-comment text to markdown, and may append a help URL and a facade
        /// note.
        /// </summary>
        public static string GetSummary(INode node, bool includeHelpSection, bool includeReturnSummary)
        {
            int depth = 0;
            string origin = null;
            while (true)
            {
                IAliasedNode iAliasedNode = node as IAliasedNode;
                if (iAliasedNode == null)
                {
                    break;
                }

                // Follows at most three alias hops. The fourth alias found increments depth to 4
                // and stops, so a longer chain reads its summary from the third original.
                if (++depth > 3)
                {
                    break;
                }

                node = iAliasedNode.Original;
                // The origin is overwritten on every hop, so the last type member reached wins,
                // for example "(From Foo::bar)".
                if (node is ITableTypeMember iTableTypeMember)
                {
                    origin = $"(From {iTableTypeMember.MemberOf}::{iTableTypeMember.MemberName.Value})";
                }
            }

            string summary = (node.Summary ?? string.Empty).Trim();
            // Only an exact Method kind named with the special constructor name borrows its
            // summary. The enclosing scope must be a type node, and otherwise the summary stays
            // empty.
            if (string.IsNullOrEmpty(summary) && node.Kind == NodeKind.Method && Name.SpecialMethodNames.Construct.Equals(node.Name))
            {
                if ((node as BaseNode)?.Scope is ITypeNode typeNode)
                {
                    summary = typeNode.Summary ?? string.Empty;
                }
            }

            if (origin != null)
            {
                summary = origin + "\n\n" + summary;
            }

            if (includeReturnSummary)
            {
                string returnSummary = ((node as IFunctionNode)?.ReturnSummary ?? string.Empty).Trim();
                if (returnSummary.Length != 0)
                {
                    summary = summary + "\n" + Renvilia.PHP.LanguageServer.Resources.Resources.Returns + ": " + returnSummary;
                }
            }

            // Wraps each magic constant in backticks before markdown conversion, so its double
            // underscores render literally instead of as bold emphasis.
            string[] array = summaryCodeStrings;
            foreach (string codeString in array)
            {
                summary = summary.Replace(codeString, "`" + codeString + "`");
            }

            summary = PHPDocUtils.DocCommentTextToMarkdown(summary);
            if (includeHelpSection)
            {
                string helpUrl = ((node as INodeWithHelp)?.F1HelpUrl ?? string.Empty).Trim();
                if (helpUrl.Length != 0)
                {
                    summary += "\n\n" + helpUrl;
                }
            }

            // The facade note is added last, ahead of any origin note, and the whole text is then
            // trimmed.
            if (node is ITableTypeWithFacade iTableTypeWithFacade && iTableTypeWithFacade.TryGetFacadeAccessor(out string accessor, out QualifiedName _))
            {
                summary = "(Facade to '" + accessor + "')\n" + summary;
            }

            return summary.Trim();
        }

        private static bool TryMakeAbsoluteUri(INode node, string uri, out string result)
        {
            if (!string.IsNullOrWhiteSpace(uri))
            {
                if (uri.IndexOf("://", StringComparison.Ordinal) > 0)
                {
                    result = uri;
                    return true;
                }

                INodeWithSpan nodeWithSpan = node as INodeWithSpan;
                if (nodeWithSpan != null)
                {
                    Location location = nodeWithSpan.ToLocation(false);
                    if (location.Uri != null && Uri.TryCreate(location.Uri, UriKind.RelativeOrAbsolute, out var baseUri) && Uri.TryCreate(baseUri, uri, out var absoluteUri))
                    {
                        result = absoluteUri.ToString();
                        return true;
                    }
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Renders a name as a markdown link to where the node is declared. Merged table nodes have
        /// no span of their own, so the first merged member supplies it. A null node or one without
        /// a location yields the plain name.
        /// </summary>
        private static string GetNodeAsMarkdown(object node, string name)
        {
            INodeWithSpan nodeWithSpan = node as INodeWithSpan;
            if (nodeWithSpan == null)
            {
                if (node is ITableType tableType)
                {
                    nodeWithSpan = MergedTableNode<MergedClass, ITableType>.IsMerged(tableType, out IReadOnlyList<ITableType> merged) ? merged[0] as INodeWithSpan : null;
                }
                else if (node is ITableFunction tableFunction)
                {
                    nodeWithSpan = MergedTableNode<MergedFunction, ITableFunction>.IsMerged(tableFunction, out IReadOnlyList<ITableFunction> merged) ? merged[0] as INodeWithSpan : null;
                }
                else if (node is ITableVar tableVar)
                {
                    nodeWithSpan = MergedTableNode<MergedVar, ITableVar>.IsMerged(tableVar, out IReadOnlyList<ITableVar> merged) ? merged[0] as INodeWithSpan : null;
                }
            }

            Location location = ToLocation(nodeWithSpan, true);
            if (location.Uri != null)
            {
                return $"[{name}]({location.Uri}#{location.Range.Start.Line + 1})";
            }

            return name;
        }

        private static bool TryGetSeeAlsoAsMarkdown(ICodeSenseNodeInfo info, INode node, string seeAlso, out string result)
        {
            if (SeeTag.ParseSee(seeAlso, 0, out string description, out Span url, out var identifier, out var simpleName, out var identifierWithParams, out var _))
            {
                BaseAstNode baseAstNode = node as BaseAstNode;
                // The naming context comes from the node's syntax element, so names written
                // against the file's imports resolve. Nodes that are not AST nodes translate with
                // a null context.
                NamingContext naming = baseAstNode?.Element?.GetNamingContext();
                INodesCollection tables = info.File.Project.Tables;
                result = string.Empty;
                // For a URL the link text is the URL itself, and relative URLs resolve against the
                // node's file.
                if (url.Length > 0)
                {
                    string text = TextUtils.Substring(seeAlso, url);
                    result = (TryMakeAbsoluteUri(node, text, out var absoluteUri) ? ("[" + text + "](" + absoluteUri + ")") : text);
                }
                else if (identifier.HasValue)
                {
                    // The lookup uses the translated name, but the link text keeps the name as
                    // written. When no class is found, GetNodeAsMarkdown falls back to that plain
                    // text.
                    QualifiedName qualifiedName = QualifiedNameExtension.Translate(identifier.QualifiedName, naming, false);
                    ITableType tableType = ((ITables)tables).GetClass(qualifiedName);
                    result = GetNodeAsMarkdown(tableType, identifier.QualifiedName.ToString());
                    if (simpleName.HasValue)
                    {
                        result += "::";
                        result += TextUtils.Substring(seeAlso, simpleName.Span);
                    }
                }
                else if (identifierWithParams.HasValue)
                {
                    // Functions render as "function name()" with a link when the function table
                    // has the translated name.
                    QualifiedName functionName = QualifiedNameExtension.Translate(identifierWithParams.QualifiedName, naming, false);
                    ITableFunction tableFunction = ((ITables)tables).GetFunction(functionName);
                    result = "function " + GetNodeAsMarkdown(tableFunction, identifierWithParams.QualifiedName.ToString()) + "()";
                }
                else if (simpleName.HasValue)
                {
                    result = simpleName.Name.Value;
                }

                if (!string.IsNullOrWhiteSpace(description))
                {
                    result = result + " " + description.Trim();
                }

                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Prefers the shared header builder and uses the "(Kind) name" form only when the builder
        /// returns null.
        /// </summary>
        public static string GetNodeDetail(this INode node, NamingContext naming, ICallSiteContext callSite)
        {
            return global::PHP.VisualStudio.Language.Nodes.Helpers.NodeHelpers.ConstructNodeHeader(node, true, naming, callSite) ?? node.GetDefaultNodeDetail();
        }

        /// <summary>
        /// Clears a fixed set of flag bits from the kind. The label comes from the node's category
        /// when it is an expected-argument node, and otherwise from the remaining kind's name with
        /// its first letter upper-cased. A function node foo whose remaining kind prints as
        /// Function gives "(Function) foo".
        /// </summary>
        public static string GetDefaultNodeDetail(this INode node)
        {
            NodeKind nodeKind = node.Kind & ~(NodeKind)393728;
            string text = (node as ExpectedArgumentNode)?.Category ?? ((string)null).AdjustIdentifier(nodeKind.ToString(), StringExtension.NamingConvention.UpperFirstChar);
            return "(" + text + ") " + node.Name;
        }

        internal static CompletionItemLabelDetails GetLabelDetails(this BladeKeywordMeta keyword)
        {
            string detail = null;
            if (!keyword.Snippet.IsEmpty)
            {
                string plainText = keyword.Snippet.GetPlainText(false);
                if (plainText != null && plainText.Length > 2 && plainText[0] == '@' && plainText.AsSpan(1).StartsWith(keyword.Name.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    detail = plainText.Substring(1 + keyword.Name.Length);
                }
            }

            detail = detail?.Replace('\n', ' ');
            return new CompletionItemLabelDetails(detail);
        }

        /// <summary>
        /// Nodes carrying the Ignore flag are left out of user-facing results.
        /// </summary>
        public static bool IsUserVisible(this INode node)
        {
            return (node.Kind & NodeKind.Ignore) == 0;
        }

        /// <summary>
        /// Sorts resolved nodes into three groups: visible ones; members that cannot be accessed
        /// from the current type declaration; and hidden ones that are ignored or internal. Nodes
        /// declared in the current file win when they all share one kind. Otherwise the visible
        /// list is returned, then the inaccessible list, then the hidden list, so navigation still
        /// finds, for example, a private member of another class.
        /// </summary>
        private static IReadOnlyList<BoundNode> ResolveVisibleNodes(ICodeSenseNodeInfo info, INodesCollection nodes, bool includeConstructors, bool skipUnrelatedNodes)
        {
            if (info == null)
            {
                return EmptyArray<BoundNode>.Instance;
            }

            ValueList<BoundNode> list = default(ValueList<BoundNode>);
            ValueList<BoundNode> invisible = default(ValueList<BoundNode>);
            ValueList<BoundNode> hidden = default(ValueList<BoundNode>);
            foreach (BoundNode item in NodeResolver.ResolveNodes(nodes, info, skipUnrelatedNodes))
            {
                if (!IsUserVisible(item.OriginalNode) || ((item.OriginalNode.Kind & NodeKind.Internal) != 0))
                {
                    hidden.Add(item);
                    continue;
                }

                if (item.OriginalNode is ITableTypeMember iTableTypeMember)
                {
                    // Accessibility is judged from the type declaration around the cursor, using
                    // the class graph of these tables.
                    if (!global::Renvilia.PHP.ControlFlow.TypeRef.Helpers.TypeHelpers.IsVisible(iTableTypeMember, iTableTypeMember.MemberOf, info.Context.TypeDecl, null, ClassRefGraph.Get((ITables)nodes)))
                    {
                        invisible.Add(item);
                        continue;
                    }
                }

                list.Add(item);
                // Constructors are added right after their type, only when the usage carries the
                // NoTypeName flag and the caller asked for them.
                if ((info.Usage & CodeSenseUsage.NoTypeName) != 0 && includeConstructors)
                {
                    if (item.OriginalNode is ITypeNode typeNode)
                    {
                        NodeResolver.ResolveConstructor(ref list, ClassRefGraph.Get((ITables)nodes), typeNode);
                    }
                    else if (item.OriginalNode is IReservedClassNode reservedClassNode)
                    {
                        NodeResolver.ResolveConstructor(ref list, nodes, ClassRefGraph.Get((ITables)nodes)[reservedClassNode.TypeContext.QualifiedName], reservedClassNode.ReservedType);
                    }
                }
            }

            // Nodes declared in the current file take priority over everything else, including the
            // fallback groups.
            if (TryGetNodesInCurrentFile(info, list, out var nodesInFile))
            {
                return nodesInFile;
            }

            // With no visible nodes, inaccessible members are preferred over hidden ones. The
            // hidden list is returned even when it is empty.
            if (list.Count == 0)
            {
                if (invisible.Count == 0)
                {
                    return hidden.AsReadOnly();
                }

                return invisible.ToArray();
            }

            return list.AsReadOnly();
        }

        /// <summary>
        /// Collects the nodes whose unaliased original belongs to the current file's AST. It gives
        /// up and returns false as soon as two nodes differ in kind, even if local nodes were
        /// already found. Candidates of class Foo in this file and class Foo in a library give only
        /// the local one, while a function and a constant with the same name give false.
        /// </summary>
        private static bool TryGetNodesInCurrentFile(ICodeSenseNodeInfo info, ValueList<BoundNode> nodes, out List<BoundNode> result)
        {
            result = null;
            NodeKind nodeKind = NodeKind.None;
            ValueList<BoundNode>.ValueEnumerator enumerator = nodes.GetEnumerator();
            while (enumerator.MoveNext())
            {
                BoundNode current = enumerator.Current;
                INode originalNode = current.Unalias().OriginalNode;
                if (originalNode is BaseAstNode node && (object)global::PHP.VisualStudio.Language.Nodes.Helpers.NodeHelpers.GetRoot(node) == (object)info.Context.File)
                {
                    if (result == null)
                    {
                        result = new List<BoundNode>(1);
                    }

                    result.Add(current);
                }

                if (nodeKind == NodeKind.None)
                {
                    nodeKind = originalNode.Kind;
                }
                else if (originalNode.Kind != nodeKind)
                {
                    return false;
                }
            }

            return result != null;
        }

        /// <summary>
        /// Reaches the PHP source unit through the file's AST and returns its code document and
        /// token buffer. The result is true only when a buffer exists, and unit and doc may be set
        /// even when it is false.
        /// </summary>
        public static bool TryGetTokensBuffer(this IFileInfo file, out PhpSourceUnit unit, out PhpTextDocument doc, out TokensBuffer buffer)
        {
            if (file != null && ((LangElement)file.Ast).ContainingSourceUnit is PhpSourceUnit phpSourceUnit)
            {
                unit = phpSourceUnit;
                doc = phpSourceUnit.Code;
                buffer = phpSourceUnit.TokensBuffer;
            }
            else
            {
                unit = null;
                doc = null;
                buffer = null;
            }

            return buffer != null;
        }

        /// <summary>
        /// Same lookup as TryGetTokensBuffer, returning only the buffer, or null when the file is
        /// missing or not backed by a PHP source unit.
        /// </summary>
        public static TokensBuffer GetTokensBuffer(this IFileInfo file)
        {
            if (file != null && ((LangElement)file.Ast).ContainingSourceUnit is PhpSourceUnit phpSourceUnit)
            {
                return phpSourceUnit.TokensBuffer;
            }

            return null;
        }

        /// <summary>
        /// Maps an offset in the buffer's text to a position in the source unit's current text,
        /// then asks the parser for the node there. An offset equal to the text length is accepted,
        /// so the end of the text can be queried, and a larger one returns null.
        /// </summary>
        public static ICodeSenseNodeInfo FindNodeAt(this IFileInfo node, TokensBuffer buffer, int offset, MatchMode mode)
        {
            if (buffer == null || offset > buffer.Source.TextLength || !SpanUtils.TryGetSourceUnit(node, out PhpSourceUnit unit))
            {
                return null;
            }

            int position;
            // With an identity projection over the same text owner, the offset is simply tracked
            // forward to the unit's snapshot.
            if (TextProjectionExtensions.IsIdentity(unit.Code.Projection) && (object)buffer.Source.Owner == (object)unit.TextSnapshot.Owner)
            {
                position = TrackingExtensions.TrackPosition(offset, buffer.Source, unit.TextSnapshot, true, false);
            }
            else if (!(TextProjectionExtensions.TryMapToSource((ITextProjection)unit.Code, offset, out var sourceOffset, true)
                && unit.Projection.SourceSnapshot is ITextSnap sourceSnapshot
                && (object)unit.Code.SourceSnapshot.Owner == (object)sourceSnapshot.Owner
                && TextProjectionExtensions.TryMapFromSource(unit.Projection, TrackingExtensions.TrackPosition(sourceOffset, unit.Code.SourceSnapshot, sourceSnapshot, true, false), out position, true)))
            {
                TextUtils.GetLineColumnFromPosition(buffer.Source, offset, out var lineIndex, out var columnIndex);
                Span lineSpan = TextUtils.GetLineSpan((ILineBreaks)unit.TextSnapshot, lineIndex);
                position = lineSpan.Start + Math.Min(columnIndex, lineSpan.Length);
            }

            ICodeSenseNodeInfo codeSenseNodeInfo = ParserFactory.FindNodeAt(node, position, buffer, offset, mode);
            // Only the exact Name usage is enriched with refactoring node information.
            if (codeSenseNodeInfo != null && codeSenseNodeInfo.Usage == CodeSenseUsage.Name)
            {
                codeSenseNodeInfo = codeSenseNodeInfo.With(RefactoringFactory.FindNodeAt(node, position, new ProjectTypesHelper((ITables)node.Project?.Tables, (ClassRefGraph)null), true));
            }

            return codeSenseNodeInfo;
        }

        /// <summary>
        /// Converts references one by one. GetRange throws for a reference whose file is not a PHP
        /// source unit, and that aborts the whole conversion.
        /// </summary>
        public static List<Location> ToLocation(this IEnumerable<NodeReference> references)
        {
            List<Location> list = new List<Location>();
            foreach (NodeReference item in references)
            {
                list.Add(item.ToLocation());
            }

            return list;
        }

        internal static string TryGetUri(INode node)
        {
            if (node == null)
            {
                return null;
            }

            if (PhpManualCollection.TryGetPhpManualUri(node, out var uri))
            {
                return uri;
            }

            try
            {
                INodeSpan nodeSpan = (node as INodeWithSpan)?.NodeSpan;
                if (nodeSpan != null)
                {
                    // entries of a PHAR archive are named by their "phar://" path already
                    if (nodeSpan.FileName != null && nodeSpan.FileName.StartsWith(PharProjectContainer.PharFileScheme, StringComparison.OrdinalIgnoreCase))
                    {
                        return nodeSpan.FileName.Replace('\\', '/');
                    }

                    if (nodeSpan.IsPseudoCode())
                    {
                        return null;
                    }

                    return PathUtils2.ToUri(nodeSpan.FileName);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// A missing node or span gives a default Location with a null Uri. Callers test Uri for
        /// null to detect this case.
        /// </summary>
        public static Location ToLocation(this INodeWithSpan node, bool isName = false)
        {
            if (node == null || node.NodeSpan == null)
            {
                return default(Location);
            }

            return ToLocation(node.NodeSpan, node, isName);
        }

        /// <summary>
        /// Manual entries point at their manual line with a zero-length range at column 0. AST
        /// nodes inside a PHP source unit map their name span or whole span through the unit's text
        /// mapping. Other nodes convert their raw span directly. An empty URI or a mapping that
        /// fails gives a default Location.
        /// </summary>
        private static Location ToLocation(this INodeSpan span, INodeWithSpan node = null, bool isName = false)
        {
            if (PhpManualCollection.TryGetPhpManualUri((INode)node, out var uri, out var line))
            {
                return new Location
                {
                    Uri = uri,
                    Range = new Range(new Position(line, 0), 0)
                };
            }

            string text = TryGetUri(node);
            if (string.IsNullOrEmpty(text))
            {
                return default(Location);
            }

            Range result;
            if (node is BaseAstNode baseAst && ((LangElement)baseAst.GlobalCode).ContainingSourceUnit is PhpSourceUnit phpSourceUnit)
            {
                if (text.Length > "file:///phar:/".Length && text.StartsWith("file:///phar:/", StringComparison.Ordinal) && text.AsSpan("file:///phar:/".Length)[0] != '/')
                {
                    text = "phar:///" + text.Substring("file:///phar:/".Length);
                }

                // An element without a valid name span uses the node's whole span as its name
                // span.
                Span nameSpan = SpanUtils.ElementNameSpan(baseAst.Element);
                if (!nameSpan.IsValid)
                {
                    nameSpan = baseAst.Span;
                }

                result = phpSourceUnit.TextMapping.MapToSourceRange(isName ? nameSpan : baseAst.Span, false, false);
                if (result.IsDefault)
                {
                    return default(Location);
                }
            }
            else
            {
                result = SpanUtils.ToRange(span);
            }

            return new Location
            {
                Uri = text,
                Range = result
            };
        }

        /// <summary>
        /// Maps a reference span to an LSP range. A file whose AST does not belong to a PHP source
        /// unit throws ArgumentException instead of returning a default range.
        /// </summary>
        public static Range GetRange(this NodeReference reference)
        {
            if (((LangElement)reference.File.Ast).ContainingSourceUnit is PhpSourceUnit phpSourceUnit)
            {
                return phpSourceUnit.TextMapping.MapToSourceRange(reference.Span, true, true);
            }

            throw new ArgumentException();
        }

        /// <summary>
        /// The URI is built from the reference file's path, and the range is produced by GetRange,
        /// so the same throwing rule applies.
        /// </summary>
        public static Location ToLocation(this NodeReference reference)
        {
            return new Location
            {
                Uri = PathUtils2.ToUri(reference.File.FileName),
                Range = reference.GetRange()
            };
        }

        /// <summary>
        /// An invalid span keeps the unit's URI with a default range. A supplied mapping replaces
        /// the unit's own mapping.
        /// </summary>
        public static Location ToLocation(this PhpSourceUnit unit, Span s, TextMapping? mapping = null)
        {
            return new Location
            {
                Uri = unit.FilePath,
                Range = ((!s.IsValid) ? default(Range) : (mapping ?? unit.TextMapping).MapToSourceRange(s, false, false))
            };
        }

        /// <summary>
        /// Locates an element through its containing GlobalCode. It succeeds even for an invalid
        /// span, which gets a default range, and fails only when there is no global code or no PHP
        /// source unit.
        /// </summary>
        public static bool TryGetLocation(this ILangElement e, out Location l)
        {
            l = default(Location);
            GlobalCode globalCode = e.LookupContainingElement<GlobalCode>();
            if (globalCode != null && ((LangElement)globalCode).ContainingSourceUnit is PhpSourceUnit phpSourceUnit)
            {
                l = new Location
                {
                    Uri = phpSourceUnit.FilePath,
                    Range = (e.Span.IsValid ? phpSourceUnit.TextMapping.MapToSourceRange(e.Span, false, false) : default(Range))
                };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the shortest element covering the character at position. A later element replaces
        /// the current pick unless the pick has a valid span that is strictly shorter, so ties go
        /// to the later element. For lengths 50, 12, 12 and 30, the second 12 is chosen.
        /// </summary>
        private static ILangElement GetNodeAtPosition(this GlobalCode globalCode, int position)
        {
            ILangElement langElement = null;
            foreach (ILangElement item in ((ILangElement)globalCode).ElementsIntersectingSpan(new Span(position, 1)))
            {
                if (langElement != null && langElement.Span.IsValid && langElement.Span.Length < item.Span.Length)
                {
                    continue;
                }

                langElement = item;
            }

            return langElement;
        }

        /// <summary>
        /// Checks whether the token at position can be a named argument such as "limit:" in a call.
        /// If so, it resolves the call at that token and returns the first callable with a
        /// parameter of that name, as a NamedArgNode carrying the parameter index.
        /// </summary>
        private static bool TryResolveNamedArgument(IFileInfo file, TokensBuffer buffer, int position, out INode result)
        {
            if (buffer.MaybeNamedArgument(position, true, out var tokenIndex, out _, out var variable) && !string.IsNullOrEmpty(variable.Name.Value) && file.FindNodeAt(buffer, buffer[tokenIndex].Span.Start, MatchMode.MatchHierarchy) is ICodeSenseNodeInfo node)
            {
                foreach (BoundNode item in ResolveCallable(node))
                {
                    if (item.OriginalNode is IFunctionNode iFunctionNode && iFunctionNode.TryGetParamByName(variable.Name.Value, out var index))
                    {
                        result = new NamedArgNode(iFunctionNode, index);
                        return true;
                    }
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Resolves the nodes under an LSP position and reports the file, source unit, naming
        /// context and element span through context. Named arguments are tried first, then normal
        /// visible resolution, then a variable used as a callable. The result is empty when every
        /// step fails, but context.node stays set.
        /// </summary>
        public static IReadOnlyList<BoundNode> ResolveNode(this TextDocumentPositionParams request, ProjectContainer container, out ICodeSenseNodeInfo info, out SimpleNodeContext context, MatchMode mode = MatchMode.Default, bool includeConstructors = false, bool skipUnrelatedNodes = false)
        {
            info = null;
            context = new SimpleNodeContext
            {
                node = GetNode((IProjectContainer)container, request.TextDocument)
            };
            // Ensures the document has an up-to-date parsed AST before its token buffer is read. A
            // file without a text document skips this step.
            SpanUtils.GetTextDocument(context.node)?.GetOrParse(AstVersionContract.LatestValid, "ResolveNode");
            if (context.node != null && context.node.TryGetTokensBuffer(out context.unit, out var _, out var buffer))
            {
                int position;
                if (context.unit.TextMapping.TryMapFromSource(request.Position, out position, SnapshotContext.LatestSnapshot, false))
                {
                    info = context.node.FindNodeAt(buffer, position, mode);
                    context.naming = info?.Context.Naming;
                    context.elementSpan = info != null ? info.ElementSpan : Span.Invalid;
                    // Named arguments are checked before general resolution, so the name before
                    // the colon resolves to the parameter.
                    if (TryResolveNamedArgument(context.node, buffer, position, out var namedArgument))
                    {
                        return new BoundNode[1]
                        {
                            BoundNode.Create(namedArgument)
                        };
                    }

                    IReadOnlyList<BoundNode> result = ResolveVisibleNodes(info, container.Tables, includeConstructors, skipUnrelatedNodes);
                    if (result.Count != 0)
                    {
                        return result;
                    }

                    // The fallback finds the syntax element from the raw position and the
                    // snapshot's line breaks, rather than through the text mapping.
                    ILangElement nodeAtPosition = context.unit.Ast.GetNodeAtPosition(SpanUtils.GetPos(request.Position, (ILineBreaks)context.unit.TextSnapshot));
                    // A direct variable use that resolves to a callable yields that function.
                    // Naming context and element span are filled from the element when info had
                    // none.
                    if (nodeAtPosition is DirectVarUse && ProjectExtension.TryResolveCallable((IProjectContainer)container, nodeAtPosition, out ITableFunction callable))
                    {
                        if (context.naming == null)
                        {
                            context.naming = nodeAtPosition.GetNamingContext();
                        }

                        context.elementSpan = nodeAtPosition.Span;
                        if (callable is INode item)
                        {
                            return new BoundNode[1]
                            {
                                BoundNode.Create(item)
                            };
                        }

                        // A merged callable expands into each of its members that is a node.
                        if (MergedTableNode<MergedFunction, ITableFunction>.IsMerged(callable, out IReadOnlyList<ITableFunction> merged))
                        {
                            return merged.OfType<INode>().Select((INode n) => BoundNode.Create(n)).ToList();
                        }
                    }
                }
            }

            return EmptyArray<BoundNode>.Instance;
        }

        /// <summary>
        /// Builds the type hierarchy item under the cursor. A position exactly at a declared type's
        /// span position returns that type directly. Otherwise the first visible resolved node that
        /// is a type or a table variable is used, and a variable's item describes its expected
        /// type.
        /// </summary>
        public static bool ResolveTypeHierarchyAt(this TextDocumentPositionParams request, ProjectContainer container, out TypeHierarchyItem item)
        {
            item = null;
            IFileInfo node = GetNode((IProjectContainer)container, request.TextDocument);
            if (node == null)
            {
                return false;
            }

            INodeSpan span = null;
            foreach (ITypeNode type in node.Types)
            {
                // The match requires equality with the type's recorded position, so a cursor
                // elsewhere in the declaration falls through to normal resolution.
                if (global::PHP.VisualStudio.Language.Nodes.Helpers.NodeHelpers.TryGetNodeSpan(type, out span) && (Position)span.PositionInFile == request.Position)
                {
                    item = ((ITableType)type).ToTypeHierarchyItem();
                    return true;
                }
            }

            if (node.TryGetTokensBuffer(out var unit, out var _, out var buffer))
            {
                TextMapping textMapping = unit.TextMapping;
                if (textMapping.TryMapFromSource(request.Position, out var position, SnapshotContext.LatestSnapshot, false))
                {
                    ICodeSenseNodeInfo codeSenseNodeInfo = node.FindNodeAt(buffer, position, MatchMode.Default);
                    foreach (BoundNode boundNode in ResolveVisibleNodes(codeSenseNodeInfo, container.Tables, false, false))
                    {
                        if (boundNode.OriginalNode is ITypeNode typeNode)
                        {
                            item = ((ITableType)typeNode).ToTypeHierarchyItem();
                            return true;
                        }

                        if (boundNode.OriginalNode is ITableVar tableVar)
                        {
                            item = ToTypeHierarchyItem(codeSenseNodeInfo, tableVar);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether a completion request should run. Only trigger-character requests inspect
        /// tokens, and invoked or other requests always pass. A missing request context is replaced
        /// in place with an invoked context, which callers will see afterwards.
        /// </summary>
        private static bool IsAllowedPhpCompletion(CompletionParams request, int position, Renvilia.PHP.CodeSense.Parser.TokensBuffer buffer)
        {
            if (buffer == null || position > buffer.Source.TextLength || position < 0)
            {
                return false;
            }

            if (request.context == null)
            {
                request.context = new CompletionContext
                {
                    triggerKind = CompletionTriggerKind.Invoked,
                    triggerCharacter = null
                };
            }

            switch (request.context.triggerKind)
            {
                case CompletionTriggerKind.TriggerCharacter:
                    {
                        // A missing or empty trigger character is treated as '\0', which matches
                        // none of the character checks below.
                        char c = (!string.IsNullOrEmpty(request.context.triggerCharacter)) ? request.context.triggerCharacter[0] : '\0';
                        // Examines the token ending just before the cursor and the token before
                        // it, skipping at most one whitespace token.
                        int tokenIndex = buffer.FindTokenAt(position - 1);
                        Renvilia.PHP.CodeSense.Parser.TokenInfo tokenInfo = buffer[tokenIndex];
                        Renvilia.PHP.CodeSense.Parser.TokenInfo previous = buffer[tokenIndex - 1];
                        if (previous.IsWhitespace)
                        {
                            previous = buffer[tokenIndex - 2];
                        }

                        switch (tokenInfo.Token)
                        {
                            case Tokens.T_VARIABLE:
                            case Tokens.T_OBJECT_OPERATOR:
                            case Tokens.T_NS_SEPARATOR:
                            case Tokens.T_DOUBLE_COLON:
                            case Tokens.T_NULLSAFE_OBJECT_OPERATOR:
                                return true;
                            // A '[' trigger is accepted only after something that can be indexed.
                            // The preceding token must not be a comment, whitespace or keyword,
                            // nor an operator other than ']', nor a minus token. "$a[" passes
                            // because its previous token is a variable.
                            case Tokens.T_OPEN_RECT_BRACES:
                                if (c == '[' && !previous.IsComment && !previous.IsWhitespace && (previous.Category != TokenCategory.Operator || previous.Token == Tokens.T_CLOSE_RECT_BRACES) && previous.Category != TokenCategory.Keyword)
                                {
                                    return previous.Token != Tokens.T_MINUS;
                                }

                                return false;
                            // Inside a doc-block type name, completion runs for '@', '\\', the
                            // second colon of "::", and the space ending "@see ".
                            case Tokens.T_ATDOCBLOCK_TYPE_NAME:
                                if (c == '@')
                                {
                                    return true;
                                }

                                if (c == '\\')
                                {
                                    return true;
                                }

                                // The two characters before the cursor must be "::", so only the
                                // second colon triggers.
                                if (c == ':' && position > 8 && buffer.Source.GetTextAsSpan(Span.FromBounds(position - 2, position)).Equals("::".AsSpan(), StringComparison.Ordinal))
                                {
                                    return true;
                                }

                                // The five characters before the cursor must be exactly "@see ".
                                if (c == ' ' && position > 8 && buffer.Source.GetTextAsSpan(Span.FromBounds(position - "@see ".Length, position)).Equals("@see ".AsSpan(), StringComparison.Ordinal))
                                {
                                    return true;
                                }

                                break;
                            // Inside doc-block text, a space triggers only when the token right
                            // before is a var, return, param, property or exception tag token. No
                            // whitespace is skipped here.
                            case Tokens.T_DOCBLOCK_TEXT:
                                if (c == ' ')
                                {
                                    switch (buffer[tokenIndex - 1].Token)
                                    {
                                        case Tokens.T_VAR:
                                        case Tokens.T_RETURN:
                                        case Tokens.T_PARAM:
                                        case Tokens.T_PROPERTY:
                                        case Tokens.T_EXCEPTION:
                                            return true;
                                    }
                                }

                                return false;
                            case Tokens.T_ATDOCBLOCK_OPTIONAL:
                                return true;
                            case Tokens.T_DOCBLOCK_VARIABLE:
                                return c == '<';
                            case Tokens.T_DOCBLOCK_DELIMITER:
                                // For a doc-block delimiter of at most two characters, the cursor
                                // right after its first character triggers completion. Typing '/'
                                // or '$' also does.
                                if (tokenInfo.Span.Length <= 2 && position == tokenInfo.Span.Start + 1)
                                {
                                    return true;
                                }

                                if (c == '/')
                                {
                                    return true;
                                }

                                if (c == '$')
                                {
                                    return true;
                                }

                                break;
                        }

                        // Any other token reached with a trigger character refuses completion.
                        return false;
                    }
                default:
                    return true;
            }
        }

        /// <summary>
        /// Runs PHP completion at the request position. The position must map, the file must belong
        /// to a project, the trigger must pass IsAllowedPhpCompletion, and a node must be found.
        /// The trigger check reads unit.Code's token buffer, while node lookup uses the buffer from
        /// TryGetTokensBuffer.
        /// </summary>
        public static bool ResolvePhpCompletion(this PhpCompletionContext completion, IFileInfo file, CompletionParams request, ServerOptions options)
        {
            if (file == null || !file.TryGetTokensBuffer(out var unit, out var _, out var buffer))
            {
                return false;
            }

            int position;
            ICodeSenseNodeInfo codeSenseNodeInfo;
            if (unit.Code.TextMapping.TryMapFromSource(request.Position, out position, SnapshotContext.LatestSnapshot, true) && file.Project != null && IsAllowedPhpCompletion(request, position, unit.Code.TokensBuffer) && (codeSenseNodeInfo = file.FindNodeAt(buffer, position, (MatchMode)10)) != null)
            {
                CompletionFlags flags = options.CompletionFlags;
                // When a parenthesis is at or right after the position, the Call flag is cleared
                // before Resolve runs.
                if (CheckParenthesesFollow(buffer, position))
                {
                    flags &= ~CompletionFlags.Call;
                }

                completion.Resolve(codeSenseNodeInfo, file.Project.Tables, unit, position, options, flags);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks only at the token at position and the one after it, so a '(' further away does not
        /// count.
        /// </summary>
        private static bool CheckParenthesesFollow(TokensBuffer buffer, int position)
        {
            int tokenIndex = buffer.FindTokenAt(position);
            if (buffer[tokenIndex].Token == Tokens.T_OPEN_BRACES || buffer[tokenIndex + 1].Token == Tokens.T_OPEN_BRACES)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves refactoring node information at an LSP position using the current snapshot,
        /// unlike the latest-snapshot mapping used for completion and resolution. It also returns
        /// the type helper built for the container's tables, which reference searches need.
        /// </summary>
        public static bool TryResolveNodeAt(this TextDocumentPositionParams request, ProjectContainer container, out INodeInfo info, out ProjectTypesHelper types, bool forReference = true)
        {
            info = null;
            types = null;
            IFileInfo fileInfo = GetNode((IProjectContainer)container, request.TextDocument);
            if (fileInfo != null && fileInfo.TryGetTokensBuffer(out var unit, out var _, out var _))
            {
                int position;
                if (unit.TextMapping.TryMapFromSource(request.Position, out position, SnapshotContext.Current, false))
                {
                    types = new ProjectTypesHelper((ITables)container.Tables, (ClassRefGraph)null);
                    info = RefactoringFactory.FindNodeAt(fileInfo, position, types, forReference);
                    // A keyword that is a break target gets the element name "break" instead of
                    // its own.
                    if (info != null && info.NodeKind == NodeKind.Keyword && RefactoringFacts.IsBreakTargetKeyword(info.ElementName))
                    {
                        info = Renvilia.PHP.LanguageServer.Utils.NodeInfo.FromNodeInfo(info).WithElementName("break");
                    }
                }
            }

            return info != null;
        }

        /// <summary>
        /// Drops the cached reference counters of every opened PHP document before asking the
        /// client to refresh code lenses, so the new lens requests are counted again from scratch.
        /// </summary>
        public static void RebuildCodeLens(this IWorkspaceHost host)
        {
            host.OpenedDocuments.ForEachDocument(delegate (Renvilia.LanguageServer.TextDocument.TextDocument document)
            {
                (document as PhpTextDocument)?.DisposeReferencesCounter();
            });
            host.SendCodeLensRefresh();
        }

        /// <summary>
        /// Resolves the node at the request position and searches its references. If resolution
        /// fails or the filter rejects the node, info is set to null and an empty sequence is
        /// returned.
        /// </summary>
        public static IEnumerable<NodeReference> ResolveReferences(this IWorkspaceHost host, TextDocumentPositionParams request, ProjectContainer container, out INodeInfo info, ResolveScope scope, bool forReference = true, Func<INodeInfo, bool> filter = null)
        {
            if (request.TryResolveNodeAt(container, out info, out var types, forReference) && (filter?.Invoke(info) ?? true))
            {
                return ResolveReferences(info, host, container, types, scope, forReference);
            }

            info = null;
            return EmptyArray<NodeReference>.Instance;
        }

        /// <summary>
        /// An empty node kind returns no references. For the EntireWorkspace scope the files come
        /// from the host's root project instead of container. Paths matching the host's search
        /// exclusions are removed, with the node's own file also passed to the exclusion step.
        /// </summary>
        public static IEnumerable<NodeReference> ResolveReferences(this INodeInfo info, IWorkspaceHost host, ProjectContainer container, ProjectTypesHelper types, ResolveScope scope, bool forReference = true)
        {
            if (info == null || info.NodeKind == NodeKind.None)
            {
                return EmptyArray<NodeReference>.Instance;
            }

            IEnumerable<IFileInfo> files = ExcludeCollectionExtensions.Exclude(GetFiles(scope == ResolveScope.EntireWorkspace ? host.RootProject : container, info.File, scope), host.RootProject, host.SearchExclude, info.File);
            return RefactoringFactory.FindReferencesAt(files, types, info);
        }

        /// <summary>
        /// Works like the overload above, but builds its own type helper from the container's
        /// tables and always searches from container, whatever the scope.
        /// </summary>
        public static IEnumerable<NodeReference> ResolveReferences(this IWorkspaceHost host, IProjectContainer container, INodeInfo info, ResolveScope scope)
        {
            IEnumerable<NodeReference> result = EmptyArray<NodeReference>.Instance;
            if (info != null)
            {
                ProjectTypesHelper types = new ProjectTypesHelper((ITables)((IProject)container).Tables, (ClassRefGraph)null);
                IEnumerable<IFileInfo> files = ExcludeCollectionExtensions.Exclude(GetFiles(container, info.File, scope), host.RootProject, host.SearchExclude, info.File);
                result = RefactoringFactory.FindReferencesAt(files, types, info);
            }

            return result;
        }

        /// <summary>
        /// ThisFileOnly gives the single file, or nothing when it is null. ThisProjectOnly gives
        /// the project's own files. ProjectAndReferences and EntireWorkspace both enumerate the
        /// container with its references, and the difference comes only from the container callers
        /// pass. Unknown scopes give nothing.
        /// </summary>
        private static IEnumerable<IFileInfo> GetFiles(IProjectContainer container, IFileInfo file, ResolveScope scope)
        {
            switch (scope)
            {
                default:
                    return Array.Empty<IFileInfo>();
                case ResolveScope.ThisFileOnly:
                    if (!(file == null))
                    {
                        return new IFileInfo[1]
                        {
                            file
                        };
                    }

                    return Array.Empty<IFileInfo>();
                case ResolveScope.ThisProjectOnly:
                    return ((IProject)container).Files;
                case ResolveScope.ProjectAndReferences:
                    return global::PHP.VisualStudio.Language.Nodes.Helpers.NodeHelpers.EnumerateFiles((IReference)container);
                case ResolveScope.EntireWorkspace:
                    return global::PHP.VisualStudio.Language.Nodes.Helpers.NodeHelpers.EnumerateFiles((IReference)container);
            }
        }

        /// <summary>
        /// Requires both info and its file, and returns no implementations otherwise.
        /// </summary>
        public static IEnumerable<NodeReference> ResolveImplementations(this IWorkspaceHost host, IProjectContainer container, INodeInfo info, ResolveScope scope)
        {
            if (info != null && info.File != null)
            {
                ProjectTypesHelper types = new ProjectTypesHelper((ITables)((IProject)container).Tables, (ClassRefGraph)null);
                IEnumerable<IFileInfo> files = ExcludeCollectionExtensions.Exclude(GetFiles(container, info.File, scope), host.RootProject, host.SearchExclude, info.File);
                return RefactoringFactory.FindImplementationsAt(files, types, info);
            }

            return EmptyArray<NodeReference>.Instance;
        }

        /// <summary>
        /// True only when the URI is opened and the document is a PHP text document. A non-PHP
        /// document gives false with a null doc.
        /// </summary>
        public static bool TryGetOpenedDocument(this IWorkspaceHost host, ClientUri uri, out PhpTextDocument doc)
        {
            return (doc = (host.OpenedDocuments.TryGetDocument(uri, out var value) ? (value as PhpTextDocument) : null)) != null;
        }

        /// <summary>
        /// Asks the platform data whether the node is deprecated for the given environment.
        /// Deprecated, deprecated in a custom library, and removed in a custom library all count as
        /// deprecated. Nodes without platform data, or a null environment, give false with every
        /// output null.
        /// </summary>
        public static bool IsDeprecated(this INode node, IPhpEnvironment environment, out Version version, out string message, out string replacement)
        {
            if (node is INodePlatform nodePlatform && environment != null)
            {
                // The platform data carries no replacement of a deprecated element.
                var environmentId = environment.Id;
                replacement = null;
                switch (nodePlatform.CheckTargetPlatform(ref environmentId, out version, out message))
                {
                    case TargetPlatformResult.Deprecated:
                    case TargetPlatformResult.DeprecatedInCustomLibrary:
                        return true;
                    case TargetPlatformResult.RemovedInCustomLibrary:
                        return true;
                    default:
                        return false;
                }
            }

            version = null;
            message = null;
            replacement = null;
            return false;
        }

        /// <summary>
        /// Builds a nested outline. Namespaces (optional) are added first, then non-anonymous
        /// types, then functions in source order, then constants. AddDocumentSymbol nests each
        /// entry under an earlier entry whose range contains it, so containers must be added before
        /// their contents.
        /// </summary>
        public static IEnumerable<DocumentSymbol> GetDocumentSymbols(this IFileInfo file, bool includeNamespaces = false)
        {
            PhpSourceUnit sourceUnit = SpanUtils.GetSourceUnit(file);
            if (sourceUnit == null)
            {
                return Array.Empty<DocumentSymbol>();
            }

            List<DocumentSymbol> list = new List<DocumentSymbol>();
            if (includeNamespaces)
            {
                foreach (NamespaceDecl item in file.Ast.EnumerateNamespaceDecl())
                {
                    list.Add(ToDocumentSymbol(item, sourceUnit.TextMapping));
                }
            }

            foreach (ITypeNode type in file.Types)
            {
                if (!type.IsAnonymous && type is INodeWithSpan typeWithSpan)
                {
                    AddDocumentSymbol(list, typeWithSpan.ToDocumentSymbol(sourceUnit.TextMapping));
                }
            }

            IFunctionNode[] functions = file.Functions;
            if (functions.Length != 0)
            {
                // The pooled list is returned when the using block ends. Sorting by start position
                // makes functions nest and appear in source order, whatever the order of
                // file.Functions.
                using (ListPool<DocumentSymbol>.Scoped(out var result))
                {
                    for (int i = 0; i < functions.Length; i++)
                    {
                        if (functions[i] is INodeWithSpan functionWithSpan)
                        {
                            result.Add(functionWithSpan.ToDocumentSymbol(sourceUnit.TextMapping));
                        }
                    }

                    result.Sort((DocumentSymbol left, DocumentSymbol right) => left.range.Start.CompareTo(right.range.Start));
                    for (int index = 0; index < result.Count; index++)
                    {
                        AddDocumentSymbol(list, result[index]);
                    }
                }
            }

            AddDocumentSymbols(list, sourceUnit.TextMapping, file.Constants);
            return list;
        }

        private static void AddDocumentSymbols<TNode>(List<DocumentSymbol> symbols, TextMapping mapping, TNode[] nodes) where TNode : INode
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] is INodeWithSpan iNodeWithSpan)
                {
                    AddDocumentSymbol(symbols, iNodeWithSpan.ToDocumentSymbol(mapping));
                }
            }
        }

        /// <summary>
        /// Descends recursively into the first symbol whose range contains the child. With
        /// namespace 0..100 holding class 10..50, a method at 20..30 lands in the class's children.
        /// Read-only child collections, such as the empty array given to namespaces, are replaced
        /// with a mutable copy before insertion.
        /// </summary>
        private static void AddDocumentSymbol(IList<DocumentSymbol> symbols, DocumentSymbol child)
        {
            for (int i = 0; i < symbols.Count; i++)
            {
                DocumentSymbol documentSymbol = symbols[i];
                if (documentSymbol.range.Contains(child.range))
                {
                    if (documentSymbol.children.IsReadOnly)
                    {
                        documentSymbol.children = new List<DocumentSymbol>(documentSymbol.children);
                    }

                    AddDocumentSymbol(documentSymbol.children, child);
                    return;
                }
            }

            symbols.Add(child);
        }

        /// <summary>
        /// Selection covers the namespace name and range covers its whole declaration. Children
        /// start as a read-only empty array, which AddDocumentSymbol copies before adding to it.
        /// </summary>
        private static DocumentSymbol ToDocumentSymbol(NamespaceDecl namespaceDecl, TextMapping mapping)
        {
            return new DocumentSymbol
            {
                name = namespaceDecl.QualifiedName.QualifiedName.NamespacePhpName,
                selectionRange = mapping.MapToSourceRange(namespaceDecl.QualifiedName.Span, false, false),
                range = mapping.MapToSourceRange(SyntaxFacts.EntireSpan((ILangElement)namespaceDecl), false, false),
                kind = SymbolKind.Namespace,
                children = EmptyArray<DocumentSymbol>.Instance
            };
        }

        /// <summary>
        /// The range is combined with the header range so that the selection range always lies
        /// inside it, as LSP requires. Children come from the declared members of type nodes.
        /// </summary>
        public static DocumentSymbol ToDocumentSymbol(this INodeWithSpan node, TextMapping mapping)
        {
            Range headerRange = DocumentSymbolHeaderRange(node, mapping);
            Range range = DocumentSymbolRange(node, mapping);
            return new DocumentSymbol
            {
                name = DocumentSymbolName(node),
                detail = DocumentSymbolDetails(node),
                selectionRange = headerRange,
                range = Range.Combine(headerRange, range),
                kind = node.GetSymbolKind(),
                children = GetChildrenDocumentSymbols(node, mapping)
            };
        }

        /// <summary>
        /// Returns null when the type has no span to navigate to. Data holds the qualified name so
        /// that later hierarchy requests can find the type again.
        /// </summary>
        public static TypeHierarchyItem ToTypeHierarchyItem(this ITableType type)
        {
            if (!global::PHP.VisualStudio.Language.Nodes.Helpers.NodeHelpers.TryGetNodeContract<INodeWithSpan>(type, out var value))
            {
                return null;
            }

            return value.ToTypeHierarchyItem(((ITableWithQualifiedName)type).QualifiedName.ToString());
        }

        /// <summary>
        /// Uses the type specification text when present, and the qualified name otherwise.
        /// </summary>
        public static TypeHierarchyItem ToTypeHierarchyItem(this INodeWithSpan node, QualifiedNameSpec spec)
        {
            return node.ToTypeHierarchyItem(spec.TypeSpec.HasValue ? spec.TypeSpec.Value : spec.QualifiedName.ToString());
        }

        /// <summary>
        /// Selection and range both use the element's whole location, and Data is passed through
        /// unchanged.
        /// </summary>
        public static TypeHierarchyItem ToTypeHierarchyItem(this INodeWithSpan node, string data)
        {
            Location location = node.ToLocation(false);
            return new TypeHierarchyItem
            {
                Name = DocumentSymbolName(node),
                Detail = DocumentSymbolDetails(node),
                SelectionRange = location.Range,
                Uri = location.Uri,
                Range = location.Range,
                Kind = node.GetSymbolKind(),
                Data = data
            };
        }

        /// <summary>
        /// Describes a variable through its expected type. Detail uses short type names for
        /// display, while Data uses fully qualified names so EnumerateTypeHierarchyTypes can parse
        /// it back.
        /// </summary>
        public static TypeHierarchyItem ToTypeHierarchyItem(ICodeSenseNodeInfo info, ITableVar variable)
        {
            PhpSourceUnit sourceUnit = info.Context.Routine.SourceUnit as PhpSourceUnit;
            Range item = sourceUnit.TextMapping.MapToSourceRange(info.ElementSpan, false, false);
            TypeRefContext typeRefContext = new TypeRefContext();
            TypeRefMask expectedType = variable.GetExpectedType(typeRefContext, EmptyCallSiteContext.GetOrCreate());
            return new TypeHierarchyItem
            {
                Name = info.ToString(),
                Detail = typeRefContext.ToString(expectedType, true, true, false, TypeRefContext.NullTypeSyntax.PreferNullable, null, TypeRefContext.QualifiedNameToStringType.ShortName),
                SelectionRange = item,
                Range = item,
                Kind = SymbolKind.Object,
                Uri = sourceUnit.Uri.Uri,
                Data = typeRefContext.ToString(expectedType, false, false, true, TypeRefContext.NullTypeSyntax.PreferNullable, null, TypeRefContext.QualifiedNameToStringType.FullName)
            };
        }

        /// <summary>
        /// Parses Data as fully qualified type text into a mask in a fresh context. Context and
        /// mask are returned with the types so callers can look up each one.
        /// </summary>
        public static TypeRefContext.TypeRefEnumerable EnumerateTypeHierarchyTypes(this TypeHierarchyItem item, out TypeRefContext context, out TypeRefMask mask)
        {
            context = new TypeRefContext();
            mask = TypeRefMaskParser.GetTypeMask(context, item.Data.AsSpan(), null, TypeContextExtensions.EmptyTypeContext, null, fullyQualified: true);
            return context.GetTypes(mask);
        }

        /// <summary>
        /// Methods, functions and types select their name. Other AST nodes select their whole span,
        /// and nodes outside the AST use their raw node span.
        /// </summary>
        private static Range DocumentSymbolHeaderRange(INodeWithSpan node, TextMapping mapping)
        {
            if (node is global::PHP.VisualStudio.Language.Nodes.Ast.MethodNode methodNode)
            {
                return mapping.MapToSourceRange(methodNode.MethodDecl.Name.Span, false, false);
            }

            if (node is global::PHP.VisualStudio.Language.Nodes.Ast.FunctionNode functionNode)
            {
                return mapping.MapToSourceRange(functionNode.FunctionDecl.Name.Span, false, false);
            }

            if (node is global::PHP.VisualStudio.Language.Nodes.Ast.TypeNode typeNode)
            {
                return mapping.MapToSourceRange(typeNode.TypeDecl.Name.Span, false, false);
            }

            if (node is BaseAstNode baseAstNode)
            {
                return mapping.MapToSourceRange(baseAstNode.Span, false, false);
            }

            return SpanUtils.ToRange(node.NodeSpan);
        }

        private static Range DocumentSymbolRange(INodeWithSpan node, TextMapping mapping)
        {
            if (node is BaseAstNode baseAstNode)
            {
                return mapping.MapToSourceRange(baseAstNode.Span, false, false);
            }

            return SpanUtils.ToRange(node.NodeSpan);
        }

        /// <summary>
        /// Variables are prefixed with "$" and functions suffixed with "()". Any other node with an
        /// empty name shows as "_".
        /// </summary>
        private static string DocumentSymbolName(INode node)
        {
            string text = ((node is INodeWithQualifiedName iNodeWithQualifiedName) ? iNodeWithQualifiedName.QualifiedName.Name.Value : node.Name);
            NodeKind kind = node.Kind & (NodeKind)447;
            if (kind == NodeKind.Variable)
            {
                return "$" + text;
            }

            if (kind == NodeKind.Function)
            {
                return text + "()";
            }

            return string.IsNullOrEmpty(text) ? "_" : text;
        }

        /// <summary>
        /// Members show their visibility. Types show the first of interface, trait, enum, abstract
        /// or final that applies, or nothing.
        /// </summary>
        private static string DocumentSymbolDetails(INode node)
        {
            if ((node.Kind & NodeKind.Member) != 0 && node is ITableTypeMember member)
            {
                return SyntaxFacts.VisibilityString(member.MemberAttributes);
            }

            if ((node.Kind & (NodeKind)447) == NodeKind.Type && node is ITableType tableType)
            {
                return tableType.IsInterface ? "interface" : (tableType.IsTrait ? "trait" : (tableType.IsEnum ? "enum" : (tableType.IsAbstract ? "abstract" : (tableType.IsFinal ? "final" : null))));
            }

            return null;
        }

        /// <summary>
        /// Collects declared methods, then fields, then constants, without inherited ones. Each is
        /// converted recursively. Nodes that are not extended type nodes get a read-only empty
        /// array.
        /// </summary>
        private static IList<DocumentSymbol> GetChildrenDocumentSymbols(INode node, TextMapping m)
        {
            if (node is ITypeNodeEx typeNodeEx)
            {
                IEnumerable<INode> nodes = global::Renvilia.PHP.LanguageServer.EnumerationUtils.ConcatSafe<INode>(
                    global::Renvilia.PHP.LanguageServer.EnumerationUtils.ConcatSafe<INode>(
                        typeNodeEx.GetMethods(null, TypeMemberFilter.Declared),
                        typeNodeEx.GetFields(null, TypeMemberFilter.Declared)),
                    typeNodeEx.GetConstants(null, TypeMemberFilter.Declared));
                if (nodes != null)
                {
                    List<DocumentSymbol> list = new List<DocumentSymbol>();
                    foreach (INode item in nodes)
                    {
                        if (item is INodeWithSpan memberWithSpan)
                        {
                            list.Add(memberWithSpan.ToDocumentSymbol(m));
                        }
                    }

                    return list;
                }
            }

            return Array.Empty<DocumentSymbol>();
        }

        /// <summary>
        /// Joins the owning type and the name, prefixing variables with "$". A property bar of Foo
        /// gives "Foo::$bar", and a global function gives just its name.
        /// </summary>
        public static string GetSymbolFqn(INode node)
        {
            string memberOf = (node as ITableTypeMember)?.MemberOf.ToString();
            string name = node.Name;
            if ((node.Kind & (NodeKind)447) == NodeKind.Variable)
            {
                name = "$" + name;
            }

            if (memberOf == null)
            {
                return name;
            }

            return memberOf + "::" + name;
        }

        public static string GetSymbolFqn(this INodeInfo n)
        {
            // Only member nodes with at least one type name get the first type name as owner.
            string typeName = (((n.NodeKind & NodeKind.Member) != 0 && n.TypeNames != null && n.TypeNames.Count != 0) ? n.TypeNames[0].ToString() : null);
            string name = n.ElementName;
            // Labels, keywords and kind None return the bare element name without an owner.
            // Variables get the "$" prefix before the owner is added.
            switch (n.NodeKind & (NodeKind)447)
            {
                case NodeKind.Variable:
                    name = "$" + name;
                    break;
                case NodeKind.Label:
                case NodeKind.Keyword:
                case NodeKind.None:
                    return name;
            }

            if (typeName == null)
            {
                return name;
            }

            return typeName + "::" + name;
        }

        /// <summary>
        /// The container is the owning type for members and null otherwise. Deprecated nodes are
        /// tagged using the project environment.
        /// </summary>
        public static SymbolInformation ToSymbolInformation(this INodeWithSpan node, Renvilia.PHP.Nodes.Project.IProject project)
        {
            string name = (node as ITableTypeMember)?.MemberOf.ToString();
            return new SymbolInformation
            {
                Name = GetSymbolFqn((INode)node),
                Kind = node.GetSymbolKind(),
                Location = node.ToLocation(false),
                ContainerName = name,
                Tags = (node.IsDeprecated(project.Environment, out var _, out var _, out var _) ? SymbolInformation.s_deprecated : null)
            };
        }

        /// <summary>
        /// Appends signature help for a function. Each parameter is rendered with its
        /// documentation, skipping ignoreParameterIndex. The return part shows static, never, or
        /// the computed return type, and is omitted when the type text is empty. A variadic
        /// parameter that is not last triggers a recursive call without it, which is added before
        /// the full signature.
        /// </summary>
        public static void GetSignatures(this IFunctionNode fctnode, NamingContext naming, bool hoverFullParameterTypeName, ICallSiteContext callSite, List<SignatureInformation> addInto, int ignoreParameterIndex = -1)
        {
            int variadicIndex = -1;
            int paramsCount = fctnode.ParamsCount;
            List<ParameterInformation> list = new List<ParameterInformation>(paramsCount);
            for (int i = 0; i < paramsCount; i++)
            {
                if (i == ignoreParameterIndex)
                {
                    continue;
                }

                if (fctnode.IsParamVariadic(i))
                {
                    variadicIndex = i;
                }

                // Each parameter label is built in a pooled builder that GetStringAndFree returns
                // to the pool.
                StringBuilder stringBuilder = StringBuilderPool.Allocate();
                global::PHP.VisualStudio.Language.Nodes.Helpers.FunctionHelpers.ParameterString(fctnode, stringBuilder, i, TypeHintKind.Type, true, true, naming, hoverFullParameterTypeName ? TypeRefContext.QualifiedNameToStringType.Name : TypeRefContext.QualifiedNameToStringType.ShortName, callSite);
                list.Add(new ParameterInformation
                {
                    Label = StringBuilderPool.GetStringAndFree(stringBuilder),
                    Documentation = MarkupContent.CreateMd("__`$" + fctnode.GetParameterName(i) + "`__: " + fctnode.GetParameterSummary(i))
                });
            }

            StringBuilder signature = StringBuilderPool.Allocate();
            signature.Append(fctnode.Name);
            signature.Append('(');
            signature.AppendJoin(", ", list.Select((ParameterInformation p) => p.Label));
            signature.Append(')');
            if (fctnode.ReturnsStatic)
            {
                signature.Append(": ");
                signature.Append("static");
            }
            else if (((int)fctnode.NoReturnFlags & 12) != 0)
            {
                signature.Append(": ");
                signature.Append("never");
            }
            else
            {
                TypeRefContext context = new TypeRefContext();
                AnalysisContext analysis = default(AnalysisContext);
                TypeRefMask returnType = ((ITableFunction)fctnode).GetReturnType(context, callSite, ref analysis);
                // A void return from a function that may never return is also shown as "never".
                if (returnType.IsVoid && fctnode.NoReturnFlags.MayNeverReturn())
                {
                    signature.Append(": ");
                    signature.Append("never");
                }
                else
                {
                    string text = context.ToString(returnType, true, false, true, TypeRefContext.NullTypeSyntax.PreferNullable, naming, hoverFullParameterTypeName ? TypeRefContext.QualifiedNameToStringType.Name : TypeRefContext.QualifiedNameToStringType.ShortName);
                    if (!string.IsNullOrEmpty(text))
                    {
                        signature.Append(": ");
                        signature.Append(text);
                    }
                }
            }

            // For parameters ($x, ...$rest, $y), variadicIndex is 1 and list.Count is 3, so a call
            // skipping index 1 first adds "f($x, $y)". Inside that call the variadic is skipped,
            // so it does not recurse again.
            if (variadicIndex >= 0 && variadicIndex < list.Count - 1)
            {
                GetSignatures(fctnode, naming, hoverFullParameterTypeName, callSite, addInto, variadicIndex);
            }

            addInto.Add(new SignatureInformation
            {
                Label = signature.GetStringAndFree(),
                Documentation = (fctnode.Summary ?? string.Empty),
                Parameters = list.ToArray()
            });
        }

        /// <summary>
        /// Finds the file through the container's tables, using the URI normalised by ClientUri.
        /// Any null input gives null.
        /// </summary>
        public static IFileInfo GetNode(this IProjectContainer container, TextDocumentIdentifier document)
        {
            if (document != null && document.Uri != null && container != null)
            {
                return ((ITables)container).GetFile(new ClientUri(document.Uri).Uri);
            }

            return null;
        }

        public static IFileInfo GetNode(this ProjectContainer container, ClientUri uri)
        {
            return container.GetNode(uri.Uri);
        }

        /// <summary>
        /// Compares names with QualifiedName equality. A null file or missing types give false.
        /// </summary>
        public static bool ContainsClass(this IFileInfo file, QualifiedName name)
        {
            ITypeNode[] types = file?.Types;
            if (types != null)
            {
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i].QualifiedName.Equals(name))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the zero-based index of the argument holding position by counting commas at
        /// depth 1, starting at startIndex. It stops at the first token starting after position or
        /// at EOF. In "foo($a, limit: 1", count is 1 and name is "limit".
        /// </summary>
        public static int ParameterCount(this TokensBuffer buffer, int startIndex, int position, out string name)
        {
            int depth = 0;
            int count = 0;
            bool atArgumentStart = false;
            name = null;
            for (int i = startIndex; i < buffer.Count; i++)
            {
                TokenInfo tokenInfo = buffer[i];
                if (tokenInfo.Token == Tokens.EOF)
                {
                    break;
                }

                Span span = tokenInfo.Span;
                if (span.Start > position)
                {
                    break;
                }

                if (tokenInfo.IsComment || tokenInfo.IsWhitespace)
                {
                    continue;
                }

                // Any significant token other than an identifier clears the flag, so only the
                // first token of an argument can be a parameter name.
                atArgumentStart &= tokenInfo.Token == Tokens.T_STRING;
                switch (tokenInfo.Token)
                {
                    case Tokens.T_OPEN_BRACES:
                    case Tokens.T_OPEN_RECT_BRACES:
                    case Tokens.T_OPEN_CURLY_BRACES:
                    case Tokens.T_CURLY_OPEN:
                    case Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                        // Only a parenthesis opened at depth 0, the call's own, marks the start of
                        // the first argument.
                        atArgumentStart |= (tokenInfo.Token == Tokens.T_OPEN_BRACES && depth == 0);
                        depth++;
                        break;
                    case Tokens.T_CLOSE_BRACES:
                    case Tokens.T_CLOSE_RECT_BRACES:
                    case Tokens.T_CLOSE_CURLY_BRACES:
                        depth--;
                        break;
                    case Tokens.T_COMMA:
                        if (depth == 1)
                        {
                            count++;
                            atArgumentStart = true;
                            name = null;
                        }

                        break;
                    case Tokens.T_STRING:
                        // The colon must be the very next token, so "limit :" with whitespace
                        // between is not read as a named argument.
                        if (atArgumentStart && buffer[i + 1].Token == Tokens.T_COLON)
                        {
                            name = buffer.GetText(tokenInfo.Span);
                        }

                        break;
                }
            }

            return count;
        }

        /// <summary>
        /// Resolves the callables of a call site through the analysis tables of the file's project.
        /// A null info, a file that is not global code, or any exception during resolution gives an
        /// empty sequence.
        /// </summary>
        private static IEnumerable<BoundNode> ResolveCallable(ICodeSenseNodeInfo info)
        {
            try
            {
                if (((INodeInfo)info)?.File is GlobalCodeNode globalCodeNode)
                {
                    return NodeResolver.ResolveCallable(((BaseAstNode)globalCodeNode).Project.Analysis.Tables, info);
                }
            }
            catch (Exception)
            {
            }

            return global::PHP.VisualStudio.Language.Nodes.ArrayUtils<BoundNode>.Empty;
        }

        /// <summary>
        /// Builds signature help for the call around a position. It finds where the call's
        /// signature starts in the tokens and resolves the callables there. Commas give the active
        /// parameter, and a named argument overrides it.
        /// </summary>
        public static SignatureHelp ResolveSignature(IFileInfo fileInfo, PhpSourceUnit source, TokensBuffer buffer, Position actualPosition, ServerOptions options)
        {
            int offset = source.Code.TextMapping.MapFromSource(actualPosition, SnapshotContext.LatestSnapshot, false);
            int tokenIndex = buffer.FindTokenAt(offset - 1);
            if (tokenIndex < 0)
            {
                return null;
            }

            int signatureStart = buffer.FindSignatureStart(tokenIndex);
            if (signatureStart < 0)
            {
                return null;
            }

            // Node lookup uses the source unit's mapping with the current snapshot, while the
            // token offset above uses the code mapping with the latest snapshot.
            int position = source.TextMapping.MapFromSource(actualPosition, SnapshotContext.Current, false);
            ICodeSenseNodeInfo node = ParserFactory.FindNodeAt(fileInfo, position, buffer, buffer[signatureStart].Span.Start, MatchMode.MatchHierarchy);
            IEnumerable<BoundNode> enumerable = ResolveCallable(node);
            string name;
            int activeParameter = buffer.ParameterCount(signatureStart, offset - 1, out name);
            int? activeSignature = null;
            List<SignatureInformation> list = new List<SignatureInformation>();
            foreach (BoundNode unaliasedNode in enumerable)
            {
                if (unaliasedNode.OriginalNode is IFunctionNode iFunctionNode)
                {
                    // A named argument sets the active parameter to that parameter's index. The
                    // active signature is the first signature produced by the first function that
                    // has the name, while later matches still update the parameter.
                    if (name != null && iFunctionNode.TryGetParamByName(name, out var index))
                    {
                        activeParameter = index;
                        activeSignature = activeSignature ?? list.Count;
                    }

                    iFunctionNode.GetSignatures(node.Context.Naming, options.HoverFullParameterTypeName, unaliasedNode.Binding, list);
                }
            }

            return new SignatureHelp
            {
                Signatures = list.DistinctToArray(),
                ActiveParameter = activeParameter,
                ActiveSignature = activeSignature
            };
        }

        /// <summary>
        /// Finds the code-model node for a function or method declaration by reference identity.
        /// Methods are searched among the declared methods of the type whose declaration contains
        /// them, and functions among the file's functions. A declaration outside any global code,
        /// or one without a match, gives null.
        /// </summary>
        public static INode GetNode(this IFunctionDeclaration declaration)
        {
            GlobalCode globalCode = ((ILangElement)declaration)?.LookupContainingElement<GlobalCode>();
            if (globalCode == null)
            {
                return null;
            }

            GlobalCodeNode node = GlobalCodeNode.GetNode(globalCode);
            if (declaration is TypeMemberDecl typeMemberDecl)
            {
                TypeDecl typeDecl = typeMemberDecl.ContainingType;
                if (typeDecl != null)
                {
                    global::PHP.VisualStudio.Language.Nodes.Ast.TypeNode[] types = node.Types;
                    for (int i = 0; i < types.Length; i++)
                    {
                        if ((object)types[i].TypeDecl == (object)typeDecl)
                        {
                            foreach (IMethodNode method in types[i].GetMethods(null, TypeMemberFilter.Declared))
                            {
                                if (method is INodeWithElement iNodeWithElement && (object)iNodeWithElement.Element == (object)declaration)
                                {
                                    return method;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                global::PHP.VisualStudio.Language.Nodes.Ast.FunctionNode[] functions = node.Functions;
                for (int j = 0; j < functions.Length; j++)
                {
                    if ((object)functions[j].FunctionDecl == (object)declaration)
                    {
                        return functions[j];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Magic constant names that GetSummary wraps in backticks.
        /// </summary>
        private static string[] summaryCodeStrings = new string[] { "__FILE__", "__LINE__", "__DIR__", "__CLASS__", "__FUNCTION__", "__METHOD__", "__TRAIT__", "__NAMESPACE__" };

        /// <summary>
        /// Filled by ResolveNode: the resolved file, its PHP source unit, the naming context of the
        /// cursor, and the span of the element there, which is Span.Invalid when no node info was
        /// found.
        /// </summary>
        public struct SimpleNodeContext
        {
            public IFileInfo node;
            public PhpSourceUnit unit;
            public NamingContext naming;
            public Span elementSpan;
        }
    }
}
