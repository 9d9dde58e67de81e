/*
 * Wraps the interface list after 'implements' onto separate lines whatever the source layout.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Wrap implemented interfaces on new lines.
    /// </summary>
    class ImplementsWrapAlways : ImplementsWrapOnEveryItem
    {
        public ImplementsWrapAlways(ITreeContext context, IFormatSettings settings) : base(context, settings){}

        /// <summary>
        /// We want it always
        /// </summary>
        public override bool ShouldWrap(LangElement element, Tokens token, Span position)
        {
            // Unlike the base rule, this skips the multiline check, so the position of
            // 'implements' is never recorded here.
            return true;
        }

        public override bool IsIn(IAstNode le, out LangElement element)
        {
            return IsContainedInTargetElement(le, out element);
        }
    }
}
