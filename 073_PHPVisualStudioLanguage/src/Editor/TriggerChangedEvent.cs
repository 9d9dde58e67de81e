using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// An event that fires whenever a specific text is added/modified in the given buffer.
    /// </summary>
    public sealed class TriggerChangedEvent : IDisposable
    {
        readonly ITextBuffer/*!*/_buffer;
        string[] _triggers;
        HashSet<char> _chars;
        int _maxTriggerLength;

        /// <summary>
        /// Raised whenever any of the triggers is added/modified in the buffer.
        /// An instance of the <see cref="TextContentChangedEventArgs"/> is attached as an event arguments.
        /// </summary>
        public event EventHandler<TextContentChangedEventArgs> Changed;

        /// <summary>
        /// Gets reference to the text buffer this trigger is for.
        /// </summary>
        public ITextBuffer/*!*/TextBuffer { get { return _buffer; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="TriggerChangedEvent"/> class.
        /// </summary>
        /// <param name="buffer">Text buffer.</param>
        public TriggerChangedEvent(ITextBuffer/*!*/buffer)
        {
            ExceptionUtils.ThrowIfNull(buffer);
            _buffer = buffer;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TriggerChangedEvent"/> class.
        /// </summary>
        /// <param name="buffer">Text buffer.</param>
        /// <param name="triggers">Text triggers.</param>
        public TriggerChangedEvent(ITextBuffer buffer, params string[] triggers)
            : this(buffer)
        {
            SetTriggers(triggers);
        }

        /// <summary>
        /// Sets text triggers the event triggers whenever text is added/modified in the text buffer.
        /// To stop triggering pass <c>null</c>.
        /// </summary>
        /// <param name="triggers">Text triggers.</param>
        public void SetTriggers(params string[] triggers)
        {
            // The handler is always detached first, so repeated calls never subscribe twice. It is
            // attached again only when at least one trigger is given.
            _buffer.Changed -= Buffer_Changed;

            if (triggers == null || triggers.Length == 0)
            {
                _triggers = null;
                _chars = null;
                _maxTriggerLength = 0;
            }
            else
            {
                // Only non-whitespace characters are collected; they serve solely as a quick
                // filter for single-character inserts.
                var chars = new HashSet<char>();
                foreach (var trigger in triggers)
                {
                    for (var i = 0; i < trigger.Length; i++)
                    {
                        var ch = trigger[i];
                        if (!Char.IsWhiteSpace(ch))
                        {
                            chars.Add(ch);
                        }
                    }
                }

                _triggers = triggers;
                _chars = chars;
                _maxTriggerLength = triggers.Max(t => t.Length);
                _buffer.Changed += Buffer_Changed;
            }
        }

        void FireEvent(TextContentChangedEventArgs/*!*/e)
        {
            // Handlers are raised through the guarded helper rather than being invoked directly.
            GuardedOperations.RaiseEvent(this, this.Changed, e);
        }

        void Buffer_Changed(object sender, TextContentChangedEventArgs e)
        {
            if ((_triggers != null) && (_triggers.Length > 0) && (e.Changes.Count > 0))
            {
                // Multiple changes are merged into one range from the lowest old start to the
                // highest old and new ends, so a single scan covers every change.
                int start = e.Changes[0].OldPosition;
                int oldEnd = e.Changes[0].OldEnd;
                int newEnd = e.Changes[0].NewEnd;

                for (int i = 1; i < e.Changes.Count; i++)
                {
                    start = Math.Min(start, e.Changes[i].OldPosition);
                    oldEnd = Math.Max(oldEnd, e.Changes[i].OldEnd);
                    newEnd = Math.Max(newEnd, e.Changes[i].NewEnd);
                }

                if (ContainsTrigger(start, oldEnd, newEnd, e.Before, e.After))
                {
                    FireEvent(e);
                }
            }
        }

        bool ContainsTrigger(int start, int oldEnd, int newEnd, ITextSnapshot oldSnapshot, ITextSnapshot newSnapshot)
        {
            // A single inserted character that appears in no trigger cannot form one, so typing
            // exits here without reading any text. Whitespace is never in the set, so typing a
            // space never fires, even where it completes a trigger that contains a space.
            if (oldEnd - start == 0 && newEnd - start == 1)
            {
                // simple insert, check if char is in a trigger
                var ch = newSnapshot[start];
                if (!_chars.Contains(ch))
                {
                    return false;
                }
            }

            var maxTriggerLength = _triggers.Max(t => t.Length);

            // The scan window is widened by one less than the longest trigger on each side, so a
            // trigger that only partly overlaps the edit is still found. With a longest trigger of
            // 3 and an edit covering 10..12, the old and new texts are scanned from 8 up to 14,
            // clamped to each snapshot's bounds.
            start = Math.Max(start - maxTriggerLength + 1, 0);
            var oldScanSpan = Span.FromBounds(start, Math.Min(oldEnd + maxTriggerLength - 1, oldSnapshot.Length));
            var newScanSpan = Span.FromBounds(start, Math.Min(newEnd + maxTriggerLength - 1, newSnapshot.Length));

            // Both the old and new texts are searched, so removing or breaking a trigger fires the
            // event just as adding one does.
            return ContainsTrigger(oldSnapshot.GetText(oldScanSpan), _triggers) || ContainsTrigger(newSnapshot.GetText(newScanSpan), _triggers);
        }

        static bool ContainsTrigger(string text, string[]/*!*/triggers)
        {
            return triggers.Any(t => text.IndexOf(t, StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Clears internal references.
        /// </summary>
        public void Dispose()
        {
            // Passing no triggers detaches the buffer handler and releases the trigger data.
            SetTriggers();
        }
    }
}
