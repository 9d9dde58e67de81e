/*
 * Selects array literals for the on-every-item and always wrap rules and splits them by syntax:
 * the base classes take array(...) literals, and the bracket variants take [...] literals with
 * square brackets as delimiters. Matching goes through the IsIn(IAstNode) override, which casts
 * the node and defers to the virtual IsIn(ArrayEx), so subclasses only choose the syntax and
 * inherit everything else.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    internal class ArrayInitializersWrapOnEveryItem : ElementsWrapOnEveryItemRule<ArrayEx>
    {
        public ArrayInitializersWrapOnEveryItem(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        /// <summary>
        /// Both newline options come from the array-initializer settings, not the call-parameter
        /// ones.
        /// </summary>
        public override bool NewLineAfterLeftDelimiter => Settings.GetSettingValue(KnownSettings.ArrayInitializersNewLineBeforeFirstElement);
        public override bool NewLineBeforeRightDelimiter => Settings.GetSettingValue(KnownSettings.ArrayInitializersNewLineAfterLastElement);

        public override bool IsIn(IAstNode le, out LangElement element)
        {
            if (le is ArrayEx arr)
            {
                element = arr;
                return IsIn(arr);
            }
            // A node that is not an array yields a null element and no match, so the composer
            // skips this rule for it.
            element = null;
            return false;
        }

        public virtual bool IsIn(ArrayEx arr)
        {
            return !arr.IsShortSyntax;
        }
    }

    internal class BracketsArrayInitializersWrapOnEveryItem : ArrayInitializersWrapOnEveryItem
    {
        public BracketsArrayInitializersWrapOnEveryItem(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        public override Tokens LeftDelimiter => Tokens.T_LBRACKET;
        public override Tokens RightDelimiter => Tokens.T_RBRACKET;

        /// <summary>
        /// Overriding only the syntax test keeps the parent's settings and wrap decision.
        /// </summary>
        public override bool IsIn(ArrayEx arr)
        {
            return arr.IsShortSyntax;
        }
    }

    internal class BracketsArrayInitializersWrapAlways : ArrayInitializersWrapAlways
    {
        public BracketsArrayInitializersWrapAlways(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        public override Tokens LeftDelimiter => Tokens.T_LBRACKET;
        public override Tokens RightDelimiter => Tokens.T_RBRACKET;

        public override bool IsIn(ArrayEx arr)
        {
            return arr.IsShortSyntax;
        }
    }
}
