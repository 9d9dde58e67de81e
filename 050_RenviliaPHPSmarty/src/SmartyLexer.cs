using System.Collections.Generic;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Smarty
{
    /// <summary>
    /// Simple trie used for string switch emulation.
    ///
    /// Advantages with respect to building a large switch statement in terms of memory consumption are:
    /// - handles also concatenations with whitespaces
    /// - merges common prefixes
    /// </summary>
    internal class Trie
    {
        private bool _terminal;
        private SmartyTokens _match;
        private Dictionary<string, Trie> _child = new Dictionary<string, Trie>();

        private Trie(bool terminal, SmartyTokens match)
        {
            _terminal = terminal;
            _match = match;
        }

        /// <summary>
        /// Entries are split on the same whitespace the lexer skips, so "is not odd" matches
        /// whatever whitespace separates the words.
        /// </summary>
        private static readonly char[] s_split = new[] { ' ', '\t', '\r', '\n' };

        /// <summary>
        /// Build a trie from a string, where all words from text are concatenated.
        /// For example "& &" becomes path &->&.
        /// If root parameter is null a new trie root is created, otherwise the words are added to the existing root.
        /// </summary>
        public static Trie Build(Trie root, string text, SmartyTokens token)
        {
            if (root == null)
                root = new Trie(false, SmartyTokens.End);

            var trie = root;
            var words = text.Split(s_split, System.StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < words.Length; i++)
            {
                Trie child;

                if (trie._child.TryGetValue(words[i], out child))
                {
                    trie = child;
                }
                else
                {
                    // Only the last word is created as terminal; intermediate nodes made here stay
                    // non-terminal unless another entry ends on them.
                    trie._child[words[i]] = trie = new Trie(i == (words.Length - 1), token);
                }
            }

            // Marks the final node even when the path already existed, so a shorter entry that is
            // a prefix of a longer one still matches.
            trie._terminal = true;
            trie._match = token;

            return root;
        }

        /// <summary>
        /// Go to next trie based on word. Return null, if there is no match.
        /// </summary>
        public Trie Next(string word)
        {
            Trie child;

            if (_child.TryGetValue(word, out child))
            {
                return child;
            }
            else
            {
                return null;
            }
        }

        public bool Terminal => _terminal;
        public SmartyTokens Match => _match;
    }

    /// <summary>
    /// Lexer which extends SmartySimpleLexer by recognizing sequences of simple tokens and assigns to them a specific type.
    /// </summary>
    public class SmartyLexer : SmartySimpleLexer
    {
        private Trie _keywordTrie;
        private Trie _operatorTrie;
        private Trie _logicalTrie;
        private Trie _delimiterTrie;

        public static readonly string[] Keywords = new[] {
            "if", "elseif", "else", "while", "for", "forelse",
            "foreach", "foreachelse", "setfilter", "make_nocache", "nocache", "strip",
            "literal", "block", "capture", "function", "php", "section",
            "sectionelse", "include", "break", "continue", "extends" };

        public static readonly string[] ModifierKeywords = new[] {
            "is in", "is odd", "is even", "is div by", "is not odd", "is not even", "false",
            "is not div by", "not", "eq", "ne", "neq", "gt", "ge", "gte", "lt", "le", "lte",
            "mod", "and", "or", "xor", "instanceof", "to", "as", "true"};

        public static readonly HashSet<string> Types = new HashSet<string>()
        {
            "int", "integer",
            "bool", "boolean",
            "float", "double", "real",
            "string",
            "binary",
            "array",
            "object"
        };

        public static readonly string[] Operator = new[] {
            "+", "-", "+ +", "- -", "*", "/", "%", "@", "#", "{", "}", "[", "]", "(", ")", "="};

        public static readonly string[] LogicOperator = new[] {
            "!", "& &", "| |", "?", "< =", "> =", "<", ">", "= =", "! =" };

        public static readonly string[] Delimiter = new[] {
            "|", ":", "/", ";", ": :", ".", ",", };

        /// <summary>
        /// Position of a token at the very start of the text; "section" directly after it is still
        /// treated as a keyword.
        /// </summary>
        private static readonly Span _sectionSpan = new Span(0, 1);

        /// <summary>
        /// Start of the current token, which may span several simple tokens after a multi-word
        /// match.
        /// </summary>
        private int _start = -1;

        public SmartyLexer()
            : base()
        {
            for (var i = 0; i < Keywords.Length; i++)
            {
                _keywordTrie = Trie.Build(_keywordTrie, Keywords[i], SmartyTokens.Keyword);
            }

            for (var i = 0; i < ModifierKeywords.Length; i++)
            {
                _keywordTrie = Trie.Build(_keywordTrie, ModifierKeywords[i], SmartyTokens.ModifierKeyword);
            }

            for (var i = 0; i < Operator.Length; i++)
            {
                _operatorTrie = Trie.Build(_operatorTrie, Operator[i], SmartyTokens.Operator);
            }

            for (var i = 0; i < LogicOperator.Length; i++)
            {
                _logicalTrie = Trie.Build(_logicalTrie, LogicOperator[i], SmartyTokens.LogicOperator);
            }

            for (var i = 0; i < Delimiter.Length; i++)
            {
                _delimiterTrie = Trie.Build(_delimiterTrie, Delimiter[i], SmartyTokens.Delimiter);
            }
        }

        public override SmartyTokens GetNextToken()
        {
            // Preserves previous token
            Span previousToken = base.GetTokenPosition();

            // Fetch next token
            var token = base.GetNextToken();

            // At this point, GetTokenPosition should point to the current token
            _start = base.GetTokenPosition().Start;

            switch (token)
            {
                case SmartyTokens.Delimiter:
                    var text = GetTokenText();
                    SmartyTokens match;

                    // Match "!", "& &", etc.
                    if (MatchTrie(text, _logicalTrie, out match))
                    {
                        return match;
                    }

                    // Match "+", "-", etc.
                    if (MatchTrie(text, _operatorTrie, out match))
                    {
                        return match;
                    }

                    // Match "|", "/", ":", etc.
                    if (MatchTrie(text, _delimiterTrie, out match))
                    {
                        return match;
                    }

                    // No match, return plain delimiter
                    return token;

                case SmartyTokens.Identifier:
                    var keyword = GetTokenText();

                    // Match type tokens (Types)
                    if (Types.Contains(keyword))
                    {
                        return SmartyTokens.Type;
                    }

                    // Match keywords (Keywords and ModifierKeywords)
                    if (MatchTrie(keyword, _keywordTrie, out match))
                    {
                        // Special case for "section"
                        // Only match section if its not a property, e.g., $smarty.section.name
                        if (keyword == "section" &&
                            previousToken.IsValid &&
                            previousToken != _sectionSpan)
                        {
                            return SmartyTokens.Identifier;
                        }

                        return match;
                    }

                    // No match
                    return token;

                default:
                    return token;
            }
        }

        public override Span GetTokenPosition()
        {
            if (!_token.IsValid)
            {
                return Span.Invalid;
            }
            // Covers every word of a combined match, for example from "is" through "odd" in "is
            // not odd".
            return Span.FromBounds(_start, _token.End);
        }

        /// <summary>
        /// Match longest possible sequence of keywords.
        /// The sequence may consist of number of words concatenated by whitespaces (spaces, tabs and end of lines).
        /// When no match is found, go to token last position, otherwise fall thorough to next matching Trie node.
        /// </summary>
        /// <param name="text">Text of the current token, the first word to match.</param>
        /// <param name="trie">Trie which contains stored sequences of keywords</param>
        /// <param name="token">OUTPUT next token to be processed by lexer</param>
        private bool MatchTrie(string text, Trie trie, out SmartyTokens token)
        {
            // Tracks matched Trie
            Trie current = trie;
            // Preserve last matched token
            SmartyTokens lastToken = SmartyTokens.End;
            // If a match is found this should be the end position,
            // otherwise no match is found and is set back to the original token.
            int endPosition = -1;

            // Iterate while there are Tries (words) to check
            while ((current = current.Next(text)) != null)
            {
                // Mark a match if the word is a word that terminates a match.
                if (current.Terminal)
                {
                    lastToken = current.Match;
                    // Remembers the end of the longest match so far; words read after it are given
                    // back if no longer match completes.
                    endPosition = _token.End;
                }

                // Get following token
                token = base.GetNextToken();

                // Preserve the token text
                text = GetTokenText();
            }

            // Found a match, go to end position
            if (endPosition >= 0)
            {
                // Rewinds past any extra words read while looking for a longer match.
                yyless(endPosition);
                _token = Span.FromBounds(_start, endPosition);
                token = lastToken;
                return true;
            }
            // If we did not find anything, recover original token
            else
            {
                // Rewinds to the first word and re-reads it so _token and the position are as
                // before the call.
                yyless(_start);
                token = base.GetNextToken();
                return false;
            }
        }
    }
}
