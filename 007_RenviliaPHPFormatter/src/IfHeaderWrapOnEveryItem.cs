/*
 * Breaks the condition of an if statement at its delimiters when the condition header already
 * spans several lines; the breaks after '(' and before ')' follow the if-statement settings.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Handles wrapping of condition in 'if' statement header to lines.
    /// Currently only supports wrapping on new lines.
    /// </summary>
    internal class IfHeaderWrapOnEveryItem : ElementsWrapOnEveryItemRule<IfStmt>
    {
        public IfHeaderWrapOnEveryItem(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }
        public override bool ShouldWrap(LangElement element, Tokens token, Span position)
        {
            // Decided per token: the position must fall inside a condition header, and that
            // header, not the whole if statement, must be multiline.
            return Context.IsInConditionHeader(position, out var header) && header.IsMultiline(Context);
        }

        public override bool IsContainedInTargetElement(IAstNode node, out LangElement containingElement)
        {
            containingElement = Context.Get<IfStmt>();

            return containingElement != null;
        }

        public override bool NewLineAfterLeftDelimiter => this.Settings.GetSettingValue(KnownSettings.IfStatementNewLineAfterLeftParen);
        public override bool NewLineBeforeRightDelimiter => this.Settings.GetSettingValue(KnownSettings.IfStatementNewLineBeforeRightParen);
    }
}
