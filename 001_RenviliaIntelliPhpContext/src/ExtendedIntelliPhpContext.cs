extern alias original;
using original::Renvilia.PHP.Syntax.Ast;

namespace Renvilia.IntelliPhp.Context
{
	/// <summary>
	///     Convenience wrapper about PHP context.
	/// </summary>
	public struct ExtendedIntelliPhpContext
	{
		/// <summary>
		///     Primary context that is to be used for the prediction.
		/// </summary>
		public string PrimaryContext ;
		
		/// <summary>
		///     Secondary context that is to be used for the prediction, for example namespace and file header.
		/// </summary>
		public string SecondaryContext ;

		/// <summary>
		/// Count of open braces
		/// </summary>
		public int OpenBracesOnCurrentLine ;

		/// <summary>
		/// Net count of '(' minus ')' before the cursor on its line; can be negative.
		/// </summary>
		public int OpenedParenthesesOnCurrentLine ;

		/// <summary>
		/// True when the nearest preceding string literal uses single quotes.
		/// </summary>
		public bool PreferSingleQuotes ;
	}
}
