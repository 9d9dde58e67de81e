using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// New lines between delimiters for while statements.
    /// E.g. before whole header, after '(' and before ')' fall under the rule because all need new lines
    /// </summary>
    internal class WhileHeaderNewLines : ElementsWrapOnEveryItemRule<WhileStmt>
    {
        public WhileHeaderNewLines(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        /// <summary>
        /// Wrapping applies only when the parenthesised condition already spans more than one line,
        /// so a one-line header is left as written.
        /// </summary>
        public override bool ShouldWrap(WhileStmt element) => element.ParenthesesSpan.IsMultiline(Context);

        /// <summary>
        /// Each delimiter break is controlled by its own setting, so a wrapped header can keep '('
        /// or ')' on the condition line.
        /// </summary>
        public override bool NewLineAfterLeftDelimiter => this.Settings.GetSettingValue(KnownSettings.WhileStatementNewLineAfterLeftParen);
        public override bool NewLineBeforeRightDelimiter => this.Settings.GetSettingValue(KnownSettings.WhileStatementNewLineBeforeRightParen);
    }
}
