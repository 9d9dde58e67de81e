/*
 * Base wrap rule for one kind of syntax element T whose items sit between delimiters, by default
 * parentheses and commas. A node belongs to the rule when it is a T, or when its containing
 * element is a T; a DummyDeclHeader is first replaced by its declaration. By default, whether to
 * wrap follows the element's IsMultiline result. Subclasses must state whether new lines follow
 * the left delimiter and precede the right one.
 */
using System;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    internal abstract class ElementsWrapOnEveryItemRule<T> : IWrapRule where T : LangElement
    {
        public ITreeContext Context { get; }
        public IFormatSettings Settings { get; }

        public ElementsWrapOnEveryItemRule(ITreeContext context, IFormatSettings Settings)
        {
            Context = context;
            this.Settings = Settings;
        }

        public virtual bool IsIn(IAstNode le, out LangElement element)
        {
            return (element = le as T) != null;
        }

        public virtual bool IsContainedInTargetElement(IAstNode node, out LangElement containingElement)
        {
            if (node is DummyDeclHeader dummyDeclHeader)
            {
                node = dummyDeclHeader.Decl;
            }

            if (node is LangElement le && le.ContainingElement is T t)
            {
                containingElement = t;
                return true;
            }

            containingElement = null;
            return false;
        }

        /// <summary>
        /// A T goes through the overridable ShouldWrap(T). Any other element falls back to its own
        /// IsMultiline check.
        /// </summary>
        public bool ShouldWrap(LangElement element)
        {
            return element is T t ? ShouldWrap(t) : element.IsMultiline(Context);
        }

        /// <summary>
        /// The token and position are ignored here. Overrides can use them to decide per token.
        /// </summary>
        public virtual bool ShouldWrap(LangElement element, Tokens token, Span position)
        {
            return ShouldWrap(element);
        }

        public virtual bool ShouldWrap(T element)
        {
            return element.IsMultiline(Context);
        }

        public virtual Tokens LeftDelimiter => Tokens.T_LPAREN;

        public virtual Tokens RightDelimiter => Tokens.T_RPAREN;

        public abstract bool NewLineAfterLeftDelimiter { get; }

        public abstract bool NewLineBeforeRightDelimiter { get; }

        public virtual Tokens InnerDelimiter => Tokens.T_COMMA;
    }
}
