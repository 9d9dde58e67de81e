using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Every expression in for needs new line always
    /// </summary>
    class ForWrapAlways : ForWrapOnEveryItem
    {
        public ForWrapAlways(ITreeContext context, IFormatSettings settings) : base(context, settings) { }

        /// <summary>
        /// Ignores the current layout, so even a one-line for header is split at every ';'.
        /// </summary>
        public override bool ShouldWrap(ForStmt element) => true; // always
    }
}
