using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Workers;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Text.Snapshot;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Syntax.Query;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using TextChange = Renvilia.LanguageServer.Protocol.TextDocumentContentChangeEvent;

namespace Renvilia.PHP.LanguageServer.Text;

/// <summary>
/// A language server instance of a single text document.
/// </summary>
internal sealed class PhpTextDocument : TextDocument, ITextProjection
{
    /// <summary>
    /// Gets the current content snapshot.
    /// </summary>
    public ITextSnap CurrentSnapshot { get; private set; } = null!;

    /// <summary>
    /// The text projection.
    /// </summary>
    private TextProjection _projection = null!;

    /// <summary>
    /// Set only through the HasSyntaxErrors setter when the parsed snapshot is still the current
    /// one; nothing in this class reads it back.
    /// </summary>
    private bool _hasSyntaxErrors;
    private TokensBuffer? _tokens;
    private int _disposed;
    /// <summary>
    /// Created lazily by CurrentSnapshotToken and cancelled, disposed and cleared on every text
    /// update and on Dispose, so a token only lives for one snapshot.
    /// </summary>
    private CancellationTokenSource? _current_snapshot_token;
    /// <summary>
    /// Cleared whenever language features change, so the next GetOrParse reparses even if no edit
    /// is pending.
    /// </summary>
    private IFileInfo? _current_node;
    private TypeMembersReferences? _current_references;

    /// <summary>
    /// Gets the projection.
    /// </summary>
    public ITextProjection Projection => (ITextProjection)this._projection ?? this;

    /// <summary>
    /// The project being developed.
    /// </summary>
    public IProjectContainer Project { get; private set; }

    /// <inheritdoc cref="ITextProjection" />
    public TextMapping TextMapping => new TextMapping(Projection);

    public ILineBreaks Lines => CurrentSnapshot.LineBreaks;

    /// <summary>
    /// The version of the currently generated AST.
    /// </summary>
    public VersionStamp Version { get; private set; }

    /// <summary>
    /// Determines whether the document is open in the editor.
    /// </summary>
    public bool IsInEditor => this.SourceSnapshot.Owner == this;

    /// <summary>
    /// Determines whether last AST generation was incomplete.
    /// </summary>
    public bool HasIncompleteAst { get; private set; }

    /// <summary>
    /// Determines whether last AST generation contained syntax errors.
    /// </summary>
    private bool HasSyntaxErrors { set => _hasSyntaxErrors = value; }

    /// <summary>
    /// Available language features.
    /// </summary>
    public LanguageFeatures LanguageFeatures
    {
        // The initial value is the 0x7FFF0 flag set given at the field; the constructors overwrite
        // it with the caller's features.
        get => _features;
        set
        {
            if (_features != value)
            {
                _features = value;
                // Tokens depend on the feature set, so a changed set drops the whole buffer
                // instead of invalidating from an offset.
                _tokens = null; // invalidate
                _current_node = null;
            }
        }
    }

    /// <summary>
    /// Gets the token projection matching projected text buffer.
    /// </summary>
    public TokensBuffer TokensBuffer => _tokens ?? Interlocked.CompareExchange(ref _tokens, new TokensBuffer(CurrentSnapshot, LanguageFeatures), null) ?? _tokens;

    /// <summary>
    /// Whether the document is disposed.
    /// </summary>
    public bool IsDisposed => _disposed > 0;

    /// <summary>
    /// Cancellation token that gets cancelled when current text snapshot gets renewed.
    /// </summary>
    public CancellationToken CurrentSnapshotToken
    {
        // Racing callers may each allocate a source; CompareExchange keeps only the first, and
        // every caller then reads the stored one. A losing source is left for the collector
        // without being disposed.
        get
        {
            var cts = _current_snapshot_token;
            if (cts == null)
            {
                Interlocked.CompareExchange(ref _current_snapshot_token, new CancellationTokenSource(), null);
                cts = _current_snapshot_token;
            }

            // If RefreshCancellationSource clears the field between the exchange and this read,
            // cts can be null here; the null-forgiving operator does not guard against that.
            return cts!.Token;
        }
    }

