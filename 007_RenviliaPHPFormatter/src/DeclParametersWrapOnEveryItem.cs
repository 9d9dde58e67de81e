/*
 * Base wrap rule for the parameter lists of declarations of type T, with newline options taken
 * from the declaration-parameter settings.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    internal class DeclParametersWrapOnEveryItem<T> : ElementsWrapOnEveryItemRule<T>
        where T : LangElement
    {
        public DeclParametersWrapOnEveryItem(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool NewLineAfterLeftDelimiter => Settings.GetSettingValue(KnownSettings.DeclParametersNewLineAfterLeftParen);
        public override bool NewLineBeforeRightDelimiter => Settings.GetSettingValue(KnownSettings.DeclParametersNewLineBeforeRightParen);

        /// <summary>
        /// Matches through the inherited containment check first, then through a DummyDeclHeader
        /// whose Decl is a T. This lets header tokens seen under that node still reach the
        /// declaration's rule.
        /// </summary>
        public override bool IsIn(IAstNode le, out LangElement element)
        {
            if (IsContainedInTargetElement(le, out element))
            {
                return true;
            }

            if (le is DummyDeclHeader dummyDeclHeader 
                && dummyDeclHeader.Decl is T method)
            {
                element = method;
                return true;
            }
            return false;
        }
    }
}
