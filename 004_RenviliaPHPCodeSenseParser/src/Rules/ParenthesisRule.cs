using System.Collections.Generic;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using System;
using Renvilia.PHP.Text;
using System.Globalization;

namespace Renvilia.PHP.CodeSense.Parser.Rules
{
	/// <summary>
	/// Method or function call param list detect.
	/// </summary>
	/// <remarks>
	/// From the current token position (TokenInfo.Position) move back until it detected:
	///     array(1, 2
	/// This rule will stop detecting also when it will get of code (function foo() { }).
	/// Return list of parameters when it's found correct syntax, otherwise null.
	/// </remarks>
	internal sealed class ParenthesisRule : BaseRule
	{
		readonly Tokens _lparen, _rparen;

		public ParenthesisRule(Tokens lParen, Tokens rParen)
		{
			_lparen = lParen;
			_rparen = rParen;
		}

		private static string ParseQuotedString(string text)
		{
			if (string.IsNullOrEmpty(text) || text.Length < 2)
				return text;

			// Strips the quotes; a double-quoted string only unescapes \" and leaves other escapes
			// as written.
			if (text[0] == '\'')
				return text.Substring(1, text.Length - 2);

			if (text[0] == '"')
				return text.Substring(1, text.Length - 2).Replace("\\\"", "\"");

			// Text that starts with neither quote yields an empty string.
			return string.Empty;
		}

		static ActualParam TryParseParam(Parser parser, int tstart, int tend)
		{
			while (tstart < tend && parser[tstart].IsWhitespace) tstart++;       // trim before
			while (parser[tend].IsWhitespace && tend > tstart) tend--;           // trim after

			// Only one-token arguments and the 'Name::class' form are turned into nodes; anything
			// else gives a null entry in the list.
			if (tstart == tend) // possible parameter
			{
				TokenInfo tok = parser[tstart];
				ReadOnlySpan<char> text = parser.GetTokenTextSpan(tok);

				/**
				 * Possible parameters are (reduce list if it's too slow):
				 * T_LNUMBER
				 * T_CONSTANT_ENCAPSED_STRING
				 * T_DNUMBER
				 * T_STRING (true | false | null)
				 * T_VARIABLE
				 */
				switch (tok.Token)
				{
					case Tokens.T_LNUMBER:
						{
							long lval;
							// Numbers that do not parse, such as hex or overflowing values, become
							// -1 while keeping their source text.
							return new ActualParam(tok.Span, Literal.Create(tok.Span, long.TryParse(text.ToString(), out lval) ? lval : -1, text));
						}
					case Tokens.T_DNUMBER:
						{
							double dval;
							return new ActualParam(tok.Span, Literal.Create(tok.Span, double.TryParse(text.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out dval) ? dval : -1.0, text));
						}
					case Tokens.T_VARIABLE:
						// Slice(1) drops the '$'.
						return new ActualParam(tok.Span, DirectVarUse.Create(tok.Span, new VariableName(text.Slice(1).ToString())));
					case Tokens.T_STRING:
						if (text.Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase))
						{
							return new ActualParam(tok.Span, new BoolLiteral(tok.Span, true));
						}
						else if (text.Equals("false".AsSpan(), StringComparison.OrdinalIgnoreCase))
						{
							return new ActualParam(tok.Span, new BoolLiteral(tok.Span, false));
						}
						else if (text.Equals("null".AsSpan(), StringComparison.OrdinalIgnoreCase))
						{
							return new ActualParam(tok.Span, new NullLiteral(tok.Span));
						}
						else
						{
							return new ActualParam(tok.Span, new GlobalConstUse(tok.Span, new TranslatedQualifiedName(new QualifiedName(new Name(text.ToString())), tok.Span)));
						}
					case Tokens.T_CONSTANT_ENCAPSED_STRING:
						return new ActualParam(tok.Span, StringLiteral.Create(tok.Span, ParseQuotedString(text.ToString())));
				}
			}
			else
			{
				// static class constant
				// T_STRING_VARNAME T_DOUBLE_COLON T_CLASS
				if (tstart + 2 <= tend &&
					parser[tend].Token == Tokens.T_CLASS &&
					parser[tend - 1].Token == Tokens.T_DOUBLE_COLON)
				{
					int classTokenIndex = tend - 2; // class name
					object val;
					var rule = new QualifiedNameRule();
					if (rule.TryParse(parser, ref classTokenIndex, out val))
					{
						var info = val as QualifiedNameInfo;
						if (info != null)
						{
							var cn = info.QualifiedName.IsReservedClassName ? info.QualifiedName : QualifiedNameExtension.Translate(info.QualifiedName, parser.Context.Naming, false);
							var tokspan = parser[tend].Span;
							return new ActualParam(tokspan, new PseudoClassConstUse(tokspan, new ClassTypeRef(info.Span, cn), PseudoClassConstUse.Types.Class, tokspan));
						}
					}
				}
			}

			return default;
		}

		/// <summary>
		/// Check the function/method call. Move backwards to level zero or function/method call.
		/// </summary>
		public override bool TryParse(Parser parser, ref int index, out object value)
		{
			List<ActualParam> param = null;
			int brect = 0;
			int i = index, j = index;
			// At most 513 tokens are scanned back, to bound the cost on long files.
			int earliestStart = Math.Max(0, index - 512);
			TokenInfo curTok;

			do
			{
				curTok = parser[i];

				if (curTok.Token == _rparen)    // )
				{
					++brect;
				}
				else if (curTok.Token == _lparen)   // (
				{
					--brect;
				}

				// Allow arguments anything than , or balanced ()
				if ((brect == 1 && curTok.Token == Tokens.T_COMMA) || (brect == 0 && curTok.Token == _lparen))
				{
					if (param == null)
					{
						param = new List<ActualParam>();
					}

					ActualParam par = TryParseParam(parser, i + 1, j - 1);
					// Arguments are met right to left, so each one goes to the front: for "f(1,
					// $a" the list ends as [1, $a].
					param.Insert(0, par);

					j = i;
				}

				// Stops at the call's '(' or when a ')' leaves the start unbalanced.
				if (brect <= 0) break;

			} while (i-- > earliestStart);

			// Success needs at least one step back and a closed '('; index then points before the
			// '('.
			if (i != index && brect == 0)
			{
				index = i - 1;
				value = param;
				return true;
			}

			value = null;
			return false;
		}
	}
}
