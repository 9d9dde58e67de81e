/*
 * Fuzzy-matches typed completion text against item names, and provides an enumerator over node
 * items. CompletionPattern.Create picks a variant from the typed text. TryMatchPattern finds the
 * pattern's characters in order within one backslash-delimited segment of an item and records
 * their positions. GetMatchValue then turns those positions into a score and GetMatchSpans into
 * highlight ranges. NodeItemEnumerator walks a node item list either directly or through a list of
 * selected indexes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Renvilia.PHP.ControlFlow.Collections;

namespace PHP.VisualStudio.Language.IntelliSense.Helpers
{
    internal class CompletionPattern
    {
        /// <summary>
        /// Pattern text, upper-cased when the typed text had no uppercase ASCII letters.
        /// </summary>
        protected readonly string kt;
        /// <summary>
        /// Match positions, one per pattern character. The array belongs to the pattern and is
        /// reused by every TryMatchPattern call, so a returned match's positions are overwritten by
        /// the next call on the same pattern.
        /// </summary>
        protected readonly int[] ku;
        /// <summary>
        /// Applied to each item character before comparing; upper-casing lets lowercase typing
        /// match either case.
        /// </summary>
        protected Func<char, char> _chTransform = s_transformUppercase;

        protected static readonly Func<char, char> s_transformIdentity = t => t;
        protected static readonly Func<char, char> s_transformUppercase = t => StringUtils.ToUpperAsciiInvariant(t);

        public struct CompletionMatch
        {
            /// <summary>
            /// Gets <see cref="CompletionMatch"/> that represents empty completion without any match info.
            /// </summary>
            public static CompletionMatch Empty => new() { PatternMatchCharsAt = EmptyArray<int>.Instance, ItemText = string.Empty };

            /// <summary>
            /// Characters mapping from pattern index to text index.
            /// </summary>
            public int[] PatternMatchCharsAt;

            /// <summary>
            /// The text into which the positions in PatternMatchCharsAt point.
            /// </summary>
            public string ItemText;

            /// <summary>
            /// Gets spans of matched parts of the item text.
            /// </summary>
            /// <returns>Collection of <see cref="Span"/>.</returns>
            public IReadOnlyList<Span> GetMatchSpans()
            {
                if (PatternMatchCharsAt == null || PatternMatchCharsAt.Length == 0) return EmptyArray<Span>.Instance;

                // merge consecutive chars into spans
                var spans = new ValueList<Span>(1);

                // Positions are expected in increasing order, as TryMatchPattern records them, and
                // each one right after the previous span extends that span. [0, 1, 2, 5] gives
                // spans (0, 3) and (5, 1).
                foreach (var ch in PatternMatchCharsAt)
                {
                    if (spans.Count != 0)
                    {
                        var span = spans[spans.Count - 1];
                        if (span.End == ch)
                        {
                            spans[spans.Count - 1] = new Span(start: span.Start, length: span.Length + 1);
                            continue;
                        }
                    }

                    spans.Add(new Span(start: ch, length: 1));
                }

                return spans.AsReadOnly();
            }
        }

        /// <summary>
        /// Any uppercase letter in the typed text makes matching case-sensitive; all-lowercase text
        /// is upper-cased and compared with upper-cased item characters. "gn" matches "GetName",
        /// while "Gn" does not, because it needs an exact lowercase "n".
        /// </summary>
        private CompletionPattern(ReadOnlySpan<char> pattern)
        {
            // match the pattern nevertheless we are case-sensitive, for the better quality of the results
            ku = pattern.Length > 0 ? new int[pattern.Length] : EmptyArray<int>.Instance;

            if (CountUpperCaseChars(pattern) > 0)
            {
                kt = pattern.ToString();
                _chTransform = s_transformIdentity;
            }
            else
            {
                kt = pattern.ToString().ToUpperInvariant(); // assuming exact character matching
                _chTransform = s_transformUppercase;
            }
        }

        static int CountUpperCaseChars(ReadOnlySpan<char> text)
        {
            int result = 0;
            foreach (var c in text) if (c >= 'A' && c <= 'Z') result++;
            return result;
        }

        public static CompletionPattern Create(string pattern)
        {
            return Create(pattern.AsSpan());
        }

        /// <summary>
        /// Empty text matches everything, and a leading '$' restricts matches to items starting
        /// with '$'. A single character uses a plain first-occurrence scan with no namespace reset.
        /// </summary>
        public static CompletionPattern Create(ReadOnlySpan<char> pattern)
        {
            if (pattern.Length == 0)
            {
                return new EmptyPattern();
            }
            else if (pattern[0] == '$')
            {
                return new VariableNamePattern(pattern);
            }
            else if (pattern.Length == 1)
            {
                return new SingleCharPattern(pattern[0]);
            }
            else
            {
                return new CompletionPattern(pattern);
            }
        }

        /// <summary>
        /// Helper function to optimize returned values.
        /// </summary>
        protected static bool FalseMatch(out CompletionMatch match)
        {
            match = CompletionMatch.Empty;
            return false;
        }

        /// <summary>
        /// Greedy single pass: each item character is compared with the next unmatched pattern
        /// character. A backslash that is not the expected character restarts matching, so the
        /// whole pattern must fall within one namespace segment. "ab" fails against "A\Bar" but
        /// matches "Foo\AB" at positions 4 and 5.
        /// </summary>
        public virtual bool TryMatchPattern(string text, out CompletionMatch match)
        {
            match = new CompletionMatch()
            {
                ItemText = text,
                PatternMatchCharsAt = ku
            };

            var pattern = kt;
            var offsets = ku;
            var transformChar = _chTransform;

            // first index of the found match, -1 if not found
            int pi = 0;

            // enumerate text (single loop)
            for (int ti = 0; ti < text.Length; ti++)
            {
                var c = transformChar(text[ti]);

                // match
                if (c == pattern[pi])
                {
                    offsets[pi++] = ti;
                    if (pi == pattern.Length)
                    {
                        return true;
                    }
                }
                else
                {
                    if (c == '\\') // namespace component
                    {
                        pi = 0;
                    }
                }
            }

            // not found
            return false;
        }

        /// <summary>
        /// Gets matching value referencing to the characters at match that should be preffered.
        /// </summary>
        /// <param name="match">Match result.</param>
        public int GetMatchValue(CompletionMatch match)
        {
            int value = 0;
            var charsAt = match.PatternMatchCharsAt;
            if (charsAt != null && charsAt.Length > 0)
            {
                var item = match.ItemText;

                var curr = charsAt[0];
                if (curr > 0)
                {
                    var prev = item[curr - 1];
                    if (prev != '\\' && prev != '$') value += 1;
                }

                for (int i = 1; i < charsAt.Length; i++)
                {
                    var next = charsAt[i];
                    /* text between these characters */ value += next - curr - 1;

                    curr = next;
                }

                if (value == 0)
                {
                    if (curr + 1 == item.Length && charsAt.Length == item.Length)
                    {
                        // exact match
                        value--;
                    }
                    else if (((curr + 1) < item.Length) && item[curr + 1] == ':')
                    {
                        // namespace match, constant match
                        value -= 2;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Matches any text, with no highlighted characters.
        /// </summary>
        class EmptyPattern : CompletionPattern
        {
            public EmptyPattern() : base(ReadOnlySpan<char>.Empty)
            {

            }

            public override bool TryMatchPattern(string text, out CompletionMatch match)
            {
                match = new CompletionMatch() { PatternMatchCharsAt = EmptyArray<int>.Instance, ItemText = text };
                return true;
            }
        }

        /// <summary>
        /// The item must start with '$'; the pattern's own '$' then matches that first character.
        /// </summary>
        class VariableNamePattern : CompletionPattern
        {
            public VariableNamePattern(ReadOnlySpan<char> pattern) : base(pattern)
            {

            }

            public override bool TryMatchPattern(string text, out CompletionMatch match)
            {
                if (text[0] == '$')
                {
                    return base.TryMatchPattern(text, out match);
                }
                else
                {
                    return FalseMatch(out match);
                }
            }
        }

        /// <summary>
        /// Gives the base an empty pattern and keeps its own one-element position buffer, which is
        /// reused by each call just like ku.
        /// </summary>
        class SingleCharPattern : CompletionPattern
        {
            readonly char _patternTransformed;
            readonly int[] _tmpmatch;

            public SingleCharPattern(char ch) : base(ReadOnlySpan<char>.Empty)
            {
                _patternTransformed = StringUtils.ToUpperAsciiInvariant(ch);
                _tmpmatch = new int[1];

                // A character left unchanged by upper-casing (an uppercase letter, digit or
                // symbol) is compared exactly, while a lowercase letter matches either case.
                _chTransform = (_patternTransformed == ch) ? s_transformIdentity : s_transformUppercase;
            }

            public override bool TryMatchPattern(string text, out CompletionMatch match)
            {
                var c = _patternTransformed;
                var transform = _chTransform;

                for (int i = 0; i < text.Length; i++)
                {
                    if (transform(text[i]) == c)
                    {
                        _tmpmatch[0] = i;
                        match = new CompletionMatch() { PatternMatchCharsAt = _tmpmatch, ItemText = text };
                        return true;
                    }
                }

                return FalseMatch(out match);
            }
        }
    }

    /// <summary>
    /// Enumerator of <see cref="NodeItem"/>.
    /// </summary>
    internal struct NodeItemEnumerator : IEnumerator<NodeItem>
    {
        /// <summary>
        /// Items to enumerate.
        /// </summary>
        readonly List<NodeItem> _items;

        /// <summary>
        /// The index of items before filter.
        /// </summary>
        readonly ValueList<int> _filtered;

        /// <summary>
        /// Current index or <c>-1</c> before first item.
        /// </summary>
        int _index;

        /// <summary>
        /// A default filtered list means no filter, so every item is visited in order.
        /// </summary>
        bool IsFiltered => !_filtered.IsDefault;

        public NodeItemEnumerator(List<NodeItem> items, ValueList<int> filtered = default)
        {
            _index = -1;
            _items = items ?? throw new ArgumentNullException(nameof(items));
            _filtered = filtered;
        }

        public NodeItem Current => CurrentItem;

        /// <summary>
        /// With a filter, the position indexes the filtered list, whose entries are indexes into
        /// _items.
        /// </summary>
        public int CurrentIndex => IsFiltered ? _filtered[_index] : _index;

        public NodeItem CurrentItem => _items[this.CurrentIndex];

        object IEnumerator.Current => Current;

        public void Dispose() { }

        /// <summary>
        /// The bound is the filtered count when filtered, otherwise the item count.
        /// </summary>
        public bool MoveNext() => ++_index < (IsFiltered ? _filtered.Count : _items.Count);

        public void Reset() => _index = -1;
    }
}
