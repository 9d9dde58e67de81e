/*
 * Serves the editor-facing PHP language server requests: pull and pushed diagnostics, rename
 * preparation and renaming, document highlights, linked editing of variables, selection ranges,
 * two range-formatting entry points, and the document open, change and close events plus disposal.
 * Highlight and linked editing share `_linkedEditingSession`: highlighting resets it unless the
 * symbol under the cursor is a variable, and linked editing reuses it while it still applies to
 * the cursor position. `_dirtyDocuments` gains each changed document and loses each closed one.
 * Both formatting handlers apply the client's options to `_options.BaseFormatSettings` before
 * testing `CodeStyle`, so those options decide whether formatting is off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Formatter.Blade;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.LanguageServer.MCP;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Project.Errors;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Workers;
using Renvilia.PHP.LSP.Protocol;
using Renvilia.PHP.LSP.Services;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.LSP.Workers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Renvilia.Text.Snapshot;
using Renvilia.Text.Tracking;
using Renvilia.Utils.EditorConfig;
using global::PHP.VisualStudio.Language.Nodes;
using global::PHP.VisualStudio.Language.Nodes.Helpers;
using global::PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.LanguageServer;

public partial class PhpLanguageServer : CommonLanguageServer, ITextDocumentFactory
{
    /// <summary>
    /// Pull diagnostics are produced only when the identifier is "php"; any other identifier falls
    /// through to an empty report.
    /// </summary>
    [RpcMethod("textDocument/diagnostic")]
    public async ValueTask<DocumentDiagnosticReport> GetDiagnostics(DocumentDiagnosticParams p, CancellationToken cancellation)
    {
        if (p.Identifier == "php")
        {
            // Project analysis is awaited before errors are read, so the report reflects the
            // finished analysis rather than a partial one.
            await _project.AnalysisCompletedTask(cancellation);

            var fileInfo = GetNode(p.TextDocument, AstVersionContract.LatestValid, "textDocument/diagnostic");
            // Only a `WorkspaceProject` has its error bucket consulted; a file with no recorded
            // errors gets the empty report below.
            if (fileInfo?.Project is WorkspaceProject project && project.Errors.TryGetFileErrors(fileInfo.FileName, out var errors))
            {
                return new DocumentDiagnosticReport() { Kind = "full", Items = GetDiagnostics(errors, project.GetCodeConventions(fileInfo.FileName)).ToArray() };
            }
        }

        // The report is still of kind "full", so the client replaces whatever it showed before
        // with no diagnostics.
        return new DocumentDiagnosticReport() { Kind = "full", Items = Array.Empty<Diagnostic>() };
    }

    /// <summary>
    /// Returns true only when dirty errors were actually pushed; a null project or an empty dirty
    /// set returns false and sends nothing.
    /// </summary>
    bool SendErrors(WorkspaceProject project, int updateContext, bool mustReparse)
    {
        if (project != null)
        {
            var dirty = project.Errors.GetDirtyErrors(updateContext, mustReparse);
            if (dirty.Count != 0)
            {
                this.SendErrors(project, dirty);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Publishes one diagnostics notification per file error set; a null or empty list sends
    /// nothing.
    /// </summary>
    void SendErrors(WorkspaceProject project, IList<ErrorBucket.FileErrors> errors)
    {
        if (errors != null && errors.Count != 0)
        {
            foreach (var diagnostics in GetDiagnostics(project, errors))
            {
                MessageWriter.ShowDiagnostics(diagnostics);
            }
        }
    }

    /// <summary>
    /// Projects each file's errors into a publish notification with Version -1. Empty sets use
    /// `EmptyConventionContext` instead of looking up project conventions. Diagnostics with a
    /// default range or severity None are dropped. The sequence is lazy, so the caller's loop
    /// drives the conversion.
    /// </summary>
    IEnumerable<PublishDiagnosticsParams> GetDiagnostics(WorkspaceProject project, IEnumerable<ErrorBucket.FileErrors> errors, CancellationToken cs = default)
    {
        return errors.Select(p => new PublishDiagnosticsParams
        {
            Uri = p.Uri.Uri,
            Version = -1,
            Diagnostics = GetDiagnostics(p, p.IsEmpty ? EmptyConventionContext.Instance : project.GetCodeConventions(p.Uri)).Where(f => !f.Range.IsDefault && f.Severity != Renvilia.LanguageServer.Protocol.DiagnosticSeverity.None),
        });

    }

    [RpcMethod("textDocument/prepareRename")]
    Renvilia.LanguageServer.Protocol.Range? ProcessPrepareRename(PrepareRenameParams @params, CancellationToken cancellation)
    {
        // Only nodes resolved in the main project qualify; a document that maps to an external
        // project gets null, so no rename is offered.
        if (EnsureProject(@params.TextDocument) == _project && NodeUtils.TryResolveNodeAt(@params, _project, out var n, out var _))
        {
            var unit = n.File.GetSourceUnit();
            if (unit == null)
            {
                // Without a source unit the node range cannot be mapped to source text, so rename
                // is refused.
                return null;
            }

            // map the node range into source code
            var range = unit.TextMapping.MapToSourceRange(n.ElementSpan);

            // Group and Inherit are masked out so a kind carrying either flag still matches its
            // base case; for example, `Variable | Group` compares as `Variable` and is renameable.
            switch (n.NodeKind & ~(NodeKind.Group | NodeKind.Inherit))
            {
                case NodeKind.Variable:
                case NodeKind.VariableDecl:
                case NodeKind.Object:
                case NodeKind.Type:
                case NodeKind.Element: // StringElement
                case NodeKind.Name: // e.g. INamedNode.NameWs is not an Element, but it represents a name
                case NodeKind.Function:

                    // An inactive rename feature shows the license message and returns null, so
                    // the client offers no rename even for a valid symbol.
                    if (!Product.IsActive(VsCodeFeatures.RenameRefactoring))
                    {
                        Protocol.Renvilia.RenviliaNotifications.ShowLicenseMessage(this, VsCodeFeatures.RenameRefactoring);
                        return null;
                    }

                    // The range is already mapped to source text, so it is what the client selects
                    // for editing.
                    return range;
            }

        }

        return null;
    }

    /// <summary>
    /// Handles request to rename specified node.
    /// </summary>
    [RpcMethod("textDocument/rename")]
    WorkspaceEdit ProcessRename(RenameParams renameParams, CancellationToken cancellation)
    {
        // Cancellation is rethrown unchanged so it still reaches the caller as a cancellation. Any
        // other failure becomes an `ErrorResponseException` with code RequestFailed that carries
        // the original message.
        try
        {
            return RefactoringUtils.RenameSymbol(this, renameParams);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new ErrorResponseException(exception.Message) { ErrorCode = Renvilia.LanguageServer.Protocol.ErrorCodes.RequestFailed };
        }
    }

    [RpcMethod("textDocument/documentHighlight")]
    IEnumerable<DocumentHighlight> ProcessHighlight(TextDocumentPositionParams position, CancellationToken cancellation)
    {
        // Collects references within this file only, and the filter keeps `AliasRef` nodes out of
        // the result.
        var refs = NodeUtils.ResolveReferences(this, position, EnsureProject(position.TextDocument), out var inodelocal,
            ResolveScope.ThisFileOnly, true,
            (info) => info.NodeKind != NodeKind.AliasRef /* aliases shouldn't be highlighted/renamed */);

        // The linked editing session is dropped unless the highlighted symbol is a variable, so
        // linked editing continues only for variables.
        if (inodelocal == null || inodelocal.NodeKind != NodeKind.Variable)
        {
            _linkedEditingSession = LinkedEditingSession.Default;
        }

        // References whose range resolves to the default value are left out of the highlights.
        return refs.Select(n => new DocumentHighlight
        {
            Range = NodeUtils.GetRange(n),
        }).Where(d => !d.Range.IsDefault);
    }

    [RpcMethod("textDocument/linkedEditingRange")]
    LinkedEditingRanges ProcessLinkedEditingRange(LinkedEditingRangeParams position, CancellationToken cancellation)
    {
        // Linked editing runs only when variable linked editing is enabled and the document is
        // open; otherwise the session is reset and null is returned.
        if (_linkedEditingVariables && _documents.TryGetDocument(position.TextDocument.Uri, out var document))
        {
            var session = _linkedEditingSession;
            // An existing session is reused while it applies to this document and position; a new
            // session is created only when the cursor has left it.
            if (!session.IsAppliableTo(document, position.Position))
            {
                // new session at current position:
                _linkedEditingSession = session = LinkedEditingSession.CreateSession(this, EnsureProject(position.TextDocument), position);
            }

            // Ranges are computed against the document's current source snapshot, so they follow
            // edits made during the session.
            return session.GetEditingRanges(document.SourceSnapshot);
        }
        else
        {
            _linkedEditingSession = LinkedEditingSession.Default;
        }

        return null;
    }

    [RpcMethod("textDocument/selectionRange")]
    PHP.LanguageServer.Protocol.SelectionRange[] ProcessSelectionRange(PHP.LanguageServer.Protocol.SelectionRangeParams @params, CancellationToken cancellation)
    {
        // A null request, null positions or an empty positions array all give an empty result
        // rather than null.
        if (@params is null || @params.Positions is null || @params.Positions.Length == 0)
        {
            return Array.Empty<PHP.LanguageServer.Protocol.SelectionRange>();
        }

        // get resolved info
        var node = GetNode(@params.TextDocument, AstVersionContract.LatestValid, "textDocument/selectionRange");
        if (node is null || !node.TryGetSourceUnit(out var unit))
        {
            return Array.Empty<PHP.LanguageServer.Protocol.SelectionRange>();
        }

        // Each position becomes an offset through the unit's line breaks, and each is resolved
        // separately, so the result keeps the order of the request's positions.
        var ranges = @params.Positions.SelectToArray(position => _selectionRangeProvider.ResolveAt(node!, position.GetPos(unit.LineBreaks)));

        // return empty array when nothing was resolved
        if (ranges.All(p => p == null))
        {
            // An empty array is returned only when every position failed; if some resolved, the
            // array still holds null entries for the others.
            return Array.Empty<PHP.LanguageServer.Protocol.SelectionRange>();
        }

        return ranges;
    }

    [RpcMethod("renvilia/phpRangeFormatting")]
    async ValueTask<IList<TextEdit>> ProcessPhpFormattingAsync(LSP.Protocol.Renvilia.PhpDocumentRangeFormattingParams parameters, CancellationToken cancellation)
    {
        _options.BaseFormatSettings.Apply(parameters.Options);
        if (_options.CodeStyle == CodeStyle.Off)
        {
            // formatter disabled
            return TextEdit.EmptyArray;
        }

        // Uses `AstVersionContract.Latest`, while `textDocument/rangeFormatting` uses
        // `LatestValid`.
        var fileInfo = GetNode(parameters.TextDocument, AstVersionContract.Latest, "renvilia/phpRangeFormatting");
        if (fileInfo == null)
        {
            return TextEdit.EmptyArray;
        }

        // A missing unit, missing code or an incomplete AST shows the syntax-error warning and
        // yields no edits.
        if (!fileInfo.TryGetSourceUnit(out var unit) ||
            unit.Code is null ||
            unit.Code.HasIncompleteAst
        )
        {
            MessageWriter.SendShowMessage(LanguageServerErrors.FormattingSyntaxError.Description, MessageType.Warning);
            return TextEdit.EmptyArray;
        }

        // The code's snapshot token is taken here and passed to the formatter in both branches
        // below.
        var token = unit.Code.CurrentSnapshotToken;

        var projectContainer = (IProjectContainer)fileInfo.Project;
        var settings = _options.GetFormatSettings(parameters.Options, fileInfo);

        // ignored spans (html projections)
        var artifacts = _artifactsProvider.GetPhpArtifacts(fileInfo.GetTextDocument());
        // A standalone snapshot of the current source text is built so HTML edits and formatter
        // edits can be applied without touching the document, and the requested range is tracked
        // across those edits.
        var snapshot = TextSnapFactory.CreateTextSnapshot(null, unit.Code.SourceSnapshot.GetText());
        var refEditSpan = snapshot.CreateTrackingSpan(parameters.Range.ToSpan(snapshot));
        // The whole file is formatted when the span starts at 0 and is not shorter than the text.
        // For a 120-character file, a span of 0..120 is a whole-file format, while 0..100 is not.
        // A whole-file format passes `Span.Invalid` instead of a span.
        var formatEntireFile = refEditSpan.Span.Start <= 0 && !(refEditSpan.Span.Length < snapshot.TextLength);

        // refine html edits:
        // this will reduce the edits set, removing edits within html spans,
        // modifying edits that crosses php and html spans,
        // and removing edits that are php specific (for example, snippets)
        var sourceHtmlEdits = unit.GetFormatIgnoreSpans().CodeSpanToRangeArray(unit.TextMapping);
        var htmlEdits = parameters.HtmlEdits
            .IgnoreEditsInPhpCode(artifacts)
            .IgnoreEditsRanges(sourceHtmlEdits)
            .FilterUnwantedEdits(artifacts, snapshot)
            .FilterEditsInPhpTags(artifacts, snapshot);

        try
        {
            // With an identity projection, the HTML edits are applied first. A fresh unit is
            // parsed over the edited text, and the requested range is tracked into that version.
            // The PHP edits are then converted against the original snapshot, and any edits in
            // ignored ranges are removed.
            if (unit.Projection.IsIdentity())
            {
                // No projection, we don't need unsafe operations:
                // re-create compilation unit with editor snapshot
                // collect text changes
                var phpEditorSnapshot = snapshot.WithEdits(htmlEdits);
                var fileUnit = new PhpSourceUnit(new PhpTextDocument(projectContainer, fileInfo.FileName, phpEditorSnapshot, unit.Code.LanguageFeatures, new VersionStamp(DateTime.UtcNow, -1)));

                // parse tree without incomplete semantic analysis (no symbols required)
                _ = PhpSourceUnit.ParseUnit(fileUnit, projectContainer, true, out _);

                var syntaxEdits = PhpFormatterService.ProcessFormatting(
                    settings,
                    fileUnit,
                    (formatEntireFile) ? PHP.Text.Span.Invalid : refEditSpan.TrackSpan(phpEditorSnapshot.Version, true, false),
                    snapshot,
                    token: token);

                return syntaxEdits.ToTextEdits(snapshot)
                    .IgnoreEditsRanges(sourceHtmlEdits)
                    .ToList();
            }

            // With a projection, the requested source span is mapped into projected coordinates;
            // if mapping fails, `Span.Invalid` is passed instead.
            var syntaxChanges = PhpFormatterService.ProcessFormatting(
                settings,
                unit,
                (formatEntireFile) ? PHP.Text.Span.Invalid : (unit.Projection.TryMapFromSource(refEditSpan.Span, out var lp) ? lp : PHP.Text.Span.Invalid),
                unit.TextSnapshot,
                token: token);

            // Each formatter change is mapped back to source coordinates, and changes that cannot
            // be mapped are dropped instead of being sent at wrong positions.
            var syntaxEditsProjected = syntaxChanges
                .Select(change => new TextSnapChange
                {
                    Span = (unit.Projection.TryMapToSource(change.Span, out var lp, false)) ? lp : PHP.Text.Span.Invalid,
                    NewText = change.NewText
                })
                .Where(change => change.Span.IsValid)
                .ToTextEdits(snapshot);


            // currently there is no way for client to apply diff edits separately, nor there is way to protect certain code segments:
            var applyEdits = htmlEdits.Concat(syntaxEditsProjected);

            // HTML and PHP edits are applied together to a temporary snapshot, and the requested
            // range is tracked into it to find the line range for Blade indentation.
            var temporalSnapshot = snapshot.WithEdits(applyEdits);
            var platformEditSpan = refEditSpan.TrackSpan(temporalSnapshot.Version, false, false).ToRange(temporalSnapshot);

            // Blade block indentation is applied only between the tracked start and end lines of
            // the edited range.
            temporalSnapshot = BladeFormatter.WithIndentedBladeBlocks(temporalSnapshot, settings, _project, platformEditSpan.Start.Line, platformEditSpan.End.Line);

            // Cancellation is checked before the text comparison, which works over the full text
            // of both snapshots.
            cancellation.ThrowIfCancellationRequested();

            // calculate minimal edits including html edits
            var editSpans = EditHelper.EnumerateEdits(temporalSnapshot.GetText(), snapshot.GetText());
            var finalEdits = editSpans.Select(x => new TextSnapChange(x.Key, x.Value)).ToTextEdits(snapshot);

            return finalEdits.ToList();
        }
        catch (EditHelper.ContentsDoNotMatchException exception)
        {
            // A content mismatch is reported to the user only for whole-file formatting, with the
            // range start line; the exception is rethrown in every case.
            if (formatEntireFile)
            {
                // we cannot fallback
                // notify client side
                MessageWriter.SendShowMessage($"{exception.ToUserMessage()}, Line Offset: {parameters.Range.Start.Line}", MessageType.Warning);
            }

            // re-throw the exception
            throw;
        }
    }

    [RpcMethod("textDocument/rangeFormatting")]
    IList<TextEdit> ProcessFormatting(DocumentRangeFormattingParams parameters, CancellationToken cancellation)
    {
        // Throws when code formatting is not active, a check `renvilia/phpRangeFormatting` does
        // not perform.
        Product.ThrowIfInactive(VsCodeFeatures.CodeFormatting);

        _options.BaseFormatSettings.Apply(parameters.Options);
        if (_options.CodeStyle == CodeStyle.Off)
        {
            // formatter disabled
            return TextEdit.EmptyArray;
        }

        var node = GetNode(parameters.TextDocument, AstVersionContract.LatestValid, "textDocument/rangeFormatting");
        if (node == null)
        {
            return TextEdit.EmptyArray;
        }

        // The range is converted through the code's line table, and the request's cancellation
        // token is passed to the formatter as its token.
        if (node.TryGetSourceUnit(out var unit) && unit.Code != null && !unit.Code.HasIncompleteAst
        )
        {
            var formatIgnoreSpans = unit.GetFormatIgnoreSpans().CodeSpanToRangeArray(unit.TextMapping);
            var snapshot = unit.TextSnapshot;

            // try format
            var editSpans = PhpFormatterService.ProcessFormatting(_options.GetFormatSettings(parameters.Options, node), unit, parameters.Range.ToSpan(unit.Code.Lines), snapshot, token: cancellation);

            return editSpans
                .ToTextEdits(snapshot)
                .IgnoreEditsRanges(formatIgnoreSpans)
                .ToList();
        }
        else
        {
            // An incomplete or missing AST produces the syntax-error warning and no edits.
            MessageWriter.SendShowMessage(LanguageServerErrors.FormattingSyntaxError.Description, MessageType.Warning);
        }

        return TextEdit.EmptyArray;
    }

    protected override void CancelRequest(CancelParams cancelParams, CancellationToken cancellation)
    {
        // Only forwards to the base implementation.
        base.CancelRequest(cancelParams, cancellation);
    }

    public override void Dispose()
    {
        // Teardown runs base disposal, the workers, the main project, external projects (null
        // entries skipped) and their map, dirty documents, the rerank helper and the MCP server,
        // then cancels the shared token last.
        base.Dispose();

        _periodicWorker?.Dispose();
        _fsChangesWorker?.Dispose();

        _project?.Dispose();

        _external_projects.Values.Foreach(p => { if (p != null) p.Dispose(); });
        _external_projects.Clear();

        _dirtyDocuments.Clear();

        _deepRerank.Dispose();
        _mcpServer?.Dispose();

        _cancellation.Cancel();
    }

    /// <summary>
    /// Opening a document is handled the same way as updating its node.
    /// </summary>
    void ProcessDocumentOpen(object documentsObj, TextDocumentEventArgs args)
    {
        ProcessDocument(args.Document);
    }

    void ProcessDocumentClose(object documentsObj, TextDocumentEventArgs args)
    {
        var uri = args.Document.Uri;
        // Untitled, vendor, ignored, special, metadata and `phar:` files are removed at once;
        // untitled-workspace files are removed and may dispose their project; all others are
        // deferred to the file-system worker.
        var project = EnsureProject(uri);

        if (uri.IsUntitled)
        {
            project.RemoveFile(uri);    // delete immediately, untitled cannot be reopend once closed
        }
        else if (project.ComposerNodesCollection?.IsVendorFile(uri.Uri, out _, out _) == true ||
                 project.IsIgnoredFileName(uri.Uri) ||
                 PathUtils2.IsSpecialUri(uri.Uri) ||
                 PathUtils2.IsMetadataUri(uri.Uri) ||
                 uri.Uri.StartsWith("phar:", StringComparison.OrdinalIgnoreCase))
        {
            project.RemoveFile(uri);    // delete immediately, we are not tracking vendor or this file
        }
        else if (PathUtils2.TryGetSchema(uri.Uri, out var schema) && schema.StartsWith("untitled-workspace-".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            project.RemoveFile(uri);    // remove it immediately

            // cleanup empty projects:
            if (project.FilesCount == 0 && !ReferenceEquals(project, _project))
            {
                // External projects are keyed by the URI scheme text, so the scheme string is the
                // key to remove.
                var key = schema.ToString();
                if (_external_projects.TryRemove(key, out _))
                {
                    project.Dispose();
                    return;
                }
            }
        }
        else
        {
            // defer update until workspace is reparsed
            _fsChangesWorker.ProcessDocumentChange(project, uri, true);
        }

        // cleanup file errors related to this document
        project.Errors.RemoveHints(uri);
        // When the problem scope is All, analysis errors of closed files are kept; hints are
        // always removed.
        if (project.ProblemsAnalysisScope != WorkspaceProject.AnalysisScope.All)
        {
            project.Errors.RemoveAnalysisErrors(uri);
        }

        _dirtyDocuments.TryRemove(args.Document);
    }

    /// <summary>
    /// Occurs when the content of document has been changed.
    /// </summary>
    void ProcessDocumentChanges(object documentsObj, TextDocumentEditEventArgs args)
    {
        // The document is cast to `PhpTextDocument`, so only PHP documents are expected here.
        var doc = (PhpTextDocument)args.Document;
        var snapshot = args.NewSnapshot;

        var project = EnsureProject(doc.Uri);

        // trick to assure document gets into project document index

        _dirtyDocuments.Add(doc);

        // back track snapshots until the old snapshot and process changes

        for (var version = args.OldSnapshot.Version; version != null; version = version.Next)
        {
            if (version.Next == snapshot.Version)
            {
                foreach (var change in version.Changes)
                {
                    // on type formatting for document changes
                    if (change.NewText.Length > 0 && 8 > change.NewText.Length)
                    {
                        // on type formatting
                        try
                        {
                            this.OnTypeChange(project, doc, snapshot, change.NewText, change.Span.Start);
                        }
                        catch (Exception ex)
                        {
                            // Failures in on-type formatting are sent as telemetry and not
                            // propagated, so a formatting error cannot break document
                            // synchronization.
                            MessageWriter.WriteTelemetry(Renvilia.LanguageServer.Protocol.Renvilia.TelemetryParams.Exception(ex));
                        }
                    }
                }

                if (version == args.NewSnapshot.Version)
                {
                    // break out if new snapshot reached
                    break;
                }
            }
        }
    }

    void ProcessDocument(TextDocument document)
	{
		var doc = (PhpTextDocument)document;
		var uri = document.Uri;

		// apply dynamically sized language features
		// language features should be not changed once initially loaded due to complexibility it brings
		doc.LanguageFeatures = (doc.Project.LanguageFeatures | (doc.LanguageFeatures & LanguageFeatures.BitLengthFlags));

		// The node is updated in whichever project the URI maps to, which may be an external
		// project.
		var node = EnsureProject(uri).UpdateNode(doc, "document opened");

		// wasm, populate unknown symbols at runtime
		if (node != null && _project.IsWasm)
		{
			this.SendUnknownSymbols(node);
		}
	}
}
