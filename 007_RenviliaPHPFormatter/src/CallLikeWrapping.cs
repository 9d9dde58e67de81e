/*
 * Wrap rules for unset(...), isset(...) and empty(...). Their parenthesis span is located by
 * scanning the element's source tokens and is then passed to the argument-layout test in
 * CallParametersWrapOnEveryItem. The Always variant instead wraps any list of two or more
 * variables, and wraps a single variable only when its parentheses already span several lines. The
 * six concrete classes only bind the element type to one of the two bases.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System.Linq;

namespace Renvilia.PHP.Formatter
{
    internal class UnsetWrapOnEveryItem : BaseCallLikeWrapOnEveryItem<UnsetStmt>
    {
        public UnsetWrapOnEveryItem(ITreeContext context, IFormatSettings settings, ISourceTokenProvider tokens) : base(context, settings, tokens)
        {
        }
    }

    internal class UnsetWrapAlways : BaseCallLikeWrapAlways<UnsetStmt>
    {
        public UnsetWrapAlways(ITreeContext context, IFormatSettings settings, ISourceTokenProvider tokens) : base(context, settings, tokens)
        {
        }
    }

    internal class IssetWrapOnEveryItem : BaseCallLikeWrapOnEveryItem<IssetEx>
    {
        public IssetWrapOnEveryItem(ITreeContext context, IFormatSettings settings, ISourceTokenProvider tokens) : base(context, settings, tokens)
        {
        }
    }

    internal class IssetWrapAlways : BaseCallLikeWrapAlways<IssetEx>
    {
        public IssetWrapAlways(ITreeContext context, IFormatSettings settings, ISourceTokenProvider tokens) : base(context, settings, tokens)
        {
        }
    }

    internal class EmptyWrapOnEveryItem : BaseCallLikeWrapOnEveryItem<EmptyEx>
    {
        public EmptyWrapOnEveryItem(ITreeContext context, IFormatSettings settings, ISourceTokenProvider tokens) : base(context, settings, tokens)
        {
        }
    }

    internal class EmptyWrapAlways : BaseCallLikeWrapAlways<EmptyEx>
    {
        public EmptyWrapAlways(ITreeContext context, IFormatSettings settings, ISourceTokenProvider tokens) : base(context, settings, tokens)
        {
        }
    }

    internal abstract class BaseCallLikeWrapAlways<T> : BaseCallLikeWrapOnEveryItem<T>
        where T : LangElement
    {
        public BaseCallLikeWrapAlways(ITreeContext context, IFormatSettings settings, ISourceTokenProvider tokens) : base(context, settings, tokens)
        {
        }

        /// <summary>
        /// Example: unset($a) on one line stays put, unset($a, $b) always wraps, and a statement
        /// with no variables never wraps.
        /// </summary>
        public override bool ShouldWrap(T us)
        {
            var varList = us.GetVarList();
            bool invalidCallParameters = varList.Count == 0;
            if (invalidCallParameters)
            {
                return false;
            }

            if (varList.Count == 1)
            {
                var callListSpan = FindCallSignatureSpan(us);
                return callListSpan.IsMultiline(Context);
            }

            return true;
        }
    }

    internal abstract class BaseCallLikeWrapOnEveryItem<T> : ElementsWrapOnEveryItemRule<T>
        where T : LangElement
    {
        /// <summary>
        /// Token source used only to find the parentheses around the variable list.
        /// </summary>
        private ISourceTokenProvider _tokens;

        public BaseCallLikeWrapOnEveryItem(ITreeContext context, IFormatSettings settings, ISourceTokenProvider tokens) : base(context, settings)
        {
            _tokens = tokens;
        }

        /// <summary>
        /// Uses the call-parameter newline settings, so these statements are laid out like ordinary
        /// calls.
        /// </summary>
        public override bool NewLineAfterLeftDelimiter => Settings.GetSettingValue(KnownSettings.CallParametersNewLineAfterLeftParen);
        public override bool NewLineBeforeRightDelimiter => Settings.GetSettingValue(KnownSettings.CallParametersNewLineBeforeRightParen);

        public override bool ShouldWrap(T isset)
        {
            // An empty variable list leaves nothing to wrap, so the rule declines before reading
            // any tokens.
            var varList = isset.GetVarList();
            bool invalidCallParameters = varList.Count == 0;
            if (invalidCallParameters)
            {
                return false;
            }

            var callSignatureSpan = FindCallSignatureSpan(isset);
            return CallParametersWrapOnEveryItem.ShouldWrapArgumentsList(Context, callSignatureSpan, varList);
        }

        /// <summary>
        /// Takes the first opening and the last closing parenthesis among the element's tokens, so
        /// parentheses of nested calls inside the arguments don't shorten the span. First and Last
        /// throw if either parenthesis is missing.
        /// </summary>
        protected Span FindCallSignatureSpan(T us)
        {
            var tokens = _tokens.GetTokens(us.Span);
            var open = tokens.First(x => x.Token == Tokens.T_LPAREN);
            var close = tokens.Last(x => x.Token == Tokens.T_RPAREN);
            return Span.Combine(open.Span, close.Span);
        }
    }
}
