extern alias original;

namespace Renvilia.IntelliPhp.Context
{
	/// <summary>
	///     The instance of this interface works as an additional predictions filter.
	/// </summary>
	internal interface IPredictionFilter
	{
		/// <summary>
		/// Filters the specified prediction. Decides whether the prediction should be filtered (excluded).
		/// </summary>
		bool Filter(IIntelliPhpSessionContext context, string prediction);
	}
}
