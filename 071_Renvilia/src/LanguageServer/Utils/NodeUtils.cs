/*
 * Connects the PHP code-analysis node model to the language server protocol types. Extension
 * methods turn a document position into the project's file, its token buffer and a code-sense node
 * info. That info is then resolved against the project's tables into definitions, completion
 * items, references or signature help. The nodes found are mapped to protocol shapes: completion
 * and symbol kinds, document symbols, locations, hover headers and signatures. Nodes whose PHPDoc
 * is marked as ignored are filtered out of definition and completion results. A nested tree
 * visitor finds the innermost syntax element at a position, which serves as a fallback when no
 * node info is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.LanguageServer.Protocol;
using System.IO;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Renvilia.PHP.Nodes.Tables;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.CodeSense.Parser;
using PHP.VisualStudio.Language.Nodes.Ast;
using Renvilia.PHP.LanguageServer;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;

namespace Renvilia.LanguageServer.Utils
{
    /// <summary>
    /// Holds only static methods and no static fields, so no state is shared between calls and they
    /// can be made in any order.
    /// </summary>
    static class NodeUtils
    {
        #region Completion



        /// <summary>
        /// Builds one protocol completion item for a node, inserted as plain text by default. The
        /// item's data is whatever the context returns when the node is added to it.
        /// </summary>
        public static CompletionItem GetNodeCompletion(this PhpCompletionContext context, NodeItem node)
        {
            var item = new CompletionItem
            {
                Label = node.DisplayText,
                Kind = GetNodeKind(node.Node),
                insertTextFormat = InsertTextFormat.PlainText,
                data = context.Add(node.Node),
            };

            // Inside a PHPDoc tag, the item replaces the whole element span instead of inserting
            // at the caret, so the part of the tag already typed is overwritten rather than
            // duplicated.
            if (context.Usage == AstUtils.CaretAt.PHPDOCTAG)
            {
                item.TextEdit = new TextEdit(
                    range: SpanUtils.ToRange(context.ElementSpan, context.LineBreaks),
                    newText: node.DisplayText);

                // For a tag with a known snippet, the edit text becomes that snippet and the
                // format switches to Snippet, so the client treats it as snippet syntax.
                if (Renvilia.PHP.LanguageServer.Project.PHPDocTags.TryGetSnippet(node.DisplayText, out var snippet))
                {
                    item.TextEdit.NewText = snippet;
                    item.insertTextFormat = InsertTextFormat.Snippet;
                }
            }

            // This check runs independently of the PHPDoc branch, so one item can carry both a
            // TextEdit and an InsertText.
            if (node.Node is INodeWithCompletionText typeWithReplacement)
            {
                item.InsertText = typeWithReplacement.Replacement;
            }

            return item;
        }

        /// <summary>
        /// Resolves additional text that shall be applied on completition insertion.
        /// </summary>
        static string NodeFilterText(ref NodeItem node)
        {
            return null;
        }

        /// <summary>
        /// Order matters: method nodes are also function nodes and field nodes are also variable
        /// nodes, so the narrower interface is tested inside the broader branch. Namespace is
        /// detected by a flag on Kind, and any node matching nothing falls back to Text.
        /// </summary>
        public static CompletionItemKind GetNodeKind(this INode node)
        {
            if (node is ITypeNode type) return type.IsInterface ? CompletionItemKind.Interface : CompletionItemKind.Class;
            if (node is IFunctionNode) return node is IMethodNode ? CompletionItemKind.Method : CompletionItemKind.Function;
            if (node is IVariableNode) return node is IFieldNode ? CompletionItemKind.Field : CompletionItemKind.Variable;
            if (node is IConstantNode) return CompletionItemKind.Constant;
            if (node is IKeywordNode) return CompletionItemKind.Keyword;
            if (node.Kind.HasFlag(NodeKind.Namespace)) return CompletionItemKind.Module;
            return CompletionItemKind.Text;
        }

        /// <summary>
        /// Follows the same checks as GetNodeKind but yields symbol kinds; keywords map to Key and
        /// unmatched nodes map to Null.
        /// </summary>
        public static SymbolKind GetSymbolKind(this INode node)
        {
            if (node is ITypeNode type) return type.IsInterface ? SymbolKind.Interface : SymbolKind.Class;
            if (node is IFunctionNode) return node is IMethodNode ? SymbolKind.Method : SymbolKind.Function;
            if (node is IVariableNode) return node is IFieldNode ? SymbolKind.Field : SymbolKind.Variable;
            if (node is IConstantNode) return SymbolKind.Constant;
            if (node is IKeywordNode) return SymbolKind.Key;
            if (node.Kind.HasFlag(NodeKind.Namespace)) return SymbolKind.Namespace;
            return SymbolKind.Null;
        }

        #endregion



        /// <summary>
        /// Fills hover content. The header is the node detail tagged with the "phpx" language, and
        /// the summary comes from GetSummary. A null context passes null naming, and the result is
        /// always true.
        /// </summary>
        public static bool GetNodeDescription(this ICodeSenseNodeInfo context, INode node, out MarkedString header, out string summary)
        {
            header = new MarkedString()
            {
                Language = "phpx",
                Value = node.GetNodeDetail(context?.Context.Naming),
            };

            summary = GetSummary(node);

            return true;
        }

        /// <summary>
        /// Joins the node summary and its help URL with a blank line. For example, summary "Returns
        /// length." and URL u give "Returns length.\n\nu". With a null summary the result is just
        /// the URL, and the result is null only when both are absent.
        /// </summary>
        static string GetSummary(INode node)
        {
            var summary = node.Summary;

            if (node is INodeWithHelp haveHelpUrl)
            {
                var f1url = haveHelpUrl.F1HelpUrl;
                if (!string.IsNullOrEmpty(f1url))
                {
                    if (summary != null) summary += "\n\n";
                    summary += f1url;
                }
            }

            return summary?.Trim();
        }

        /// <summary>
        /// Prefers the header built by NodeHelpers and uses the "(kind) name" form only when that
        /// returns null.
        /// </summary>
        public static string GetNodeDetail(this INode node, Renvilia.PHP.Syntax.NamingContext context)
        {
            return NodeHelpers.ConstructNodeHeader(node, context) ?? GetDefaultNodeDetail(node);
        }

        public static string GetDefaultNodeDetail(this INode node)
        {
            // For example, a node of kind Variable named x gives "(variable) x".
            return $"({node.Kind.ToString().ToLowerInvariant()}) {node.Name}";
        }

        /// <summary>
        /// Only AST-backed nodes are checked, by reading the PHPDoc attached to their element.
        /// Nodes from any other source are always visible.
        /// </summary>
        static bool IsUserVisible(INode node)
        {
            if (node is BaseAstNode n)
            {
                var doc = AstHelpers.GetPHPDoc(n.Element);
                if (doc != null && doc.IsIgnored)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves a single node from provided identification info.
        /// </summary>
        public static IEnumerable<PHP.Nodes.INode> ResolveSingleNode(this ICodeSenseNodeInfo info, INodesCollection tables)
        {
            // A null info yields null rather than an empty sequence; ResolveNode depends on that
            // null to decide whether to try its syntax-tree fallback.
            if (info != null)
            {
                return NodeResolver.ResolveNodes(tables, info).Where(IsUserVisible);
            }

            return null;
        }

        /// <summary>
        /// Resolves the nodes that shall be inserted as a next identifier element.
        /// </summary>
        public static NodeItemList2 ResolveNodes(this ICodeSenseNodeInfo info, INodesCollection tables, TokensBuffer tokens, out bool dollarprefixed)
        {
            // Both arguments are required here, unlike most helpers in this class, which return
            // null on missing input.
            if (info == null)
                throw new ArgumentNullException(nameof(info));
            if (tokens == null)
                throw new ArgumentNullException(nameof(tokens));

            // When the file's unit is not an AstSourceUnit, no local variables are gathered and
            // dollarprefixed ends up false.
            var astunit = info.File.Ast.ContainingSourceUnit as AstSourceUnit;

            var localvariables = astunit == null 
                ? Enumerable.Empty<IVariableNode>()
                : tokens.GetLocalVariables(astunit.CodeLineBreaks, info.NameSpan.Start);

            // True only when the name span is exactly one character longer than the element name
            // and the source text at that span starts with '$'. For example, typing "$fo" gives
            // element name "fo" (length 2) and a span of length 3, so the result is true.
            dollarprefixed = info.ElementName != null && info.NameSpan.Length == info.ElementName.Length + 1 && astunit != null && astunit.Code != null && astunit.Code.GetText(info.NameSpan).StartsWith('$');

            // member or single member access
            return NodeItemList2.ResolveDisplayText(NodeCompletion.CompleteNodes(tables, info).Where(IsUserVisible), info, localvariables);
        }

        static IEnumerable<IVariableNode> GetLocalVariables(this TokensBuffer tokens, ILineBreaks lines, int position, int n = 3)
        {
            var caretLine = lines.GetLineFromPosition(position);

            // lines
            var startLine = TextUtils.GetLineSpan(lines, Math.Max(caretLine - n, 0));
            var endLine = TextUtils.GetLineSpan(lines, Math.Min(caretLine + n, lines.Count));

            // find all the variables inside the text:
            return tokens.GetTokens(Span.Combine(startLine, endLine))
                .Where(t => t.Token == Renvilia.PHP.Syntax.Tokens.T_VARIABLE && t.Span.Contains(position - 1) == false)
                .Select(t => new SimpleVariableNode(tokens.GetText(new Span(t.Span.Start + 1, t.Span.Length - 1)))); // $ name
        }

        /// <summary>
        /// Tries to find tokens buffer synchronous to the Ast according to given <paramref name="file"/>.
        /// </summary>
        /// <param name="file">File information acquired from the project.</param>
        /// <param name="buffer">Tokens buffer. <c>null</c> if not found.</param>
        /// <returns>Whether the token buffer has been found.</returns>
        public static bool TryGetTokensBuffer(this IFileInfo file, out AstSourceUnit astunit, out ILineBreaks lines, out TokensBuffer buffer)
        {
            // Success depends only on the buffer. When the unit exists but has no token buffer,
            // astunit and lines are still set even though false is returned.
            if (file != null && file.Ast.ContainingSourceUnit is AstSourceUnit astSourceUnit)
            {
                astunit = astSourceUnit;
                lines = astSourceUnit.CodeLineBreaks;
                buffer = astSourceUnit.TokensBuffer;
            }
            else
            {
                astunit = null;
                lines = null;
                buffer = null;
            }

            return buffer != null;
        }

        public static TokensBuffer GetTokensBuffer(this IFileInfo file)
        {
            // Discards the unit and line breaks and returns null when no buffer is available.
            return TryGetTokensBuffer(file, out _, out _, out var tokens) ? tokens : null;
        }

        /// <summary>
        /// Finds <see cref="ICodeSenseNodeInfo"/> in given <paramref name="file"/> and at given <paramref name="hoverPos"/>.
        /// </summary>
        public static ICodeSenseNodeInfo FindNodeAt(this IFileInfo file, TokensBuffer tokens, Position hoverPos, MatchMode mode)
        {
            // Computes two offsets from the same protocol position, one against LineBreaks and one
            // against CodeLineBreaks, and passes both to the parser. The result is null when
            // tokens or file is missing or the unit is not an AstSourceUnit.
            if (tokens != null &&
                file != null &&
                file.Ast.ContainingSourceUnit is AstSourceUnit astunit)
            {
                var position = hoverPos.GetPos(astunit.LineBreaks);
                var code_position = hoverPos.GetPos(astunit.CodeLineBreaks);

                return ParserFactory.FindNodeAt(file, position, tokens, code_position, mode);
            }
            return null;
        }

        /// <summary>
        /// Converts node with span into the Range.
        /// </summary>
        public static Location ToLocation(this INodeWithSpan node)
        {
            // AST nodes get their range from their own span, measured with their source unit's
            // line breaks; other nodes convert their span directly. A null node or span yields a
            // default Location.
            if (node != null && node.NodeSpan is var span && span != null)
            {
                var range = node is BaseAstNode n
                    ? n.Span.ToRange(n.GlobalCode.ContainingSourceUnit.LineBreaks)
                    : span.ToRange();

                return new Location() { Uri = PathUtils.ToUri(span.FileName), Range = range };
            }

            return default(Location);
        }

        /// <summary>
        /// Unlike the INodeWithSpan overload, this one throws ArgumentException instead of
        /// returning a default when the file has no AstSourceUnit.
        /// </summary>
        public static Location ToLocation(this NodeReference node)
        {
            if (node.File.Ast.ContainingSourceUnit is AstSourceUnit srcunit)
            {
                return new Location() { Uri = PathUtils.ToUri(node.File.FileName), Range = node.Span.ToRange(srcunit.LineBreaks) };
            }

            throw new ArgumentException();
        }

        #region Resolve (Reference, Symbol, Path)

        /// <summary>
        /// Returns the innermost element covering the offset, or null if no element covers it.
        /// </summary>
        static Renvilia.PHP.Syntax.Ast.LangElement GetNodeAtPosition(this Renvilia.PHP.Syntax.Ast.GlobalCode ast, int position)
        {
            var visitor = new CallableVisitor(position);
            visitor.VisitGlobalCode(ast);
            return visitor.TargetNode;
        }

        /// <summary>
        /// Finds a definition of a symbol at given position.
        /// </summary>
        public static IEnumerable<INode> ResolveNode(
            this TextDocumentPositionParams position,
            ProjectContainer project,
            out ICodeSenseNodeInfo sourceNode,
            MatchMode mode)
        {
            // A document not found in the project gives a null sourceNode and an empty result.
            var file = project.GetNode(position.TextDocument);

            if (file != null)
            {
                sourceNode = file.FindNodeAt(file.GetTokensBuffer(), position.Position, mode);

                // Gets the Nodes
                var nodes = sourceNode.ResolveSingleNode(project.Tables);
                // Any non-null result is returned, even an empty one after the visibility filter.
                // The heuristic below runs only when no node info was found at the caret.
                if (nodes != null)
                {
                    return nodes;
                }

                // heuristics
                if (file.Ast.ContainingSourceUnit is AstSourceUnit srcunit)
                {
                    // The fallback walks the syntax tree using the offset measured against
                    // CodeLineBreaks.
                    var node = srcunit.Ast.GetNodeAtPosition(position.Position.GetPos(srcunit.CodeLineBreaks));

                    // A resolved callable is used only if it is also an INode; otherwise the
                    // method falls through to the empty result.
                    if (node != null && project.TryResolveCallable(node, out var callable))
                    {
                        if (callable is INode n)
                        {
                            return new[] { n };
                        }
                    }
                }
            }
            else
            {
                sourceNode = null;
            }

            // An empty array rather than null, so callers can always enumerate the result.
            return EmptyArray<Renvilia.PHP.Nodes.INode>.Instance;
        }

        /// <summary>
        /// Scans for completion items to be inserted.
        /// </summary>
        public static List<NodeItem> ResolveCompletion(this TextDocumentPositionParams position, ProjectContainer project, out PhpCompletionContext context)
        {
            // A missing file is tolerated: TryGetTokensBuffer and FindNodeAt both accept null and
            // yield null, which leads to an empty list and a null context.
            var file = project.GetNode(position.TextDocument);

            TryGetTokensBuffer(file, out var astunit, out var lines, out var tokens);

            // The match searches backward from the caret and extends to the parent element, so a
            // partly typed member access still finds its node.
            var node = file.FindNodeAt(tokens, position.Position, MatchMode.PointFindBackward | MatchMode.ParentExtend);
            if (node != null)
            {
                // FindNodeAt returns non-null only when tokens is non-null, so the null check for
                // tokens inside ResolveNodes cannot fail here.
                var items = node.ResolveNodes(project.Tables, tokens, out var dollarprefixed);

                // create context
                context = new PhpCompletionContext(node, lines, dollarprefixed);

                // the result
                return items?.Nodes ?? new List<NodeItem>();
            }

            context = null;
            return new List<NodeItem>();
        }

        /// <summary>
        /// Gets all references to a symbol at given position.
        /// </summary>
        public static IEnumerable<NodeReference> ResolveReferences(this TextDocumentPositionParams position, ProjectContainer project, out INodeInfo sourceNode, bool thisFileOnly = false)
        {
            //  find the node at line,col
            var file = project.GetNode(position.TextDocument);

            // The search covers only this file when thisFileOnly is set, and all project files
            // otherwise. The caret offset is measured against CodeLineBreaks.
            if (file != null)
            {
                if (file.Ast.ContainingSourceUnit is AstSourceUnit src)
                {
                    var tp = new global::PHP.VisualStudio.Language.Refactoring.RefactoringTypeProvider(project.Analysis.Tables);

                    return RefactoringFactory.FindReferencesAt(
                        thisFileOnly ? new IFileInfo[] { file } : project.Files,
                        tp, file, position.Position.GetPos(src.CodeLineBreaks), out sourceNode);
                }
            }

            // Reached when the document is unknown or has no AstSourceUnit; sourceNode is null in
            // both cases.
            sourceNode = null;
            return EmptyArray<Renvilia.PHP.Refactoring.NodeReference>.Instance;
        }

        #endregion

        #region Locals & Document symbols: INode Extension

        /// <summary>
        /// Returns constants, then functions, then types, without the members of those types.
        /// </summary>
        public static IEnumerable<PHP.Nodes.INode> GetTopNodes(this PHP.Nodes.Project.IFileInfo file)
        {
            return file.Constants.ConcatSafe(file.Functions).ConcatSafe(file.Types);
        }

        public static IEnumerable<PHP.Nodes.INode> GetAllNodes(this PHP.Nodes.Project.IFileInfo file)
        {
            // A null file gives an empty sequence. Each type is expanded into itself followed by
            // its members.
            return file == null ? Enumerable.Empty<PHP.Nodes.INode>() : file.Constants.ConcatSafe(file.Functions).ConcatSafe(file.Types.SelectMany(TypeAndMembers));
        }

        public static IEnumerable<PHP.Nodes.INode> GetAllNodes(this PHP.Nodes.INodesCollection tables)
        {
            // Unlike the file overload, types from the tables are not expanded into their members.
            return tables.Constants.ConcatSafe(tables.Functions).ConcatSafe(tables.Types);
        }

        public static IEnumerable<PHP.Nodes.INode> TypeAndMembers(this ITypeNode type)
        {
            // The type comes first, then its constants, fields and methods, in that order.
            return new INode[] { type }.ConcatSafe(type.Constants).ConcatSafe(type.Fields).ConcatSafe(type.Methods);
        }

        /// <summary>
        /// Both the range and the selection range are the node's whole span. The detail is built
        /// with null naming, and children are built recursively for type nodes only.
        /// </summary>
        public static DocumentSymbol ToDocumentSymbol(this INodeWithSpan node)
        {
            return new DocumentSymbol()
            {
                name = node.Name,
                detail = NodeUtils.GetNodeDetail(node, null),
                selectionRange = node.NodeSpan.ToRange(),
                range = node.NodeSpan.ToRange(),
                kind = node.GetSymbolKind(),
                children = GetChildrenDocumentSymbols(node),
            };
        }

        private static IEnumerable<DocumentSymbol> GetChildrenDocumentSymbols(INode node)
        {
            if (node is ITypeNode t)
            {
                // Members without a span are dropped by OfType. The child order here is methods,
                // fields, constants, which differs from TypeAndMembers.
                return t.Methods.ConcatSafe(t.Fields).ConcatSafe(t.Constants)
                    .OfType<INodeWithSpan>()
                    .Select(ToDocumentSymbol);
            }
            else
            {
                return Enumerable.Empty<DocumentSymbol>();
            }
        }

        /// <summary>
        /// Variable-like names get a '$' prefix, and the container name is filled only for type
        /// members.
        /// </summary>
        public static SymbolInformation ToSymbolInformation(this INodeWithSpan node)
        {
            return new SymbolInformation()
            {
                Name = GetDisplayText(node),
                Kind = node.GetSymbolKind(),
                Location = node.ToLocation(),
                ContainerName = GetContainer(node),
            };
        }

        /// <summary>
        /// Builds the call label and one ParameterInformation per parameter from the same parameter
        /// strings, so each label appears in the full signature. For a function f with parameters
        /// rendered as A and B, the label is "f(A, B)".
        /// </summary>
        public static SignatureInformation ToSignature(this IFunctionNode node, NamingContext naming)
        {
            var pc = node.ParametersCount;
            var p = (pc == 0)
                ? EmptyArray<ParameterInformation>.Instance
                : new ParameterInformation[pc];
            var s = new System.Text.StringBuilder(node.Name);
            s.Append('(');

            for (int i = 0; i < p.Length; i++)
            {
                // A separator is added whenever the text does not still end with the opening
                // parenthesis, so for A and B only one ", " goes between them.
                if (s[s.Length - 1] != '(')
                {
                    s.Append(", ");
                }

                var param = node.ParameterString(i, FunctionHelpers.TypeHintKind.Shorten, true, naming);
                p[i] = new ParameterInformation
                {
                    Label = param,
                    Documentation = new MarkupContent
                    {
                        Kind = MarkupKind.Markdown.ToString().ToLowerInvariant(),
                        Value = $"__`${node.GetParameterName(i)}`__: {node.GetParameterSummary(i)}"
                    },
                };

                s.Append(param);
            }

            s.Append(')');

            return new SignatureInformation()
            {
                Label = s.ToString(),
                Documentation = node.Summary,
                Parameters = p,
            };
        }

        #endregion

        #region Locals & Document symbols

        /// <summary>
        /// Uses an exact string comparison of file names; nodes without a span never match.
        /// </summary>
        public static bool IsNodeInFile(this string fileName, INode node)
        {
            return node is INodeWithSpan n && n.NodeSpan.FileName == fileName;
        }

        static string GetDisplayText(INode node)
        {
            // Variable, parameter and static variable kinds get a '$' prefix, so a variable named
            // count shows as "$count".
            if ((node.Kind & (NodeKind.Variable | NodeKind.Parameter | NodeKind.StaticVariable)) != 0)
            {
                return '$' + node.Name;
            }

            return node.Name;
        }

        static string GetContainer(INode node)
        {
            return node is ITableTypeMember member
                ? member.MemberOf.ToString()
                : null;
        }


        /// <summary>
        /// Gets source file from a passed parameters. Source file is the target file.
        /// </summary>
        public static IFileInfo GetNode(this IProjectContainer project, TextDocumentIdentifier doc)
        {
            // The URI is normalised to a path before lookup. This cast assumes the container is a
            // ProjectContainer, and a null document or URI gives null.
            if (doc != null && doc.Uri != null)
                return ((ProjectContainer)project).GetNode(doc.Uri.NormalizePath());

            return null;
        }

        #endregion

        #region Signatures

        /// <summary>
        /// Counts the parameters passed to the function at specified position.
        /// </summary>
        /// <param name="tokens">Source code tokens.</param>
        /// <param name="identifier">Token index where the identifier begins.</param>
        /// <param name="position">Zero-based caret position.</param>
        /// <returns>Number of parameters.</returns>
        public static int ParameterCount(this TokensBuffer tokens, int identifier, int position)
        {
            // Tracks nesting depth from the identifier token and counts commas only at depth 1,
            // inside the call's own parentheses. For "foo(a, bar(b, c), d" with the caret after d,
            // the commas after a and after the inner call count, but the comma inside bar is at
            // depth 2, so the result is 2. This equals the zero-based index of the active
            // parameter.
            int counter = 0;      // Counter of the current parent depth (0 = no parent, 1 = first parent ...)
            int count = 0;        // Count of encountered commas that are on the first depth

            // Tokens starting after the caret are ignored, so commas typed later in the call do
            // not move the active parameter.
            for (int i = identifier; i < tokens.Count && tokens[i].Span.Start <= position; i++)
            {
                switch (tokens[i].Token)
                {
                    case Renvilia.PHP.Syntax.Tokens.T_OPEN_BRACKET:
                    case Renvilia.PHP.Syntax.Tokens.T_OPEN_CURLY_BRACES:
                    case Renvilia.PHP.Syntax.Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                    case Renvilia.PHP.Syntax.Tokens.T_CURLY_OPEN:
                    case Renvilia.PHP.Syntax.Tokens.T_OPEN_INDEX_BRACKET:
                        counter++;
                        break;
                    case Renvilia.PHP.Syntax.Tokens.T_CLOSE_BRACKET:
                    case Renvilia.PHP.Syntax.Tokens.T_CLOSE_CURLY_BRACES:
                    case Renvilia.PHP.Syntax.Tokens.T_CLOSE_INDEX_BRACKET:
                        counter--;
                        break;
                    case Renvilia.PHP.Syntax.Tokens.T_COMMA:
                        if (counter == 1) count++;
                        break;
                }
            }

            return count;
        }

        /// <summary>
        /// Any exception during resolution is swallowed and an empty array is returned, so
        /// signature help degrades to no candidates instead of failing. The file is cast to
        /// GlobalCodeNode to reach the project's analysis tables.
        /// </summary>
        static IEnumerable<IFunctionNode> ResolveCallable(ICodeSenseNodeInfo nodeinfo)
        {
            try
            {
                if (nodeinfo != null && nodeinfo.File != null)
                {
                    return Renvilia.PHP.CodeSense.Completion.Implementation.NodeResolver.ResolveCallable(((GlobalCodeNode)nodeinfo.File).Project.Analysis.Tables, nodeinfo);
                }
            }
            catch (Exception)
            {
            }

            return ArrayUtils<IFunctionNode>.Empty;
        }

        /// <summary>
        /// Works from the character just before the caret to find the enclosing call's start token.
        /// It resolves the callee there and returns all candidate signatures with the comma-based
        /// active parameter. The result is null when no token or no call start is found.
        /// </summary>
        public static SignatureHelp ResolveSignature(IFileInfo node, Position position, ProjectContainer project, AstSourceUnit unit)
        {
            var tokens = node.GetTokensBuffer();
            var pos = position.GetPos(unit.CodeLineBreaks) - 1;

            int idx = tokens.FindTokenAt(pos);
            if (idx >= 0)
            {
                var sigstart = SignatureHelper.FindSignatureStart(tokens, idx);
                if (sigstart >= 0)
                {
                    // The code position passed is the start of the call's first token, so the node
                    // info describes the callee rather than the argument at the caret.
                    var nodeinfo = ParserFactory.FindNodeAt(node, pos, tokens, tokens[sigstart].Span.Start, MatchMode.PointFindBackward);
                    var candidate = ResolveCallable(nodeinfo).Select(n => n.ToSignature(nodeinfo.Context.Naming)).ToArray();
                    var paramcount = tokens.ParameterCount(sigstart, pos);

                    return new SignatureHelp()
                    {
                        Signatures = candidate,
                        ActiveParameter = paramcount,
                    };
                }
            }

            return null;
        }

        #endregion

        #region Node Helpers

        /// <summary>
        /// Finds the innermost <see cref="LangElement"/> that contains given position.
        /// </summary>
        class CallableVisitor : TreeVisitor
        {
            /// <summary>
            /// Position for which a node is searched.
            /// </summary>
            int _position;
            /// <summary>
            /// The last visited element whose span includes the position; it stays null if none
            /// does.
            /// </summary>
            LangElement _node;

            public LangElement TargetNode => _node;

            public CallableVisitor(int position)
            {
                _position = position;
            }

            /// <summary>
            /// Records the match before visiting children, so any deeper element that also contains
            /// the position overwrites its parent and the innermost one is kept.
            /// </summary>
            public override void VisitElement(LangElement element)
            {
                if (element != null && element.Span.Includes(_position))
                {
                    _node = element;
                }

                base.VisitElement(element);
            }
        }

        #endregion
    }
}
