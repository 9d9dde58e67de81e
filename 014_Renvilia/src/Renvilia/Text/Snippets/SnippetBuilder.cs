using System;
using System.Collections.Generic;

namespace Renvilia.Text.Snippets
{
    /// <summary>
    /// Builds a <see cref="SnippetDefinition"/> piece by piece. Placeholders are numbered from 1 in
    /// the order they are added.
    /// </summary>
    public sealed class SnippetBuilder : IDisposable
    {
        readonly List<SnippetSegment> _segments = new List<SnippetSegment>();
        int _nextIndex = 1;

        /// <summary>
        /// Adds literal text; a <c>$</c> in it is text, not a snippet marker.
        /// </summary>
        public void Add(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                _segments.Add(SnippetSegment.Text(text));
            }
        }

        /// <summary>
        /// Adds the next numbered cursor stop, without default text.
        /// </summary>
        public void AddPlaceholder() => _segments.Add(SnippetSegment.TabStop(_nextIndex++));

        /// <summary>
        /// Adds the next numbered placeholder with default text written as in TextMate syntax, so
        /// <c>\$</c> stands for <c>$</c>.
        /// </summary>
        public void AddPlaceholder(string text) => AddPlaceholder(text.AsSpan());

        /// <inheritdoc cref="AddPlaceholder(string)"/>
        public void AddPlaceholder(ReadOnlySpan<char> text)
        {
            var chars = new char[text.Length];
            int length = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length && (text[i + 1] == '$' || text[i + 1] == '}' || text[i + 1] == '\\'))
                {
                    i++;
                }

                chars[length++] = text[i];
            }

            _segments.Add(SnippetSegment.Placeholder(_nextIndex++, new string(chars, 0, length)));
        }

        /// <summary>
        /// Adds the final cursor position, <c>$0</c>.
        /// </summary>
        public void AddTabStop() => _segments.Add(SnippetSegment.TabStop(0));

        /// <summary>
        /// Replaces every occurrence of <paramref name="placeholder"/> in the text added so far with
        /// one new placeholder holding <paramref name="defaultValue"/>, so all of them are edited together.
        /// </summary>
        public void ReplaceWithPlaceholder(string placeholder, string defaultValue)
        {
            if (string.IsNullOrEmpty(placeholder))
            {
                return;
            }

            int index = -1;
            for (int i = 0; i < _segments.Count; i++)
            {
                var segment = _segments[i];
                if (segment.Type != SnippetSegment.SegmenType.Text)
                {
                    continue;
                }

                var at = segment.Value.IndexOf(placeholder, StringComparison.Ordinal);
                if (at < 0)
                {
                    continue;
                }

                if (index < 0)
                {
                    index = _nextIndex++;
                }

                var before = segment.Value.Substring(0, at);
                var after = segment.Value.Substring(at + placeholder.Length);

                _segments.RemoveAt(i);
                int insertAt = i;
                if (before.Length != 0) _segments.Insert(insertAt++, SnippetSegment.Text(before));
                _segments.Insert(insertAt++, SnippetSegment.Placeholder(index, defaultValue ?? string.Empty));
                if (after.Length != 0) _segments.Insert(insertAt, SnippetSegment.Text(after));

                // continue with the text after the placeholder
                i = insertAt - 1;
            }
        }

        public SnippetDefinition Build() => new SnippetDefinition(_segments.ToArray());

        /// <summary>
        /// Removes everything added, so the builder can be used again.
        /// </summary>
        public void Reset()
        {
            _segments.Clear();
            _nextIndex = 1;
        }

        public void Dispose() => Reset();
    }
}
