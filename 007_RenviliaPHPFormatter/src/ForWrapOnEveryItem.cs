/*
 * Wraps the header of a PHP for statement so each part between the semicolons gets its own line,
 * but only when the header already spans more than one line; line breaks after '(' and before ')'
 * follow the for-statement settings.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Every expression in for statement needs its own line
    /// </summary>
    internal class ForWrapOnEveryItem : ElementsWrapOnEveryItemRule<ForStmt>
    {
        public ForWrapOnEveryItem(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool IsContainedInTargetElement(IAstNode node, out LangElement containingElement)
        {
            containingElement = Context.Get<ForStmt>();

            return containingElement != null;
        }

        /// <summary>
        /// Wrapping follows the source, so a header written on one line stays on one line.
        /// </summary>
        public override bool ShouldWrap(ForStmt element) => element.ConditionSpan.IsMultiline(Context);

        public override Tokens InnerDelimiter => Tokens.T_SEMI; // on ';' only

        public override bool NewLineAfterLeftDelimiter => this.Settings.GetSettingValue(KnownSettings.ForStatementNewLineAfterLeftParen);
        public override bool NewLineBeforeRightDelimiter => this.Settings.GetSettingValue(KnownSettings.ForStatementNewLineBeforeRightParen);
    }
}
