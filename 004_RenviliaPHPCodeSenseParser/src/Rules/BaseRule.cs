/*
 * Base for rules that inspect parser tokens at an index and yield a value.
 */
namespace Renvilia.PHP.CodeSense.Parser.Rules
{
	internal abstract class BaseRule
	{
		public abstract bool TryParse(Parser parser, ref int index, out object value);
	}
}
