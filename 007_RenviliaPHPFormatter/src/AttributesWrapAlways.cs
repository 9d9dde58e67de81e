/*
 * Two wrap rules divide PHP attribute groups by where they sit: the first accepts groups whose
 * containing element is not a formal parameter, and the second accepts only groups on a formal
 * parameter. Both use T_ATTRIBUTE as the left and right delimiter and T_RBRACKET as the inner
 * delimiter. Neither adds a newline after the opening or before the closing delimiter, and both
 * answer ShouldWrap with true for every item.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Attributes
    /// </summary>
    internal class AttributesWrapAlways : ElementsWrapOnEveryItemRule<AttributeGroup>
    {
        public AttributesWrapAlways(ITreeContext context, IFormatSettings settings) : base(context, settings) { }

        /// <summary>
        /// The C# style for attributes is to have each attribute on its own line.
        /// </summary>
        public override Tokens LeftDelimiter => Tokens.T_ATTRIBUTE;

        public override Tokens InnerDelimiter => Tokens.T_RBRACKET;

        public override Tokens RightDelimiter => Tokens.T_ATTRIBUTE;

        public override bool NewLineAfterLeftDelimiter => false;

        public override bool NewLineBeforeRightDelimiter => false;
        
        public override bool IsIn(IAstNode node, out LangElement element)
        {
            if (base.IsIn(node, out element) && element is AttributeGroup) // they are all attribute groups :)
            {
                // Parameter attributes are left to AttributesForParametersWrapAlways, and element
                // is cleared so callers never receive a rejected match.
                if (element.ContainingElement is FormalParam)
                {
                    element = null;
                    return false;
                }

                return true;
            }
            
            // Reached when the base test fails or yields something other than a group, and element
            // is reset to null alongside false.
            element = null;
            return false;
        }

        public override bool ShouldWrap(LangElement item, Tokens token, Span span)
        {
            return true;
        }
    }

    /// <summary>
    /// Attributes for parameters
    /// </summary>
    internal class AttributesForParametersWrapAlways : ElementsWrapOnEveryItemRule<AttributeGroup>
    {
        public AttributesForParametersWrapAlways(ITreeContext context, IFormatSettings settings) : base(context, settings) { }

        /// <summary>
        /// The C# style for attributes is to have each attribute on its own line.
        /// </summary>
        public override Tokens LeftDelimiter => Tokens.T_ATTRIBUTE;

        public override Tokens InnerDelimiter => Tokens.T_RBRACKET;

        public override Tokens RightDelimiter => Tokens.T_ATTRIBUTE;

        public override bool NewLineAfterLeftDelimiter => false;

        public override bool NewLineBeforeRightDelimiter => false;

        public override bool IsIn(IAstNode node, out LangElement element)
        {
            // Among attribute groups the base accepts, this type test and containment check make
            // the rule the exact complement of AttributesWrapAlways.
            if (base.IsIn(node, out element) && element is AttributeGroup attributes && attributes.ContainingElement is FormalParam) // they are all attribute groups :)
            {
                return true;
            }
            
            element = null;
            return false;
        }

        /// <summary>
        /// The answer is unconditional, so the item, token and span are ignored.
        /// </summary>
        public override bool ShouldWrap(LangElement item, Tokens token, Span span)
        {
            return true;
        }
    }
}
