using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Renvilia.PHP.Text;

namespace Renvilia.Text.Snapshot
{
    /// <summary>
    /// Snapshot over a string. Each snapshot is its own version: <see cref="CreateNext"/> records
    /// the changes and the new snapshot on this one, so spans can be tracked along the chain.
    /// </summary>
    internal sealed class TextSnap : ITextSnap, ITextSnapVersion
    {
        readonly string _text;
        readonly bool _readOnly;
        LineBreaks _lines;

        /// <summary>
        /// The next version and the changes that lead to it, set together once, by the first
        /// <see cref="CreateNext"/>. A later call on the same snapshot makes a snapshot that is not
        /// linked, and spans cannot be tracked to it.
        /// </summary>
        Link _link;

        sealed class Link
        {
            public readonly TextSnap Next;
            public readonly TextSnapChange[] Changes;

            public Link(TextSnap next, TextSnapChange[] changes)
            {
                Next = next;
                Changes = changes;
            }
        }

        public TextSnap(ITextSnapOwner owner, string text, int versionNumber, bool readOnly, bool lazyLineBreaks)
        {
            Owner = owner;
            _text = text ?? string.Empty;
            VersionNumber = versionNumber;
            _readOnly = readOnly;

            if (!lazyLineBreaks)
            {
                _lines = PHP.Text.LineBreaks.Create(_text);
            }
        }

        public ITextSnapOwner Owner { get; }

        public ITextSnapVersion Version => this;

        public ILineBreaks LineBreaks => _lines ?? Interlocked.CompareExchange(ref _lines, PHP.Text.LineBreaks.Create(_text), null) ?? _lines;

        #region ILineBreaks

        public int Count => LineBreaks.Count;

        public int TextLength => _text.Length;

        public int EndOfLineBreak(int index) => LineBreaks.EndOfLineBreak(index);

        public bool TryGetLineAtPosition(int position, out int line) => LineBreaks.TryGetLineAtPosition(position, out line);

        #endregion

        #region ITextSnapVersion

        public int VersionNumber { get; }

        public IReadOnlyList<TextSnapChange> Changes => _link?.Changes ?? Array.Empty<TextSnapChange>();

        public ITextSnapVersion Next => _link?.Next;

        #endregion

        public string GetText() => _text;

        public string GetText(Span span) => _text.Substring(span.Start, span.Length);

        public ReadOnlySpan<char> GetTextAsSpan() => _text.AsSpan();

        public ReadOnlySpan<char> GetTextAsSpan(Span span) => _text.AsSpan(span.Start, span.Length);

        /// <summary>
        /// The changes may come in any order; they are applied by position and must neither overlap
        /// nor reach past the text.
        /// </summary>
        public ITextSnap CreateNext(IReadOnlyList<TextSnapChange> changes, int newVersionNumber)
        {
            if (_readOnly)
            {
                throw new NotSupportedException("The snapshot is read-only.");
            }

            if (changes == null)
            {
                throw new ArgumentNullException(nameof(changes));
            }

            // OrderBy is stable, so insertions at one position keep their order; they go before a
            // replacement starting there
            var ordered = changes.OrderBy(c => c.Span.Start).ThenBy(c => c.Span.Length == 0 ? 0 : 1).ToArray();

            var text = new StringBuilder(_text.Length);
            int copied = 0;
            foreach (var change in ordered)
            {
                var span = change.Span;
                if (span.Start < copied || span.Length < 0 || span.End > _text.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(changes), $"The change at {span} overlaps another one or lies outside of the text.");
                }

                text.Append(_text, copied, span.Start - copied);
                text.Append(change.NewText);
                copied = span.End;
            }

            text.Append(_text, copied, _text.Length - copied);

            var next = new TextSnap(Owner, text.ToString(), newVersionNumber, readOnly: false, lazyLineBreaks: false);

            Interlocked.CompareExchange(ref _link, new Link(next, ordered), null);

            return next;
        }

        public override string ToString() => $"v{VersionNumber}: {_text.Length} chars";
    }
}
