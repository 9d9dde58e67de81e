/*
 * Puts each name of a grouped PHP use statement, as in 'use A\{B, C}', on its own line, splitting
 * at the commas between the braces when the group already spans several lines. The break after '{'
 * follows a setting, and the break before '}' is always made.
 */
using System;
using System.Linq;

using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using static Renvilia.PHP.Syntax.ListUtils;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Body of group use new lines for each use
    /// </summary>
    internal class GroupUseWrapOnEveryItem : ElementsWrapOnEveryItemRule<UseStatement>
    {
        public GroupUseWrapOnEveryItem(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool IsContainedInTargetElement(IAstNode node, out LangElement containingElement)
        {
            containingElement = Context.Get<UseStatement>();

            return containingElement != null;
        }

        public override bool ShouldWrap(UseStatement element)
        {
            // Only the first entry is checked, so a statement whose first entry is not a group is
            // never wrapped.
            var groupUse = element.Uses.FirstOrDefault() as GroupUse;

            return groupUse != null && groupUse.Span.IsMultiline(Context);
        }

        /// <summary>
        /// The node argument is not used; the answer depends only on whether the context holds a
        /// use statement.
        /// </summary>
        public override bool IsIn(IAstNode le, out LangElement element)
        {
            return this.IsContainedInTargetElement(le, out element);
        }

        public override bool NewLineAfterLeftDelimiter => this.Settings.GetSettingValue(KnownSettings.GroupUseNewLineBeforeFirstDeclaration);
        public override bool NewLineBeforeRightDelimiter => true;

        public override Tokens LeftDelimiter => Syntax.Tokens.T_LBRACE;
        public override Tokens RightDelimiter => Syntax.Tokens.T_RBRACE;
        public override Tokens InnerDelimiter => Syntax.Tokens.T_COMMA;
    }
}
