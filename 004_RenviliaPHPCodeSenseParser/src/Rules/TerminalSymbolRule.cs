/*
 * Matches the token at the parser's index against one token kind or a set of kinds and yields its
 * text.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System.Linq;

namespace Renvilia.PHP.CodeSense.Parser.Rules {
	sealed class TerminalSymbolRule : BaseRule {

		/// <summary>
		/// Starts as -1, so the set constructor matches only through the set.
		/// </summary>
		readonly Tokens _single_terminal = (Tokens)(-1);
		readonly HashSet<Tokens> _terminals;

		/// <summary>
		/// Gets value indicating the given token is a match for this rule.
		/// </summary>
		bool IsMatch(Tokens token) => _single_terminal == token || _terminals?.Contains(token) == true;

		public TerminalSymbolRule(Tokens terminal) {
			_single_terminal = terminal;
		}

		public TerminalSymbolRule(params Tokens[] terminals) {
			_terminals = new HashSet<Tokens>(terminals);
		}

		public override bool TryParse(Parser parser, ref int index, out object value) {
			var token = parser[index];
			var isTerm = IsMatch(token.Token);

			if (isTerm) {
				// Text is read at the original index, then index moves back one token.
				value = parser.GetTokenText(index--);
				return true;
			}
			else {
				value = null;
				return false;
			}
		}
	}
}