    /// <summary>
    /// Builds the corresponding projection if <paramref name="snapshot"/> is a blade file and sets <paramref name="contentSnapshot"/> to the mapped content snapshot.
    /// </summary>
    /// <param name="uri">The file URI.</param>
    /// <param name="snapshot">The original snapshot.</param>
    /// <param name="contentSnapshot">The content snapshot. Same as <paramref name="snapshot"/> unless updated.</param>
    /// <param name="projection">The built projection, if any. Null otherwise.</param>
    private static void BuildProjection(ClientUri uri, ITextSnap snapshot, out ITextSnap contentSnapshot, out TextProjection projection)
    {
        // Only blade templates get a projection; for every other file the content snapshot is the
        // source snapshot and Projection falls back to this document.
        if (uri.Uri.IsBladeFile())
        {
            projection = BladeProjectionUtils.CreateBladeProjection(snapshot);
            contentSnapshot = projection.ContentSnapshot;
        }
        else
        {
            projection = null;
            contentSnapshot = snapshot;
        }
    }

    private LanguageFeatures _features = (LanguageFeatures)0x7FFF0;
    private readonly List<DirtySnapshot> _dirty_snapshots = new List<DirtySnapshot>();

    /// <summary>
    /// Creates new <see cref="PhpTextDocument"/> from a <see cref="Project"/> item.
    /// Primary usage is for creating a new text document when its open in the editor or it explicitly exists:
    /// there needs to be a project file item for the URI.
    /// </summary>
    public PhpTextDocument(IProject project, ClientUri uri, string text, LanguageFeatures features, VersionStamp version) : base(uri, text, version.Version)
    {
        // The base constructor must run first because SourceSnapshot comes from it.
        BuildProjection(uri, this.SourceSnapshot, out var contentSnap, out var projection);

        this.Project = (IProjectContainer)project;
        this.CurrentSnapshot = contentSnap;
        // Goes through the property setter, which also clears _tokens and _current_node if the
        // value differs from the default.
        this.LanguageFeatures = features;
        this.Version = version;
        this._projection = projection;
    }

    /// <summary>
    /// Creates new <see cref="PhpTextDocument"/> based on known data, <see cref="ITextSnap"/> impl. cannot be replaced.
    /// Primary usage is for consuming the in-memory files synchronized by the client.
    /// </summary>
    public PhpTextDocument(IProjectContainer project, ClientUri uri, ITextSnap text, LanguageFeatures languageFeatures, VersionStamp version) : base(uri, text)
    {
        BuildProjection(uri, text, out var contentSnap, out var projection);

        this.Project = project;
        this.CurrentSnapshot = contentSnap;
        this.LanguageFeatures = languageFeatures;
        this.Version = version;
        this._projection = projection;
    }

    #region Incremental changes

    /// <summary>
    /// Applies edit changes the document.
    /// </summary>
    public override bool ApplyChanges(int version, params TextChange[] changes)
    {
        // Holds at most 16 non-whitespace tokens from around the edit, captured before the base
        // class changes the text.
        Span<TokenInfo> tokenStateBeforeChanges = stackalloc TokenInfo[16];
        // Must run before base.ApplyChanges; it reads the token buffer and mapping of the old
        // text.
        TextChangeSideEffectHelper.StateRegister effects = TextChangeSideEffectHelper.GetStateAt(tokenStateBeforeChanges, this, changes);

        var success = base.ApplyChanges(version, changes);
        // Update can return false when the new stamp is not newer than Version; then no dirty
        // snapshot is queued even though the base text changed.
        if (success && Update(this.SourceSnapshot, this._features))
        {
            // Compares the token window captured before the edit with the window at the same
            // offset in the invalidated buffer.
            var effect = effects.changeEffect | TextChangeSideEffectHelper.GetEffect(tokenStateBeforeChanges, this.TokensBuffer, effects);

            lock (this._dirty_snapshots)
            {
                // Snapshots queue in edit order; ParseDirty pops from the end, so the newest is
                // tried first.
                this._dirty_snapshots.Add(new DirtySnapshot(this.CurrentSnapshot, effect));
            }
        }

        return success;
    }

