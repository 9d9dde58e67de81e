/*
 * Formats a span of an open PHP document when the client runs the command. CreateCommand packs the
 * URI and span. Invoke unpacks them, takes the latest AST and builds format settings for that
 * source. It runs the formatter and converts the changes to LSP edits, dropping edits inside
 * format-ignore regions. The result is sent as one workspace edit. Bad arguments and formatting
 * exceptions are logged, while an unopened document makes the command throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.Text.Snapshot;
using PHP.VisualStudio.Language.Nodes.Helpers;
using FormattingOptions = Renvilia.LanguageServer.Protocol.FormattingOptions;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.LanguageServer.Commands
{
    internal class FormatCodeCommand : CommandHandler
    {
        public static readonly FormatCodeCommand Instance = new FormatCodeCommand();

        private FormatCodeCommand() { }

        public static Command CreateCommand(string uri, Span span)
            => new Command("Format Code", FormatCodeCommand.Instance.Command, uri, span);

        public override string Command => "renvilia:formatCode";

        public override void Invoke(IWorkspaceHost host, JsonElement[] arguments)
        {
            // arguments
            if (!WellKnownCommands.UnpackFormatCode(arguments, out string uri, out var span))
            {
                // Unusable arguments are logged and the command returns without throwing.
                host.RootProject.LogError($"Invalid command '{Command}' arguments[{arguments.Length}].");
                return;
            }

            // get document
            var document = ClientUri.CreateRaw(uri);
            if (host.TryGetOpenedDocument(document, out var sourceDocument))
            {
                // Uses the Latest AST version, not LatestValid as the other commands here do.
                var source = sourceDocument.GetOrParse(AstVersionContract.Latest, nameof(FormatCodeCommand));
                var file = source.GetSourceUnit();
                var settings = host.Options.GetFormatSettings(null, source);

                try
                {
                    // HTML indentation by PHP blocks is turned off for this command whatever the
                    // user's option says.
                    settings.SetSettingValue(KnownSettings.IndentHtmlByPhpBlocks, false);

                    // perform formatting:
                    var changes = PhpFormatterService.ProcessFormatting(settings, file, span, sourceDocument.CurrentSnapshot, sourceDocument.CurrentSnapshotToken);

                    // range to ignore:
                    var ignoreRanges = file.GetFormatIgnoreSpans().CodeSpanToRangeArray(file.TextMapping);

                    // code editor
                    var bag = host.MessageWriter; // NOTE "Format Code" duplicated in codeprovider
                    bag.SendApplyEdit(new ApplyWorkspaceEditParams
                    {
                        label = "Format Code",
                        edit = new WorkspaceEdit
                        {
                            // convert textual changes to (utf16 based) LSP edits
                            Changes = new Dictionary<string, TextEdit[]>
                            {
                                [document.Uri] = changes.ToTextEdits(file.TextSnapshot).IgnoreEditsRanges(ignoreRanges).ToArray()
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    host.RootProject.LogError(e.ToString());
                }
            }
            else
            {
                throw new InvalidOperationException($"Cannot resolve document '{uri}', not opened.");
            }
        }
    }
}
