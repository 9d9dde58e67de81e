/*
 * Refines the tokens of SmartySimpleLexer by joining runs of base tokens into longer matches
 * stored in word tries. Keywords and modifier keywords share one trie keyed by identifier text.
 * Operators, logic operators and delimiters each have their own trie, keyed by single characters,
 * so "< =" means a "<" token followed by "=". When a token can begin a longer entry, the lexer
 * reads ahead and keeps the longest terminal match. It then rewinds to that match's end and
 * reports one span starting at the first token.
 */
using System.Collections.Generic;
using Renvilia.PHP.Text;

namespace Renvilia.VisualStudio.Editor.Smarty
{
	internal class Trie
	{
		private bool _terminal;
		private SmartyTokens _match;
		private Dictionary<string, Trie> _child = new Dictionary<string, Trie>();
		private static char[] _split = new char[] { ' ', '\t', '\r', '\n' };

		private Trie(bool terminal, SmartyTokens match)
		{
			this._terminal = terminal;
			this._match = match;
		}

		/// <summary>
		/// Each space-separated word of text becomes one trie level. The node reached by the last
		/// word is made terminal and takes token, overriding any token set on it earlier. Blank
		/// text marks the root itself.
		/// </summary>
		public static Trie Build(Trie root, string text, SmartyTokens token)
		{
			if (root == null)
			{
				root = new Trie(false, SmartyTokens.End);
			}

			var cur = root;
			var words = text.Split(_split, System.StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < words.Length; i++)
			{
				if (cur._child.TryGetValue(words[i], out var next))
				{
					cur = next;
				}
				else
				{
					// Only the node for the last word starts as terminal; intermediate nodes keep
					// the token of the first entry that created them until an entry ends on them.
					cur._child.Add(words[i], cur = new Trie(i == words.Length - 1, token));
				}
			}

			cur._terminal = true;
			cur._match = token;

			return root;
		}

		public Trie Next(string word)
		{
			if (_child.TryGetValue(word, out var ret))
			{
				return ret;
			}

			return null;
		}

		public bool Terminal => _terminal;

		public SmartyTokens Match => _match;
	}

	public class SmartyLexer : SmartySimpleLexer
	{
		public static readonly string[] Keywords = { "if", "elseif", "else", "while", "for", "forelse", "foreach", "foreachelse", "setfilter", "make_nocache", "nocache", "strip", "literal", "block", "capture", "function", "php", "section", "sectionelse", "include", "break", "continue", "extends" };
		public static readonly string[] ModifierKeywords = { "is in", "is odd", "is even", "is div by", "is not odd", "is not even", "false", "is not div by", "not", "eq", "ne", "neq", "gt", "ge", "gte", "lt", "le", "lte", "mod", "and", "or", "xor", "instanceof", "to", "as", "true" };
		public static readonly HashSet<string> Types = new HashSet<string>() { "int", "integer", "bool", "boolean", "float", "double", "real", "string", "binary", "array", "object" };
		public static readonly string[] Operator = { "+", "-", "+ +", "- -", "*", "/", "%", "@", "#", "{", "}", "[", "]", "(", ")", "=",};
		public static readonly string[] LogicOperator = { "!", "& &", "| |", "?", "< =", "> =", "<", ">", "= =", "! =" };
		public static readonly string[] Delimiter = { "|", ":", "/", ";", ": :",  ".", "," };
		private static readonly Span _sectionSpan = new Span(0, 1);

		private Trie _keywordTrie;
		private Trie _operatorTrie;
		private Trie _logicalTrie;
		private Trie _delimiterTrie;

		private int _start = -1;

		public SmartyLexer()
		{
			foreach (var word in Keywords)
			{
				_keywordTrie = Trie.Build(_keywordTrie, word, SmartyTokens.Keyword);
			}

			foreach (var word in ModifierKeywords)
			{
				_keywordTrie = Trie.Build(_keywordTrie, word, SmartyTokens.ModifierKeyword);
			}

			foreach (var word in Operator)
			{
				_operatorTrie = Trie.Build(_operatorTrie, word, SmartyTokens.Operator);
			}

			foreach (var word in LogicOperator)
			{
				_logicalTrie = Trie.Build(_logicalTrie, word, SmartyTokens.LogicOperator);
			}

			foreach (var word in Delimiter)
			{
				_delimiterTrie = Trie.Build(_delimiterTrie, word, SmartyTokens.Delimiter);
			}
		}

		/// <summary>
		/// Performs a longest-match walk: each step follows the current token's text, remembers the
		/// end of the last terminal node, then reads the next base token. Example: "is not odd"
		/// walks is, not, odd (terminal), and the following token fails. The position then rewinds
		/// to the end of "odd", and ModifierKeyword spans all three words.
		/// </summary>
		private bool MatchTrie(string text, Trie trie, out SmartyTokens token)
		{
			var cur = trie;
			var lastToken = SmartyTokens.End;
			var lastPos = -1;

			while ((cur = cur.Next(text)) != null)
			{
				if (cur.Terminal)
				{
					lastToken = cur.Match;
					lastPos = _token.End;
				}

				// Jump one word ahead
				token = base.GetNextToken();
				text = GetTokenText();
			}

			if (lastPos >= 0)
			{
				yyless(lastPos);
				_token = Span.FromBounds(_start, lastPos);
				token = lastToken;
				return true;
			}

			// Restore pos to the start of the match
			yyless(_start);
			token = base.GetNextToken();

			return false;
		}

		public override SmartyTokens GetNextToken()
		{
			var oldPos = base.GetTokenPosition();
			var token = base.GetNextToken();

			string text;

			_start = base.GetTokenPosition().Start;
			switch (token)
			{
				// Only distinguish (and/or and DELIMITERS)
				case SmartyTokens.Delimiter:
					// The trie order matters here. "=" "=" becomes LogicOperator through "= =",
					// while a lone "=" fails the logic trie and becomes an Operator. Characters
					// found in no trie stay Delimiter.
					text = GetTokenText();

					if (MatchTrie(text, _logicalTrie, out var nextToken))
					{
						return nextToken;
					}

        			if (MatchTrie(text, _operatorTrie, out nextToken))
					{
						return nextToken;
					}

					if (MatchTrie(text, _delimiterTrie, out nextToken))
					{
						return nextToken;
					}

					return token;
				case SmartyTokens.Identifier:
					text = GetTokenText();

					// Type names are checked before keywords and always come out as single-word
					// Type tokens.
					if (Types.Contains(text))
					{
						return SmartyTokens.Type;
					}

					if (MatchTrie(text, _keywordTrie, out nextToken))
					{
						// section counts as a keyword only as the first token or right after a
						// token spanning exactly the first character, as in "/section"; elsewhere
						// it stays an identifier.
						if (text == "section" && oldPos.IsValid && oldPos != _sectionSpan)
						{
							return SmartyTokens.Identifier;
						}

						return nextToken;
					}

					return token;
				default:
					return token;
			}
		}

		/// <summary>
		/// Reports the span from the first joined token's start, so a multi-token match covers all
		/// of its words.
		/// </summary>
		public override Span GetTokenPosition()
		{
			if (!_token.IsValid)
			{
				return Span.Invalid;
			}

			return Span.FromBounds(_start, _token.End);
		}
	}
}
