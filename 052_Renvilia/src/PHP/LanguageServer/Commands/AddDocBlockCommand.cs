/*
 * Runs a client command that inserts doc comment snippets above declarations lying in a given span
 * of an open PHP document. Create builds the command with the file name and span. Invoke reads
 * those two values back and parses the document. It then walks the syntax elements that intersect
 * the span and filters them. For each remaining declaration it asks PHPDocSnippet for an edit at
 * the start of that declaration's line. All edits go to the client in one workspace edit, sent as
 * a snippet only when the client can apply snippets.
 */
using System;
using Renvilia.PHP.Text;
using System.Text.Json;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using System.Collections.Generic;
using Renvilia.PHP.LanguageServer.Resources;
using Renvilia.PHP.LSP.Utils;
using Renvilia.LanguageServer.Utils;
using Renvilia.LanguageServer;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.LanguageServer.Utils;

namespace Renvilia.PHP.LanguageServer.Commands
{
    internal sealed class AddDocBlockCommand : CommandHandler
    {
        /// <summary>
        /// Shared instance; the constructor is private, so CollectCommands registers this one
        /// object.
        /// </summary>
        public static readonly AddDocBlockCommand Instance = new AddDocBlockCommand();

        private AddDocBlockCommand()
        {
        }

        /// <summary>
        /// Identifier that Create puts into the command and that routes the client's request back
        /// to Invoke.
        /// </summary>
        public override string Command => "renvilia:adddocblock";

        /// <summary>
        /// The arguments go in the order file name, then span, which is the order Invoke reads them
        /// as arguments[0] and arguments[1].
        /// </summary>
        public Command Create(IFileInfo file, Span span)
            => new Command("Add missing /** ...", Command, file.FileName, span);

        public override void Invoke(IWorkspaceHost host, JsonElement[] arguments)
        {
            if (arguments == null || arguments.Length != 2)
            {
                throw new ArgumentException($"{Command} expects 2 arguments.");
            }

            var uri = (ClientUri)JsonHelper.ReadString(arguments[0]);
            var span = JsonHelper.ReadSpan(arguments[1]);


            // Only documents the host has opened can be edited; any other URI makes the command
            // fail.
            if (!host.TryGetOpenedDocument(uri, out var sourceDocument))
            {
                throw new InvalidOperationException($"File {uri.Uri} is unexpected.");
            }

            var file = sourceDocument.GetOrParse(AstVersionContract.LatestValid, nameof(AddDocBlockCommand));

            if (file == null || file.Ast == null)
            {
                throw new InvalidOperationException($"Document '{uri.Uri}' couldn't be parsed.");
            }

            // The source unit supplies the line breaks and the projection used to place and map
            // each edit.
            var unit = file.GetSourceUnit();

            // use snippets when the client can apply them
            bool supportsSnippets = host.Services.TryGetService<ILanguageServer>(out var lsp) && CustomClientCapabilities.applySnippet.IsEnabled(lsp);


            // phpdoc
            using var scope = ListPool<TextEdit>.Scoped(out var edits);

            foreach (var n in file.Ast.ElementsIntersectingSpan(span))
            {
                if (!PHPDocSnippet.IsHandledElement(n))
                {
                    continue;
                }

                // Expressions and global statements are skipped even when PHPDocSnippet can handle
                // them.
                if (n is IExpression || n is GlobalStmt)
                {
                    continue;
                }

                // skip if already has phpdoc
                if (n.GetPHPDoc() != null)
                {
                    continue;
                }

                // range hit test
                if (!span.Contains(n.Span.Start))
                {
                    if (!n.Span.Contains(span.Start)) // not header
                    {
                        continue;
                    }
                }


                // type declarations only when hit within their heading
                if (n is TypeDecl td && !td.HeadingSpan.IntersectsWith(span))
                {
                    continue;
                }

                // The declaration is resolved from a one-character span at the element's start. A
                // null resolver or result means the element is skipped without an edit.
                var resolver = PHPDocSnippet.ResolveDeclarationAt(file.Ast, new Span(n.Span.Start, 1));
                if (resolver != null && resolver.Result != null)
                {
                    // The insertion point is the start of the line holding the element's full
                    // span, so the doc block goes above the whole first line of the declaration.
                    var entiresp = n.EntireSpan();
                    // new snippet
                    int lin = unit.LineBreaks.GetLineFromPosition(entiresp.Start);
                    var linesp = unit.LineBreaks.GetLineSpan(lin);

                    // The zero-length span makes the edit a pure insertion at that line start.
                    var phpdoc = new PHPDocSnippet(new Span(linesp.Start, 0), file.Project, resolver);
                    edits.Add(phpdoc.GetTextEdit(host, unit.Projection, supportsSnippets));
                    continue;
                }
            }

            // All edits target this one URI. If nothing qualified, an edit with an empty array is
            // still sent.
            var applyEdits = new ApplyWorkspaceEditParams
            {
                label = "Add missing /** ...",
                edit = new WorkspaceEdit()
                {
                    Changes = new Dictionary<string, TextEdit[]>(1)
                    {
                        [uri.Uri] = edits.ToArray()
                    }
                }
            };

            if (supportsSnippets)
            {
                SendApplySnippet(host.MessageWriter, applyEdits);
            }
            else
            {
                SendApplyEdit(host.MessageWriter, applyEdits);
            }
        }
    }
}
