/*
 * Wrap rule for array(...) literals that splits every item onto its own line whenever the literal
 * has two or more items.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    internal class ArrayInitializersWrapAlways : ArrayInitializersWrapOnEveryItem
    {
        public ArrayInitializersWrapAlways(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool ShouldWrap(ArrayEx element)
        {
            // Example: array($a) stays on one line, while array($a, $b) wraps even if written on
            // one line.
            return element.Items.Length >= 2;
        }
    }
}
