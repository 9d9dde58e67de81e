/*
 * Decides whether the variable at the index is a parameter in a function, method or arrow-function
 * declaration by walking tokens backwards. The walk skips the type hint, a nullable mark and
 * promotion modifiers, then steps over any earlier parameters to the opening parenthesis. It then
 * reads an optional routine name and finally requires the function or fn keyword. On success it
 * returns a FnParamInfo with the name stripped of its dollar sign. Promotion modifiers are
 * accepted only when the routine is the constructor.
 */
using Renvilia.PHP.Text;
using System.Diagnostics;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.CodeSense.Parser.Rules
{
	/// <summary>
	/// Function or method parameter info.
	/// </summary>
	[DebuggerDisplay("{Name}")]
	internal sealed class FnParamInfo
	{
		public VariableNameRef Name { get; set; }
	}

	/// <summary>
	/// Function or method param list detect.
	/// </summary>
	internal sealed class FnParamRule : BaseRule
	{
		/// <summary>
		/// Detect function or method head declaration.
		/// </summary>
		public override bool TryParse(Parser parser, ref int index, out object value)
		{
			// function name(... $param
			//                   ^- index

			value = null;
			bool isPrivateMethodCtor = false;
			string name = null;
			// The post-decrement leaves the index on the token before the variable, where the
			// type-hint scan starts.
			TokenInfo token = parser[index--];

			// parameter variable
			if (token.Token != Tokens.T_VARIABLE && token.Token != Tokens.T_DOLLAR)
				return false;

			// Substring(1) drops the leading '$', so "$foo" gives "foo".
			var paramName = new VariableNameRef(token.Span, parser.GetTokenText(token).Substring(1));

			while (true)
			{
				// type, &, ...
				token = parser[index];
				// Skips back over type-hint parts, namespace separators, the reference mark and
				// the variadic ellipsis, stopping at the first other token.
				if (token.IsWhitespace || token.IsComment ||
					token.Token == Tokens.T_ARRAY ||
					token.Token == Tokens.T_STRING ||
					token.Token == Tokens.T_NS_C ||
					token.Token == Tokens.T_NS_SEPARATOR ||
					token.Token == Tokens.T_NAMESPACE ||
					token.Token == Tokens.T_ELLIPSIS ||
					token.Token == Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG
					)
				{
					// ok
				}
				else
				{
					break;
				}
				--index;
			}

			// ?
			if (parser[index].Token == Tokens.T_QUESTION)
				--index;

			while (true)
			{
				// modifiers of a promoted constructor property
				token = parser[index];
				if (token.IsWhitespace || token.IsComment)
				{
					// ok
				}
				else if (
					token.Token == Tokens.T_PUBLIC ||
					token.Token == Tokens.T_PROTECTED ||
					token.Token == Tokens.T_PRIVATE ||
					token.Token == Tokens.T_READONLY)
				{
					// A visibility or readonly modifier marks constructor property promotion; the
					// routine name is checked against this later.
					isPrivateMethodCtor = true;
				}
				else
				{
					break;
				}

				--index;
			}

			while (true)
			{
				// (
				token = parser[index];
				if (token.IsWhitespace || token.IsComment)
				{
					// ok
				}
				else if (token.Token == Tokens.T_LPAREN)
				{
					break;
				}
				else if (token.Token == Tokens.T_COMMA)
				{
					--index;
					// ConsumeParameter leaves the index just after the previous comma or
					// parenthesis, so the --index below puts the loop back on that token.
					if (ConsumeParameter(parser, ref index) == false)
						return false;
				}
				else
				{
					return false;
				}

				--index;
			}

			// Steps past the '(' toward the routine name.
			--index;

			//
			// function, __construct, method
			//
			while (true)
			{
				token = parser[index];
				if (token.IsWhitespace || token.IsComment)
				{
					// ok
				}
				else if (token.Token == Tokens.T_STRING)
				{
					// Anonymous functions and arrow functions have no T_STRING here, so name stays
					// null.
					name = parser.GetTokenText(token);
					--index;

					break;
				}
				else
				{
					break;
				}

				--index;
			}

			// Modifiers are legal only on the constructor, so any other name, including null,
			// rejects the match.
			if (isPrivateMethodCtor && name != Name.SpecialMethodNames.Construct.Value)
				return false;

			while (true)
			{
				// function
				token = parser[index];
				if (token.IsWhitespace || token.IsComment)
				{
					// ok
				}
				else if (token.Token == Tokens.T_FN || token.Token == Tokens.T_FUNCTION)
				{
					value = new FnParamInfo { Name = paramName };

					return true;
				}
				else
				{
					return false;
				}

				--index;
			}

		}

		/// <summary>
		/// Walks backwards over one earlier parameter, including default values and bracketed
		/// arrays. It returns true with the index one past the comma or '(' before that parameter.
		/// It returns false on tokens that cannot appear inside a parameter list.
		/// </summary>
		private bool ConsumeParameter(Parser parser, ref int index)
		{
			while (true)
			{
				var token = parser[index];

				switch (token.Token)
				{
					case Tokens.T_LPAREN:
					case Tokens.T_COMMA:
						++index;
						return true;

					case Tokens.T_RBRACKET:
						--index;
						// Counts unmatched ']' while scanning back. For example, "[1, [2]]" opens
						// at 1, rises to 2 at the inner ']', and drops to 0 at the outer '['.
						int rects = 1;
						while (rects > 0)
						{
							var tx = parser[index];
							switch (tx.Token)
							{
								case Tokens.T_RBRACKET:
									++rects;
									break;

								case Tokens.T_LBRACKET:
									--rects;
									break;
								case Tokens.END:
								case Tokens.T_SEMI:
									return false;
							}
							--index;
						}
						break;

					case Tokens.END:
					case Tokens.T_RPAREN:
					case Tokens.T_SEMI:
					case Tokens.T_LBRACKET:
					case Tokens.T_CURLY_OPEN:
					case Tokens.T_LBRACE:
					case Tokens.T_RBRACE:
					case Tokens.T_FUNCTION:
					case Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
					case Tokens.T_DOUBLE_ARROW:

					case Tokens.T_USE:
						return false;
				}

				--index;
			}
		}
	}
}
