/*
 * Holds helper members for the PHP language server: normalizing PHP version convention names,
 * forwarding load status, turning stored per-file analysis errors into LSP diagnostics, applying
 * exclude settings from JSON, and building inline (ghost text) completion items. The inline
 * completion helper compares the suggestion with the text around the cursor so that characters
 * already typed are replaced rather than inserted twice.
 */
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.LSP.Threading;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.LanguageServer.Project.Errors;
using Renvilia.PHP.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using Renvilia.Utils.EditorConfig;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.LanguageServer;

public partial class PhpLanguageServer : CommonLanguageServer, ITextDocumentFactory, IWorker, IDisposable, IWorkspaceHost, IMessageWriterProvider, IPHPDocSetting, IServiceProvider
{
    /// <summary>
    /// Accepts either a "PHP" prefix followed by a number or a bare number, so " php81 " and "81"
    /// both go to ConventionName(81); any other input comes back trimmed but otherwise unchanged.
    /// </summary>
    internal static string NormalizeConventionName(string s)
    {
        var span = s.AsSpan().Trim();
        if (span.StartsWith("PHP".AsSpan(), StringComparison.OrdinalIgnoreCase) && int.TryParse(span.Slice(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
        {
            return ConventionUtils.ConventionName(n);
        }
        else if (int.TryParse(span, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n2))
        {
            return ConventionUtils.ConventionName(n2);
        }

        return s.Trim();
    }

    void SendLoadStatus(Renvilia.LanguageServer.Protocol.Renvilia.LoadStatusParams status)
    {
        RenviliaNotifications.SendLoadStatus(MessageWriter, status);
    }

    #region Diagnostics

    private async ValueTask<IEnumerable<PublishDiagnosticsParams>> GetWorkspaceDiagnostics(CancellationToken cancellation)
    {
        // Waits for project analysis to finish before the error set is read.
        await _project.AnalysisCompletedTask(cancellation);

        return GetDiagnostics(_project, _project.Errors.Errors, cancellation);
    }

    IEnumerable<Diagnostic> GetDiagnostics(ErrorBucket.FileErrors fileErrors, IConventionContext conventions)
    {
        foreach (var file in fileErrors.Errors)
        {
            var source = file.source;

            if (source is null || file.IsEmpty)
            {
                continue;
            }

            // For a bucket whose URI is a metadata URI, enumeration stops and no diagnostics are
            // yielded for any of its files.
            if (PathUtils2.IsMetadataUri(fileErrors.Uri.Uri))
            {
                yield break;
            }

            foreach (var error in file.errors)
            {
                Diagnostic diagnostic;

                try
                {
                    diagnostic = ErrorUtils.ToDiagnostic(error, source, conventions);
                }
                catch (Exception e)
                {
                    // A failed conversion is reported as telemetry with the error code, and only
                    // that error is skipped, so the remaining diagnostics are still yielded.
                    MessageWriter.WriteTelemetry(TelemetryParams.Exception(e, error?.ErrorInfo.ErrorCode));
                    continue;
                }

                yield return diagnostic;
            }
        }
    }

    #endregion

    #region Configuration

    private async Task SetExcludes(JsonElement excludes)
    {
        // Only properties whose value is JSON true become excludes, so {"vendor": true, "tests":
        // false} yields just "vendor". A non-object value passes an empty set.
        await _project.SetExclude(
            excludes.ValueKind == JsonValueKind.Object
            ? excludes.EnumerateObject()
            .Where(p => p.Value.ValueKind == JsonValueKind.True)
            .Select(p => p.Name)
            : Enumerable.Empty<string>());
    }

    #endregion

    #region Inline Completion (ghost text)

    private static InlineCompletionItem? CreateInlineCompletionItem(string text, InlineCompletionParams p, ITextSnap snap)
    {
        // No item is produced for empty text or for a line past the snapshot's line break count.
        if (string.IsNullOrEmpty(text) || p.Position.Line > snap.LineBreaks.Count)
            return null;

        // Negative cursor positions are clamped to 0, and positions past the line end are clamped
        // to the line length.
        var ch = Math.Max(0, p.Position.Character);
        var overlap = 0;
        var trailing = 0;

        var line = snap.GetTextAsSpan(snap.GetLineSpan(p.Position.Line));
        var prefix = line.Slice(0, Math.Min(ch, line.Length));
        var suffix = line.Slice(Math.Min(ch, line.Length));

        // Finds the longest start of the suggestion that the text before the cursor already ends
        // with. For text "foo()" and line "fo|o", the overlap is 2.
        for (int i = text.Length; i > 0; i--)
        {
            if (prefix.EndsWith(text.AsSpan(0, i), StringComparison.Ordinal))
            {
                overlap = i;
                break;
            }
        }

        var remaining = text.Length - overlap;
        // Finds how much of the rest of the suggestion already follows the cursor. Continuing the
        // example, the remaining text "o()" matches the suffix "o", so trailing is 1.
        for (int i = remaining; i > 0; i--)
        {
            if (suffix.StartsWith(text.AsSpan(overlap, i), StringComparison.Ordinal))
            {
                trailing = i;
                break;
            }
        }

        // The range starts overlap characters before the cursor and spans overlap + trailing
        // characters, so the inserted text replaces "foo" in the example.
        return new InlineCompletionItem
        {
            InsertText = text,
            Range = new Renvilia.LanguageServer.Protocol.Range(
                new Position(p.Position.Line, p.Position.Character - overlap),
                overlap + trailing),
        };
    }

    #endregion
}
