/*
 * Decides when function-call and constructor argument lists get one argument per line. The
 * on-every-item test wraps only lists that are already broken over lines in the source. The Always
 * variants wrap every non-empty list except a lone argument written on one line.
 * ShouldWrapArgumentsList is shared by the call, constructor and call-like rules.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.Formatter
{
    internal class CallParametersWrapOnEveryItem : ElementsWrapOnEveryItemRule<FunctionCall>
    {
        public CallParametersWrapOnEveryItem(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool NewLineAfterLeftDelimiter => Settings.GetSettingValue(KnownSettings.CallParametersNewLineAfterLeftParen);
        public override bool NewLineBeforeRightDelimiter => Settings.GetSettingValue(KnownSettings.CallParametersNewLineBeforeRightParen);
        /// <summary>
        /// Walks the arguments while tracking the line where the previous one ended, starting from
        /// the signature's opening line. It reports a wrap as soon as an argument starts on a
        /// different line, or when the closing parenthesis is not on the last argument's end line.
        /// Example: f(&lt;newline&gt;$a, $b) wraps because $a starts below the opening. A one-line
        /// signature or an invalid span never wraps, and arguments with invalid spans are skipped.
        /// </summary>
        public static bool ShouldWrapArgumentsList<TTreeNode>(ITreeContext context, Span signatureSpan, IReadOnlyList<TTreeNode> arguments) where TTreeNode : ITreeNode
        {
            if (!signatureSpan.IsValid)
            {
                return false;
            }

            if (signatureSpan.IsMultiline(context))
            {
                var line = context.GetLineFromPosition(signatureSpan.Start);
                for (int i = 0; i < arguments.Count; i++)
                {
                    var current = arguments[i];
                    if (current.Span.IsValid)
                    {
                        var start = context.GetLineFromPosition(current.Span.Start);
                        var end = context.GetLineFromPosition(current.Span.End);
                        if (line != start)
                        {
                            return true;
                        }
                        line = end;
                    }
                }

                var end1 = context.GetLineFromPosition(signatureSpan.End);
                if (end1 != line)
                {
                    return true;
                }
            }

            return false;
        }

        public override bool ShouldWrap(FunctionCall fc)
        {
            return ShouldWrapArgumentsList(Context, fc.CallSignature.Span, fc.CallSignature.Parameters);
        }
    }

    internal class CallParametersWrapAlways : CallParametersWrapOnEveryItem
    {
        public CallParametersWrapAlways(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool ShouldWrap(FunctionCall fc)
        {
            // An empty call signature leaves nothing to wrap.
            bool invalidCallParameters = fc.CallSignature.IsEmpty;
            if (invalidCallParameters)
            {
                return false;
            }

            if (fc.CallSignature.Parameters.Length == 1)
            {
                if (!fc.CallSignature.Span.IsMultiline(Context))
                {
                    return false;
                }
            }

            return true;
        }
    }

    internal class ConstructorParametersWrapAlways : ConstructorParametersWrapOnEveryItem
    {
        public ConstructorParametersWrapAlways(ITreeContext context, IFormatSettings settings) : base(context, settings)
        {
        }

        public override bool ShouldWrap(NewEx fc)
        {
            bool invalidCallParameters = fc.CallSignature.IsEmpty;
            if (invalidCallParameters)
            {
                return false;
            }

            // A lone constructor argument wraps only when the signature already spans lines,
            // matching CallParametersWrapAlways.
            if (fc.CallSignature.Parameters.Count() == 1)
            {
                if (!fc.CallSignature.Span.IsMultiline(Context))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
