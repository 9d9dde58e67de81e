/*
 * Colors HTML embedded in PHP documents. For each code fragment that overlaps the requested span,
 * inline HTML regions and heredocs with an HTML-like label are scanned into HTML tokens. Each
 * token's category is then mapped to a classification type. The token list is cached on the
 * fragment itself, so later requests reuse it, and a binary search jumps to the first token that
 * matters for the requested span. Every heredoc body, whatever its label, also gets an inline-code
 * classification across its whole text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Renvilia.Html;
using static Renvilia.Html.SimpleHtmlScaner;
using Microsoft.VisualStudio.Text.Classification;
using Renvilia.PHP.CodeSense.Parser.Fragments;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.PHP.CodeSense.Parser;

namespace PHP.VisualStudio.Language.Classify
{
    public sealed class PhpHtmlClassifier : IClassifier
    {
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        private readonly ITextBuffer _buffer;
        /// <summary>
        /// Per-buffer fragment list from FragmentsProvider, queried by span on each classification
        /// request.
        /// </summary>
        private readonly FragmentsList _fragments;

        public PhpHtmlClassifier(ITextBuffer buffer)
        {
            this._buffer = buffer;
            this._fragments = FragmentsProvider.GetFragments(buffer);
        }

        #region Tokenizing

        /// <summary>
        /// Heredoc labels whose bodies are scanned as markup; the comparer is case-insensitive, so
        /// a lowercase html label also matches.
        /// </summary>
        static HashSet<string> AllowedHeredocSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "HTML", "HTM", "XHTML", "XML", "XSL"
        };

        /// <summary>
        /// The offset is passed to the scanner so token spans come out in buffer coordinates rather
        /// than relative to the text. The list capacity is only a size guess.
        /// </summary>
        static List<HtmlToken> Tokenize(string text, int offset)
        {
            List<HtmlToken> subLevel = new List<HtmlToken>(text.Length / 4);
            var scaner = new SimpleHtmlScaner();
            scaner.Initialize(text, offset);
            while (scaner.TokensAvailable)
            {
                subLevel.Add(scaner.GetNextToken());
            }
            return subLevel;
        }

        internal static bool IsHtmlHeredoc(HereDocFragment heredoc) =>
            AllowedHeredocSet.Contains(heredoc.Name);

        /// <summary>
        /// Tries to tokenize given fragment (can be null if includes php code at some place).
        /// </summary>
        private List<HtmlToken> Tokenize(CodeFragment fragment)
        {
            // Token lists are cached as a fragment property and read back on later calls.
            // Fragments that yield no list (not inline HTML, or a heredoc with another label)
            // cache nothing and are re-checked on every call.
            if (!fragment.TryGetProperty(out List<HtmlToken> htmltokenlist))
            {
                if (fragment is InlineHtmlFragment)
                {
                    htmltokenlist = Tokenize(_buffer.CurrentSnapshot.GetText(fragment.Span.ToVsSpan()), fragment.Span.Start);
                }
                else if (fragment is HereDocFragment heredoc)
                {
                    if (IsHtmlHeredoc(heredoc))
                    {
                        // A heredoc uses its TextSpan (the body) rather than Span, so the opening
                        // and closing label lines are not scanned as HTML.
                        htmltokenlist = Tokenize(_buffer.CurrentSnapshot.GetText(heredoc.TextSpan.ToVsSpan()), heredoc.TextSpan.Start);
                    }
                }

                if (htmltokenlist != null)
                    fragment.SetProperty(htmltokenlist);
            }

            return htmltokenlist;
        }

        #endregion

        #region IClassifier Members

        /// <summary>
        /// Binary search over tokens ordered by position with half-open spans [Start, End),
        /// returning the token that contains position. If none contains it, left ends at the first
        /// token starting after position, clamped to the last index. Example: with spans [0,5),
        /// [5,9), [12,20), position 10 moves left to 2 and right to 1, giving index 2; position 25
        /// gives left 3, clamped to 2.
        /// </summary>
        private static int FindTokenAt(List<HtmlToken> arr, int position)
        {
            if (position == 0 || arr.Count == 0)
            {
                return 0;
            }

            int left = 0;
            int right = arr.Count - 1;

            while (left <= right)
            {
                int mid = (left + right) >> 1;
                var range = arr[mid].Span;

                if (position < range.Start)
                {
                    right = mid - 1;
                }
                else if (position >= range.End)
                {
                    left = mid + 1;
                }
                else
                {
                    left = mid;
                    break;
                }
            }

            if (left >= arr.Count) 
                return arr.Count - 1;

            return left;
        }

        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            // Fragments overlapping the requested span; when there are none, the shared empty
            // array is returned without allocating.
            var fragments = _fragments.GetFragments<CodeFragment>(span.Span.ToSpan());

            if (fragments.Length == 0)
                return EmptyArray<ClassificationSpan>.Instance;

            // get all fragments in that range that are coded in html and collect html tokens from them

            var currentsnapshot = _buffer.CurrentSnapshot;
            var result = new List<ClassificationSpan>(16);

            for (int i = 0; i < fragments.Length; i++)
            {
                var hereDoc = fragments[i] as HereDocFragment;
                if (hereDoc != null)
                {
                    // This is added for every heredoc before its HTML tokens, so an HTML heredoc
                    // body gets both the inline-code span and its per-token spans.
                    result.Add(new ClassificationSpan(new SnapshotSpan(
                          currentsnapshot,
                          hereDoc.TextSpan.ToVsSpan()),
                          PhpClassificationRegistry.InlineCode));
                }

                var htmltoklist = Tokenize(fragments[i]);
                if (htmltoklist != null)
                {
                    // Starts at the token holding span.Start (token spans are absolute because of
                    // the offset given to the scanner). It stops at the first token starting at or
                    // past span.End, so only tokens that overlap the span are visited.
                    for (int j = FindTokenAt(htmltoklist, span.Start); j >= 0 && j < htmltoklist.Count; j++)
                    {
                        var htmltok = htmltoklist[j];
                        if (htmltok.Span.Start >= span.End)
                            break;

                        // Categories with no mapping return null and produce no span.
                        IClassificationType type = CreateClassificationType(htmltok);

                        if (type != null)
                        {
                            result.Add(new ClassificationSpan(new SnapshotSpan(
                                  currentsnapshot,
                                  htmltok.Span.ToVsSpan()),
                                  type));
                        }
                    }
                }
            }

            return result;
        }

        private static IClassificationType CreateClassificationType(HtmlToken t)
        {
            switch (t.Category)
            {
                // The tag delimiters '<', '>' and '/' share the tag delimiter color, while tag
                // names get the element name color. Categories not listed return null and are
                // left uncolored.
                case HtmlTokenCategory.StartTag:
                case HtmlTokenCategory.EndTag:
                case HtmlTokenCategory.ClosingTagSign:
                    return PhpClassificationRegistry.HtmlTagDelimiter;
                case HtmlTokenCategory.TagName:
                    return PhpClassificationRegistry.HtmlElementName;
                case HtmlTokenCategory.Comment:
                    return PhpClassificationRegistry.HtmlComment;
                case HtmlTokenCategory.AttributeName:
                    return PhpClassificationRegistry.HtmlAttributeName;
                case HtmlTokenCategory.AttributeValue:
                    return PhpClassificationRegistry.HtmlAttributeValue;
                case HtmlTokenCategory.Operator:
                    return PhpClassificationRegistry.HtmlOperator;
                default:
                    return null;
            }
        }
        #endregion
    }
}
