using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Text.Tagging;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.CodeSense.Parser.Fragments;
using Renvilia.VisualStudio.Shell;
using PHP.VisualStudio.Language.Ast;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Editor.Structure;
using PHP.VisualStudio.Language.Nodes;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace PHP.VisualStudio.Language.Editor.Outlining
{
    #region Tagger

    /// <summary>
    /// Tagger that returns outlining tagging infomation based on <see cref="CodeFragment"/> elements in text buffer.
    /// </summary>
    sealed class OutliningFromFragmentsTagger : ITagger<IOutliningRegionTag>
    {
        #region Fields & Properties

        /// <summary>
        /// Current <see cref="ITextBuffer"/>.
        /// </summary>
        private readonly ITextBuffer _buffer;

        /// <summary>
        /// Parsed tokens.
        /// </summary>
        private readonly TokensBuffer _tokens;

        /// <summary>
        /// Parsed fragments.
        /// </summary>
        private readonly FragmentsList _fragments;

        /// <summary>
        /// Editor options.
        /// </summary>
        private readonly IAdvancedOptions _options;

        /// <summary>
        /// A value indicating whether this instance is disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Regions.
        /// </summary>
        private List<PhpBlockTag> _tags;

        /// <summary>
        /// Delay for process text buffer in milliseconds.
        /// </summary>
        private static int ProcessBufferDelay
        {
            get { return DevelopmentUtils.IsTesting ? 10 : 1000; }
        }

        /// <summary>
        /// The delay helper action.
        /// </summary>
        private DelayAction _action = new DelayAction();

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="OutliningFromFragmentsTagger"/> class.
        /// </summary>
        /// <param name="buffer">Instance of the associated <see cref="ITextBuffer"/>.</param>
        public OutliningFromFragmentsTagger(ITextBuffer buffer)
        {
            ExceptionUtils.ThrowIfNull(buffer);

            this._buffer = buffer;
            this._fragments = FragmentsProvider.GetFragments(buffer);
            this._tokens = TokensProvider.GetTokens(buffer);
            this._options = OptionsService.GetOptions().AdvancedOptions;
            this._action.Elapsed += _action_Elapsed;

            buffer.PostChanged += Buffer_PostChanged;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Iterate text buffer adding outlining elements as IPhpBlock to the tags list.
        /// </summary>
        private List<PhpBlockTag> CollectRegions(ITextSnapshot snapshot)
        {
            // The previous region count is used as the capacity guess, since an edit rarely
            // changes it much; 16 is used before any collection.
            var tags = new List<PhpBlockTag>(_tags != null ? _tags.Count : 16);
            var errors = new List<CommonError>();

            OutliningHelper.RegionsFromFragmentsHelper.CollectRegions(
                snapshot,
                tags,
                _tokens,
                _fragments.GetFragments<CodeFragment>(),
                _options,
                errors);

            var tree = AstProvider.GetProvider(_buffer);
            // Errors are tagged with the snapshot version so that stale outlining errors can be
            // told apart from those of newer text.
            tree.SetErrors(AstProvider.ErrorSource.Outlining, errors.ToArray(), snapshot.Version);

            return tags;
        }

        /// <summary>
        /// Event handler for collecting regions().
        /// </summary>
        private void _action_Elapsed(object sender, EventArgs e)
        {
            // Regions are only rebuilt once a syntax tree exists for the current snapshot;
            // otherwise the previous tags stay in place and no change is raised.
            if (AstProvider.GetProvider(_buffer).CurrentSnapshotAst != null)
            {
                // Regions are built against the snapshot current when the delay fires, not the one
                // that raised the change, so a burst of edits costs one rebuild.
                _tags = CollectRegions(_buffer.CurrentSnapshot);
                RaiseTagsChanged();
            }
        }

        /// <summary>
        /// Event handler triggered after buffer change.
        /// </summary>
        private void Buffer_PostChanged(Object sender, EventArgs e)
        {
            // Each change restarts the delay, so collection runs only after typing pauses for one
            // second, or 10 ms under tests.
            _action.InvokeAfter(ProcessBufferDelay);
        }

        /// <summary>
        /// Raises the <see cref="TagsChanged"/> event, with span changing whole buffer.
        /// </summary>
        private void RaiseTagsChanged()
        {
            var tc = TagsChanged;
            // No notification is raised after Dispose, even if a delayed rebuild completes late.
            if (tc != null && !_disposed)
            {
                var snapshot = _buffer.CurrentSnapshot;
                // The whole buffer is reported as changed because a rebuild can add, drop or move
                // regions anywhere.
                tc(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, new Span(0, snapshot.Length))));
            }
        }
        #endregion

        #region ITagger Member

        /// <summary>
        /// Occurs when tags changes.
        /// </summary>
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        /// <summary>
        /// Gets tags for outlining.
        /// </summary>
        /// <param name="spans">The spans.</param>
        public IEnumerable<ITagSpan<IOutliningRegionTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // non empty subset, buffer is not disposed
            if (spans.Count != 0 && !_disposed)
            {
                var snapshot = spans[0].Snapshot;

                // Only the first request collects synchronously; later requests reuse the last
                // result until the delayed rebuild replaces it.
                if (_tags == null)
                {
                    _tags = CollectRegions(snapshot);
                }

                if (_tags.Count != 0)
                {
                    // Stored spans belong to the snapshot they were collected from; EdgeExclusive
                    // translation keeps text typed at a region's edge outside that region until
                    // the next rebuild.
                    return from t in _tags
                           select new TagSpan<PhpBlockTag>(t.Span.TranslateTo(snapshot, SpanTrackingMode.EdgeExclusive), t);
                }
            }

            return ArrayUtils<ITagSpan<OutliningRegionTag>>.Empty;
        }
        #endregion

        #region IDisposable Member

        /// <summary>
        /// Disposes object and unregister.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposes object and optionally its resource.
        /// </summary>
        /// <param name="disposing">a value indicating whether dispose resources.</param>
        void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Unsubscribing first stops new edits from scheduling a rebuild while the
                    // delay helper is being disposed.
                    _buffer.PostChanged -= Buffer_PostChanged;
                    _buffer.Properties.RemoveProperty(typeof(OutliningFromFragmentsTagger));
                    _action.Dispose();
                }

                _disposed = true;
            }
        }
        #endregion

    }

    /// <summary>
    /// Provide instance of a PHP tagger for outlining.
    /// </summary>
    public static class PhpOutliningFromFragmentsTaggerProvider
    {
        /// <summary>
        /// Create a new tagger for the given buffer.
        /// </summary>
        /// <param name="buffer">The text buffer.</param>
        /// <returns>The newly created instance of the tagger.</returns>
        public static ITagger<IOutliningRegionTag> CreateTagger(ITextBuffer buffer)
        {
            // Only one tagger exists per buffer: later calls return the instance stored in the
            // buffer properties, and Dispose removes that entry so the next call builds a fresh
            // tagger.
            return buffer.Properties.GetOrCreateSingletonProperty(() => new OutliningFromFragmentsTagger(buffer));
        }
    }

    #endregion

    #region Handler

    /// <summary>
    /// User handler for Php Outlining.
    /// </summary>
    internal sealed class OutliningHandler
    {
        /// <summary>
        /// Method used to collapse to definitions
        /// </summary>
        /// <param name="view"><see cref="ITextView"/> to collapse to definitions on.</param>
        public static void CollapseToDefinitions(ITextView view)
        {
            ExceptionUtils.ThrowIfNull(view);

            var manager = EditorParts.OutliningManagerService.GetOutliningManager(view);

            if (manager != null)
            {
                var span = SpanUtils.SnapshotSpan(view.TextBuffer.CurrentSnapshot);

                // Outlining may have been switched off for the view; without enabling it the
                // expand and collapse calls would have no regions to act on.
                manager.Enabled = true;
                // Expanding first, then collapsing, leaves exactly the regions marked as collapsed
                // by default closed, whatever state the user left them in; reversing the order
                // would let the expand undo the collapse where both filters overlap.
                manager.ExpandAll(span, c => !c.Tag.IsDefaultCollapsed);
                manager.CollapseAll(span, c => c.Tag.IsDefaultCollapsed);

                view.Caret.EnsureVisible();
            }
        }
    }

    #endregion


}
