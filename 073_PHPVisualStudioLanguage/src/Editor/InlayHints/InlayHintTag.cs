using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PHP.VisualStudio.Language.Editor.InlayHints
{
    /// <summary>
    /// Tag for <see cref="InlayHintAdornment"/>.
    /// </summary>
    internal class InlayHintTag : IntraTextAdornmentTag, ITagSpan<IntraTextAdornmentTag>
    {
        /// <summary>
        /// Resolves correct position of the tag. Affinity hints may break undo buffer (front is not set).
        /// </summary>
        static PositionAffinity ResolveAffinity(InlayHintAdornment adornment)
        {
            // Hints starting with ':' (type hints after a name) stick to the following text;
            // others stay with the preceding text so undo does not remove the whole statement.
            return
                string.IsNullOrEmpty(adornment.Text) == false &&
                adornment.Text[0] == ':' // otherwise just appended at the end => the undo buffer will fail and remove the whole statement
                    ? PositionAffinity.Successor
                    : PositionAffinity.Predecessor;
        }

        /// <summary>
        /// Creates <see cref="InlayHintAdornment"/> with given properties.
        /// </summary>
        public InlayHintTag(InlayHintAdornment adornment, AdornmentRemovedCallback removalCallback)
            : base(adornment, removalCallback, ResolveAffinity(adornment))
        {
        }

        /// <summary>
        /// Not used.
        /// </summary>
        IntraTextAdornmentTag ITagSpan<IntraTextAdornmentTag>.Tag => this;

        /// <summary>
        /// Not used really, but required by ITagger.
        /// </summary>
        public SnapshotSpan Span => new SnapshotSpan(this.Position, 0);

        /// <summary>
        /// Position in text snapshot, where this hint appear.
        /// </summary>
        public SnapshotPoint Position => ((InlayHintAdornment)this.Adornment).Position;
    }

    /// <summary>
    /// <c>TextBlock</c> based UI element for in-text adornments (inlay hints).
    /// </summary>
    internal class InlayHintAdornment : TextBlock
    {
        /// <summary>
        /// Text of the inlay hint. The displayed text is updated asynchronously through the element's <see cref="System.Windows.Threading.Dispatcher"/>.
        /// </summary>
        public string Text
        {
            get => _text;
            set
            {
                // Exchange makes the swap atomic so concurrent setters each see the prior value;
                // the UI refresh is queued only when the text actually changed.
                if (System.Threading.Interlocked.Exchange(ref _text, value) != value)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Reads the field at dispatch time, so when several sets are queued the
                        // latest value wins.
                        base.Text = _text; // to prevent race conditions at `_text`
                        // Forces measuring now so the tagger sees the hint's real width when it
                        // asks the view for line positions.
                        UpdateLayout(); // ensures correct size is get at `View.GetTextViewLineContainingBufferPosition()` in `InlayHintsTagger`
                    }));
                }
            }
        }
        private string _text;

        /// <summary>
        /// Position in a buffer where this adornment belongs to.
        /// </summary>
        public SnapshotPoint Position { get; set; }

        /// <summary>
        /// Updates text and position in one call, prevents incorrect render at formatting. Returns true if given value differs. Has to be called in main thread.
        /// </summary>
        public bool Update(string text, SnapshotPoint position)
        {
            bool result = false;

            if (this.Text != text)
            {
                this.Text = text;
                result = true;
            }

            // Compares both snapshot and offset: the same offset in a newer snapshot still counts
            // as a change, so the tag position is refreshed.
            if (Position.Snapshot != position.Snapshot ||
                Position.Position != position.Position)
            {
                Position = position;
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Clears references.
        /// </summary>
        public void Removed()
        {
            // Only drops the text reference; the element may be taken from the pool and reused
            // later.
            _text = null;
        }

        /// <summary>
        /// Creates a new adornment.
        /// </summary>
        public InlayHintAdornment(IWpfTextView view, TextFormattingRunProperties properties)
        {
            // Takes font setting and declares them fit inlays.
            this.FontSize = properties.FontRenderingEmSize - 1;
            this.FontFamily = properties.Typeface.FontFamily;
            this.Foreground = properties.ForegroundBrush;
            this.Background = view.Background;
            this.FontStyle = properties.Typeface.Style;

            // Matching the view's line height keeps lines from growing when a hint is shown.
            this.Height = view.LineHeight; // same as the view has
            this.Margin = new Thickness(0, 0, 0, 0);
            this.ToolTip = PHP.VisualStudio.Language.Resources.Resources.Inlay_DblClickToInsertTooltip;
            this.MouseLeftButtonDown += (sender, e) =>
            {
                // Only a double click inserts; a single click does nothing.
                if (e.ClickCount == 2)
                {
                    GuardedOperations.Call(this, () => InsertTextAndHide());
                }
            };
        }

        /// <summary>
        /// Insert its <see cref="Text"/> at <see cref="Position"/>, hides itself.
        /// </summary>
        void InsertTextAndHide()
        {
            if (string.IsNullOrEmpty(Text) == false)
            {
                // Position may belong to an older snapshot, so it is translated to the current one
                // before editing.
                var snapshot = Position.Snapshot.TextBuffer.CurrentSnapshot;
                var pos = Position.TranslateTo(snapshot, PointTrackingMode.Positive);

                // Trailing '&' marks are dropped from the inserted text; e.g. a hint "name:&" is
                // inserted as "name:".
                snapshot.TextBuffer.Insert(pos.Position, Text.TrimEnd('&'));

                // Clearing the text hides the hint until the next update rebuilds it.
                this.Text = string.Empty;
            }
        }
    }
}
