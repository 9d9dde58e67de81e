using System;
using Renvilia.PHP.ControlFlow;
using Renvilia.Text;

namespace Renvilia.PHP.LanguageServer.Utils
{
    /// <summary>Static class to create a callback to determine if a given <c>subpath</c> match the pattern.</summary>
    public static partial class SubPathMatchFactory
    {
        /// <summary>Splits <paramref name="input"/> by -separators and removes the trailing separator.</summary>
        internal static SplitStringExtension.SplitStringEnumerator<char> EnumerateSegmentsShort(ReadOnlySpan<char> input)
            => input.TrimEnd("\\/").SplitEx("\\/").GetEnumerator();

        /// <summary>Match single path segment against pattern. Supports <c>*</c>, <c>?</c> and <c>['a'-'d']</c>, <c>[!'a'-'d']</c>, <c>[...]</c>, <c>[!...]</c>.</summary>
        private static bool SegmentMatches(ReadOnlySpan<char> pattern, ReadOnlySpan<char> segment)
        {
            // A lone '*' accepts any segment, including an empty one.
            if (pattern.Length == 1 && pattern[0] == '*')
                return true;

            // Without wildcard characters, the segment must equal the pattern exactly,
            // case-sensitive.
            if (pattern.IndexOfAny('*', '[', '?') < 0)
            {
                // simple comparison
                return pattern.Equals(segment, StringComparison.Ordinal);
            }

            // Consumes pattern and segment from the front; the match succeeds only if both run out
            // together.
            while (true)
            {
                if (pattern.IsEmpty)
                    return segment.IsEmpty;

                var ch = pattern[0];
                if (ch == '*')
                {
                    // * = skip zero or more chars
                    if (pattern.Length == 1)
                        return true;

                    // Tries the rest of the pattern against each suffix of the segment. E.g.
                    // '*.php' on 'index.php' fails on 'index.php', 'ndex.php' and so on until
                    // '.php' matches.
                    for (int i = 0; i < segment.Length; i++)
                    {
                        if (SegmentMatches(pattern.Slice(1), segment.Slice(i)))
                            return true;
                    }
                    return false;
                }
                else
                {
                    if (ch == '[')
                    {
                        // On success, Parse advances pattern past ']'. An unparsable '[' returns
                        // the empty default, leaves pattern unchanged and is compared below as a
                        // literal character.
                        var range = CharacterRange.Parse(ref pattern);
                        if (!range.IsEmpty)
                        {
                            // A bracket expression consumes exactly one segment character; the
                            // pattern was already advanced by Parse.
                            if (segment.Length > 0 && range.IsMatch(segment[0]))
                            {
                                segment = segment.Slice(1);
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    // '?' matches any single character; any other character matches only itself.
                    if (segment.Length > 0 && (segment[0] == ch || ch == '?'))
                    {
                        segment = segment.Slice(1);
                        pattern = pattern.Slice(1);
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true once every pattern segment is consumed, whether or not input segments
        /// remain. So 'vendor' also matches 'vendor/lib/a.php', and a trailing '**' matches
        /// likewise.
        /// </summary>
        private static bool PatternMatches(SplitStringExtension.SplitStringEnumerator<char> pattern, SplitStringExtension.SplitStringEnumerator<char> input)
        {
            bool skipping = false;

            do
            {
                // '**' consumes no input; it only lets the next pattern segment start at a later
                // input segment.
                if (pattern.Current.Equals("**", StringComparison.Ordinal))
                {
                    // skipping (zero or more subpaths)
                    skipping = true;
                }
                else
                {
                    if (skipping)
                    {
                        // try skip n subpaths
                        do
                        {
                            if (PatternMatches(pattern, input))
                                return true;
                        } while (input.MoveNext());

                        return false;
                    }

                    // An empty input segment fails the match.
                    if (input.Current.IsEmpty || !SegmentMatches(pattern.Current, input.Current))
                    {
                        return false;
                    }

                    input.MoveNext();
                    skipping = false;
                }
            } while (pattern.MoveNext());

            return true;
        }

        /// <summary>Tries to create a matcher for given <paramref name="input"/> pattern.</summary>
        public static bool TryCreateMatcher(ReadOnlySpan<char> input, out SubPathMatchCallback matcher)
        {
            // Surrounding whitespace is ignored, and an empty pattern yields no matcher.
            input = input.Trim();

            if (input.IsEmpty)
            {
                matcher = default;
                return false;
            }

            if (input.Equals("**", StringComparison.Ordinal) ||
                input.Equals("**/*", StringComparison.Ordinal) ||
                input.Equals("/", StringComparison.Ordinal))
            {
                // match all:
                matcher = (subpath) => true;
                return true;
            }

            if (input.StartsWith("**/", StringComparison.Ordinal) && input
                .Slice(3)
                .IndexOfAny(['/', '*', '?', '[', '{']) < 0)
            {
                // fast case matching:
                //      **/NAME  -> any subpath containing the NAME segment
                var folder = input.Slice(3).ToString();

                matcher = (subpath) =>
                {
                    return PathUtils.IndexOfPathSegment(subpath, folder.AsSpan(), StringComparison.Ordinal) >= 0;
                };
                return true;
            }

            var patternStr = input.ToString();

            // The pattern is kept as a string because a lambda cannot capture a span, so it is
            // re-split on each call.
            matcher = (subpath) =>
            {
                var pattern = EnumerateSegmentsShort(patternStr);
                // A pattern or subpath with no segments never matches.
                if (!pattern.MoveNext())
                {
                    return false;
                }

                var input = EnumerateSegmentsShort(subpath);
                if (!input.MoveNext())
                {
                    return false;
                }

                return PatternMatches(pattern, input);
            };

            return true;
        }

        private readonly ref partial struct CharacterRange
        {
            /// <summary>
            /// Negated expressions ('[!...]') invert the result of IsMatch.
            /// </summary>
            public readonly bool IsNegation;
            public readonly ReadOnlySpan<char> Characters;
            public readonly char RangeFrom;
            public readonly char RangeTo;

            /// <summary>
            /// Nothing was parsed (the default value).
            /// </summary>
            public bool IsEmpty => Characters.IsEmpty && RangeFrom == '\0' && RangeTo == '\0';

            public bool IsMatch(char ch)
            {
                // A character matches when it lies within RangeFrom..RangeTo or appears in
                // Characters; for a set, from and to stay '\0'.
                return IsNegation ^ IsMatch(ch, Characters, RangeFrom, RangeTo);

                static bool IsMatch(char ch, ReadOnlySpan<char> set = default, char from = '\0', char to = '\0')
                {
                    return (ch >= from && ch <= to) || (set.IndexOf(ch) >= 0);
                }
            }

            private CharacterRange(bool isNegation = false, ReadOnlySpan<char> characters = default, char rangeFrom = '\0', char rangeTo = '\0')
            {
                IsNegation = isNegation;
                Characters = characters;
                RangeFrom = rangeFrom;
                RangeTo = rangeTo;
            }

            /// <summary>
            /// Parses '[x]', '[a-d]' or a set '[abc]', each optionally negated with '!', and on
            /// success moves span past the closing ']'. Input of three characters or fewer, or
            /// without ']', returns default and leaves span untouched.
            /// </summary>
            public static CharacterRange Parse(ref ReadOnlySpan<char> span)
            {
                if (span.Length <= 2 || span[0] != '[')
                    return default;

                var i = span.IndexOf(']');
                if (i < 0)
                    return default;

                // skip '['
                span = span.Slice(1);
                // i keeps pointing at the first ']' as the span is shortened.
                i--;

                // negation?
                bool negation = false;
                if (span.Length > 0 && span[0] == '!')
                {
                    negation = true;
                    span = span.Slice(1);
                    i--;
                }

                if (span.Length >= 2 && span[1] == ']')
                {
                    // just 1 character:
                    var single = span.Slice(0, 1);
                    span = span.Slice(2);
                    return new CharacterRange(negation, characters: single);
                }

                // '[a-d]' gives RangeFrom 'a' and RangeTo 'd'; only this exact four-character form
                // is read as a range.
                if (span.Length >= 4 && span[3] == ']' && span[1] == '-')
                {
                    // range
                    char c1 = span[0];
                    char c3 = span[2];

                    span = span.Slice(4);
                    return new CharacterRange(negation, rangeFrom: c1, rangeTo: c3);
                }

                // set of characters
                var set = span.Slice(0, i);
                span = span.Slice(i + 1);
                return new CharacterRange(negation, characters: set);
            }
        }
    }
}
