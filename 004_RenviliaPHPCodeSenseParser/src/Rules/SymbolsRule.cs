/*
 * Matches a space-separated sequence of grammar symbols and passes what they produced to an action
 * that builds the rule's value. Symbols are matched from last to first, each through the parser,
 * and the values are reversed into written order before the call.
 */
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes;
using System;
using System.Linq;

namespace Renvilia.PHP.CodeSense.Parser.Rules {

	/// <summary>
	/// Group of tokens.
	/// </summary>
	class SymbolsRule : BaseRule {

		readonly string _symbols;
		readonly Func<object[], object> _action;

		public SymbolsRule(string symbols, Delegate action) : this(symbols, action.DynamicInvoke) {

		}

		public SymbolsRule(string symbols, Func<object[], object> action) {
			if (string.IsNullOrWhiteSpace(symbols)) {
				throw new ArgumentException(nameof(symbols));
			}

			_symbols = symbols;
			_action = action;
		}

		public override bool TryParse(Parser/*!*/parser, ref int index, out object value) {
			value = null;
			var symbols_span = _symbols.AsSpan().Trim();
			var symbolIndex = index;

			object[] args;

			using (var arg = ListPool<object>.Scoped(out var list)) {

				// Suffix '?' makes a symbol optional, so a null is passed when it fails. Suffix
				// '@', written before any '?', also passes its Span; after the reverse each Span
				// follows its value, so "a b@" yields (a, b, span of b).
				while (symbols_span.Length != 0) {
					int start = symbols_span.LastIndexOf(' ') + 1;
					var symbol = symbols_span.Slice(start);

					bool optional = symbol.EndsWith('?');
					if (optional) symbol = symbol.Slice(0, symbol.Length - 1);

					bool isSpan = symbol.EndsWith('@');
					if (isSpan) symbol = symbol.Slice(0, symbol.Length - 1);

					if (!TryParse(parser, symbol, ref symbolIndex, out var symbolValue, out var span) || symbolValue == null) {
						if (!optional) return false;
					}

					if (isSpan) list.Add(span);
					list.Add(symbolValue);

					symbols_span = symbols_span.Slice(0, start).TrimEnd();
				}

				args = list.ToArray();
			}

			Array.Reverse(args);

			try
			{
				index = symbolIndex;
				value = _action.Invoke(args);
			}
			catch (Exception inner)
			{
				// Failures in the action are rethrown naming the rule and every argument's type.
				throw (new InvalidOperationException("Error " + inner.Message + " invoking rule '" + this._symbols + "' with arguments: (" + string.Join(",", args.Select(o => (o != null) ? o.GetType().Name : "null")) + ")"));
			}

			return value != null;
		}

		private bool TryParse(Parser/*!*/parser, in ReadOnlySpan<char> symbol, ref int index, out object value, out Span span) {
			ReadOnlySpan<char> remainingSymbol = symbol;
			while (remainingSymbol.Length > 0) {
				// Alternatives split by '|' are tried in order, skipping empty ones, and the first
				// with a non-null value wins; a copy of index keeps failed tries from moving it.
				var i = remainingSymbol.IndexOf('|');
				if (i != 0) {
					ReadOnlySpan<char> s = i < 0 ? remainingSymbol : remainingSymbol.Slice(0, i);
					var x = index;
					if (parser.TryParse(s.ToString(), ref x, out value, out span)) {
						if (value != null) {
							index = x;
							return true;
						}
					}
				}
				if (i < 0) break;
				remainingSymbol = remainingSymbol.Slice(i + 1);
			}

			span = Span.Invalid;
			value = null;
			return false;
		}
	}
}
