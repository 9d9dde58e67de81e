/*
 * Turns the code before the caret into a short list of normalized strings for the rerank model,
 * and tells callers whether a request qualifies and which text stands for a candidate item.
 * BuildContext first walks out of any lambdas to the enclosing routine. For a named routine it
 * lists the namespace, type, function name and parameters, then a separator. It then adds up to
 * 256 tokens leading to the caret, with literals bucketed, qualified names merged and trivia
 * dropped. Each call rebuilds the list in the one shared _buffer.
 */
using System;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Text;

namespace Renvilia.IntelliPhp.DeepRerank;

public class ContextProvider
{
    /// <summary>
    /// Shared by every BuildContext call, which clears it first, so two overlapping calls on one
    /// instance would write into the same list.
    /// </summary>
    private ValueList<string> _buffer;

    /// <summary>
    /// Builds a generic context from the current code sense node.
    /// The context is a list of strings, which represent different elements of the code being analyzed.
    /// The elements can include PHP keywords, function names, variable names, type hints, numeric literals, string literals, and more.
    /// </summary>
    public ArraySegment<string> BuildContext(ICodeSenseNodeInfo a)
    {
        // Caps how far back from the caret tokens are read; with the body starting at token 10 and
        // the caret at token 300, reading begins at token 44.
        const int codeLengthLimit = 256;

        _buffer.Clear();
        var ntokens = a.Context.Tokens;

        // Lambdas are unwrapped, possibly through several levels, so the header and the token
        // window come from the outer routine.
        var currentRoutine = a.Context.Routine;
        while (RoutineHelpers.IsLambda(currentRoutine, out var lambda)) currentRoutine = lambda.RoutineCtx;

        // Global code is read from its first token; a routine from the token at one past the start
        // of its body span.
        var start =
            RoutineHelpers.IsGlobal(currentRoutine) ? 0 :
            ntokens.FindTokenAt(currentRoutine.BodySpan.Start + 1);

        if (!RoutineHelpers.IsGlobal(currentRoutine))
        {
            // namespace
            var optns = currentRoutine.NamingCtx.CurrentNamespace;
            // A null namespace adds nothing.
            if (optns is not null) _buffer.Add(optns.Value.NamespacePhpName);

            // type, if applicable
            if (currentRoutine.TypeCtx is TypeDecl typeCtx) _buffer.Add(typeCtx.QualifiedName.Name.Value);

            // function name
            _buffer.Add(currentRoutine.Name.QualifiedName.Name.Value);

            // variables in scope - function's formal parameters
            var parameters = currentRoutine.Signature.FormalParams;
            for (var i = 0; i < parameters.Length; i++)
            {
                // Null entries are skipped; the others are added with a leading $, e.g. $name.
                if (parameters[i] is not null) _buffer.Add('$' + parameters[i].Name.Name.Value);
            }

            // Marks where the routine header ends and the body tokens begin.
            _buffer.Add("<SEP_WLS>");
        }

        // The token at the caret is left out, since the loop stops before end.
        var end = ntokens.FindTokenAt(a.Context.TokensPosition);
        // Starts as HtmlText so that a sign at the very start of the window is never merged with a
        // number.
        var lastCategory = TokenCategory.HtmlText;

        // start back not more than 256 tokens before the context position
        for (var i = Math.Max(start, end - codeLengthLimit); i < end; i++)
        {
            var token = ntokens[i];
            var content = ntokens.GetTextAsSpan(token.Span);

            switch (token.Token)
            {
                // tokens not included in the context
                case Tokens.T_COMMENT:
                case Tokens.T_OPEN_TAG:
                case Tokens.T_OPEN_TAG_WITH_ECHO:
                case Tokens.T_CLOSE_TAG:
                case Tokens.T_WHITESPACE:
                case Tokens.T_DOC_COMMENT:
                case Tokens.T_DOUBLE_COLON:
                    // Skipped tokens leave lastCategory unchanged, so in "return -1" the
                    // whitespace does not hide the return keyword from the sign check below.
                    continue;

                case Tokens.T_CONSTANT_ENCAPSED_STRING:

                    // A length of 2 is the bare pair of quotes and gives <STR_EMPTY>. Up to 14
                    // characters with no space or backslash keeps the text, so 'abc' becomes
                    // s:abc; longer strings become <STR>. Anything shorter than 2 falls through to
                    // the trimmed raw text.
                    if (content.Length >= 2)
                    {
                        if (content.Length == 2)
                        {
                            _buffer.Add("<STR_EMPTY>");
                        }
                        else
                        {
                            if (content.Length <= 14 && content.IndexOfAny(' ', '\\') < 0)
                            {
                                _buffer.Add("s:" + content.Trim('\'').Trim('"').ToString());
                            }
                            else
                            {
                                _buffer.Add("<STR>");
                            }
                        }
                        break;
                    }
                    _buffer.Add(content.Trim().ToString());
                    break;

                case Tokens.T_ENCAPSED_AND_WHITESPACE:
                    // Pieces of interpolated strings all collapse to <STR>.
                    _buffer.Add("<STR>");
                    break;

                case Tokens.T_PLUS:
                case Tokens.T_MINUS:

                    // probable claim on a negative value
                    if (ntokens[i + 1].Token == Tokens.T_LNUMBER)
                    {
                        // The sign is read as part of the number only after a keyword or
                        // identifier, and the number token is consumed here. After return, -1
                        // yields "-1", -0 or +0 yields "0", and -5 or +1 yields <NUM>.
                        if (lastCategory == TokenCategory.Keyword || lastCategory == TokenCategory.Identifier)
                        {
                            var numberToken = ntokens[++i];
                            content = ntokens.GetTextAsSpan(numberToken.Span);
                            if (content.TryParseLong(out var num)) // if does not fit long, it is marked as <NUM>
                            {
                                if (token.Token == Tokens.T_MINUS && num < 2147483647) num = -num;
                                _buffer.Add(num == -1 ? "-1" : (num == 0 ? "0" : "<NUM>"));
                            }
                            else
                            {
                                _buffer.Add("<NUM>");
                            }
                            break;
                        }
                    }

                    // Otherwise the sign is kept as an operator token.
                    _buffer.Add(content.Trim().ToString());
                    break;
                case Tokens.T_LNUMBER:
                    // Integers from -1 to 10 are turned into words by GetNumeral; any other value,
                    // or one too large for long, becomes <NUM>.
                    if (content.TryParseLong(out var value) && value >= -1 && value <= 10)
                    {
                        _buffer.Add(Renvilia.PHP.Text.TextUtils.GetNumeral((int)value));
                    }
                    else
                    {
                        _buffer.Add("<NUM>");
                    }
                    break;

                case Tokens.T_INLINE_HTML:
                    // A run of consecutive inline HTML tokens yields a single <HTML>.
                    if (ntokens[i - 1].Token != Tokens.T_INLINE_HTML) _buffer.Add("<HTML>");
                    break;

                case Tokens.T_LPAREN:
                    // An empty pair of parentheses becomes one "()" token, and the closing
                    // parenthesis is skipped.
                    if (ntokens[i + 1].Token == Tokens.T_RPAREN)
                    {
                        _buffer.Add("()");
                        i++;
                        break;
                    }
                    _buffer.Add(content.Trim().ToString());
                    break;

                // remove whitespace and concatenate qualified names into a single token
                case Tokens.T_STRING:
                case Tokens.T_NS_SEPARATOR:
                    var identifier = content.ToString();
                    // Merges directly adjacent name parts, so Foo, \ and Bar become Foo\Bar; any
                    // other token, whitespace included, ends the name.
                    while (true)
                    {
                        var lookAheadToken = ntokens[i + 1];
                        if (lookAheadToken.Token is not (Tokens.T_STRING or Tokens.T_NS_SEPARATOR))
                        {
                            break;
                        }

                        identifier = identifier + ntokens.GetText(lookAheadToken.Span);
                        i++;
                    }
                    _buffer.Add(identifier);
                    break;

                default:
                    _buffer.Add(content.Trim().ToString());
                    break;
            }

            // When a sign and a number are merged, the sign's category is the one recorded.
            lastCategory = token.Category;
        }

        return _buffer.AsSegment();
    }

    /// <summary>
    /// Ignores the scratch buffer and returns the item's display text as its token.
    /// </summary>
    public ReadOnlySpan<char> BuildToken(Span<char> buffer, NodeItem item)
    {
        return item.DisplayText.AsSpan();
    }
    public bool IsSupportedContext(ICodeSenseNodeInfo a)
    {
        // Only requests whose usage flags include Local are handled, and null input is rejected.
        const NodeUsage RequiredUsages = NodeUsage.Local;

        return a is not null && (a.Usage & RequiredUsages) != 0;
    }
}
