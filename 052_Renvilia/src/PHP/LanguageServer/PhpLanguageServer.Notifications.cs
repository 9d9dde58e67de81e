/*
 * Handles notifications for the PHP language server. Unresolved class names are reported in the
 * background. Typing can trigger either a PHPDoc snippet or a request for the client to show
 * suggestions. Client-supplied file contents are queued as project updates, and workspace folder
 * changes are passed to the project. Watched-file events go to a file-system worker; a
 * delete/create pair whose URIs differ only by letter case is first offered to that worker as a
 * case rename. Typing decisions read the text snapshot for the raw characters and the document's
 * token buffer, at a mapped position, for lexical context.
 */
using System;
using System.Threading;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.LSP.Workers;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.LanguageServer
{
    public partial class PhpLanguageServer : CommonLanguageServer, ITextDocumentFactory, IWorker, IDisposable, IWorkspaceHost, IMessageWriterProvider, Utils.IPHPDocSetting, IServiceProvider
    {
        #region Notifications

        /// <summary>
        /// Walks the file's AST on a background worker and sends one unknown-symbol notification
        /// per distinct class name that the project's tables cannot resolve.
        /// </summary>
        private void SendUnknownSymbols(IFileInfo fileInfo)
        {
            var item = fileInfo;

           _workerFactory.StartBackgroundWorker(() =>
           {
               // The set comes from a pool and goes back when the scope is disposed at the end of
               // the lambda, so it lives for one scan only.
               using var scope = HashSetPool<QualifiedName>.Scoped(out var registry);

               // Report each class name that cannot be resolved, once
               foreach (var tref in item.Ast.ElementsOfType<TranslatedTypeRef>())
               {
                   // Add runs first and short-circuits the lookup for names already seen. For
                   // example, three references to Foo cause one GetClass call and at most one
                   // notification.
                   if (registry.Add(tref.ClassName) && ((ITables)item.Project).GetClass(tref.ClassName) == null)
                       RenviliaNotifications.SendUnknownSymbol(MessageWriter, new()
                       {
                           className = tref.ClassName.Name.Value
                       });
               }
               return default;
           });
        }

        /// <summary>
        /// Reacts to text typed at a position. Text containing '*' may produce a doc-block snippet.
        /// A single letter or backslash, or a '$', may ask the client to open suggestions. All
        /// other input does nothing.
        /// </summary>
        private void OnTypeChange(IProjectContainer project, PhpTextDocument doc, ITextSnap snap, string text, int position)
        {
            if (doc == null) return;

            if (text.IndexOf('*') >= 0)
            {
                if (_options.GenerateDocBlock && (text == "*" || text == "* */")
                    && snap.TryGetLineAtPosition(position, out var line))
                {
                    var lineText = snap.GetLineAsSpan(line).Trim();
                    // The whole trimmed line must be just the opener, so a star typed after other
                    // code on the same line never creates a snippet.
                    if (lineText.Equals("/**", StringComparison.Ordinal) || lineText.Equals("/** */", StringComparison.Ordinal))
                    {
                        var textEdit = PHPDocSnippet.TryCreateSnippet(this, project, doc, doc.Uri, line, true);
                        if (textEdit != null)
                        {
                            // On success the snippet is sent and handling stops. A null snippet
                            // leaves the method doing nothing.
                            MessageWriter.SendApplySnippet(doc.Uri.Uri, textEdit);
                            return;
                        }
                    }
                }
            }
            else
            {
                int posMapped;

                // The position > 0 check guards the read of the character before the typed one.
                if (text.Length == 1 &&
                    (char.IsLetter(text[0]) || text[0] == '\\') &&
                    position > 0)  // if there's non empty space before
                {
                    // Only a letter or backslash that starts a new word qualifies: it must follow
                    // whitespace, punctuation, or '|' as in a union type such as int|Foo.
                    char currentChar = snap.GetTextAsSpan(new(position - 1, 1))[0];
                    if ((char.IsWhiteSpace(currentChar) ||
                        char.IsPunctuation(currentChar) ||
                        currentChar == '|')  // for union types
                        && doc.TryMapFromSource(position, out posMapped, true))
                    {
                        // find token at position
                        var tokens = doc.TokensBuffer;
                        // TryMapFromSource turns the snapshot position into token-buffer
                        // coordinates. Tokens are only inspected when that mapping succeeds.
                        var idx = tokens.FindTokenAt(posMapped);
                        var token = tokens[idx];

                        // check if token is in typeName context (only for DocComments)
                        if (token.Token == Tokens.T_DOC_COMMENT &&
                            PHPDocUtils.IsInTypeName(DocBlockFactory.Instance.CreateDocBlock(token.Span, tokens.GetText(token.Span)), posMapped))
                        {
                            // The doc comment is parsed into a doc block, and suggestions are
                            // triggered only when IsInTypeName places the mapped position inside a
                            // type name.
                            RenviliaNotifications.SendTriggerSuggestion(this);
                            return;
                        }
                    }
                }

                // A typed '$' is judged by the token that the mapped position falls in.
                if (text == "$" && doc.TryMapFromSource(position, out posMapped, true))
                {
                    // find token at position
                    var tokens = doc.TokensBuffer;
                    var idx = tokens.FindTokenAt(posMapped);
                    var token = tokens[idx];

                    // '$' right after '{', or a variable
                    if ((token.Token == Tokens.T_DOLLAR && tokens[idx - 1].Token == Tokens.T_CURLY_OPEN) ||
                        token.Token == Tokens.T_VARIABLE)
                    {
                        // Either the start of a "{$" interpolation or a variable token triggers
                        // suggestions.
                        RenviliaNotifications.SendTriggerSuggestion(this);
                        return;
                    }

                    if (token.Token == Tokens.T_CONSTANT_ENCAPSED_STRING)
                    {
                        // Does not trigger suggestion for incomplete strings (invalid format)
                        var tokenText = snap.GetTextAsSpan(token.Span);
                        // A string literal triggers only when it has at least two characters and
                        // neither its first nor its last character is a single quote. This
                        // excludes single-quoted PHP strings, which do not interpolate variables.
                        if (tokenText.Length >= 2 && tokenText[0] != '\'' && tokenText[^1] != '\'')
                        {
                            RenviliaNotifications.SendTriggerSuggestion(this);
                            return;
                        }
                    }
                    else if (token.Token == Tokens.T_ENCAPSED_AND_WHITESPACE)
                    {
                        // '$' inside an interpolated string -> SHOULD suggest
                        RenviliaNotifications.SendTriggerSuggestion(this);
                        // Literal text inside an interpolated string also triggers. Any other
                        // token ends the method with no notification.
                        return;
                    }
                }
            }
        }

        #endregion

        #region Content Requests

        /// <summary>
        /// Processes and updates documents with their content from the language client.
        /// </summary>
        /// <param name="fileParams">The params containing the files with content.</param>
        /// <param name="cancellation">The cancellation token.</param>
        [RpcMethod("renvilia/didReadFile")]
        private void ProcessDocumentContent(DidReadFileParams fileParams, CancellationToken cancellation)
        {
            // A null params object or file list is ignored.
            if (fileParams != null && fileParams.files != null)
            {
                // Every file in this request shares one version stamp, built from the current UTC
                // time and -1.
                var versionStamp = new VersionStamp(DateTime.UtcNow, -1);
                foreach (var file in fileParams.files)
                {
                    var documentUri = (ClientUri)file.uri;
                    // Each URI is routed to the project that EnsureProject returns, and the
                    // content is queued there as a Static update rather than applied immediately.
                    this.EnsureProject(documentUri)
                        .EnqueueUpdateFile(documentUri, file.content, ContainerUpdateFlags.Static, versionStamp);
                }
            }
        }

        #endregion

        #region Workspace Notifications

        [RpcMethod("workspace/didChangeWorkspaceFolders")]
        void ProcessWorkspaceChangeFolders(WorkspaceFoldersChangeEvent changeParams, CancellationToken cancellation)
        {
            if (changeParams == null)
                return;

            // A null added or removed list is skipped, so a request may carry only additions or
            // only removals.
            changeParams.added?.ForEach(_project.AddFolder);
            changeParams.removed?.ForEach(_project.RemoveFolder);
        }

        /// <summary>
        /// Recognizes a rename as exactly two events, one Deleted and one Created, in either order.
        /// For example, [Created b, Deleted a] gives before = a and after = b. Any other shape
        /// returns false with both outputs set to default.
        /// </summary>
        static bool IsRenameEvent(FileEvent[] changes, out ClientUri before, out ClientUri after)
        {
            if (changes != null && changes.Length == 2)
            {
                if (changes[0].Type == FileChangeType.Deleted && changes[1].Type == FileChangeType.Created)
                {
                    before = (ClientUri)changes[0].Uri;
                    after = (ClientUri)changes[1].Uri;
                    return true;
                }
                else if (changes[1].Type == FileChangeType.Deleted && changes[0].Type == FileChangeType.Created)
                {
                    before = (ClientUri)changes[1].Uri;
                    after = (ClientUri)changes[0].Uri;
                    return true;
                }
            }

            before = after = default;
            return false;
        }

        /// <summary>
        /// Called when file system changes are made, the given files have to be resolved.
        /// </summary>
        /// <param name="changeWatchedParams"></param>
        /// <param name="cancellation"></param>
        [RpcMethod("workspace/didChangeWatchedFiles")]
        void ProcessFileSystemChanges(DidChangeWatchedFilesParams changeWatchedParams, CancellationToken cancellation)
        {
            var changes = changeWatchedParams.Changes;
            if (changes != null)
            {
                // special case - file rename, remove and create on file with same name (case-sensitive)
                if (IsRenameEvent(changes, out var before, out var after))
                {
                    // Only a pair whose URIs differ solely by letter case, such as Foo.php and
                    // foo.php, goes to the special handler.
                    if (before.Uri.Equals(after.Uri, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // rename within case-insensitive directory or filesystem
                        if (_fsChangesWorker.HandleCaseSensitiveRenameEvent(before, after))
                        {
                            // When the worker accepts the case rename, the two raw events are not
                            // queued. Otherwise execution falls through and both are queued like
                            // any other events.
                            return;
                        }
                    }
                }

                for (int i = 0; i < changes.Length; i++)
                {
                    // Events are queued one by one in the order the client listed them.
                    _fsChangesWorker.EnqueueFileEvent(changes[i]);
                }
            }
        }

        #endregion
    }
}
