/*
 * Sits in front of another formatting composer and inserts line breaks around the delimiters of
 * selected constructs as tokens stream through. Create turns each wrap setting into rules and
 * always appends the while, if and switch header rules. For each token, ConsumeToken asks every
 * rule whether the current scope node or the previous token's node matches. When a rule wants
 * wrapping, it requests a break before a right delimiter, after a left delimiter or after an inner
 * delimiter. The pending break is written by PrintNewLine just before the next token that is
 * neither whitespace nor a comment, unless incoming whitespace already carries a newline.
 */
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.Formatter
{
    internal class ElementsWrapComposer : WrapperComposer
    {
        /// <summary>
        /// Scope node and position seen with the previous token. Together with the base class's
        /// lookback token, they let a rule react to the delimiter just passed.
        /// </summary>
        private IAstNode _previousNode;
        private Span _previousPosition;
        /// <summary>
        /// Set when a rule asks for a line break; cleared once one is written or once incoming
        /// whitespace already contains a newline.
        /// </summary>
        private bool _printNewLine;

        public List<IWrapRule> WrapRules { get; }
        protected IFormatSettings Settings { get; }

        /// <summary>
        /// Setting values other than OnEveryItem and Always add no rule for that construct. Several
        /// rules may request a break on the same token, but they share one flag, so only one break
        /// results.
        /// </summary>
        public static IFormattingComposer Create(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws, ISourceTokenProvider tokens)
        {
            List<IWrapRule> wrapRules = new List<IWrapRule>();
            var bracketsInitializerWrapSetting = settings.GetSettingValue(KnownSettings.ArrayInitializersWrap);
            switch (bracketsInitializerWrapSetting)
            {
                // Both array rules are added because one matches [...] literals and the other
                // array(...) literals.
                case Wrap.OnEveryItem:
                    wrapRules.Add(new BracketsArrayInitializersWrapOnEveryItem(context, settings));
                    wrapRules.Add(new ArrayInitializersWrapOnEveryItem(context, settings));
                    break;
                case Wrap.Always:
                    wrapRules.Add(new BracketsArrayInitializersWrapAlways(context, settings));
                    wrapRules.Add(new ArrayInitializersWrapAlways(context, settings));
                    break;
                default:
                    break;
            }

            var callParamsWrapSetting = settings.GetSettingValue(KnownSettings.CallParametersWrap);
            switch (callParamsWrapSetting)
            {
                case Wrap.OnEveryItem:
                    wrapRules.Add(new CallParametersWrapOnEveryItem(context, settings));
                    wrapRules.Add(new ConstructorParametersWrapOnEveryItem(context, settings));
                    wrapRules.Add(new IssetWrapOnEveryItem(context, settings, tokens));
                    wrapRules.Add(new UnsetWrapOnEveryItem(context, settings, tokens));
                    wrapRules.Add(new EmptyWrapOnEveryItem(context, settings, tokens));
                    break;
                case Wrap.Always:
                    wrapRules.Add(new CallParametersWrapAlways(context, settings));
                    wrapRules.Add(new ConstructorParametersWrapAlways(context, settings));
                    wrapRules.Add(new IssetWrapAlways(context, settings, tokens));
                    wrapRules.Add(new UnsetWrapAlways(context, settings, tokens));
                    wrapRules.Add(new EmptyWrapAlways(context, settings, tokens));
                    break;
                default:
                    break;
            }

            var declParamsWrapSetting = settings.GetSettingValue(KnownSettings.DeclParametersWrap);
            switch (declParamsWrapSetting)
            {
                case Wrap.OnEveryItem:
                    wrapRules.Add(new FuncDeclParametersWrapOnEveryItem(context, settings));
                    wrapRules.Add(new MethodDeclParametersWrapOnEveryItem(context, settings));
                    break;
                case Wrap.Always:
                    wrapRules.Add(new FuncDeclParametersWrapAlways(context, settings));
                    wrapRules.Add(new MethodDeclParametersWrapAlways(context, settings));
                    break;
                default:
                    break;
            }

            var forStatementWrapSetting = settings.GetSettingValue(KnownSettings.ForStatementWrap);
            switch (forStatementWrapSetting)
            {
                case Wrap.OnEveryItem:
                    wrapRules.Add(new ForWrapOnEveryItem(context, settings));
                    break;
                case Wrap.Always:
                    wrapRules.Add(new ForWrapAlways(context, settings));
                    break;
                default:
                    break;
            }

            var implementsWrapSetting = settings.GetSettingValue(KnownSettings.ImplementsListWrap);
            switch (implementsWrapSetting)
            {
                case Wrap.OnEveryItem:
                    wrapRules.Add(new ImplementsWrapOnEveryItem(context, settings));
                    break;
                case Wrap.Always:
                    wrapRules.Add(new ImplementsWrapAlways(context, settings));
                    break;
                default:
                    break;
            }

            var chainedMethodCallsWrapSetting = settings.GetSettingValue(KnownSettings.ChainedMethodCallsWrap);
            switch (chainedMethodCallsWrapSetting)
            {
                // OnEveryItem for chained calls adds no rule; only Always has one.
                case Wrap.OnEveryItem:
                    break;
                case Wrap.Always:
                    wrapRules.Add(new ChainedMethodCallsWrapAlways(context, settings));
                    break;
                default:
                    break;
            }

            var groupUseWrapSetting = settings.GetSettingValue(KnownSettings.GroupUseWrap);
            switch (groupUseWrapSetting)
            {
                case Wrap.OnEveryItem:
                    wrapRules.Add(new GroupUseWrapOnEveryItem(context, settings));
                    break;
                case Wrap.Always:
                    wrapRules.Add(new GroupUseWrapAlways(context, settings));
                    break;
                default:
                    break;
            }

            // These header rules are added whatever the settings say.
            wrapRules.Add(new WhileHeaderNewLines(context, settings));
            wrapRules.Add(new IfHeaderWrapOnEveryItem(context, settings));
            wrapRules.Add(new SwitchWrapOnEveryItem(context, settings));

            return new ElementsWrapComposer(wrapRules, composer, context, settings, ws);
        }

        protected ElementsWrapComposer(List<IWrapRule> wrapRules, IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws)
            : base(composer, context, ws)
        {
            WrapRules = wrapRules;
            Settings = settings;
        }

        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            // Only the innermost scope node is tested against the rules.
            var scope = Context.Scope.FirstOrDefault();
            for (int i = 0; i < WrapRules.Count; i++)
            {
                var rule = WrapRules[i];
                if (rule.IsIn(scope, out LangElement match))
                {
                    if (rule.ShouldWrap(match, token, position))
                    {
                        // Right delimiter: the break is requested while the closing token itself
                        // is current, so it lands before that token, e.g. before ')'.
                        if (rule.NewLineBeforeRightDelimiter && token == rule.RightDelimiter)
                        {
                            ConsumeNewLine(text);
                        }
                    }
                }

                // Left and inner delimiters are judged from the previous token's node, so the
                // break falls between that delimiter and the current token.
                if (rule.IsIn(_previousNode, out LangElement matchPrevious))
                {
                    // The left-delimiter test passes the previous token and its position, so the
                    // rule judges the delimiter it is deciding about.
                    if (rule.ShouldWrap(matchPrevious, _lookbackToken1, _previousPosition))
                    {
                        if (rule.NewLineAfterLeftDelimiter && _lookbackToken1 == rule.LeftDelimiter)
                        {
                            ConsumeNewLine(text);
                        }
                    }

                    if (rule.ShouldWrap(matchPrevious, token, position))
                    {
                        if (_lookbackToken1 == rule.InnerDelimiter)
                        {
                            ConsumeNewLine(text);
                        }
                    }
                }
            }

            // Stored after the rule loop so the next call sees this token as its predecessor.
            _previousPosition = position;
            _previousNode = scope;
            // Runs before the base call so a requested break precedes the current token in the
            // output.
            PrintNewLine(token, text);
            base.ConsumeToken(token, text, position);
        }

        /// <summary>
        /// Whitespace containing a newline satisfies the request without adding one. Comments and
        /// other whitespace pass through and leave the request open for the next real token.
        /// </summary>
        private void PrintNewLine(Tokens token, string text)
        {
            if (_printNewLine)
            {
                if (text.Contains('\n'))
                {
                    _printNewLine = false;
                }

                if (!token.IsWhitespace() && !token.IsComment())
                {
                    // The break is passed on as a T_COMMENT token with Span.Invalid, so it carries
                    // no source position.
                    base.ConsumeToken(Tokens.T_COMMENT, NewLine, Span.Invalid);
                    _printNewLine = false;
                }
            }
        }

        private void ConsumeNewLine(string text)
        {
            // No break is requested when _startLine is set, when the previous token already ends a
            // line, or when the current text contains a newline; this keeps blank lines from
            // piling up.
            if (!_startLine && !_lookbackToken1.IsEndLine(_lookbackText1) && !text.Contains('\n'))
            {
                _printNewLine = true;
            }
        }
    }

    /// <summary>
    /// Wrap rule for member-call chains such as $a-&gt;b()-&gt;c(). A closing parenthesis is the
    /// inner delimiter, so a break follows each call, and the semicolon is the right delimiter.
    /// </summary>
    internal class ChainedMethodCallsWrapAlways : IWrapRule
    {
        public ITreeContext Context { get; }
        public IFormatSettings Settings { get; }

        public ChainedMethodCallsWrapAlways(ITreeContext context, IFormatSettings settings)
        {
            Context = context;
            Settings = settings;
        }

        /// <summary>
        /// NewLineAfterLeftDelimiter is false, so this default left delimiter is never acted on.
        /// </summary>
        public Tokens LeftDelimiter => default(Tokens);
        public Tokens RightDelimiter => Tokens.T_SEMI;
        public Tokens InnerDelimiter => Tokens.T_RPAREN;
        public bool NewLineAfterLeftDelimiter => false;
        public bool NewLineBeforeRightDelimiter => Settings.GetSettingValue(KnownSettings.ChainedMethodCallsSemicolonOnNewLine);

        public bool IsContainedInTargetElement(IAstNode node, out LangElement containingElement)
        {
            // Never reports containment, so only IsIn decides matches.
            containingElement = null;
            return false;
        }

        public bool IsIn(IAstNode le, out LangElement element)
        {
            if (le is FunctionCall fc && fc.IsMemberOf != null)
            {
                element = fc;
                return true;
            }
            element = null;
            return false;
        }

        /// <summary>
        /// Calls before the last one in a chain always wrap. The last call wraps only for its
        /// semicolon, and only when that option is on; even then, a one-line call on a target that
        /// is not a call stays put. Example: $a-&gt;b(); is unchanged, while $a-&gt;b()-&gt;c();
        /// moves the semicolon to its own line.
        /// </summary>
        public bool ShouldWrap(LangElement element, Tokens token, Span position)
        {
            if (IsLastMethodCall(element))
            {
                if (NewLineBeforeRightDelimiter && token == Tokens.T_SEMI)
                {
                    if (!element.IsMultiline(Context) && IsSimpleMethodCall(element))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        private bool IsSimpleMethodCall(LangElement element)
        {
            return element.IsMemberOf(out var target) && !(target is FunctionCall);
        }

        /// <summary>
        /// A call is not last when its containing element is a member access on it, meaning another
        /// call follows in the chain.
        /// </summary>
        private bool IsLastMethodCall(LangElement element)
        {
            var next = element.ContainingElement;
            if (next != null
                && next.IsMemberOf(out var member)
                && member == element)
            {
                return false;
            }
            return true;
        }
    }
}