    /// <summary>
    /// Updates projection with given source snapshot.
    /// </summary>
    private bool Update(ITextSnap snapshot, LanguageFeatures features)
    {
        // The stamp pairs the UTC time with the snapshot's version number; an update is applied
        // only when it compares newer than the current Version.
        var newVersion = new VersionStamp(DateTime.UtcNow, snapshot.Version.VersionNumber);
        if (Version < newVersion)
        {
            BuildProjection(Uri, snapshot, out var contentSnap, out var projection);

            this.LanguageFeatures = features;
            UpdateText(contentSnap, projection, newVersion);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Replaces projection, version and content.
    /// </summary>
    private void UpdateText(ITextSnap contentSnap, TextProjection projection, VersionStamp version)
    {
        // The old snapshot is kept so the first changed offset can be found and the token buffer
        // invalidated only from there.
        var snapshot = this.CurrentSnapshot;
        this.CurrentSnapshot = contentSnap;
        this.Version = version;
        this._projection = projection;

        if (this._tokens != null)
        {
            this._tokens.Invalidate(DetermineFirstChange(snapshot, this.CurrentSnapshot), this.CurrentSnapshot);
        }

        // Cancels work tied to the previous snapshot after the new content is in place.
        RefreshCancellationSource();
    }

    /// <summary>
    /// A stack of source snapshot that needs to be parsed in order for the resulting AST to be synchronized with <see cref="CurrentSnapshot"/>.
    /// </summary>
    private readonly struct DirtySnapshot
    {
        public readonly ITextSnap ContentSnapshot; // source text as client sees it
        public readonly TextChangeSideEffect Effect;

        public DirtySnapshot(ITextSnap snapshot, TextChangeSideEffect effect)
        {
            this.ContentSnapshot = snapshot;
            this.Effect = effect;
        }

        public override string ToString()
        {
            return $"Snapshot {ContentSnapshot?.Version.VersionNumber} ({Effect})";
        }
    }

    #endregion

    #region AST parsing

    /// <summary>
    /// Updates the AST for the currently known snapshot.
    /// </summary>
    private void UpdateCurrentAst(GlobalCode ast)
    {
        this._current_node = global::PHP.VisualStudio.Language.Nodes.Ast.GlobalCodeNode.GetNode(ast);

        // Any references counter was built from the old AST and is discarded so GetTypeMembers
        // rebuilds it on demand.
        DisposeReferencesCounter();
    }

    /// <summary>
    /// Disposes related references if any.
    /// </summary>
    public void DisposeReferencesCounter() => Interlocked.Exchange(ref this._current_references, null)?.Dispose();

    /// <summary>
    /// Parses pending snapshots newest first and stops at the first one that produces an AST.
    /// Returns false when none did, including when nothing was pending.
    /// </summary>
    private bool ParseDirty(string caller)
    {
        // This count is read without the lock as a quick check; it is checked again under the
        // lock.
        if (this._dirty_snapshots.Count != 0)
        {
            lock (this._dirty_snapshots)
            {
                // With an incomplete AST, leading edits that had no side effect are dropped from
                // the front of the queue, oldest first.
                if (HasIncompleteAst)
                {
                    // skip snapshots whose change had no side effect
                    while (this._dirty_snapshots.Count != 0 && this._dirty_snapshots[0].Effect == TextChangeSideEffect.None)
                        this._dirty_snapshots.RemoveAt(0);
                }

                while (this._dirty_snapshots.TryPop(out var s))
                {
                    if (TryParseSnapshot(s.ContentSnapshot, caller))
                    {
                        // Older snapshots are discarded once a newer one parses, since the
                        // resulting AST supersedes them.
                        this._dirty_snapshots.Clear();
                        return true;
                    }
                }
            }
        }

        // Falls back to the current snapshot when no AST exists yet; for an open document a failed
        // parse still leaves an empty AST, so callers get a node.
        if (this._current_node == null && !TryParseSnapshot(this.CurrentSnapshot, caller) && IsInEditor)
        {
            // Used only when the document is open in the editor; closed documents stay without a
            // node.
            UpdateCurrentAst(new PhpSourceUnit(this, this.CurrentSnapshot).ParseEmptyAst(this.Project));
        }

        return false;
    }

    private bool TryParseSnapshot(ITextSnap snapshot, string caller)
    {
        var workspaceProject = this.Project as WorkspaceProject;

        // parses the dirty snapshot and updates
        var unit = new PhpSourceUnit(this, snapshot);
        if (PhpSourceUnit.ParseUnit(unit, this.Project, this.IsInEditor, out var errors, out _))
        {
            UpdateCurrentAst(unit.Ast!);

            if (IsInEditor && !IsDisposed)
            {
                // DonotUpdateUnchangedFile is added when the parse had syntax errors.
                var flags = ContainerUpdateFlags.UpdateReferences | ContainerUpdateFlags.RehashIndirectIncludeTable;

                if (unit.HasSyntaxErrors)
                {
                    flags |= ContainerUpdateFlags.DonotUpdateUnchangedFile;
                }
                
                workspaceProject?.UpdateNode(_current_node!, snapshot.GetText(), flags);
            }
            else
            {
                // When the document is not open or is disposed, the unit's source snapshots are
                // freed instead of being pushed to the workspace.
                unit.FreeSourceSnapshots();
            }
        }

        // Errors and AST flags are published only for the current snapshot, so parsing an older
        // dirty snapshot does not overwrite them.
        if (snapshot == CurrentSnapshot && !IsDisposed)
        {
            workspaceProject?.UpdateErrors(unit, errors);

            HasIncompleteAst = unit.HasIncompleteAst;
            HasSyntaxErrors = unit.HasSyntaxErrors;
        }

        // Success means an AST exists, even one that has syntax errors.
        return unit.Ast != null;
    }

    public IFileInfo? GetOrParse(AstVersionContract what = AstVersionContract.LatestValid, [CallerMemberName] string? caller = "unknown")
    {
        // The Cached contract returns whatever node exists without parsing, so it may be stale or
        // null.
        if (what != AstVersionContract.Cached)
            ParseDirty(caller!);

        return _current_node;
    }

    /// <summary>
    /// A persistent references counter for a type.
    /// </summary>
    public ITypeMembersReferences? GetTypeMembers(QualifiedName name, NodeKind member, IWorkerFactory? iworkers)
    {
        // Fast path through the existing counter before any parse is triggered.
        if (_current_references?.TryGetTypeMembers(name, member, out var counter) == true)
            return counter;

        if (GetOrParse() is { } file && file.Ast.GetDeclaredTypes().FirstOrDefault(name) is TypeDecl decl)
        {
            return GetTypeMembers(decl, member, iworkers);
        }

        return null;
    }

    /// <summary>
    /// A persistent references counter for a type.
    /// </summary>
    public ITypeMembersReferences? GetTypeMembers(TypeDecl decl, NodeKind member, IWorkerFactory? iworkers)
    {
        if (decl == null)
            return null;

        var counter = this._current_references;
        if (counter == null)
        {
            if (GetOrParse() is not { Ast: not null } file)
                return null;

            var newCounter = new TypeMembersReferences(this.Project, file);
            // Concurrent callers may each build a counter; only the first is stored, and the loser
            // is disposed.
            if (Interlocked.CompareExchange(ref this._current_references, newCounter, null) is { } existing)
            {
                newCounter.Dispose();
                counter = existing;
            }
            else
            {
                counter = newCounter;
            }
        }

        return counter?.GetTypeMembers(decl, member, iworkers);
    }

    #endregion

    #region ITextProjection

    /// <summary>
    /// Without a projection the document acts as an identity projection over its current snapshot.
    /// </summary>
    ILineBreaks ITextProjection.SourceSnapshot => _projection == null ? CurrentSnapshot : _projection.SourceSnapshot;
    ILineBreaks ITextProjection.ContentSnapshot => _projection == null ? CurrentSnapshot : _projection.ContentSnapshot;
    IReadOnlyList<ProjectionArtifact>? ITextProjection.ProjectionMapping => _projection?.ProjectionMapping;

    #endregion

    #region CancellationTokenSource

    /// <summary>
    /// Cancels the synchronization completion token, if any, and replaces it with a new one.
    /// </summary>
    private void RefreshCancellationSource()
    {
        var cts = Interlocked.Exchange(ref this._current_snapshot_token, null);
        if (cts != null)
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    #endregion

    #region IDisposable

    public override void Dispose()
    {
        // The exchange makes the snapshot freeing and base disposal run only once; the references
        // counter and cancellation source are cleared on every call.
        if (Interlocked.Exchange(ref this._disposed, 1) == 0)
        {
            SpanUtils.GetSourceUnit(_current_node)?.FreeSourceSnapshots();
            base.Dispose();
        }

        DisposeReferencesCounter();
        RefreshCancellationSource();
    }

    #endregion
}
