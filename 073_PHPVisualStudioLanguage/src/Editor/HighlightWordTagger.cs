/*
 * Highlights every reference to the PHP element under the caret as text markers. Caret moves,
 * buffer edits and AST changes each schedule a delayed update through `_delay`. When the delay
 * fires, the tagger finds the node at the caret in the current AST and compares it with the
 * previous node. Only a different node triggers a reference search, whose spans are stored with
 * the AST's text version. `GetTags` maps those stored spans onto whatever snapshot the editor asks
 * for. A shared `_version` counter lets later updates make earlier, slower results stale, and
 * `_refs` lets several owners share one instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Refactoring;
using PHP.VisualStudio.Language.Refactoring.Implementation;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Editor
{
	internal sealed class HighlightWordTagger : ITagger<TextMarkerTag>, IDisposable
	{
		#region Fields & Properties

        ITextBuffer _buffer;
		ITextView _view; // null if disposed
		bool _disposed;
        /// <summary>
        /// Starts at zero and the constructor does not raise it, so each owner must call `AddRef`
        /// once; `Dispose` only tears down when the count returns to zero.
        /// </summary>
        int _refs;
        DelayAction _delay = new DelayAction();
        readonly IOptionsService _options;

		/// <summary>
		/// With no options service, highlighting counts as enabled.
		/// </summary>
		bool Enabled { get { return _options == null || _options.AdvancedOptions.HighlightRefs; } }

        /// <summary>
        /// Incremented on each caret update; any result carrying a smaller number is ignored by
        /// `HandleNodeAtChange` and `HandleTagsChange`.
        /// </summary>
        int _version;
        /// <summary>
        /// Span coordinates belong to `_tagsVersion`, the AST's text version, not necessarily the
        /// current snapshot.
        /// </summary>
        List<Span> _tags;
        ITextVersion _tagsVersion;
        /// <summary>
        /// The node that produced the current tags; the next update compares against it to skip a
        /// redundant reference search.
        /// </summary>
        INodeInfo _nodeAt;

		static readonly TextMarkerTag s_Marker = new TextMarkerTag("MarkerFormatDefinition/HighlightedReference");
		#endregion

		#region Lifetime Management

        public void AddRef()
        {
            Interlocked.Increment(ref _refs);
        }

		public HighlightWordTagger(ITextView view, ITextBuffer buffer )
		{
            ExceptionUtils.ThrowIfNull(view);
            ExceptionUtils.ThrowIfNull(buffer);

            this._buffer = buffer;
            this._view = view;
            this._options = OptionsService.GetOptions();

            view.Caret.PositionChanged += OnCaretPositionChanged;

            buffer.Changed += BufferChanged;

			AstProvider.GetProvider(buffer).AstChanged += AstChanged;

            _delay.Elapsed += delay_Elapsed;
		}

        void BufferChanged(object sender, TextContentChangedEventArgs e)
        {
            // new version only
            if (e.AfterVersion.ReiteratedVersionNumber != e.BeforeVersion.ReiteratedVersionNumber)
            {
                ClearTags();
                _delay.InvokeAfter(250);
            }
        }

        void AstChanged(object sender, EventArgs e)
        {
            _delay.InvokeAfter(250);
        }

        void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            // Moving within a highlighted span keeps the tags; leaving one clears them and uses
            // the shorter 100 ms delay.
            if (e.NewPosition != e.OldPosition && !IsCaretInsideTags(_buffer, e.NewPosition, _tags))
            {
                ClearTags();
                _delay.InvokeAfter(100);
            }
        }
        
        #region Helpers

        static bool IsCaretInsideTags(ITextBuffer buffer, CaretPosition caretpos, List<Span> tags)
        {
            if (tags != null && tags.Count > 0)
            {
                SnapshotPoint? sp = caretpos.Point.GetPoint(buffer, PositionAffinity.Successor);
                if (sp.HasValue)
                {
                    int position = sp.Value.Position;

                    foreach (var tag in tags)
                    {
                        // With a tag [10,15), caret positions 10 through 15 all count as inside,
                        // so a caret just past a word keeps its highlight.
                        if (tag.Contains(position) || tag.End == position)  // end included
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        
        #endregion

        void delay_Elapsed(object sender, EventArgs e)
        {
            if (_disposed || _view == null)
                return;

            // wait till the changes of the last version are fully reflected in the AST
            if (AstProvider.GetProvider(_buffer).PendingChange)
            {
                _delay.InvokeAfter(100);
                return;
            }
            
            this.UpdateAtCaretPosition(_view.Caret);
        }

        void UpdateAtCaretPosition(ITextCaret caret)
        {
            if (_disposed)
                return;

            SnapshotPoint? snapshotposition;

            try
            {
                // Maps the view's caret into `_buffer`; the result has no value when the caret
                // cannot be mapped there.
                snapshotposition = caret.Position.Point.GetPoint(_buffer, PositionAffinity.Successor);
            }
            catch
            {
                return; // stale version spans passed to CaretPoint.GetPoint(buffer)
            }
			
            if (snapshotposition.HasValue && Enabled)
            {
				var snapshot = snapshotposition.Value.Snapshot;
				var position = snapshotposition.Value.Position;

				// Pre-incrementing makes any update still in flight carry an older version, so its
				// results are dropped.
				UpdateTags(snapshot, position, ++_version);
            }
			else
            {
				ClearTags();
			}
        }

        void ClearTags()
        {
            _nodeAt = null;

            // Passes the current `_version` so `HandleTagsChange` accepts it; the empty array sets
            // `_tags` to null.
            this.HandleTagsChange(_version, EmptyArray<NodeReference>.Instance, null); // no dispatch invoke needed (only called from UI thread)
        }

        #region UpdateTags

        /// <summary>
        /// Returns true only when the version is current and the node differs by kind, name, type
        /// names or scope start. Two nulls are reference-equal and return false; null versus
        /// non-null returns true.
        /// </summary>
        bool HandleNodeAtChange(int version, INodeInfo nodeAt)
        {
            if (version != _version)
                return false;

            var prev = _nodeAt;

            Debug.Assert(version == _version);
            Debug.Assert(Thread.CurrentThread.ManagedThreadId == ((IWpfTextView)_view).VisualElement.Dispatcher.Thread.ManagedThreadId);

            if (ReferenceEquals(prev, nodeAt))
                return false;

            if (prev == null || nodeAt == null)
                return true;

            if (prev.NodeKind == nodeAt.NodeKind && prev.ElementName == nodeAt.ElementName &&
                ArrayUtils<QualifiedName>.Equals(prev.TypeNames.ToArray(), nodeAt.TypeNames.ToArray()))
            {
                var scope1 = Renvilia.PHP.Text.Span.Invalid;
                var scope2 = Renvilia.PHP.Text.Span.Invalid;

                if (prev.Scope != null)
                    scope1 = prev.Scope.Span;
                if (nodeAt.Scope != null)
                    scope2 = nodeAt.Scope.Span;

                // Only scope starts are compared, and two scope-less nodes both hold
                // `Span.Invalid`, so they count as the same element.
                return (scope1.Start != scope2.Start);
            }
            else
            {
                return true;
            }
        }

        void HandleTagsChange(int version, IEnumerable<NodeReference> tags, ITextVersion tagsVersion)
        {
            if (version != _version)
                return;

            Debug.Assert(version == _version);
            Debug.Assert(Thread.CurrentThread.ManagedThreadId == ((IWpfTextView)_view).VisualElement.Dispatcher.Thread.ManagedThreadId);

            var prev = _tags;

            // Only a collection is checked for emptiness; an empty non-collection sequence takes
            // the else branch and stores an empty list.
            if (tags == null || (tags is System.Collections.ICollection && ((System.Collections.ICollection)tags).Count == 0))
            {
                this._tags = null;
                this._tagsVersion = null;
            }
            else
            {
                // Invalid spans are dropped before conversion to Visual Studio spans.
                this._tags = tags.Where(t => t.Span.IsValid).Select(t => t.Span.ToVsSpan()).ToList();
                this._tagsVersion = tagsVersion;
            }

            // raise highlighing changed if necessary
            if ((object)prev != _tags)
            {
                this.RaiseTagsChanged();
            }
        }

        void RaiseTagsChanged()
        {
            var changed = this.TagsChanged;
            if (changed != null && !_disposed)
            {
                // raise TagsChanged event for entire file (because we need to update margin as well)
                var snapshot = _buffer.CurrentSnapshot;
                var all = new SnapshotSpan(snapshot, new Span(0, snapshot.Length));

                Utils.Dispatch(_view, changed, this, new SnapshotSpanEventArgs(all));
            }
        }

		void UpdateTags(ITextSnapshot snapshot, int position, int version)
		{
			// Returns without changing tags when the buffer has no project or the AST has no
			// recorded text version.
			var providers = AstProvider.GetProvider(snapshot.TextBuffer);
			var project = providers.Project;
			if (project == null)
				return;

			//
			var ast = providers.Ast;
			var types = new RefactoringTypeProvider(project.Analysis.Tables, null);
            var astsnapshot = AstProperties.GetTextVersion(ast);
            if (astsnapshot == null)
                return;

            var gc = GlobalCodeNode.GetNode(ast);

			// fix position to current snapshot (in case the AST has not updated yet)
			int astposition = Utils.TrackPosition(position, snapshot.Version, astsnapshot);

			// find node
			var nodeAt = FindNodeAtForHighlighting(gc, astposition, types);

            // check
            if (HandleNodeAtChange(version, nodeAt)) // only on UI thread
            {
                // find references
                var refs = RefactoringFactory.FindReferencesAt(
                    new[] { gc },
                    types,
                    nodeAt);

                // update (will be invoked in UI dispatcher anyway, enqueue state update)
                HandleTagsChange(version, refs, astsnapshot);
            }

            // Recorded whether or not a search ran, so the next caret update compares against this
            // node.
            this._nodeAt = nodeAt;
		}

		static INodeInfo FindNodeAtForHighlighting(GlobalCodeNode node, int astposition, ITypeProvider types)
		{
			INodeInfo nodeAt = RefactoringFactory.FindNodeAt(node, astposition, types, true);

			// A keyword that is a break target is rewritten to the element name "break" before
			// references are searched.
			if (nodeAt != null && nodeAt.NodeKind == NodeKind.Keyword &&
				RefactoringFacts.IsBreakTargetKeyword(nodeAt.ElementName))
			{
				// FindNodeAt gives us the wrong node for break targets
				// let's ask more precisely:
				nodeAt = NodeInfo.FromNodeInfo(nodeAt).WithElementName("break");
            }

			return nodeAt;
		}

		#endregion

        #endregion

        #region ITagger

        /// <summary>
        /// Stored spans are tracked from `_tagsVersion` to the requested snapshot with
        /// edge-exclusive tracking. Every tag is returned regardless of which spans were requested.
        /// A snapshot from another buffer, an empty request or a disposed tagger yields an empty
        /// result.
        /// </summary>
        public IEnumerable<ITagSpan<TextMarkerTag>> GetTags(NormalizedSnapshotSpanCollection spans)
		{
            var tags = ArrayUtils<ITagSpan<TextMarkerTag>>.Empty;

            // Fields are read once into locals so the list and its version stay paired even if an
            // update replaces them meanwhile.
            var tagsref = this._tags;
            var tagsVersion = this._tagsVersion;

            if (tagsref != null && tagsref.Count>0 && tagsVersion != null)
            {
                if (spans.Count > 0 && !_disposed)
                {
                    var snapshot = spans[0].Snapshot;
                    if (snapshot.TextBuffer == _buffer)
                    {
                        tags = new ITagSpan<TextMarkerTag>[tagsref.Count];
                        for (int i = 0; i < tags.Length; i++)
                        {
                            var span = tagsref[i].TrackSpan(tagsVersion, snapshot.Version, SpanTrackingMode.EdgeExclusive);
                            tags[i] = new TagSpan<TextMarkerTag>(new SnapshotSpan(snapshot, span), s_Marker);
                        }
                    }
                }
            }

            return tags;
		}

		public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

		#endregion

        #region IDisposable

        public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

        /// <summary>
        /// Each call decrements `_refs`; only the call reaching zero unhooks the caret, buffer and
        /// AST events and removes the tagger's buffer property.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (!_disposed && Interlocked.Decrement(ref _refs) == 0)
            {
                if (disposing)
                {
                    _delay.Dispose();

					_buffer.Properties.RemoveProperty(typeof(HighlightWordTagger));

                    _buffer.Changed -= BufferChanged;

                    // Nulling `_view` makes `delay_Elapsed` return early if a delay callback still
                    // arrives.
                    _view.Caret.PositionChanged -= OnCaretPositionChanged; _view = null;

					AstProvider.GetProvider(_buffer).AstChanged -= AstChanged;

                    _tags = null; // prevention of tags/snapshots/buffers joining (we use buffer == null for runtime checks)
                    _tagsVersion = null;
                }

                // Set even when `disposing` is false, so later calls neither decrement the count
                // again nor unhook twice.
                _disposed = true;
            }
        }

        #endregion
	}
}
