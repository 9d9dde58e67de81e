/*
 * Refines the base lexer's one-character delimiters and identifiers into operators, logic
 * operators, delimiters, types, keywords and modifier keywords by matching runs of base tokens
 * against word tries. The constructor builds four tries from the static tables. Each entry is
 * split on whitespace into a path, so "< =" becomes "<" then "=". GetNextToken reads one base
 * token and records its start in _start. MatchTrie then keeps reading base tokens while the trie
 * has a child for their text, and rewinds with yyless to the end of the longest terminal match.
 * GetTokenPosition measures from _start, so a merged token such as "<=" spans both characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Smarty.Syntax {
    public class SmartyLexer : SmartySimpleLexer {
        public static readonly string[] Keywords = { "if", "elseif", "else", "while", "for", "forelse", "foreach", "foreachelse",
                                                     "setfilter", "make_nocache", "nocache",
                                                     "strip", "literal", "block", "capture", "function", "php", "section", 
                                                     "sectionelse", "include", "break", "continue", "extends" };

        /// <summary>
        /// Each entry is a path of identifier words, so "is not div by" consumes four consecutive
        /// Identifier tokens; "is" on its own reaches only a non-terminal node and stays an
        /// Identifier.
        /// </summary>
        public static readonly string[] ModifierKeywords = {
                                                               "is in", "is odd", "is even", "is div by", "is not odd", "is not even",
                                                               "false", "is not div by", "not",
                                                               "eq", "ne", "neq", "gt", "ge", "gte", "lt", "le", "lte", "mod", "and", "or", "xor", "instanceof",
                                                               "to", "as", "true"
                                                           };

        public static readonly System.Collections.Generic.HashSet<string> Types = new System.Collections.Generic.HashSet<string>() { "int", "integer", "bool", "boolean", "float", "double", "real", "string", "binary", "array", "object" };

        /// <summary>
        /// Spaced entries describe sequences of one-character base Delimiter tokens: "+ +" matches
        /// "++", and also "+ +" because whitespace between tokens is skipped.
        /// </summary>
        public static readonly string[] Operator = { "+", "-", "+ +", "- -", "*", "/", "%", "@", "#", "{", "}", "[", "]", "(", ")", "=" };

        public static readonly string[] LogicOperator = { "!", "& &", "| |", "?", "< =", "> =", "<", ">", "= =", "! =" };

        public static readonly string[] Delimiter = { "|", ":", "/", ";", ": :", ".", "," };

        Trie _keywordTrie = null;
        Trie _operatorTrie = null;
        Trie _logicalTrie = null;
        Trie _delimiterTrie = null;

        public SmartyLexer() {
            for (int i = 0; i < Keywords.Length; i++) {
                _keywordTrie = Trie.Build(_keywordTrie, Keywords[i], SmartyTokens.Keyword);
            }
            // Modifier keywords share the keyword trie, so one lookup covers both lists and the
            // token stored at the terminal node tells them apart.
            for (int i = 0; i < ModifierKeywords.Length; i++) {
                _keywordTrie = Trie.Build(_keywordTrie, ModifierKeywords[i], SmartyTokens.ModifierKeyword);
            }
            for (int i = 0; i < Operator.Length; i++) {
                _operatorTrie = Trie.Build(_operatorTrie, Operator[i], SmartyTokens.Operator);
            }
            for (int i = 0; i < LogicOperator.Length; i++) {
                _logicalTrie = Trie.Build(_logicalTrie, LogicOperator[i], SmartyTokens.LogicOperator);
            }
            for (int i = 0; i < Delimiter.Length; i++) {
                _delimiterTrie = Trie.Build(_delimiterTrie, Delimiter[i], SmartyTokens.Delimiter);
            }
        }

        /// <summary>
        /// Greedy longest match starting from the token already read. For "&lt;=", "&lt;" is
        /// terminal (end recorded), "=" is terminal for "&lt; =" (end moved), and the lookahead
        /// token has no child, so the loop stops. Returning false rewinds to _start and re-reads
        /// the first token, so _token and the scan position describe it again.
        /// </summary>
        bool MatchTrie(string text, Trie trie, out SmartyTokens token) {
            Trie currentTrie = trie;
            Trie next;
            SmartyTokens match = SmartyTokens.End;
            int matchEnd = -1;

            // At End, GetTokenText returns an empty string, and Build drops empty words, so the
            // loop also stops at the end of the text.
            while ((next = currentTrie.Next(text)) != null) {
                currentTrie = next;

                if (currentTrie.Terminal) {
                    match = currentTrie.Match;
                    // _token.End is the end of the base token just matched, which is where yyless
                    // must resume so the lookahead token is read again.
                    matchEnd = _token.End;
                }

                token = base.GetNextToken();
                text = GetTokenText();
            }

            if (matchEnd >= 0) {
                yyless(matchEnd);
                _token = Renvilia.PHP.Text.Span.FromBounds(_start, matchEnd);

                token = match;
                return true;
            } else {
                yyless(_start);
                token = base.GetNextToken();
                return false;
            }
        }

        /// <summary>
        /// Start offset of the token currently being returned; MatchTrie rewinds to it on failure
        /// and GetTokenPosition begins there.
        /// </summary>
        int _start = -1;

        /// <summary>
        /// A one-character span at offset 0, such as a "{" opening the text.
        /// </summary>
        static readonly Renvilia.PHP.Text.Span _sectionSpan = new Renvilia.PHP.Text.Span(0, 1);

        public override SmartyTokens GetNextToken() {
            // The non-virtual base call yields _token as the previous call left it, which is
            // Invalid right after Start or after End.
            var previousSpan = base.GetTokenPosition();
            var token = base.GetNextToken();
            _start = base.GetTokenPosition().Start;

            switch (token) {
                case SmartyTokens.Delimiter:
                    var text = GetTokenText();
                    SmartyTokens match;

                    // Logic operators are tried first, so "==" becomes LogicOperator, while a lone
                    // "=" reaches only a non-terminal node there and falls through to Operator.
                    // "/" is in both Operator and Delimiter; Operator wins.
                    if (MatchTrie(text, _logicalTrie, out match)) {
                        return match;
                    } else if (MatchTrie(text, _operatorTrie, out match)) {
                        return match;
                    } else if (MatchTrie(text, _delimiterTrie, out match)) {
                        return match;
                    } else {
                        return token;
                    }

                case SmartyTokens.Identifier:
                    var keyword = GetTokenText();

                    // Type names are checked before the keyword trie and cover a single identifier
                    // only.
                    if (Types.Contains(keyword)) {
                        return SmartyTokens.Type;
                    } else if (MatchTrie(keyword, _keywordTrie, out match)) {
                        // "section" is a Keyword only as the first token after Start or End, or
                        // right after a span of exactly (0,1); otherwise it is an Identifier.
                        if (keyword == "section" && previousSpan.IsValid && previousSpan != _sectionSpan) {
                            return SmartyTokens.Identifier;
                        }
                        return match;
                    } else {
                        return token;
                    }

                default:
                    return token;
            }
        }

        public override Renvilia.PHP.Text.Span GetTokenPosition() {
            // A merged span runs from the first base token's start to the last matched token's
            // end, and it is Invalid once End has been returned.
            return _token.IsValid ? Renvilia.PHP.Text.Span.FromBounds(_start, _token.End) : Renvilia.PHP.Text.Span.Invalid;
        }
    }
}
