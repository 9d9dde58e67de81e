/*
 * Answers the language-feature requests of the PHP language server: folding ranges, expression
 * validation, hover, completion and completion resolve, definition, type definition, references,
 * implementation, document and workspace symbols, and signature help. Each handler finds the
 * document or project node through GetOpenedDocument, GetNode or EnsureProject. It hands the
 * lookup to NodeUtils, FoldingHelper, RefactoringFactory or the search service, then turns the
 * results into protocol objects. The folding and navigation handlers return null when their
 * feature gate is inactive. HandleCompletion fills the shared _completionContext field and
 * ProcessCompletionItemResolve reads it back, so a resolve request depends on the latest
 * completion request. When the PHP path yields nothing, hover, completion and definition fall back
 * to the optional BladeFeature service; folding sends Blade files to a separate helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Utils;
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.Errors;
using Renvilia.PHP.LanguageServer;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using static Renvilia.PHP.Syntax.Lexer;
using Renvilia.PHP.Text;
using Renvilia.PHP.Manual;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.Nodes;
using System.Text.Json;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Phar;
using Renvilia.PHP.LSP.Threading;
using Renvilia.IntelliPhp.DeepRerank;
using Renvilia.PHP.LSP.Utils;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia;
using PHP.VisualStudio.Language;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using Renvilia.VisualStudio.Features;
using Renvilia.PHP.LSP;
using Renvilia.Utils;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.ControlFlow.Collections;
using Path = System.IO.Path;
using Version = System.Version;
using Debugger = System.Diagnostics.Debugger;
using ProjectTypesHelper = PHP.VisualStudio.Language.Refactoring.RefactoringTypeProvider;

namespace Renvilia.PHP.LanguageServer
{
    public partial class PhpLanguageServer : CommonLanguageServer, ITextDocumentFactory, IWorker
    {
        /// <summary>
        /// Retrieves all folding ranges available for the document.
        /// </summary>
        [RpcMethod(LanguageServerMethods.FoldingRange)]
        IEnumerable<Protocol.FoldingRange> ProcessFoldingRange(Protocol.FoldingRangeParams foldingRangeParams, CancellationToken cancellation)
        {
            // An inactive CodeFolding feature yields null, not an empty list.
            if (!VsCodeFeatures.CodeFolding.IsActive())
                return null;

            // Only opened documents are folded; an unknown document yields null.
            var doc = GetOpenedDocument(foldingRangeParams.textDocument);
            if (doc == null)
                return null;

            // Cancellation is checked once, before any ranges are collected.
            if (cancellation.IsCancellationRequested)
                return null;

            var ranges = new List<Protocol.FoldingRange>();
            // Blade templates fold from the raw source snapshot and the project. Other files fold
            // from the latest valid AST, and if GetOrParse gives null, the helper receives a null
            // source unit.
            if (PathUtils2.IsBladeFile(doc.Uri.Uri))
                FoldingHelper.CollectBladeFolding(ranges, doc.SourceSnapshot, _project);
            else
                FoldingHelper.CollectFoldingRanges(ranges, doc.GetOrParse(AstVersionContract.LatestValid, LanguageServerMethods.FoldingRange)?.GetSourceUnit());

            // Token-based ranges are appended to the same list after the syntax-based ones, for
            // Blade and PHP files alike.
            FoldingHelper.CollectFoldingRanges(ranges, doc.TokensBuffer, doc.TextMapping);

            return ranges;
        }

        /// <summary>
        /// Validates a PHP expression without executing it.
        /// </summary>
        /// <returns>Returns the expression if it is valid, otherwise an error response is thrown.</returns>
        [RpcMethod(LanguageServerMethods.ValidateExpression)]
        string ProcessValidateExpression(ValidateExpressionParams validateExpressionParams, CancellationToken cancellation)
        {
            // Stays null for an empty or whitespace expression, so the fallback message below is
            // used.
            CommonError error = null;
            if (!string.IsNullOrWhiteSpace(validateExpressionParams.expression))
            {
                // The sink collects the parse errors that are checked after parsing.
                ErrorSink.Pool.Scoped<ErrorSink>(out var errorSink);

                // parse expression
                var source = new CodeSourceUnit(validateExpressionParams.expression + ";", "eval", Encoding.UTF8, LexicalStates.ST_IN_SCRIPTING);
                // The source is the expression plus a trailing ';', read in the ST_IN_SCRIPTING
                // state. For example, "$a + 1" parses as the statement "$a + 1;" with no "<?php"
                // tag needed.
                source.Parse((INodesFactory<LangElement, Span>)new BasicNodesFactory(source), errorSink);

                // Any reported error rejects the expression.
                if (!errorSink.HasError())
                {
                    // On success the caller gets its own text back, without the added semicolon.
                    return validateExpressionParams.expression;
                }

                // Only the first reported error goes into the message.
                error = errorSink.Errors()[0];
            }

            // For an empty expression the message is "Invalid expression ''"; otherwise the first
            // error's text is used. Throwing turns the request into an error response.
            string errorMessage = error?.ToString() ?? "Invalid expression '" + validateExpressionParams.expression + "'";
            throw new ErrorResponseException(errorMessage);
        }

        [RpcMethod(LanguageServerMethods.Hover)]
        Hover HandleHover(TextDocumentPositionParams position, CancellationToken cancellation)
        {
            // Called before any hover text is built; HandleCompletion calls it too before reading
            // items.
            _options.EnsureUICulture();
            Hover hover = null;

            // A set, so matches that produce equal MarkedStrings contribute one entry.
            var hoverStrings = new HashSet<MarkedString>();
            // Starts empty so the loop keeps the longest plain hover text.
            var plainhoverString = string.Empty;
            Renvilia.LanguageServer.Protocol.Range nodeSpanRange = default(Renvilia.LanguageServer.Protocol.Range);

            var hintTexts = new List<object>();

            // Resolves the bindings at the cursor by name. It also returns the original node info
            // used to build hovers and the node context used for the highlight range.
            var nodeInfoMatches = NodeUtils.ResolveNode(position, EnsureProject(position.TextDocument), out var originalNodeInfo, out var nodeContext, MatchMode.NameMatch, true, false);

            if (nodeInfoMatches.Count > 0)
            {
                foreach (var match in nodeInfoMatches)
                {
                    // GetNodeHover gives both a marked string and a plain-text variant for each
                    // binding.
                    if (NodeUtils.GetNodeHover(this, originalNodeInfo, match.OriginalNode, match.Binding, out var hover1, out var hover2, _options.HoverShowParameters, true, _options.HoverFullParameterTypeName, _options.HoverShowContainingClassName, _options.HoverShowFullName, _options.ShowDocumentationLink))
                    {
                        hoverStrings.Add(hover1);

                        // Only the longest non-empty plain text is kept; between "foo()" and
                        // "foo(int $a)", the second wins.
                        if (!string.IsNullOrEmpty(hover2) && hover2.Length > plainhoverString.Length)
                            plainhoverString = hover2;
                    }
                }

                // Mapping the node element span into the source document
                if (NodeUtils.TryGetTokensBuffer(nodeContext.node, out _, out var doc, out _))
                    nodeSpanRange = doc.MapToSourceDocumentRange(nodeContext.elementSpan);

                // If there are more than one hover available, try to check for premium ones
                if (hoverStrings.Count > 1)
                {
                    // Lazy query, evaluated again by Count and by ExceptWith.
                    var premiumHover = hoverStrings.Where(x => PathUtils2.IsIdeHelper(x.Uri));

                    // IDE-helper hovers are removed only when at least one other hover remains; if
                    // every hover comes from an IDE helper, all are kept.
                    if (premiumHover.Count() < hoverStrings.Count)
                        hoverStrings.ExceptWith(premiumHover);
                }
            }
            else
            {
                //if available, resolve the Blade to HTML symbols
                if (this.GetService<BladeFeature>()?.TryResolveDefinition(nodeContext.node, position.Position, out nodeSpanRange, out var doc1, out plainhoverString, out _) == true && doc1 != null)
                    hintTexts.Add(doc1);
            }

            // Content order is the Blade result first, if any, then the marked strings, then the
            // plain text last.
            hintTexts.AddRange(hoverStrings);
            if (!string.IsNullOrEmpty(plainhoverString))
                hintTexts.Add(plainhoverString);

            // With no content at all, the method returns a null hover.
            if (hintTexts.Count > 0)
            {
                // Clients without the phpx capability get a single string. Entries marked "phpx"
                // are wrapped in a php code fence with a "<?php " line, every other entry uses its
                // string form, and all are joined by newlines.
                if (!CustomClientCapabilities.Has(this, CustomClientCapabilities.phpx))
                    hintTexts = [string.Join('\n', hintTexts.Select(obj => obj is MarkedString x && x.Language == "phpx" ? ("```php" + '\n' + @"<?php " + '\n' + x.Value + '\n' + @"```") : (obj is string str ? str : obj.ToString())))];

                hover = new Hover
                {
                    Range = nodeSpanRange,
                    Contents = hintTexts
                };

            }

            return hover;
        }

        [RpcMethod(LanguageServerMethods.Completion)]
        CompletionList HandleCompletion(CompletionParams completionParams, CancellationToken cancellation)
        {
            // Stays empty when neither PHP nor Blade completion resolves.
            ValueList<CompletionItem> completions = ValueList<CompletionItem>.Empty;

            var node = GetNode(completionParams.TextDocument, AstVersionContract.LatestValid, LanguageServerMethods.Completion);

            // ResolvePhpCompletion fills _completionContext, which ProcessCompletionItemResolve
            // later uses to complete single items.
            if (NodeUtils.ResolvePhpCompletion(_completionContext, node, completionParams, _options))
            {
                _options.EnsureUICulture();
                completions = _completionContext.CompletionItems;

                var dr = VsCodeFeatures.DeepRerank;
                // Starred suggestions need all four conditions: a valid DeepRerank feature, the
                // StarredSuggestions option, premium not suppressed, and a context the reranker
                // supports.
                if (dr.IsValid && _options.StarredSuggestions && !_options.SuppressPremium && _deepRerank.IsSupportedContext(_completionContext))
                    try
                    {
                        // Predictions are scored over the context's completion nodes and merged
                        // into the items list in place.
                        NodeUtils.AddStarredSuggestions(ref completions, _deepRerank.Predict(_completionContext, _completionContext.CompletionNodes));
                    }
                    catch (Exception ex)
                    {
                        // A failed prediction is only reported as telemetry, and the plain
                        // completion list is still returned.
                        MessageWriter.WriteTelemetry(TelemetryParams.Exception(ex));
                    }
            }
            //handle blade completions
            else if (this.GetService<BladeFeature>()?.TryResolveCompletion(_completionContext, node, completionParams) == true)
                completions = _completionContext.CompletionItems;

            // Every item shares the context's name range as its edit range and inserts plain text.
            // IsIncomplete is false, so under LSP rules the client filters this list itself as the
            // user keeps typing, without asking again.
            return new CompletionList
            {
                IsIncomplete = false,
                ItemDefaults = new CompletionItemDefaults
                {
                    EditRange = _completionContext.NameRangeInSource,
                    InsertTextFormat = InsertTextFormat.PlainText
                },
                Items = completions.AsReadOnly()
            };
        }

        [RpcMethod(LanguageServerMethods.CompletionItemResolve)]
        CompletionItem? ProcessCompletionItemResolve(CompletionItem item, CancellationToken cancellation)
        {
            // Items carrying data are completed from the context left by the latest completion
            // request.
            if (_completionContext != null && item.data != null)
                return _completionContext.GetFullCompletionItem(ref item, _options);

            //VS does not support resolving items
            if (_options.ClientIde != ClientIDE.VSCode)
                return item;

            // VS Code gets null for an item that cannot be resolved.
            return null;
        }

        [RpcMethod(LanguageServerMethods.TextDocumentDefinition)]
        IEnumerable<Location> HandleGotoDefinition(TextDocumentPositionParams position, CancellationToken cancellation)
        {
            // Set only by the Blade fallback below.
            IReadOnlyList<Location> locations = default;
            if (!VsCodeFeatures.GoToDefinition.IsActive()) return null;
            var project = EnsureProject(position.TextDocument);

            // Each bound node maps to a node with a span, either itself or its Original(). It then
            // becomes a location, and locations without a URI are dropped.
            var defs = NodeUtils.ResolveNode(position, project, out var nodeInfo, out var nodeContext, MatchMode.PointAndCallback, true, true)
                .Select(bound => bound.OriginalNode).Select(node => node as INodeWithSpan ?? node.Original())
                .OfType<INodeWithSpan>()
                .Select(x => NodeUtils.ToLocation(x, true))
                .Where(x => x.Uri != null)
                .ToArray();

            // The fallbacks run only when normal resolution found no definition.
            if (defs.Length == 0)
            {
                // Special Case, go to inhertied docblock
                if (nodeInfo != null && nodeInfo.Usage == NodeUsage.DocComment && nodeInfo.NodeKind == NodeKind.TypeRef
                    && nodeInfo.Context.RoutineElement is MethodDecl methodDecl
                    && string.Equals(nodeInfo.ElementName, "@inheritdoc", StringComparison.OrdinalIgnoreCase))
                {
                    // For "@inheritdoc" in a method doc comment, this finds the doc block the
                    // method inherits its documentation from, and that block becomes the target.
                    var expectResolution = ExpectedRoutineDocType.Resolve(null, project.Tables, methodDecl, ExpectedRoutineDocType.RoutineDocUse.Any);
                    if (NodeUtils.TryGetLocation(expectResolution.DocBlock, out var location1))
                        defs = [location1];
                }
                //try resolving blade to html
                else if (this.GetService<BladeFeature>()?.TryResolveDefinition(GetNode(position.TextDocument, AstVersionContract.LatestValid, LanguageServerMethods.TextDocumentDefinition), position.Position, out _, out _, out _, out locations) == true && locations != null)
                    defs = locations.ToArray();
            }

            //filter out vendor files
            var allowedLocations = defs.Where(x => x.Uri != null && !IsSearchExclude(x.Uri)).ToArray();

            // Locations outside search-excluded paths are preferred. If every location is
            // excluded, the full list is returned instead, and near-duplicates are removed by the
            // similar comparer.
            return (allowedLocations.Length != 0 ? allowedLocations : defs).Distinct(LocationEqualityComparer.SimilarComparer);
        }

        [RpcMethod(LanguageServerMethods.TextDocumentTypeDefinition)]
        Location[] HandleGotoTypeDefinition(TypeDefinitionParams position, CancellationToken cancellation)
        {
            // Gated by the Navigation feature, while definition and references use GoToDefinition.
            if (!VsCodeFeatures.Navigation.IsActive()) return null;

            // Only type nodes that carry a span become locations. Unlike definition, there is no
            // Original() fallback and no exclusion filter.
            return NodeUtils.ResolveNode(position, EnsureProject(position.TextDocument), out _, out _, MatchMode.PointAndCallback, false, true)
                    .Select(bound => bound.OriginalNode).OfType<ITypeNode>()
                .OfType<INodeWithSpan>()
                .Select(x => NodeUtils.ToLocation(x, true))
                .Where(x => x.Uri != null)
                .ToArray();
        }

        [RpcMethod(LanguageServerMethods.TextDocumentReferences)]
        IEnumerable<Location> HandleFindReferences(ReferenceParams referenceParams, CancellationToken cancellation)
        {
            if (!VsCodeFeatures.GoToDefinition.IsActive()) return null;

            // The search covers the entire workspace, and nodeInfo describes the symbol at the
            // cursor.
            var nodeReferences = NodeUtils.ResolveReferences(this, referenceParams, EnsureProject(referenceParams.TextDocument),
                out var nodeInfo, ResolveScope.EntireWorkspace);

            // For constructors, "new" expressions of the class are added as extra references.
            nodeReferences = nodeReferences.ConcatSafe(EnumerateAdditionalReferences(nodeInfo));

            // In strict scope, only references marked safe are kept.
            if (_options.ReferencesScope == ReferencesScope.Strict)
                nodeReferences = nodeReferences.Where(r => r.IsSafe);

            // Locations are deduplicated first, then any without a URI are dropped.
            return NodeUtils.ToLocation(nodeReferences).Distinct(LocationEqualityComparer.SimilarComparer).Where(x => x.Uri != null);
        }

        /// <summary>
        /// Returns extra references only for a constructor method reference with exactly one type
        /// name; every other symbol gets an empty result.
        /// </summary>
        static IEnumerable<NodeReference> EnumerateAdditionalReferences(INodeInfo nodeInfo)
        {
            // A position with no resolved symbol gives an empty array.
            if (nodeInfo == null)
                return EmptyArray<NodeReference>.Instance;

            var result = new List<NodeReference>();
            if (nodeInfo.NodeKind == NodeKind.MethodRef && nodeInfo.ElementName == Name.SpecialMethodNames.Construct.Value && nodeInfo.TypeNames.Count == 1)
            {
                var typeName = nodeInfo.TypeNames[0];

                // Add references for new constructor expressions.
                foreach (var file in nodeInfo.File.Project.Files)
                {
                    // Walks every file of the project, so the cost grows with project size.
                    foreach (var node in file.Ast.ElementsOfType<NewEx>())
                    {
                        // A match needs the class name of the new expression to equal the type's
                        // qualified name exactly.
                        if (node.ClassNameRef.QualifiedName == typeName)
                        {
                            // The span is three characters from the start of the expression; a
                            // NewEx at offset 40 yields Span(40, 3).
                            result.Add(new NodeReference(new Span(node.Span.Start, 3) /* the "new" keyword span */, file, node, safe: true, isDeclaration: false));
                        }
                    }
                }
            }

            return result;
        }

        [RpcMethod(LanguageServerMethods.TextDocumentImplementation)]
        IEnumerable<Location> HandleFindImplementation(ImplementationParams implParams, CancellationToken cancellation)
        {
            if (!VsCodeFeatures.Navigation.IsActive()) return null;

            var project = EnsureProject(implParams.TextDocument);

            // The implementation search works on the project's file node, not on the opened
            // document.
            var fileInfo = project.GetNode(implParams.TextDocument);
            if (fileInfo != null && NodeUtils.TryGetTokensBuffer(fileInfo, out var sourceUnit, out _, out _))
            {
                // Get the source index corresponding to the document index using the text mapping
                if (sourceUnit.TextMapping.TryMapFromSource(implParams.Position, out var sIndex))
                {
                    // One helper over the project tables serves both the node lookup and the
                    // implementation search.
                    var helper = new ProjectTypesHelper(project.Tables);

                    // Uses the source index mapped from the document position, not the raw
                    // position.
                    var tableNode = RefactoringFactory.FindNodeAt(fileInfo, sIndex, helper);
                    // Implementations are searched across all project files and deduplicated with
                    // the similar comparer.
                    return RefactoringFactory.FindImplementationsAt(project.Files, helper, tableNode)
                        .ToLocation()
                        .Distinct(LocationEqualityComparer.SimilarComparer);
                }
            }

            // Null when the file is unknown, has no tokens buffer, or the position cannot be
            // mapped.
            return null;
        }

        /// <summary>
        /// Retrieves all symbols available in the document.
        /// </summary>
        [RpcMethod(LanguageServerMethods.DocumentSymbol)]
        IEnumerable<DocumentSymbol> ProcessDocumentSymbol(DocumentSymbolParams documentSymbolParams, CancellationToken cancellation)
        {
            // Symbols come from the latest valid AST; the option decides whether namespaces appear
            // in the outline.
            var fileInfo = GetNode(documentSymbolParams.TextDocument, AstVersionContract.LatestValid, LanguageServerMethods.DocumentSymbol);

            // A missing file yields an empty array rather than null.
            return fileInfo != null
                ? fileInfo.GetDocumentSymbols(_options.Outline_ShowNamespaces)
                : EmptyArray<DocumentSymbol>.Instance;
        }

        /// <summary>
        /// Search for symbols matching the search query terms given.
        /// </summary>
        [RpcMethod(LanguageServerMethods.WorkspaceSymbol)]
        IEnumerable<SymbolInformation> ProcessWorkspaceSymbol(WorkspaceSymbolParams workspaceSymbolParams, CancellationToken cancellation)
        {
            // A null query becomes an empty string, and others are trimmed. The search covers
            // constants, methods and member variables of any visibility, up to 10000 results.
            // Pseudo-code nodes and symbols in ignored or search-excluded files are removed.
            return _searchService
                .SearchSymbols(workspaceSymbolParams.Query?.Trim() ?? string.Empty, true, NodeKind.Constants | NodeKind.Method | NodeKind.MemberVariables, PhpMemberAttributes.Public | PhpMemberAttributes.Protected | PhpMemberAttributes.Private, 10000)
                .OfType<INodeWithSpan>()
                .Where(node => node.NodeSpan?.IsPseudoCode() != true)
                .Select(n =>
                n.ToSymbolInformation(_project))
                .Where(symbol => symbol.Location.Uri != null && !_project.IsIgnoredFileName(symbol.Location.Uri) && !IsSearchExclude(symbol.Location.Uri))
                .ToArray();
        }

        /// <summary>
        /// Ask for parameters signatures.
        /// </summary>
        [RpcMethod(LanguageServerMethods.TextDocumentSignatureHelp)]
        SignatureHelp ProcessSignatureHelp(TextDocumentPositionParams position, CancellationToken cancellation)
        {
            var fileInfo = GetNode(position.TextDocument, AstVersionContract.LatestValid, LanguageServerMethods.TextDocumentSignatureHelp);

            // Signature help needs the file's tokens buffer and source unit, since the position is
            // resolved against both.
            if (NodeUtils.TryGetTokensBuffer(fileInfo, out var sourceUnit, out _, out var tokensBuffer))
            {
                return NodeUtils.ResolveSignature(fileInfo, sourceUnit, tokensBuffer, position.Position, _options);
            }

            // Null when the file cannot be found or has no tokens buffer.
            return null;
        }
    }
}
