extern alias original;
extern alias renvilia_php_ast_ext;
using Renvilia.IntelliPhp.Context.Tokens;
using original::Renvilia.PHP.Syntax.Ast;

namespace Renvilia.IntelliPhp.Context
{
	/// <summary>
	///     Defines read-only properties and methods providing PHP Intellisense context.
	/// </summary>
	public interface IIntelliPhpSessionContext
	{
		/// <summary>
		///     Gets all the tokens.
		/// </summary>
		/// <value>
		///     The tokens.
		/// </value>
		ITokensSource Tokens { get; }

		/// <summary>
		///     Gets the index of the current token; <c>-1</c> if not initialized.
		/// </summary>
		/// <value>
		///     The index of the current token.
		/// </value>
		int CurrentTokenIndex { get; }

		/// <summary>
		///     Gets the current completion session suffix.
		/// </summary>
		/// <value>
		///     The current completion session suffix.
		/// </value>
		string Suffix { get; }

		/// <summary>
		///     Gets the typed so far in the current completion session.
		/// </summary>
		/// <value>
		///     The typed text.
		/// </value>
		string TypedText { get; }

		/// Gets the syntax element containing the cursor position
		ILangElement CurrentElement { get; }

		/// <summary>
		/// Gets absolute path for current buffer.
		/// </summary>
		string PathOrUri { get; }
	}
}
