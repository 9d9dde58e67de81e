using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;

namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// Use to move caret automatically outside of text modification.
    /// </summary>
    public class AutomaticCaretTracker : IDisposable
    {
        protected SnapshotPoint PositionBeforeChanges { get; set; }
        protected SnapshotPoint PositionAfterChanges { get; set; }

        /// <summary>
        /// Cached reference for elegant mouse caret movement (view caret position remaining relative to a line)
        /// </summary>
        private double _offsetFromTop;

        private bool _trackingActive;

        public ITextView TextView { get; private set; }

        public AutomaticCaretTracker(ITextView textView, bool startTracking = false)
        {
            TextView = textView;
            if (startTracking)
            {
                StartTracking();
            }
        }

        /// <summary>
        /// Before making changes, record the place the view point is currently at (current buffer to view point mapping)
        /// </summary>
        public virtual void StartTracking()
        {
            // Nested StartTracking calls are ignored, so the first recorded position wins until
            // EndTracking runs.
            if (_trackingActive) return;
            _trackingActive = true;
            PositionBeforeChanges = TextView.Caret.Position.BufferPosition;
            PositionAfterChanges = PositionBeforeChanges;

            var current = TextView.TextViewLines.GetTextViewLineContainingBufferPosition(PositionBeforeChanges);
            // Only record if we were able to get a line in the first place
            if (current != null)
                _offsetFromTop = current.Top - TextView.ViewportTop;
        }

        /// <summary>
        /// After making changes, record the place the view point has to go in order to remain at the position from before
        /// </summary>
        public virtual void EndTracking()
        {
            if (!_trackingActive) return;
            // Get the snapshot text buffer used when recording the caret original position
            var originalTextBufferSnapshot = PositionBeforeChanges.Snapshot.TextBuffer.CurrentSnapshot;
            // translate the caret position back into the original catching snapshot
            PositionAfterChanges = PositionBeforeChanges.TranslateTo(originalTextBufferSnapshot, PointTrackingMode.Positive);
            MoveToAfterChanges();
            _trackingActive = false;
        }

        /// <summary>
        /// Map the position before change to the current view text buffer
        /// </summary>
        public void MoveToBeforeChanges()
        {
            MoveCaretTo(PositionBeforeChanges);
        }

        /// <summary>
        /// Map the position after change to the current view text buffer
        /// </summary>
        public void MoveToAfterChanges()
        {
            MoveCaretTo(PositionAfterChanges);
        }

        /// <summary>
        /// Two sided caret move to goal:
        /// Change to goal of the current text buffer of the view - this will force a move in real position for the caret in case the goal is in a different position in physical lines
        /// Change the caret position to the goal point on the top buffer (translated) - this will stop the view movement during the mouse event handlers (the caret moves only when text is being typed) 
        /// </summary>
        /// <param name="position">Position to move caret to</param>
        protected virtual void MoveCaretTo(SnapshotPoint position)
        {
            // Map the point to the view's text buffer
            var point = this.TextView.BufferGraph.MapUpToBuffer(position, PointTrackingMode.Positive, PositionAffinity.Successor, this.TextView.TextBuffer);
            // Null when the point cannot be mapped up to the view's top buffer, for example when
            // it falls inside hidden content. The caret is then left alone.
            if (point != null)
            {
                TextView.Caret.MoveTo(point.Value);
                // Make sure the caret is visible
                TextView.Caret.EnsureVisible();
                // Scroll up/down so that the caret stays put
                TextView.DisplayTextLineContainingBufferPosition(point.Value, _offsetFromTop, ViewRelativePosition.Top);
            }
        }

        /// <summary>
        /// Disposing ends tracking and moves the caret, so a using block restores the position
        /// automatically.
        /// </summary>
        public void Dispose()
        {
            EndTracking();
        }
    }
}
