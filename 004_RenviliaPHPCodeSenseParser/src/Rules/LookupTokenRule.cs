using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.CodeSense.Parser.Rules
{
	/// <summary>
	/// Lookups for token behind actual position.
	/// </summary>
	/// <example>
	/// $abc->
	/// </example>
	/// <remarks>
	/// $abc->def_        <- first token to check with LookupTokenRule
	///        ^- index
	/// Always return true.
	/// </remarks>
	internal sealed class LookupTokenRule : BaseRule
	{
		public override bool TryParse(Parser parser, ref int index, out object value)
		{
			// Looks forward, not back: returns the text of the first non-whitespace token after
			// index, or an empty string if that token has no valid span.
			int i = index + 1;
			TokenInfo token;
			for (; ; )
			{
				token = parser[i];
				if (token.IsWhitespace == false)
				{
					value = token.Span.IsValid ? parser.GetTokenText(token) : string.Empty;
					break;
				}

				++i;
			}

			return true;
		}
	}
}
