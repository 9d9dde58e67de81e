using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Editor.Formatter;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PHP.VisualStudio.Language.Classify;
using System.Threading.Tasks;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// Represents a suggestion provider that keeps the suggestion state for a single view.
    /// </summary>
    /// <remarks>
    /// This is supposed to be responsible to get and invoke specific code actions at one or more positions.
    /// This includes lightbulb suggestions, QuickInfo token invocation etc.
    /// </remarks>
    abstract class SuggestionSource : ISuggestionSource
    {
        /// <summary>
        /// Provides additional information to a suggestion action.
        /// This is used to track the use of a feature.
        /// </summary>
        /// <remarks>
        /// If this interface is not implemented, the provider tracks the usage of <see cref="KnownPhpFeatures.CodeActions"/>.
        /// </remarks>
        public interface IPhpFeatureProvider
        {
            /// <summary>
            /// Gets feature being used by this action.
            /// </summary>
            PhpFeature Feature { get; }
        }

        /// <summary>
        /// Represents an action item.
        /// </summary>
        public interface IPhpSuggestedAction
        {
            /// <summary>
            /// Textual representation of the suggestion.
            /// </summary>
            string DisplayText { get; }

            /// <summary>
            /// Invokes the suggestion.
            /// </summary>
            void Invoke(CancellationToken cancellationToken);

            /// <summary>
            /// Determines whether the suggestion can be invoked.
            /// </summary>
            bool Enabled { get; }
        }

        /// <summary>
        /// Simple implementation of a suggestion.
        /// </summary>
        protected class PhpSuggestionAction : IPhpSuggestedAction, IPhpFeatureProvider
        {
            private Action _action;
            private Lazy<bool> _enabled;

            /// <summary>
            /// Gets or sets PHP feature being used by this action.
            /// </summary>
            public PhpFeature Feature { get; set; }

            /// <summary>
            /// Creates a suggestion.
            /// </summary>
            public PhpSuggestionAction(string displayText, Action action, Lazy<bool> enabled = null)
            {
                // A null enabled value means the action is enabled whenever an action delegate
                // exists.
                DisplayText = displayText;
                _action = action;
                _enabled = enabled;
            }

            public static PhpSuggestionAction/*?*/ FromCodeAction(ITextView view, string displayText, ICodeAction/*!*/ action, ITextBuffer buffer, int position, bool reformat = false)
            {
                // Tokens and position are captured now and reused when the action is invoked
                // later.
                var tokens = TokensProvider.GetTokens(buffer);
                // Underscores are doubled because WPF menus treat a single underscore as an
                // access-key marker. An explicit displayText is used as given.
                if (action.IsAppliable(tokens, position))
                    return new PhpSuggestionAction(displayText ?? (action.Title ?? string.Empty).Replace("_", "__"), () =>
                    {
                        var replacements = new List<TextReplacement>();
                        var compoundAction = action as ICompoundCodeAction;
                        if (compoundAction != null)
                            replacements.AddRange(compoundAction.Apply(tokens, position));
                        else
                            replacements.Add(action.Apply(tokens, position));

                        // When there is nothing to apply, no undo unit is opened and no formatting
                        // runs.
                        if (replacements.Count == 0)
                            return;

                        // Starts as an empty span at the first replacement, then grows to cover
                        // every valid replacement's start through start plus new text length.
                        // Example: replacements at 10 (new length 5) and 30 (new length 3) give
                        // the span 10 to 33.
                        Span replacementSpan = new Span(replacements[0].Span.Start, 0);

                        // The undo scope wraps the edit so all replacements undo as one step.
                        // Apply runs before the edit is disposed, because disposing an unapplied
                        // edit discards it.
                        using (new UndoAction(view, displayText ?? action.Title))
                        using (var edit = buffer.CreateEdit())
                        {
                            foreach (var textReplacement in replacements)
                            {
                                // Invalid replacements are skipped here and in the placeholder
                                // pass, so both passes see the same edits.
                                if (textReplacement.IsValid)
                                {
                                    edit.Replace(textReplacement.Span.ToVsSpan(), textReplacement.NewText);

                                    replacementSpan = Span.FromBounds(
                                        Math.Min(replacementSpan.Start, textReplacement.Span.Start),
                                        Math.Max(replacementSpan.End, textReplacement.Span.Start + textReplacement.NewText.Length));
                                }
                            }

                            edit.Apply();
                        }

                        // Position the cursor at PLACEHOLDER if present
                        var actionWithPlaceholder = action as ICodeActionWithPlaceholder;
                        if (actionWithPlaceholder != null)
                        {
                            var placeholderPositions = new List<int>();
                            var offset = 0;
                            foreach (var textReplacement in replacements)
                            {
                                if (textReplacement.IsValid)
                                {
                                    // Positions are shifted by the net length change of earlier
                                    // valid replacements so they point into the edited snapshot.
                                    // This relies on replacements being ordered by ascending
                                    // start. Example: if an earlier replacement turns 4 characters
                                    // into 10, later placeholders move by 6.
                                    var placeholderOffset = textReplacement.NewText.IndexOf(actionWithPlaceholder.Placeholder);
                                    if (placeholderOffset >= 0)
                                        placeholderPositions.Add(textReplacement.Span.Start + placeholderOffset + offset);
                                    offset += textReplacement.NewText.Length - textReplacement.Span.Length;
                                }
                            }

                            if (placeholderPositions.Count > 0)
                            {
                                var selections = new List<Microsoft.VisualStudio.Text.Selection>(placeholderPositions.Count);
                                for (int i = 0; i < placeholderPositions.Count; i++)
                                {
                                    // Placeholder positions are in the edited buffer's current
                                    // snapshot and are mapped to the view's buffer. Positions that
                                    // cannot be mapped are skipped.
                                    var target = view.BufferGraph.CreateMappingPoint(new SnapshotPoint(buffer.CurrentSnapshot, placeholderPositions[i]), PointTrackingMode.Positive).GetPoint(view.TextBuffer, PositionAffinity.Predecessor);
                                    if (target.HasValue)
                                    {
                                        selections.Add(new Microsoft.VisualStudio.Text.Selection(new SnapshotSpan(target.Value, actionWithPlaceholder.Placeholder.Length)));
                                    }
                                }
                                // The first mapped placeholder becomes the primary selection, and
                                // every occurrence is selected.
                                view.GetMultiSelectionBroker().SetSelectionRange(selections, selections[0]);
                            }
                        }

                        // reformat the text if needed
                        if (reformat)
                        {
                            // Formatting runs after the edit and placeholder selection, over the
                            // span computed before the edit. A null formatter leaves the text as
                            // is.
                            IPhpFormatter formatter = PhpFormatterProvider.GetFormatter(view, buffer);

                            if (formatter != null)
                                formatter.FormatPhp(replacementSpan, false);
                        }
                    });

                // Null means the action does not apply at this position, so callers must check for
                // it.
                return null;
            }

            #region IPhpSuggestedAction Members

            /// <summary>
            /// Gets whether the suggestion can be invoked.
            /// </summary>
            public bool Enabled { get { return (_action != null && (_enabled == null || _enabled.Value)); } }

            /// <summary>
            /// Gets displayed text.
            /// </summary>
            public string DisplayText { get; set; }

            /// <summary>
            /// Invokes the action.
            /// </summary>
            public void Invoke(CancellationToken cancellationToken)
            {
                // track the use of a feature
                TrackHelpers.TrackFeature(Feature, null);

                GuardedOperations.Call(this, _action);
            }

            #endregion
        }

        #region SuggestedActionSet, SuggestedAction

        /// <summary>
        /// Adapts an IPhpSuggestedAction to the editor's ISuggestedAction. It has no nested sets,
        /// preview, icon or telemetry id.
        /// </summary>
        private sealed class SuggestedActionDev14 : ISuggestedAction
        {
            private readonly IPhpSuggestedAction _action;

            public SuggestedActionDev14(IPhpSuggestedAction action)
            {
                ExceptionUtils.ThrowIfNull(action);
                _action = action;
            }

            #region ISuggestedAction Members

            public string DisplayText
            {
                get { return _action.DisplayText; }
            }

            public bool HasActionSets
            {
                get { return false; }
            }

            public bool HasPreview
            {
                get { return false; }
            }

            public string IconAutomationText
            {
                get { return null; }
            }

            public Microsoft.VisualStudio.Imaging.Interop.ImageMoniker IconMoniker
            {
                get
                {
                    return new Microsoft.VisualStudio.Imaging.Interop.ImageMoniker();
                }
            }

            public string InputGestureText
            {
                get { return null; }
            }

            public void Dispose()
            {
            }

            public System.Threading.Tasks.Task<IEnumerable<SuggestedActionSet>> GetActionSetsAsync(CancellationToken cancellationToken)
            {
                return null;
            }

            public System.Threading.Tasks.Task<object> GetPreviewAsync(CancellationToken cancellationToken)
            {
                return null;
            }

            public void Invoke(CancellationToken cancellationToken)
            {
                // A disabled action does nothing, and no feature is tracked.
                if (this._action.Enabled)
                {
                    // track the use of a feature
                    TrackHelpers.TrackFeature(KnownPhpFeatures.CodeActions, null);

                    // determine the real feature used
                    var feature = KnownPhpFeatures.CodeActions;
                    // A feature that is not valid falls back to the generic code-actions feature
                    // for the license check.
                    if (_action is IPhpFeatureProvider && ((IPhpFeatureProvider)_action).Feature.IsValid)
                        feature = ((IPhpFeatureProvider)_action).Feature;

                    // check the feature is available (licensed)
                    if (PhpLanguage.IsPackageLicensed(feature, false) == false) return;

                    _action.Invoke(cancellationToken);
                }
            }

            public bool TryGetTelemetryId(out Guid telemetryId)
            {
                telemetryId = Guid.Empty;
                return false;
            }

            #endregion
        }

        #endregion

        protected bool _disposed;
        protected ITextView _view;
        protected ITextBuffer _buffer;
        /// <summary>
        /// Null means no suggestions are offered. It is set through EnableSuggestions and
        /// DisableSuggestions so change events fire.
        /// </summary>
        protected ITrackingSpan _span; // the current tracking span, updated by derived classes

        public SuggestionSource(ITextView view, ITextBuffer buffer)
        {
            ExceptionUtils.ThrowIfNull(view);
            ExceptionUtils.ThrowIfNull(buffer);

            _view = view;
            _buffer = buffer;
        }

        #region ISuggestionSource Members

        /// <summary>
        /// Fires whenever the suggestions change (e.g. appear or disappear).
        /// </summary>
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        /// <summary>
        /// Enumerates the items for this source.
        /// </summary>
        IEnumerable<SuggestedActionSet> ISuggestedActionsSource.GetSuggestedActions(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
        {
            // The range is checked again here, and any failure yields an empty result instead of
            // propagating to the editor.
            if (this.HasSuggestionsAt(range))
            {
                try
                {
                    var span = _span.GetSpan(range.Snapshot);
                    var suggestions = GetActions(span).Select(a => new SuggestedActionDev14(a)).ToArray();
                    // An empty set is returned rather than a set with no actions.
                    if (suggestions.Length > 0)
                        return new[] { new SuggestedActionSet(Category, suggestions, Title, SuggestedActionSetPriority.None, span) };
                }
                catch (Exception ex)
                {
                    ExceptionUtils.HandleException(ex);
                }
            }
            return Enumerable.Empty<SuggestedActionSet>();
        }

        /// <summary>
        /// Determines whether there are suggestions asynchronously.
        /// </summary>
        Task<bool> ISuggestedActionsSource.HasSuggestedActionsAsync(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
        {
            // Runs on a task, so HasSuggestionsAt and GetActions must tolerate being called off
            // the thread that raised the request.
            return Task.Factory.StartNew(() => HasSuggestionsAt(range));
        }

        public bool TryGetTelemetryId(out Guid telemetryId)
        {
            telemetryId = Guid.Empty;
            return false;
        }

        public event EventHandler<EventArgs> SuggestedActionsChanged;
        #endregion

        /// <summary>
        /// Gets a title of the source.
        /// </summary>
        protected abstract string Title { get; }

        /// <summary>
        /// Gets whether suggestions should be shown at all.
        /// </summary>
        /// <remarks>
        /// If this returns <c>true</c>, the source will only provide suggestions if the caret is positioned inside
        /// the span provided by <see cref="_span"/>. Otherwise it will be always active.
        /// </remarks>
        protected abstract bool IsEphemeral { get; }

        /// <summary>
        /// Gets actions for the source.
        /// Caller ensures that <see cref="_span"/> exists and is intersects with <paramref name="span"/>.
        /// </summary>
        protected abstract IEnumerable<IPhpSuggestedAction> GetActions(SnapshotSpan span);
        /// <summary>
        /// Derived sources may override the lightbulb category and otherwise report "Any".
        /// </summary>
        protected virtual string Category { get { return "Any"; } }

        /// <summary>
        /// Returns false when disposed, when no span is tracked, when the range belongs to another
        /// buffer, or when the span does not intersect the range. Exceptions are handled and also
        /// yield false.
        /// </summary>
        private bool HasSuggestionsAt(SnapshotSpan range)
        {
            if (_disposed)
                return false;
            if (_span == null)
                return false;
            if (range.Snapshot.TextBuffer != _buffer)
                return false;

            try
            {
                var span = _span.GetSpan(range.Snapshot);
                return range.IntersectsWith(span) && GetActions(span).Any();
            }
            catch (Exception ex)
            {
                ExceptionUtils.HandleException(ex);
                return false;
            }
        }

        protected void FireActionsChanged()
        {
            // No events are raised after disposal, since the view reference is cleared then.
            if (!_disposed)
            {
                var tags = TagsChanged;
                if (tags != null)
                {
                    var snapshot = _buffer.CurrentSnapshot;
                    // The whole snapshot is reported because the old and new tracked spans may be
                    // anywhere in the buffer.
                    var span = new SnapshotSpan(snapshot, new Span(0, snapshot.Length));
                    Utils.Dispatch(_view, tags, this, new SnapshotSpanEventArgs(span));
                }

                var suggestions = this.SuggestedActionsChanged;
                if (suggestions != null)
                {
                    Utils.Dispatch(_view, suggestions, this, EventArgs.Empty);
                }
            }
        }

        protected void EnableSuggestions(ITrackingSpan span)
        {
            // Compares references, so a different tracking span object over the same text still
            // raises change events.
            if (_span != span)
            {
                _span = span;
                this.FireActionsChanged();
            }
        }

        protected void DisableSuggestions()
        {
            if (_span != null)
            {
                _span = null;
                this.FireActionsChanged();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the source.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Disposal runs once, and later calls have no effect.
            if (!_disposed)
            {
                if (disposing)
                {
                    // remove properties
                    _view.Properties.RemoveProperty(this.GetType());

                    _view = null;
                    _span = null;
                }

                _disposed = true;
            }
        }

        #endregion
    }
}
