/*
 * Applies a named code style to a FormatSettings instance by overwriting a chosen subset of its
 * properties in place and returning that same instance. Each branch sets only the options it
 * names, and any property it leaves alone keeps the value the instance already held. Applying
 * WordPress and then PSR2 to one object leaves InsertSpaces false and the SpaceWithin flags true,
 * because PSR2 never resets them. Pass a fresh or cloned instance to get a style layered on the
 * constructor defaults.
 */
namespace Renvilia.PHP.Formatter
{
    public static class FormatSettingsProvider
    {
        /// <summary>
        /// IndentHtmlByPhpBlocks is set before the switch, so every style, Off included, turns it
        /// on in the passed instance.
        /// </summary>
        public static FormatSettings WithCodeStyleFormatSettings(this FormatSettings settings, CodeStyle style)
        {
            settings.IndentHtmlByPhpBlocks = true;

            switch (style)
            {
                // Off returns null instead of the instance, after the IndentHtmlByPhpBlocks change
                // above has already been made, so callers must handle a null result.
                case CodeStyle.Off:
                    return null;

                // Every opening brace goes on a new line, continuation lines are left unindented
                // and no space follows a cast. Else, catch and finally placement keeps the
                // instance's current values.
                case CodeStyle.PHPTools:
                    settings.MultilineExprsIndent = MultilineExpression.Leave;

                    settings.OpenBraceOnNewLineForNamespaces = true;
                    settings.OpenBraceOnNewLineForBlocks = true;
                    settings.OpenBraceOnNewLineForTypes = true;
                    settings.OpenBraceOnNewLineForFunctions = true;
                    settings.OpenBraceOnNewLineForLambdas = true;
                    settings.OpenBraceOnNewLineForAnonymousClasses = true;

                    settings.SpaceAfterCast = false;

                    settings.OffsetPhpBlocks = true;
                    break;

                // K&R layout: every opening brace, and else, catch and finally, stays on the
                // preceding line, and continuation lines are indented one level.
                case CodeStyle.KaR:
                    settings.MultilineExprsIndent = MultilineExpression.Indent;
                    settings.OpenBraceOnNewLineForNamespaces = false;
                    settings.OpenBraceOnNewLineForBlocks = false;
                    settings.OpenBraceOnNewLineForTypes = false;
                    settings.OpenBraceOnNewLineForFunctions = false;
                    settings.OpenBraceOnNewLineForLambdas = false;
                    settings.OpenBraceOnNewLineForAnonymousClasses = false;

                    settings.ElseOnNewLine = false;
                    settings.CatchOnNewLine = false;
                    settings.FinallyOnNewLine = false;

                    settings.SpaceAfterCast = true;

                    settings.OffsetPhpBlocks = true;
                    break;

                // Mirror image of KaR: every opening brace, and else, catch and finally, goes on
                // its own line.
                case CodeStyle.Allman:
                    settings.MultilineExprsIndent = MultilineExpression.Indent;
                    settings.OpenBraceOnNewLineForNamespaces = true;
                    settings.OpenBraceOnNewLineForBlocks = true;
                    settings.OpenBraceOnNewLineForTypes = true;
                    settings.OpenBraceOnNewLineForFunctions = true;
                    settings.OpenBraceOnNewLineForLambdas = true;
                    settings.OpenBraceOnNewLineForAnonymousClasses = true;

                    settings.ElseOnNewLine = true;
                    settings.CatchOnNewLine = true;
                    settings.FinallyOnNewLine = true;

                    settings.SpaceAfterCast = true;

                    settings.OffsetPhpBlocks = true;
                    break;

                // Reached by both PSR12 and Default, which share a value. Types and functions open
                // braces on a new line and other braces stay inline. Every list kind (arrays, call
                // and declaration parameters, for headers, implements lists and group use) wraps
                // one item per line. The new-line-after-left-paren and before-right-paren flags
                // are set for calls, declarations, for, if, while and switch.
                case CodeStyle.PSR12:
                    settings.MultilineExprsIndent = MultilineExpression.Indent;

                    settings.OpenBraceOnNewLineForNamespaces = false;
                    settings.OpenBraceOnNewLineForBlocks = false;
                    settings.OpenBraceOnNewLineForTypes = true;
                    settings.OpenBraceOnNewLineForFunctions = true;
                    settings.OpenBraceOnNewLineForLambdas = false;
                    settings.OpenBraceOnNewLineForAnonymousClasses = false;

                    settings.ElseOnNewLine = false;
                    settings.CatchOnNewLine = false;
                    settings.FinallyOnNewLine = false;

                    settings.SpaceAfterCast = true;
                    settings.OffsetPhpBlocks = true;

                    settings.ArrayInitializersWrap = Wrap.OnEveryItem;
                    settings.ArrayInitializersNewLineBeforeFirstElement = true;
                    settings.ArrayInitializersNewLineAfterLastElement = true;

                    settings.CallParametersWrap = Wrap.OnEveryItem;
                    settings.CallParametersNewLineAfterLeftParen = true;
                    settings.CallParametersNewLineBeforeRightParen = true;

                    settings.DeclParametersWrap = Wrap.OnEveryItem;
                    settings.DeclParametersNewLineAfterLeftParen = true;
                    settings.DeclParametersNewLineBeforeRightParen = true;

                    settings.ForStatementWrap = Wrap.OnEveryItem;
                    settings.ForStatementNewLineAfterLeftParen = true;
                    settings.ForStatementNewLineBeforeRightParen = true;

                    settings.IfStatementNewLineAfterLeftParen = true;
                    settings.IfStatementNewLineBeforeRightParen = true;

                    settings.WhileStatementNewLineAfterLeftParen = true;
                    settings.WhileStatementNewLineBeforeRightParen = true;

                    settings.SwitchStatementNewLineAfterLeftParen = true;
                    settings.SwitchStatementNewLineBeforeRightParen = true;

                    settings.ImplementsListWrap = Wrap.OnEveryItem;
                    settings.NewLineAfterImplements = true;

                    settings.GroupUseWrap = Wrap.OnEveryItem;
                    settings.GroupUseNewLineBeforeFirstDeclaration = true;
                    break;

                // The default label shares this branch, so any CodeStyle value without its own
                // case, such as an arbitrary integer cast to the enum, gets these settings. Only
                // brace, placement, cast and offset options are set here; wrapping is left
                // untouched.
                case CodeStyle.PSR2:
                default:
                    settings.MultilineExprsIndent = MultilineExpression.Indent;
                    settings.OpenBraceOnNewLineForNamespaces = false;
                    settings.OpenBraceOnNewLineForBlocks = false;
                    settings.OpenBraceOnNewLineForTypes = true;
                    settings.OpenBraceOnNewLineForFunctions = true;
                    settings.OpenBraceOnNewLineForLambdas = false;
                    settings.OpenBraceOnNewLineForAnonymousClasses = false;
                    settings.ElseOnNewLine = false;
                    settings.CatchOnNewLine = false;
                    settings.FinallyOnNewLine = false;
                    settings.SpaceAfterCast = true;
                    settings.OffsetPhpBlocks = true;
                    break;

                // Switches indentation to tabs and adds spaces inside call, declaration,
                // control-statement, array-initializer and expression parentheses.
                // SpaceWithinBrackets is false while SpaceWithinBracketsAroundExpression is true.
                case CodeStyle.WordPress:
                    settings.InsertSpaces = false;
                    settings.MultilineExprsIndent = MultilineExpression.Indent;
                    settings.OpenBraceOnNewLineForNamespaces = false;
                    settings.OpenBraceOnNewLineForBlocks = false;
                    settings.OpenBraceOnNewLineForTypes = false;
                    settings.OpenBraceOnNewLineForFunctions = false;
                    settings.OpenBraceOnNewLineForLambdas = false;
                    settings.OpenBraceOnNewLineForAnonymousClasses = false;
                    settings.ElseOnNewLine = false;
                    settings.CatchOnNewLine = false;
                    settings.FinallyOnNewLine = false;
                    settings.SpaceAfterCast = true;
                    settings.OffsetPhpBlocks = true;

                    settings.SpaceAfterCast = true;
                    settings.SpaceAfterUnaryNot = true;
                    settings.SpaceAroundConcatenation = true;
                    settings.SpaceWithinArrayInitilizersParens = true;
                    settings.SpaceWithinCallParens = true;
                    settings.SpaceWithinDeclParens = true;
                    settings.SpaceWithinForeachParens = true;
                    settings.SpaceWithinForParens = true;
                    settings.SpaceWithinIfParens = true;
                    settings.SpaceWithinSwitchParens = true;
                    settings.SpaceWithinWhileParens = true;
                    settings.SpaceWithinExpressionParens = true;
                    settings.SpaceWithinBrackets = false;
                    settings.SpaceWithinBracketsAroundExpression = true;
                    settings.SpaceBeforeColonInControlStatements = true;
                    break;

                // Uses the same brace and placement choices as the PSR2 branch. It adds spaces
                // after unary not, before control-statement and return-type colons, and before
                // arrow-function parentheses.
                case CodeStyle.Laravel:
                    settings.MultilineExprsIndent = MultilineExpression.Indent;
                    settings.OpenBraceOnNewLineForNamespaces = false;
                    settings.OpenBraceOnNewLineForBlocks = false;
                    settings.OpenBraceOnNewLineForTypes = true;
                    settings.OpenBraceOnNewLineForFunctions = true;
                    settings.OpenBraceOnNewLineForLambdas = false;
                    settings.OpenBraceOnNewLineForAnonymousClasses = false;
                    settings.ElseOnNewLine = false;
                    settings.CatchOnNewLine = false;
                    settings.FinallyOnNewLine = false;
                    settings.SpaceAfterCast = true;
                    settings.OffsetPhpBlocks = true;

                    settings.SpaceAfterUnaryNot = true;
                    settings.SpaceBeforeColonInControlStatements = true;
                    settings.SpaceBeforeColonInReturnType = true;
                    settings.SpaceBeforeParenthesesInArrowFunctions = true;
                    break;

                // Uses a two-column indent with K&R braces, but moves else, catch and finally onto
                // their own lines. It also requests a final newline and uppercase boolean and null
                // constants.
                case CodeStyle.Drupal:
                    settings.TabSize = 2;
                    settings.MultilineExprsIndent = MultilineExpression.Indent;
                    settings.OpenBraceOnNewLineForNamespaces = false;
                    settings.OpenBraceOnNewLineForBlocks = false;
                    settings.OpenBraceOnNewLineForTypes = false;
                    settings.OpenBraceOnNewLineForFunctions = false;
                    settings.OpenBraceOnNewLineForLambdas = false;
                    settings.OpenBraceOnNewLineForAnonymousClasses = false;
                    settings.ElseOnNewLine = true;
                    settings.CatchOnNewLine = true;
                    settings.FinallyOnNewLine = true;
                    settings.SpaceAfterCast = true;
                    settings.OffsetPhpBlocks = true;

                    settings.EndWithNewLine = true;
                    settings.BooleanConstantCasing = Casing.Uppercase;
                    settings.NullConstantCasing = Casing.Uppercase;
                    break;
            }

            // Returns the mutated argument itself, so the caller's reference and the result are
            // the same object.
            return settings;
        }
    }
}
