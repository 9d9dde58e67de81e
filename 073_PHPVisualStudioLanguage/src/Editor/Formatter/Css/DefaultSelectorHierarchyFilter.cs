/*
 * Strips a leading browser-workaround prefix such as "* html" or "html > body" from a selector's
 * token list. The prefixes are parsed once, lazily, from a fixed CSS string into one token list
 * per rule. FilterSelectorTokens tries them in that order. On the first one that
 * IsSelectorIndented accepts as a strict leading match, it removes those tokens from the caller's
 * list in place and returns true.
 */
namespace PHP.VisualStudio.Language.Editor.Formatter.Css
{
    using Microsoft.WebTools.Languages.Css.Parser;
    using Microsoft.WebTools.Languages.Css.TreeItems;
    using Microsoft.WebTools.Languages.Css.Tokens;
    using Microsoft.WebTools.Languages.Css.Utilities;
    using Microsoft.WebTools.Languages.Shared.Text;
    using System;
    using System.Collections.Generic;

    internal class DefaultSelectorHierarchyFilter : ICssSelectorFormatterHierarchyFilter
    {
        /// <summary>
        /// Lazy delays parsing the workaround string until the first FilterSelectorTokens call,
        /// then reuses the same token lists for every later call on this instance.
        /// </summary>
        private readonly Lazy<IList<TokenItem>[]> _selectorWorkaroundTokens = new Lazy<IList<TokenItem>[]>(InitSelectorWorkaroundTokens);

        public bool FilterSelectorTokens(IList<TokenItem> tokens)
        {
            foreach (IList<TokenItem> workaroundTokens in _selectorWorkaroundTokens.Value)
            {
                // If an indented version of the selectors is found, the parent part can be removed.
                if (workaroundTokens.Count < tokens.Count && IsSelectorIndented(workaroundTokens, tokens))
                {
                    // Each RemoveAt(0) shifts the remaining tokens left, so for a three-token
                    // prefix three calls leave only the tokens that followed it.
                    for (int i = 0; i < workaroundTokens.Count; i++)
                    {
                        tokens.RemoveAt(0);
                    }

                    return true;
                }
            }

            // Reached when no workaround is a leading match or the selector is no longer than any
            // of them, so a selector that is exactly "* html" is kept unchanged.
            return false;
        }

        // sample test case: files\browser_workarounds_2.css -> "html body p#special_para_3 span#special_span_1 {bottom:0;right:0;}"
        // if rule should be formatted to "html body p#special_para_3 span#special_span_1{bottom:0;right:0;}", this filter should be overriden
        // and return different value
        private static List<TokenItem>[] InitSelectorWorkaroundTokens()
        {
            // default workarounds list
            const string workarounds =
                "* html {} " +
                "*:first-child+html {} " +
                "*+html {} " +
                "html > body {} " +
                ">body {} ";

            // Does not use the current formatter's parser on purpose to avoid redundant recursive calls.
            ICssParser parser = new DefaultParserFactory().CreateParser();
            // Each workaround is written with an empty block so that it parses as a rule set; only
            // the first selector of each rule set supplies tokens.
            SortedRangeList<RuleSet> ruleSets = parser.Parse(workarounds, false)
                .GetInternalPropertyValue<SortedRangeList<RuleSet>>("RuleSets");

            List<TokenItem>[] allWorkaroundTokens = new List<TokenItem>[ruleSets.Count];

            for (int i = 0; i < ruleSets.Count; i++)
            {
                allWorkaroundTokens[i] = new List<TokenItem>();
                ruleSets[i].Selectors[0].CollectTokens(allWorkaroundTokens[i], true);
            }

            return allWorkaroundTokens;
        }

        public bool IsSelectorIndented(IList<TokenItem> parentTokens, IList<TokenItem> tokens)
        {
            // A match needs a non-empty prefix strictly shorter than the selector, and both first
            // tokens must belong to a style sheet, because text is read through their text
            // providers; otherwise the result is false.
            if (parentTokens.Count > 0
                && tokens.Count > parentTokens.Count
                && parentTokens[0].StyleSheet != null
                && tokens[0].StyleSheet != null)
            {
                ITextProvider parentTextProvider = parentTokens[0].StyleSheet.TextProvider;
                ITextProvider textProvider = tokens[0].StyleSheet.TextProvider;

                for (int i = 0; i < parentTokens.Count; i++)
                {
                    TokenItem parentItem = parentTokens[i];
                    TokenItem item = tokens[i];

                    bool areTokensEqual = parentItem.TokenType == item.TokenType;
                    if (areTokensEqual)
                    {
                        int parentStart = parentItem.Start;
                        int parentLength = parentItem.Length;
                        int start = item.Start;
                        int length = item.Length;

                        // For quoted literals the first and last characters, the quotes, are
                        // skipped, so a 5-character quoted token is compared over its 3 inner
                        // characters starting one position later.
                        if (item.TokenType == CssTokenType.QuotedLiteral)
                        {
                            parentStart++;
                            parentLength -= 2;
                            start++;
                            length -= 2;
                        }

                        // Tokens match only when their types and lengths agree and the text
                        // providers compare equal over that length.
                        areTokensEqual = parentLength == length && parentTextProvider.CompareTo(parentStart, textProvider, start, length, true);
                    }

                    // Only prefix positions are checked, so tokens after the prefix never affect
                    // the result, and the first mismatch ends the check.
                    if (!areTokensEqual)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }
    }
}
