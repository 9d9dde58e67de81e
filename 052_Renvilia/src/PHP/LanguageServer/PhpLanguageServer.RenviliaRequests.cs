using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.LanguageServer;
using Renvilia.PHP;
using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.PHP.CodeSense.DebugInlines;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.LanguageServer.CodeActions;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.LanguageServer.Tests;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LSP;
using Renvilia.PHP.LSP.Protocol.Renvilia;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.LanguageServer.JsonRpc;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer
{
    /// <summary>
    /// PHP Language server.
    /// Handles requests from a PHP Language client.
    /// </summary>
    /// <seealso cref="IPHPDocSetting" />
    public partial class PhpLanguageServer : CommonLanguageServer, ITextDocumentFactory, IPHPDocSetting
    {
        #region Requests

        /// <summary>
        /// Builds the full list of conventions a client may configure, keyed by convention or
        /// editorconfig rule name. Code-action conventions get a fixed five-value choice list;
        /// formatter settings carry only a description.
        /// </summary>
        [RpcMethod("renvilia/conventions")]
        Dictionary<string, Protocol.Renvilia.RenviliaConvention> getConventions(CancellationToken cancellation)
        {
            var result = new Dictionary<string, Protocol.Renvilia.RenviliaConvention>();
            foreach (var codeAction in KnownCodeActions.CodeActions)
            {
                // The indexer assignment means a later entry with the same key replaces an earlier
                // one. A browseable formatter setting whose rule name equals a code-action
                // convention name therefore wins.
                result[codeAction.ConventionName] = new Protocol.Renvilia.RenviliaConvention()
                {
                    Description = codeAction.Description,
                    Values = new[] { "false", "autofix", "message", "warning", "error" }
                };
            }
            foreach (var kvp in Renvilia.PHP.Formatter.Settings.FormatSettingsProvider.KnownSettings)
            {
                // Non-browseable formatter settings are left out, so the client never sees them.
                if (kvp.Value.Browseable)
                {
                    result[kvp.Value.EditorConfigRuleName] = new Protocol.Renvilia.RenviliaConvention()
                    {
                        Description = kvp.Value.Description,
                    };
                }
            }
            return result;
        }

        [RpcMethod("renvilia/editorOptions")]
        void onEditorOptions(EditorOptions options, CancellationToken cancellation)
        {
            // Changes the shared base format settings in place. Later requests read them, for
            // example the one-level indentation string used for implement-overrides edits.
            _options.BaseFormatSettings.Apply(options);
        }

        [RpcMethod("renvilia/importClassCheck")]
        string[] ImportClassCheck(ImportClassParams @params, CancellationToken cancellation)
        {
            // Returns the distinct simple, not fully qualified class names referenced inside the
            // client range. Returns null when the node, its AST or its token buffer is
            // unavailable.
            var node = GetNode(@params.document, AstVersionContract.LatestValid, "renvilia/importClassCheck");

            if (node != null && node.Ast != null && NodeUtils.TryGetTokensBuffer(node, out var source, out var pdoc, out var tokens))
            {
                var span = @params.range.ToSpan(pdoc.Lines);
                // The pooled set removes duplicate names. The query below is materialized with
                // ToArray before the scope ends and returns the set to the pool.
                using (HashSetPool<Name>.Scoped(out var set))
                {
                    foreach (var element in node.Ast.ElementsIntersectingSpan(span))
                    {
                        // unwrap translation
                        var ttype = element as TranslatedTypeRef;
                        // A translated type reference is judged by the type it was translated
                        // from, so a class written in the source is still found.
                        var etype = ttype != null ? ttype.OriginalType : element;

                        if (etype is ClassTypeRef qtype)
                        {
                            // Only a bare name such as Foo can be imported. Names like \Foo or
                            // A\Foo are skipped.
                            if (qtype.ClassName.IsSimpleName && !qtype.ClassName.IsFullyQualifiedName)
                            {
                                set.Add(qtype.ClassName.Name);
                            }
                        }
                    }

                    return (from qname in set select qname.ToString()).ToArray();
                }
            }
            else
            {
                return null;
            }
        }

        [RpcMethod("renvilia/importClassResolve")]
        IList<CodeAction> ImportClassResolve(ImportClassParams @params, CancellationToken cancellation)
        {
            // Works only on documents the client has opened; any other document yields null.
            var doc = GetOpenedDocument(@params.document);

            if (doc != null)
            {
                var file = doc.GetOrParse(AstVersionContract.LatestValid, "renvilia/importClassResolve");

                if (file == null || file.Project == null)
                {
                    return null;
                }

                var source = SpanUtils.GetSourceUnit(file);
                using (var codeActionsBag = new CodeActionsBag(this, file, null, @params.range, cancellation))
                {
                    // The span is derived by the bag from the request range against the current
                    // content snapshot, not recomputed here.
                    var span = codeActionsBag.GetLineSpanForContentSnapshot(source);

                    foreach (var element in file.Ast.ElementsIntersectingSpan(span))
                    {
                        // Uses the same simple, unqualified class-name test as the import check,
                        // so both requests agree on which names are candidates.
                        if (element is ClassTypeRef ctype && ctype.ClassName.IsSimpleName && !ctype.ClassName.IsFullyQualifiedName)
                        {
                            // When the class reference sits inside another TypeRef, the outer
                            // type's container is passed on, so actions apply in the context of
                            // the whole type expression.
                            var ttype = (ctype.ContainingElement as TypeRef) ?? ctype;

                            CodeActionsResolver.SimpleNameActions(codeActionsBag, new NameRef(ctype.Span, ctype.ClassName.Name), AliasKind.Type, null, source.TextMapping, NameUtils.GetNamingContext(element), ttype.ContainingElement);
                        }
                    }

                    // Actions are taken from the bag before the using block disposes it.
                    return codeActionsBag.GetCodeActions();
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Lists every file of the main project, using each file name directly as the document URI.
        /// </summary>
        [RpcMethod("renvilia/project/listDocuments")]
        IList<TextDocumentIdentifier> ListFiles(CancellationToken _) =>
            EnumerationUtils.SelectToArray(_project.Files, node =>
                new TextDocumentIdentifier()
                {
                    Uri = node.FileName
                });

        #region Implement Members & Override Members

        [RpcMethod("renvilia/implementOverridesResolve")]
        IList<CodeAction> ImplementOverridesResolve(ImplementOverridesParams @params, CancellationToken cancellation)
        {
            var node = GetNode(@params.document, AstVersionContract.LatestValid, "renvilia/implementOverridesResolve");

            if (node != null && node.Ast != null && NodeUtils.TryGetTokensBuffer(node, out var source, out var pdoc, out var tokens))
            {
                // Single throws unless exactly one declared type has both this name and a
                // declaration intersecting the range.
                var fqn = QualifiedName.Parse(@params.FQN, true);
                var span = @params.range.ToSpan(pdoc.SourceSnapshot);
                var type = node.Types.OfType<TypeNode>().Single(
                    t => t.QualifiedName == fqn &&
                    t.TypeDecl.Span.IntersectsWith(span));

                IPHPDocSetting docSetting = this;

                // The doc-comment function setting and a one-level indent from the current format
                // settings shape the generated members. Each replacement span is mapped back to a
                // range in the client's document.
                return ImplementMemberOverrideAction.ResolveMethodOverrideActions(type, docSetting.Function.Enable, _options.BaseFormatSettings.GetIndentationString(1))
                    .Select(action => new CodeAction(action.Title, @params.document.Uri, new[] { new TextEdit(pdoc.MapToSourceDocumentRange(action.Replacement.Span), action.Replacement.NewText) })
                    {
                        Detail = action.Header
                    }).ToList();
            }
            else
            {
                return null;
            }
        }

        #endregion

        #region InlineCompletion(NameOf)

        [RpcMethod("textDocument/inlineCompletion")]
        ValueTask<InlineCompletionList> ResolveInlineCompletion(InlineCompletionParams p, CancellationToken cancellation)
        {
            // Checked once at entry; after this the handler runs to completion synchronously.
            cancellation.ThrowIfCancellationRequested();

            var node = GetNode(p.TextDocument, AstVersionContract.LatestValid, "textDocument/inlineCompletion");

            // No token buffer, or a position that cannot be mapped to an offset in the latest
            // snapshot, means no inline suggestions.
            if (!NodeUtils.TryGetTokensBuffer(node, out var source, out var doc, out var tokens))
            {
                return ValueTask.FromResult<InlineCompletionList>(null);
            }

            if (!source.TextMapping.TryMapFromSource(p.Position, out int pos, SnapshotContext.LatestSnapshot))
            {
                return ValueTask.FromResult<InlineCompletionList>(null);
            }

            // The pooled list is copied with ToArray before the scope returns it to the pool.
            using var _ = ListPool<InlineCompletionItem>.Scoped(out var result);

            // get token at position
            var iToken = tokens.FindTokenAt(pos);
            // FindTokenAt's result is used directly as the token index.
            var token = tokens[iToken];

            // We may have already typed a char, and the cursor already moved forward
            // But incomplete code does not have the token composed
            // Do a lookback for token composing.
            var iBackToken = token.Span.Start == pos ? iToken - 1 : iToken;

            // CreateItem reads this snapshot's line text, not the token buffer.
            var snap = doc.CurrentSnapshot;

            // Create InlineCompletionItem with range starting from cursor and try to match the insert text with the snapshot line text to determine overlapping position to start from cursor
            InlineCompletionItem CreateItem(string text)
            {
                // A null item is returned for empty text or a line index past the snapshot's
                // line-break count.
                if (string.IsNullOrEmpty(text) || p.Position.Line > snap.LineBreaks.Count) return null;

                // The cursor column, never negative, bounds the text before the cursor on this
                // line.
                var tabSize = Math.Max(0, p.Position.Character);

                var textOffset = 0;
                var nextOffset = 0;

                var line = snap.GetTextAsSpan(snap.GetLineSpan(p.Position.Line));

                // check if cursor position overlaps the inserted text and move ahead 
                for (int overlappingLength = text.Length; overlappingLength > 0; overlappingLength--)
                {
                    if (line.Slice(0, Math.Min(tabSize, line.Length)).EndsWith(text.AsSpan(0, overlappingLength), StringComparison.Ordinal))
                    {
                        textOffset = overlappingLength;
                        break;
                    }
                }
                // Then finds the longest part of the rest of the suggestion already present right
                // after the cursor. With "o)" after the cursor, "o" matches and nextOffset is 1.
                for (int remainingLength = text.Length - textOffset; remainingLength > 0; remainingLength--)
                {
                    if (line.Slice(Math.Min(tabSize, line.Length)).StartsWith(text.AsSpan(textOffset, remainingLength), StringComparison.Ordinal))
                    {
                        nextOffset = remainingLength;
                        break;
                    }
                }

                // The range starts textOffset characters before the cursor and spans textOffset +
                // nextOffset characters. In the example it starts two columns back and covers
                // three, so the client replaces the "Fo" and "o" already typed instead of
                // duplicating them.
                return new InlineCompletionItem
                {
                    InsertText = text,
                    Range = new Range(new Position(p.Position.Line, p.Position.Character - textOffset), textOffset + nextOffset)
                };
            }

            // check NameOf(<param>) full or partial text
            if (ComposeParameterNameCompletion.TryCompose(tokens, iBackToken, out var composedText) ||
                ComposeClassNameCompletion.TryCompose(tokens, iBackToken, node.FileName, out composedText))
            {
                result.Add(CreateItem(composedText));
            }
            else
            {
                // Namespaces IntelliSense
                if (_project.HasFolderForDocument(source.Uri, out var folder) && folder != null &&
                    ComposeNamespaceCompletion.TryCompose(tokens, iToken, node.FileName, folder.ProjectDir, out composedText))
                {
                    result.Add(CreateItem(composedText));
                }
            }

            // result
            return (result.Count > 0)
                ? ValueTask.FromResult<InlineCompletionList>(new InlineCompletionList { Items = result.ToArray() })
                : ValueTask.FromResult<InlineCompletionList>(null);
        }

        #endregion

        [RpcMethod("renvilia/resolveToken")]
        ResolveTokenResult ProcessResolveToken(ResolveTokenParams @params, CancellationToken cancellation)
        {
            if (@params == null)
            {
                throw new ArgumentNullException(nameof(@params));
            }

            // Two modes exist: raw source code sent by the client is lexed here from scratch, or
            // tokens of an opened document are read from its existing buffer.
            if (@params.SourceCode != null)
            {
                // Line breaks of the sent code turn the line/column position into an offset and
                // later the token's start back into a line.
                var lineBreaks = LineBreaks.Create(@params.SourceCode);
                var position = @params.Position.GetPos(lineBreaks);

                // Code marked as eval has no opening tag, so lexing starts in the scripting state;
                // otherwise it starts in the initial state.
                using (var lexer = new Renvilia.PHP.Syntax.Lexer(
                    @params.SourceCode.AsMemory(), System.Text.Encoding.UTF8, null, (LanguageFeatures)0x7FFF0, null, 0,
                    @params.SourceCodeIsEval ? Renvilia.PHP.Syntax.Lexer.LexicalStates.ST_IN_SCRIPTING : Renvilia.PHP.Syntax.Lexer.LexicalStates.INITIAL,
                    null))
                {
                    Tokens token;

                    // A token matches when the position is inside it or exactly at its end, so a
                    // cursor right after a word still resolves to that word. The first match wins.
                    while ((token = lexer.GetNextToken()) != Tokens.EOF)
                        if (lexer.TokenSpan.Contains(position) || lexer.TokenSpan.End == position)
                            return new ResolveTokenResult(token, token.GetTokenCategory(lexer), lexer.TokenSpan, lineBreaks.GetLineFromPosition(lexer.TokenSpan.Start));
                }

                // The lexer reached EOF without any token covering the position.
                return null;
            }
            else if (@params.TextDocument != null)
            {
                var pdoc = GetOpenedDocument(@params.TextDocument);
                if (pdoc != null)
                {
                    if (pdoc.TextMapping.TryMapFromSource(@params.Position, out int pos, SnapshotContext.LatestSnapshot))
                    {
                        var tokens = pdoc.TokensBuffer;
                        var iToken = tokens.FindTokenAt(pos);
                        // A negative index means no token was found at the offset.
                        if (iToken >= 0)
                        {
                            var tinfo = tokens[iToken];

                            return new ResolveTokenResult(tinfo.Token, tinfo.Category, tinfo.Span, tinfo.Line);
                        }
                    }
                }

                // When the document is not open, the position cannot be mapped, or no token is
                // found, a fixed fallback result with an invalid span and the requested line is
                // returned instead of null.
                return new ResolveTokenResult((Tokens)321, (TokenCategory)14, Span.Invalid, @params.Position.Line);
            }
            else
            {
                // Neither source code nor a document was given.
                throw new ArgumentException();
            }
        }

        [RpcMethod("renvilia/pharContent")]
        string ProcessGetPharContent(TextDocumentIdentifier document, CancellationToken cancellation)
        {
            // Only absolute phar-scheme URIs are handled, and only when a project exists.
            if (Uri.TryCreate(document.Uri, UriKind.Absolute, out var phar) &&
                phar.Scheme == "phar" &&
                _project != null)
            {
                var lpath = phar.LocalPath;

                // Scans each ".phar" occurrence, ignoring case, and continues past it when it is
                // not followed by a separator and at least one more character.
                for (int from = 0, to; from >= 0; from = to)
                {
                    to = lpath.IndexOf(".phar", from, StringComparison.OrdinalIgnoreCase);
                    if (to < 0)
                        break;

                    to += ".phar".Length;

                    if (to + 1 < lpath.Length && lpath[to].IsDirectorySeparator())
                    {
                        // For "/a/lib.phar/src/X.php" this gives the archive "/a/lib.phar" and the
                        // entry "src/X.php". Backslashes in the archive path are turned into
                        // forward slashes before lookup.
                        var phardoc = lpath.Remove(to).Replace('\\', '/');
                        var entry = lpath.Substring(to + 1);

                        var dir = _project.GetPharFile(phardoc);
                        if (dir != null)
                        {
                            // An archive that lacks the entry does not stop the scan; a later
                            // ".phar" occurrence in the path may still match.
                            var pharentry = dir.GetPharEntryContent(entry);
                            if (pharentry != null)
                            {
                                return pharentry;
                            }
                        }
                    }
                }
            }

            // Every path that found no entry ends here, including non-phar URIs and a missing
            // project.
            throw new FileNotFoundException("phar file not found nor not parsed yet");
        }

        [RpcMethod("renvilia/phpManual")]
        string ProcessGetPhpManualContent(TextDocumentIdentifier document, CancellationToken cancellation)
        {
            string filePath = document.Uri;
            // The URI is the lookup key into the shared manual collection. Only a found entry
            // returns content; anything else throws.
            if (PhpManualCollection.Instance.TryGetNode(filePath, out var content, out _))
            {
                return content;
            }

            throw new InvalidOperationException($"PHP Manual URI '{filePath}' was in invalid format.");
        }

        [RpcMethod("renvilia/discoverTests")]
        async ValueTask<IList<TestCaseResult>> ProcessDiscoverTestsAsync(DiscoverTestsParams args, CancellationToken token = default)
        {
            var result = new List<TestCaseResult>();

            // Without a phpunit XML path, the list comes back empty.
            if (args?.phpunitxml != null)
            {
                // Discovery waits for indexing so that the class lookups below see the whole
                // project.
                await _project.IndexingCompletedTask();

                ITables tables = _project.Tables;
                // Tests are searched in both the project and the include-path project. Pest
                // support is switched on only when the Pest test-suite class is known to the
                // project tables.
                var discover = new TestCaseDiscoverer(args.phpunitxml, new ITables[] { _project, _includePathProject }, tables.GetClass(NameUtils.SpecialNames.Pest_TestSuite) != null);

                foreach (var testcase in discover.EnumerateTests())
                {
                    // One result is added per suite, so a test belonging to two suites appears
                    // twice.
                    foreach (var suite in testcase.TestSuites)
                    {
                        var testcaseFileName = testcase.FileName.ToUri();
                        // The class's file comes from the container's source unit or, failing
                        // that, from the global code holding the test method. When neither exists,
                        // the test's own file URI is used.
                        var classFileName = testcase.Container?.ContainingSourceUnit ?? testcase.Method?.LookupContainingElement<GlobalCode>()?.ContainingSourceUnit;
                        result.Add(new TestCaseResult
                        {
                            SuiteName = suite.Name,
                            ClassName = (testcase.Container != null ? testcase.Container.QualifiedName : testcase.FakeContainerQN).ToString(),
                            ClassFileName = classFileName != null ? classFileName.FilePath.ToUri() : testcaseFileName,
                            MethodName = testcase.Name,
                            FileName = testcaseFileName,
                            LineNumber = testcase.LineNumber,
                            Groups = testcase.Groups,
                        });
                    }
                }
            }

            return result;
        }

        [RpcMethod("renvilia/discoverTodos")]
        IList<TodoLocation> ProcessDiscoverTodos(DiscoverTodosParams args, CancellationToken cancellation)
        {
            IEnumerable<IFileInfo> files;

            // With a document, only that file is scanned, and a missing node yields no results;
            // without one, every project file is scanned.
            if (args.textDocument != null)
            {
                var node = GetNode(args.textDocument, AstVersionContract.LatestValid, "renvilia/discoverTodos");
                files = node != null ? new[] { node } : Array.Empty<IFileInfo>();
            }
            else
            {
                files = _project.Files;
            }

            var results = new List<TodoLocation>();

            foreach (var item in files)
            {
                // The provider appends into the shared results list, so locations keep the order
                // of the files.
                _todoProvider.CollectToDoLocations(results, item);
            }

            return results;
        }

        [RpcMethod("renvilia/resolveAutos")]
        IList<InlineValue> ProcessInlineValues(ResolveInlineValuesParams args, CancellationToken cancellation)
        {
            // When the debug-inlines feature is inactive, an empty list is returned without
            // touching the project.
            if (!Product.IsActive(VsCodeFeatures.DebugInlines))
            {
                return Array.Empty<InlineValue>();
            }

            var result = new List<InlineValue>();

            var fileUri = new ClientUri(args.uri);
            // EnsureProject's result is cast to ProjectContainer to look up the node for the URI.
            var node = NodeUtils.GetNode((ProjectContainer)EnsureProject(fileUri), fileUri);

            if (node != null && NodeUtils.TryGetTokensBuffer(node, out var source, out var text, out var tokens))
            {
                // Only the requested line is the target; the visitor reports values relevant to
                // that line.
                var request = TextUtils.GetLineSpan(text.Lines, args.position.Line);
                // Resolution searches the function scope containing the line and falls back to the
                // whole source AST.
                var scope = InlineValuesResolver.ResolveFunctionScope(node, request) ?? source.Ast;

                var labels = new InlineValuesResolver(request, scope);
                // Whitespace-only expressions and invalid spans are dropped. Kept expressions are
                // trimmed and their spans mapped to client ranges.
                labels.Callback += (expr) =>
                {
                    // ignore invalid values
                    if (string.IsNullOrWhiteSpace(expr.Expression))
                        return;
                    if (expr.Span.IsValid == false)
                        return;

                    result.Add(new Protocol.Renvilia.InlineValue()
                    {
                        range = expr.Span.ToRange(text.Lines),
                        expression = expr.Expression.Trim()
                    });
                };

                // Visiting the scope is what fires the callback and fills the result list.
                scope.VisitMe(labels);
            }

            return result;
        }

        #endregion
    }
}
