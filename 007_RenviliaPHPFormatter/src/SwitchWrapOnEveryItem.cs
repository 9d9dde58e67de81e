/*
 * Breaks the parenthesized subject of a switch statement across lines when the source already has
 * it on more than one line; the breaks after '(' and before ')' follow the switch settings.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Every expression needs its own line
    /// </summary>
    internal class SwitchWrapOnEveryItem : ElementsWrapOnEveryItemRule<SwitchStmt>
    {
        public SwitchWrapOnEveryItem(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool IsContainedInTargetElement(IAstNode node, out LangElement containingElement)
        {
            // The target comes from the context, and the node argument is not used.
            containingElement = Context.Get<SwitchStmt>();

            return containingElement != null;
        }

        public override bool ShouldWrap(SwitchStmt element) => element.ParenthesesSpan.IsMultiline(Context);

        public override bool NewLineAfterLeftDelimiter => this.Settings.GetSettingValue(KnownSettings.SwitchStatementNewLineAfterLeftParen);
        public override bool NewLineBeforeRightDelimiter => this.Settings.GetSettingValue(KnownSettings.SwitchStatementNewLineBeforeRightParen);
    }
}
