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
    internal class ImplementsWrapOnEveryItem : ElementsWrapOnEveryItemRule<TypeDecl>
    {
        /// <summary>
        /// Records where the last 'implements' token was seen; the span from it to the end of the
        /// header is checked for line breaks.
        /// </summary>
        Span _implementsPostion;
        /// <summary>
        /// Set when 'implements' is seen and cleared once a token falls outside a type declaration
        /// header, so later headers start fresh.
        /// </summary>
        bool _afterImplements;

        public ImplementsWrapOnEveryItem(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        /// <summary>
        /// Left delimiter is 'implements' in type declaration.
        /// </summary>
        public override Tokens LeftDelimiter => Tokens.T_IMPLEMENTS;
        /// <summary>
        /// The list of interfaces ends at the brace of the body.
        /// </summary>
        public override Tokens RightDelimiter => Tokens.T_LBRACE;

        public override bool ShouldWrap(LangElement element, Tokens token, Span position)
        {
            // 'implements' found in the header
            if (token == Tokens.T_IMPLEMENTS)
            {
                // Stored so later tokens of the same header measure from 'implements', not from
                // the start of the declaration.
                _implementsPostion = position;
                _afterImplements = true;
            }

            // the position is in the header and it contains at least one new line after 'implements'
            if (_afterImplements && Context.IsInTypeDeclHeader(out var typeHeaderSpan))
            {
                // Only line breaks after 'implements' count; e.g. a break between the class name
                // and 'extends' alone does not wrap the interfaces.
                return Span.FromBounds(_implementsPostion.Start, typeHeaderSpan.End).IsMultiline(Context);
            }
            else
            {
                // Leaving the header resets the state, so a later type without 'implements' is not
                // wrapped.
                _afterImplements = false;
                return false;
            }
        }

        public override bool IsIn(IAstNode le, out LangElement element)
        {
            return IsContainedInTargetElement(le, out element);
        }

        public override bool IsContainedInTargetElement(IAstNode node, out LangElement containingElement)
        {
            // it can be class declaration or 'new' statement
            containingElement = (LangElement)Context.Get<TypeDecl>() ?? Context.Get<NewEx>();
            return containingElement != null;
        }

        public override bool NewLineAfterLeftDelimiter => this.Settings.GetSettingValue(KnownSettings.NewLineAfterImplements);
        /// <summary>
        /// The opening brace belongs to the body, so no break is forced before it.
        /// </summary>
        public override bool NewLineBeforeRightDelimiter => false;
    }
}
