/*
 * Runs extract-function code actions that were first offered through CreateAction. CreateAction
 * caches each IExtractCodeAction by its Info.Id, keyed to the file it came from. When a different
 * file comes in, the cache is cleared, so it holds actions for only the most recent file. Invoke
 * needs a prior CreateAction with the same id. It looks up the action and applies it to the
 * document's token buffer at the given position. Each edit becomes a TextMate snippet with a
 * placeholder and is mapped to a document range. The edits are sent through the first channel the
 * client supports, ending with plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.LanguageServer.Resources;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Protocol;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Renvilia.PHP.LanguageServer.Utils;
using Debug = System.Diagnostics.Debug;
using Renvilia.LanguageServer;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.LSP.Utils;
using Renvilia.PHP.LSP.Text;

namespace Renvilia.PHP.LanguageServer.Commands
{
    internal sealed class ExtractFunctionCommand : CommandHandler
    {
        public static readonly ExtractFunctionCommand Instance = new ExtractFunctionCommand();

        /// <summary>
        /// The file whose actions _commands currently holds; files are compared by reference.
        /// </summary>
        private IFileInfo? _currentNode;

        /// <summary>
        /// Keys are action ids compared ordinally; a repeated id replaces the earlier action.
        /// </summary>
        private readonly Dictionary<string, IExtractCodeAction> _commands = new Dictionary<string, IExtractCodeAction>(StringComparer.Ordinal);

        private ExtractFunctionCommand() { }

        public override string Command => "renvilia:extractfn";

        public CodeAction CreateAction(IFileInfo file, Renvilia.PHP.Text.Span span, IExtractCodeAction codeAction)
        {
            // Both fields change together under this lock, so the file switch and the insert are
            // seen as one step.
            lock (_commands)
            {
                if (_currentNode != file)
                {
                    _currentNode = file;
                    _commands.Clear();
                }

                _commands[codeAction.Info.Id] = codeAction;
            }

            // The arguments are file name, start position and id, the order Invoke reads them in.
            // Only span.Start travels, not the whole span.
            return new CodeAction(new Command(codeAction.Title, Command, file.FileName, span.Start, codeAction.Info.Id))
            {
                Info = codeAction.Info,
                kind = CodeActionKind.From(codeAction.Info.Type)
            };
        }

        public override void Invoke(IWorkspaceHost host, JsonElement[] arguments)
        {
            if (arguments == null || arguments.Length != 3)
            {
                throw new ArgumentException($"{Command} expects 3 arguments.");
            }

            var uri = (ClientUri)JsonHelper.ReadString(arguments[0]);

            var pos = JsonHelper.ReadInt(arguments[1]);
            var id = JsonHelper.ReadString(arguments[2]);

            // The id is missing if the action was never offered, or if actions for another file
            // have since replaced the cache.
            if (!this._commands.TryGetValue(id, out var action))
            {
                throw new InvalidOperationException("Command is uninitialized.");
            }

            if (!host.TryGetOpenedDocument(uri, out var sourceDocument))
            {
                throw new InvalidOperationException($"File {uri.Uri} is unexpected.");
            }

            var filetext = sourceDocument.GetOrParse(AstVersionContract.LatestValid, nameof(ExtractFunctionCommand));

            // A source unit with code is needed to map action spans back to document ranges.
            if (!filetext.TryGetSourceUnit(out var unit) || unit.Code == null)
            {
                throw new InvalidOperationException($"File {uri.Uri} is unexpected.");
            }

            // apply TextReplacements

            using var edits = ListPool<TextEdit>.Scoped(out var result);

            foreach (var edit in action.Apply(sourceDocument.TokensBuffer, pos))
            {
                // Each edit takes a fresh builder, because GetTexMateSnippetAndFree returns the
                // text and releases the builder.
                var snippet = ObjectPools.SnippetBuilder.Allocate();

                // Line endings are made "\n" before the snippet is built, whatever the edit's
                // original line endings were.
                snippet.Add(edit.NewText.ReplaceLineEndings("\n"));

                // Turns action.Placeholder in the text into a snippet placeholder whose default is
                // action.DefaultValue.
                snippet.ReplaceWithPlaceholder(action.Placeholder, action.DefaultValue);
                result.Add(new TextEdit(
                    // LS => PHP
                    range: unit.MapToSourceDocumentRange(edit.Span),
                    newText: snippet.GetTexMateSnippetAndFree()));
            }

            var applyEdit = new ApplyWorkspaceEditParams
            {
                label = "Extract Function",
                metadata = new Renvilia.LanguageServer.Protocol.WorkspaceEditMetadata()
                {
                    IsRefactoring = true,
                }
            };

            result.Sort((x, y) => y.Range.Start.CompareTo(x.Range.Start));

            // Client channels are tried from richest to plainest, and the first one enabled sends
            // the edit and returns.
            if (CustomClientCapabilities.applyExtractMethod.IsEnabled((CommonLanguageServer)host))
            {
                applyEdit.edit = new WorkspaceEdit(uri.Uri, result.ToArray());
                host.MessageWriter.SendApplyExtractMethod(applyEdit);
                return;
            }

            // Each edit's text is wrapped as the snippet of an AnnotatedAndSnippetTextEdit inside
            // one TextDocumentEdit.
            if (KnownClientCapabilities.snippetEditSupport.IsEnabled((CommonLanguageServer)host))
            {
                // AnnotatedTextEdits
                var edits2 = new List<AnnotatedAndSnippetTextEdit>(result.Count);
                for (int i = 0; i < result.Count; i++)
                {
                    var edit = result[i];
                    edits2.Add(new AnnotatedAndSnippetTextEdit
                    {
                        Range = edit.Range,
                        Snippet = new StringValue
                        {
                            Value = edit.NewText, // https://microsoft.github.io/language-server-protocol/specifications/specification-3-17/#snippet_syntax
                        }
                    });
                }

                applyEdit.edit = new WorkspaceEdit(new TextDocumentEdit(uri.Uri, edits2.ToArray()));
                host.MessageWriter.SendApplyEdit(applyEdit);
                return;
            }

            if (CustomClientCapabilities.applySnippet.IsEnabled((CommonLanguageServer)host))
            {
                applyEdit.edit = new WorkspaceEdit(uri.Uri, result.ToArray());
                host.MessageWriter.SendApplySnippet(applyEdit);
                return;
            }


            // no snippet support, send plain text
            for (int i = 0; i < result.Count; i++)
            {
                var edit = result[i];
                edit.NewText = Renvilia.Text.Snippets.SnippetDefinition.FromTexMate(edit.NewText).GetPlainText();
            }


            applyEdit.edit = new WorkspaceEdit(uri.Uri, result.ToArray());
            host.MessageWriter.SendApplyEdit(applyEdit);
        }
    }
}
