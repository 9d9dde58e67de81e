extern alias original;
extern alias original_tokens;

using System;
using original::Renvilia.PHP.Syntax;
using PhpTokens = original_tokens::Renvilia.PHP.Syntax.Tokens;

namespace Renvilia.IntelliPhp.Context.Tokens
{
	/// <summary>
	///     Defines the array-like accessor for tokens.
	/// </summary>
	public interface ITokensSource
	{
		/// <summary>
		///     Gets the <see cref="TokenValue" /> at the specified index. Tokens are valid till one use another indexer.
		/// </summary>
		/// <value>
		///     <see cref="TokenValue" />.
		/// </value>
		/// <param name="index">The index.</param>
		TokenValue this[int index] { get; }
	}

	/// <summary>
	///     Holds token and its value.
	/// </summary>
	public ref struct TokenValue
	{
		/// <summary>
		///     Token type.
		/// </summary>
		public PhpTokens Token;
		/// <summary>
		/// Line is the line number used to group tokens when counting brackets on the cursor line.
		/// </summary>
		public TokenCategory Category;
		public int Line;

		/// <summary>
		///     Gets <c>null</c> or the token's value.
		/// </summary>
		/// <value>
		///     Token's value or <c>null</c> if the token has no value.
		/// </value>
		public ReadOnlySpan<char> Value;
	}
}
