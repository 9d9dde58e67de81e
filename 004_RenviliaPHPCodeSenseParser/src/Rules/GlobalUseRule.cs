using Renvilia.PHP.Syntax;
using System.Collections.Generic;

namespace Renvilia.PHP.CodeSense.Parser.Rules
{
	/// <summary>
	/// Describes list of global variable in current function scope.
	/// </summary>
	internal sealed class GlobalUseInfo
	{
		public readonly HashSet<string> Variables;

		public GlobalUseInfo()
		{
			Variables = new HashSet<string>(System.StringComparer.Ordinal);
		}

		public GlobalUseInfo(GlobalUseInfo instance, string varname)
		{
			// Copies the set so the given instance is left unchanged.
			Variables = new HashSet<string>(instance.Variables, System.StringComparer.Ordinal);
			Variables.Add(varname);
		}
	}

	/// <summary>
	/// Global use detection.
	/// </summary>
	/// <example>
	/// global $var1, $var2;
	/// </example>
	/// <remarks>
	///  $var1              <- first token to check with GlobalUseRule
	///  ^- index
	/// This rule will search through backwards each token until it solves this statement:
	/// <code>
	/// global var1[, var2[, ...]];
	/// </code>
	/// When 'global' keyword is not found this rule exits.
	/// </remarks>
	internal sealed class GlobalUseRule : BaseRule
	{
		public override bool TryParse(Parser parser, ref int index, out object value)
		{
			// Runs back over variables, commas and trivia only; anything else ends the search
			// without a match.
			for (int i = index; i >= 0; --i)
			{
				var token = parser[i];

				if (token.Token == Tokens.T_GLOBAL)
				{
					var info = new GlobalUseInfo();
					// Only variables from just after 'global' up to the starting index are
					// collected, names with their '$'.
					info.Variables.UnionWith(CollectVariables(parser, i + 1, index));

					value = info;
					// Index is moved to the token before 'global'.
					index = i - 1;

					return true;
				}
				else if (token.Token == Tokens.T_VARIABLE ||
					token.IsWhitespace || token.IsComment ||
					token.Token == Tokens.T_COMMA
					)
				{
					// ok
				}
				else
				{
					break;
				}
			}

			value = null;
			return false;
		}

		/// <summary>
		/// Collect variable names as strings from enclosed area.
		/// </summary>
		/// <param name="parser"></param>
		/// <param name="from">Inclusive index.</param>
		/// <param name="to">Inclusive index.</param>
		private IEnumerable<string> CollectVariables(Parser parser, int from, int to)
		{
			for (int i = from; i <= to; ++i)
			{
				TokenInfo token = parser[i];
				if (token.Token == Tokens.T_VARIABLE)
				{
					yield return parser.GetTokenText(token);
				}
			}
		}
	}
}
