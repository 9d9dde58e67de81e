/*
 * Applies the call-argument layout test to new-expressions: a constructor call wraps each argument
 * when its signature already spans lines, using the call-parameter newline settings.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    internal class ConstructorParametersWrapOnEveryItem : ElementsWrapOnEveryItemRule<NewEx>
    {
        public ConstructorParametersWrapOnEveryItem(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool NewLineAfterLeftDelimiter => Settings.GetSettingValue(KnownSettings.CallParametersNewLineAfterLeftParen);
        public override bool NewLineBeforeRightDelimiter => Settings.GetSettingValue(KnownSettings.CallParametersNewLineBeforeRightParen);

        public override bool ShouldWrap(NewEx fc)
        {
            // An empty signature is rejected before the shared test runs, so it never wraps.
            bool invalidCallParameters = fc.CallSignature.IsEmpty;
            if (invalidCallParameters)
            {
                return false;
            }

            return CallParametersWrapOnEveryItem.ShouldWrapArgumentsList(Context, fc.CallSignature.Span, fc.CallSignature.Parameters);
        }
    }
}
