/*
 * Extension helpers for the prediction validator that strip the leading $ from a variable-name
 * span and sort PHP tokens into the groups its checks test.
 */
extern alias original;
extern alias original_tokens;

using original::Renvilia.PHP.Text;
using PhpTokens = original_tokens::Renvilia.PHP.Syntax.Tokens;

namespace Renvilia.IntelliPhp.Context
{
	internal static class Utils
	{
		/// <summary>
		/// Treats the first character as `$`: `$name` with start 10 and length 5 becomes `name`
		/// with start 11 and length 4.
		/// </summary>
		public static CharSpan WithoutDollar(this CharSpan charSpan)
		{
			return new CharSpan(charSpan.Buffer, charSpan.Start + 1, charSpan.Length - 1);
		}

		/// <summary>
		/// Lists the modifiers that CheckRedeclaration treats as starting a property declaration.
		/// </summary>
		public static bool TokensBeforePropertyDecl(this PhpTokens t)
			=> t == PhpTokens.T_VAR || t == PhpTokens.T_PROTECTED || t == PhpTokens.T_PUBLIC || t == PhpTokens.T_PRIVATE;

		public static bool IsTerminatingToken(this PhpTokens t)
			=> t == PhpTokens.T_RETURN || t == PhpTokens.T_EXIT || t == PhpTokens.T_THROW;

		/// <summary>
		/// Lists the tokens after which a terminating statement is accepted.
		/// </summary>
		public static bool IsBlockEnd(this PhpTokens token) =>
			token == PhpTokens.T_EOF || token == PhpTokens.T_RBRACE || token == PhpTokens.T_CLASS_C;

		public static bool IsEndControlStatement(this PhpTokens token) =>
			token == PhpTokens.T_ENDDECLARE || token == PhpTokens.T_ENDFOREACH || token == PhpTokens.T_ENDIF ||
			token == PhpTokens.T_ENDSWITCH || token == PhpTokens.T_ENDWHILE || token == PhpTokens.T_ENDFOR ||
			token == PhpTokens.T_DEFAULT;
	}
}
