extern alias original_tokens;

using System;
using System.Text;
using PhpTokens = original_tokens::Renvilia.PHP.Syntax.Tokens;

namespace Renvilia.IntelliPhp.Context
{
	/// <summary>
	///     Writes tokens into the context string in the form the model was trained on.
	/// </summary>
	public interface ITokenNormalizer
	{
		/// <summary>
		///     Appends the normalized form of <paramref name="token" /> to <paramref name="sb" />.
		///     <paramref name="value" /> gives the token's text and is called only when the text is needed.
		/// </summary>
		void NormalizeToken(StringBuilder sb, PhpTokens token, Func<string> value);
	}
}
