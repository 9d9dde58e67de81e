/*
 * Holds the mutable set of PHP formatting options that the formatter reads through
 * IFormatSettings, and each property initializer supplies that option's starting value.
 * FormatSettingsProvider overwrites a subset of these options for each CodeStyle.
 * FormatSettingsEqualityComparer compares and hashes instances by reading every public property
 * through reflection. Clone gives an independent copy because every property holds a value type.
 */
using System;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Keep is the starting value for both BooleanConstantCasing and NullConstantCasing; only the
    /// Drupal style sets them to Uppercase.
    /// </summary>
    public enum Casing
    {
        Uppercase,
        Lowercase,
        Keep,
    }

    /// <summary>
    /// Off through KaR take the implicit values 0 to 5. PSR12 is pinned to 6, so Laravel is 7 and
    /// Drupal is 8.
    /// </summary>
    public enum CodeStyle
    {
        Off,
        PHPTools,
        PSR2,
        WordPress,
        Allman,
        KaR,
        PSR12 = 6,
        Laravel,
        Drupal,

        /// <summary>
        /// Default is an alias with PSR12's value 6, so the two cannot be told apart at run time
        /// and both select the PSR12 branch in WithCodeStyleFormatSettings.
        /// </summary>
        Default = PSR12,
    }

    /// <summary>
    /// Expression continuation line indent mode.
    /// </summary>
    public enum MultilineExpression
    {
        /// <summary>
        /// No indentation (only initial visibility indentation).
        /// </summary>
        None,
        /// <summary>
        /// Lines are not indented at all.
        /// </summary>
        Leave,
        /// <summary>
        /// Lines are indented by one indentation level.
        /// </summary>
        Indent
    }

    /// <summary>
    /// Sealed, and every property is a value-typed auto-property. The reflection-based comparer
    /// therefore sees each option as a public instance property, and any property added here joins
    /// equality and hashing without further changes.
    /// </summary>
    public sealed class FormatSettings : IFormatSettings, ICloneable
    {
        #region IFormatSettings Members

        /// <summary>
        /// Width of one indent level and of one tab character. The extension methods multiply
        /// levels by it, and IndentationString divides by it when InsertSpaces is false, so it must
        /// be nonzero in that mode.
        /// </summary>
        public int TabSize { get; set; } = 4;

        /// <summary>
        /// True renders indentation as spaces only; false renders whole tabs followed by leftover
        /// spaces (see IndentationString).
        /// </summary>
        public bool InsertSpaces { get; set; } = true;

        /// <summary>
        /// Has no initializer, so it starts as MultilineExpression.None, the enum's zero value.
        /// </summary>
        public MultilineExpression MultilineExprsIndent { get; set; }

        public bool IndentBraces { get; set; } = false;

        public bool EndWithNewLine { get; set; } = false;

        /// <summary>
        /// The nullable brace flags start as concrete values. Functions and types open their brace
        /// on a new line, while lambdas, anonymous classes, namespaces and blocks keep it on the
        /// same line.
        /// </summary>
        public bool? OpenBraceOnNewLineForFunctions { get; set; } = true;

        public bool? OpenBraceOnNewLineForLambdas { get; set; } = false;

        public bool? OpenBraceOnNewLineForAnonymousClasses { get; set; } = false;

        public bool? OpenBraceOnNewLineForTypes { get; set; } = true;

        public bool? OpenBraceOnNewLineForNamespaces { get; set; } = false;

        public bool? OpenBraceOnNewLineForBlocks { get; set; } = false;

        /// <summary>
        /// Else, catch and finally start on their own lines. The PSR2, PSR12, KaR, WordPress and
        /// Laravel styles turn these off.
        /// </summary>
        public bool? ElseOnNewLine { get; set; } = true;

        public bool? CatchOnNewLine { get; set; } = true;

        public bool? FinallyOnNewLine { get; set; } = true;

        public bool OffsetPhpBlocks { get; set; } = false;

        public bool IndentHtmlByPhpBlocks { get; set; } = false;

        public bool SpaceAfterCast { get; set; } = true;

        public bool SpaceWithinCallParens { get; set; } = false;

        public bool SpaceWithinDeclParens { get; set; } = false;

        public bool SpaceWithinArrayInitilizersParens { get; set; } = false;

        public bool SpaceWithinIfParens { get; set; } = false;

        public bool SpaceWithinWhileParens { get; set; } = false;

        public bool SpaceWithinForParens { get; set; } = false;

        public bool SpaceWithinForeachParens { get; set; } = false;

        public bool SpaceWithinSwitchParens { get; set; } = false;

        public bool SpaceWithinCatchParens { get; set; } = false;

        public bool SpaceWithinBrackets { get; set; } = false;

        public bool SpaceWithinBracketsAroundExpression { get; set; } = false;

        public bool SpaceWithinExpressionParens { get; set; } = false;

        /// <summary>
        /// Bool properties without an initializer start false.
        /// </summary>
        public bool SpaceAfterUnaryNot { get; set; }

        public bool SpaceAroundConcatenation { get; set; } = true;

        public bool SpaceBeforeParenthesesInArrowFunctions { get; set; }

        public bool SpaceBeforeParenthesesInControlStatements { get; set; } = true;

        public bool SpaceBeforeParenthesesInCalls { get; set; }

        public bool SpaceBeforeParenthesesInDeclarations { get; set; }

        public bool SpaceBeforeColonInControlStatements { get; set; }

        public bool SpaceBeforeColonInReturnType { get; set; }

        /// <summary>
        /// Wrap properties without an initializer start as Wrap.Off, the enum's zero value. Lists
        /// stay unwrapped until a style such as PSR12 sets OnEveryItem.
        /// </summary>
        public Wrap ArrayInitializersWrap { get; set; }

        public bool ArrayInitializersNewLineBeforeFirstElement { get; set; } = true;

        public bool ArrayInitializersNewLineAfterLastElement { get; set; } = true;

        public bool ArrayInitializersAlignKeyValuePairs { get; set; }

        public bool AlignConsecutiveAssignments { get; set; }

        public bool AlignConstants { get; set; }

        public bool AlignEnumCases { get; set; }

        public bool AlignMatchArmBodies { get; set; }

        public Wrap CallParametersWrap { get; set; }

        public bool CallParametersNewLineAfterLeftParen { get; set; } = true;

        public bool CallParametersNewLineBeforeRightParen { get; set; } = true;

        public Wrap DeclParametersWrap { get; set; }

        public bool DeclParametersNewLineAfterLeftParen { get; set; } = true;

        public bool DeclParametersNewLineBeforeRightParen { get; set; } = true;

        public bool DeclKeepRightParenAndOpenBraceOnOneLine { get; set; } = true;

        public bool WhileStatementNewLineAfterLeftParen { get; set; }

        public bool WhileStatementNewLineBeforeRightParen { get; set; }

        public Wrap ForStatementWrap { get; set; }

        public bool ForStatementNewLineAfterLeftParen { get; set; } = true;

        public bool ForStatementNewLineBeforeRightParen { get; set; } = true;

        public bool IfStatementNewLineAfterLeftParen { get; set; }

        public bool IfStatementNewLineBeforeRightParen { get; set; }

        public Wrap ImplementsListWrap { get; set; }

        public bool NewLineAfterImplements { get; set; } = true;

        public bool SwitchStatementNewLineAfterLeftParen { get; set; }

        public bool SwitchStatementNewLineBeforeRightParen { get; set; }

        public Wrap GroupUseWrap { get; set; }

        public bool GroupUseNewLineBeforeFirstDeclaration { get; set; }

        public bool KeepControlStatementsOnOneLine { get; set; }

        public bool AddCommaAfterLastCallParameter { get; set; }

        public bool AddCommaAfterLastArrayElement { get; set; }

        public bool AddCommaAfterLastClosureUse { get; set; }

        public bool AddCommaAfterLastDeclParameter { get; set; }

        public Casing BooleanConstantCasing { get; set; } = Casing.Keep;

        public Casing NullConstantCasing { get; set; } = Casing.Keep;

        #endregion

        #region ICloneable

        /// <summary>
        /// Shallow copy, but every property is a value or nullable value type, so later changes to
        /// the copy never reach the original. Clone a base instance before passing it to
        /// WithCodeStyleFormatSettings if the base must stay unchanged.
        /// </summary>
        public object Clone() => MemberwiseClone();

        #endregion
    }
}
