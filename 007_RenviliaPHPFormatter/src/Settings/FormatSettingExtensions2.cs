/*
 * Builds layered format-setting collections and reads typed values out of them. The With overloads
 * wrap a parent IFormatSettings in one of three ways. Another collection yields a
 * MergedFormatSettings. A CodeStyle yields a new FormatSettings preloaded with that style's
 * entries, and PER first applies PSR12. A convention context yields an EditorConfigFormatSettings.
 * Reads go through GetSettingValue, which accepts a stored value only when its runtime type is
 * exactly TValue, or is an int requested as int?; otherwise it returns the definition's Default,
 * and the blank-line getters turn a null result into -1. The remaining helpers convert newline
 * spellings to NewLineType and back, derive VS Code and EditorConfig rule names, and lay code
 * previews out side by side as text columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Formatter.Settings.Metadata;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.ControlFlow;
using Renvilia.Utils.EditorConfig;

namespace Renvilia.PHP.Formatter.Settings
{
    /// <summary>
    /// Holds no state apart from the read-only newline lookup table, and every member is static and
    /// works only on its arguments.
    /// </summary>
    public static class FormatSettingExtensions2
    {
        #region Format settings parsers

        /// <summary>
        /// Gets value of given format setting.
        /// </summary>
        public static TValue GetValue<TValue>(this IFormatSettingDefinition<TValue> setting, IFormatSettings collection)
        {
            // The argument order is flipped relative to GetSettingValue, so the call reads from
            // the definition side, as setting.GetValue(collection), and returns whatever the
            // collection's GetSettingValue yields for that typed definition.
            return collection.GetSettingValue(setting);
        }

        /// <summary>
        /// Gets given parent against given format settings.
        /// </summary>
        public static IFormatSettings With(
            this IFormatSettings parent, IFormatSettings settings)
        {
            // A null settings returns parent itself, or a new FormatSettings when parent is also
            // null, so the result is never null. Otherwise both are wrapped, with settings passed
            // first and parent second.
            return (settings == null)
                ? (parent ?? new FormatSettings())
                : new MergedFormatSettings(settings, parent);
        }

        /// <summary>
        /// Applies a <see cref="CodeStyle"/> to the given settings.
        /// </summary>
        public static IFormatSettings With(this IFormatSettings parent, CodeStyle style)
        {
            // Each style except Off returns a new collection, constructed from parent, with the
            // listed entries added. Off hands back the same parent instance, and that instance may
            // be null.
            switch (style)
            {
                case CodeStyle.Off:
                    return parent;
                // PHPTools is the only style here that sets MultilineExprsIndent to Leave. It also
                // sets no ElseOnNewLine, CatchOnNewLine or FinallyOnNewLine entry, while KaR and
                // Allman both do.
                case CodeStyle.PHPTools:
                    return new FormatSettings(parent)
                    {
                        { KnownSettings.IndentHtmlByPhpBlocks, true },
                        { KnownSettings.MultilineExprsIndent, MultilineExpression.Leave },
                        { KnownSettings.OpenBraceOnNewLineForNamespaces, true },
                        { KnownSettings.OpenBraceOnNewLineForBlocks, true },
                        { KnownSettings.OpenBraceOnNewLineForTypes, true },
                        { KnownSettings.OpenBraceOnNewLineForFunctions, true },
                        { KnownSettings.OpenBraceOnNewLineForLambdas, true },
                        { KnownSettings.OpenBraceOnNewLineForAnonymousClasses, true },
                        { KnownSettings.SpaceAfterCast, false },
                        { KnownSettings.OffsetPhpBlocks, true }
                    };
                // Every OpenBraceOnNewLine flag and the else, catch and finally new-line flags are
                // false here. This case differs from Allman only in those nine booleans; its other
                // four entries are identical.
                case CodeStyle.KaR:
                    return new FormatSettings(parent)
                    {
                        { KnownSettings.IndentHtmlByPhpBlocks, true },
                        { KnownSettings.MultilineExprsIndent, MultilineExpression.Indent },
                        { KnownSettings.OpenBraceOnNewLineForNamespaces, false },
                        { KnownSettings.OpenBraceOnNewLineForBlocks, false },
                        { KnownSettings.OpenBraceOnNewLineForTypes, false },
                        { KnownSettings.OpenBraceOnNewLineForFunctions, false },
                        { KnownSettings.OpenBraceOnNewLineForLambdas, false },
                        { KnownSettings.OpenBraceOnNewLineForAnonymousClasses, false },
                        { KnownSettings.ElseOnNewLine, false },
                        { KnownSettings.CatchOnNewLine, false },
                        { KnownSettings.FinallyOnNewLine, false },
                        { KnownSettings.SpaceAfterCast, true },
                        { KnownSettings.OffsetPhpBlocks, true }
                    };
                // Mirror of KaR, with all six brace flags and the else, catch and finally flags
                // set to true.
                case CodeStyle.Allman:
                    return new FormatSettings(parent)
                    {
                        { KnownSettings.IndentHtmlByPhpBlocks, true },
                        { KnownSettings.MultilineExprsIndent, MultilineExpression.Indent },
                        { KnownSettings.OpenBraceOnNewLineForNamespaces, true },
                        { KnownSettings.OpenBraceOnNewLineForBlocks, true },
                        { KnownSettings.OpenBraceOnNewLineForTypes, true },
                        { KnownSettings.OpenBraceOnNewLineForFunctions, true },
                        { KnownSettings.OpenBraceOnNewLineForLambdas, true },
                        { KnownSettings.OpenBraceOnNewLineForAnonymousClasses, true },
                        { KnownSettings.ElseOnNewLine, true },
                        { KnownSettings.CatchOnNewLine, true },
                        { KnownSettings.FinallyOnNewLine, true },
                        { KnownSettings.SpaceAfterCast, true },
                        { KnownSettings.OffsetPhpBlocks, true }
                    };
                
                // Braces stay on the same line except for types and functions. The wrapping block
                // sets Wrap.OnEveryItem for array initializers, call and declaration parameters,
                // for statements, implements lists and group use. It also sets the
                // after-left-paren and before-right-paren new-line flags for calls, declarations,
                // for, if, while and switch.
                case CodeStyle.PSR12:
                    return new FormatSettings(parent)
                    {
                        // CodeStyle
                        { KnownSettings.IndentHtmlByPhpBlocks, true },
                        { KnownSettings.MultilineExprsIndent, MultilineExpression.Indent },
                        { KnownSettings.OpenBraceOnNewLineForNamespaces, false },
                        { KnownSettings.OpenBraceOnNewLineForBlocks, false },
                        { KnownSettings.OpenBraceOnNewLineForTypes, true },
                        { KnownSettings.OpenBraceOnNewLineForFunctions, true },
                        { KnownSettings.OpenBraceOnNewLineForLambdas, false },
                        { KnownSettings.OpenBraceOnNewLineForAnonymousClasses, false },
                        { KnownSettings.ElseOnNewLine, false },
                        { KnownSettings.CatchOnNewLine, false },
                        { KnownSettings.FinallyOnNewLine, false },
                        { KnownSettings.SpaceAfterCast, true },
                        { KnownSettings.OffsetPhpBlocks, true },

                        // Wrapping
                        { KnownSettings.ArrayInitializersWrap, Wrap.OnEveryItem },
                        { KnownSettings.ArrayInitializersNewLineBeforeFirstElement, true },
                        { KnownSettings.ArrayInitializersNewLineAfterLastElement, true },

                        { KnownSettings.CallParametersWrap, Wrap.OnEveryItem },
                        { KnownSettings.CallParametersNewLineAfterLeftParen, true },
                        { KnownSettings.CallParametersNewLineBeforeRightParen, true },

                        { KnownSettings.DeclParametersWrap, Wrap.OnEveryItem },
                        { KnownSettings.DeclParametersNewLineAfterLeftParen, true },
                        { KnownSettings.DeclParametersNewLineBeforeRightParen, true },

                        { KnownSettings.ForStatementWrap, Wrap.OnEveryItem },
                        { KnownSettings.ForStatementNewLineAfterLeftParen, true },
                        { KnownSettings.ForStatementNewLineBeforeRightParen, true },

                        { KnownSettings.IfStatementNewLineAfterLeftParen, true },
                        { KnownSettings.IfStatementNewLineBeforeRightParen, true },

                        { KnownSettings.WhileStatementNewLineAfterLeftParen, true },
                        { KnownSettings.WhileStatementNewLineBeforeRightParen, true },

                        { KnownSettings.SwitchStatementNewLineAfterLeftParen, true },
                        { KnownSettings.SwitchStatementNewLineBeforeRightParen, true },

                        { KnownSettings.ImplementsListWrap, Wrap.OnEveryItem },
                        { KnownSettings.NewLineAfterImplements, true },

                        { KnownSettings.GroupUseWrap, Wrap.OnEveryItem },
                        { KnownSettings.GroupUseNewLineBeforeFirstDeclaration, true },
                    };

                case CodeStyle.PER:
                    // PER recursively builds the PSR12 collection on parent and then wraps that
                    // result in another FormatSettings with its own entries. Its five blank-line
                    // counts of 1 are plain ints, which GetSettingValue later returns through its
                    // int-to-int? branch. The KnownCodeActions lines use a one-argument Add of the
                    // collection initializer.
                    return new FormatSettings(With(parent, CodeStyle.PSR12))
                    {
                        // CodeStyle
                        { KnownSettings.DeclCompactEmptyBody, true },

                        // Code cleanup
                        { KnownSettings.AddCommaAfterLastArrayElement, true },
                        { KnownSettings.AddCommaAfterLastCallParameter, true },
                        { KnownSettings.AddCommaAfterLastClosureUse, true },
                        { KnownSettings.AddCommaAfterLastDeclParameter, true },
                        { KnownSettings.InlineHeredoc, true },
                        { KnownSettings.IndentHeredoc, true },

                        { KnownSettings.BlankLinesBeforeClass, 1 },
                        { KnownSettings.BlankLinesBeforeNamespace, 1 },
                        { KnownSettings.BlankLinesBetweenUseTypes, 1 },
                        { KnownSettings.BlankLinesAfterNamespace, 1 },
                        { KnownSettings.BlankLinesAfterOpenTag, 1 },

                        { KnownCodeActions.RemoveRedundantClosingTag },
                        { KnownCodeActions.ShortArraySyntax },
                    };

                // Sets the same code-style entries as the first block of PSR12, with identical
                // values, but adds none of the wrapping entries.
                case CodeStyle.PSR2:
                    return new FormatSettings(parent)
                    {
                        { KnownSettings.IndentHtmlByPhpBlocks, true },
                        { KnownSettings.MultilineExprsIndent, MultilineExpression.Indent },
                        { KnownSettings.OpenBraceOnNewLineForNamespaces, false },
                        { KnownSettings.OpenBraceOnNewLineForBlocks, false },
                        { KnownSettings.OpenBraceOnNewLineForTypes, true },
                        { KnownSettings.OpenBraceOnNewLineForFunctions, true },
                        { KnownSettings.OpenBraceOnNewLineForLambdas, false },
                        { KnownSettings.OpenBraceOnNewLineForAnonymousClasses, false },
                        { KnownSettings.ElseOnNewLine, false },
                        { KnownSettings.CatchOnNewLine, false },
                        { KnownSettings.FinallyOnNewLine, false },
                        { KnownSettings.SpaceAfterCast, true },
                        { KnownSettings.OffsetPhpBlocks, true }
                    };

                // Turns InsertSpaces off. It puts spaces inside most kinds of parentheses and
                // around concatenation, but leaves plain bracket contents unspaced, while
                // bracketed expressions do get spaces. It then adds five code-action entries.
                case CodeStyle.WordPress:
                    return new FormatSettings(parent)
                    {
                        // CodeStyle
                        { KnownSettings.InsertSpaces, false },
                        { KnownSettings.IndentHtmlByPhpBlocks, true },
                        { KnownSettings.MultilineExprsIndent, MultilineExpression.Indent },
                        { KnownSettings.OpenBraceOnNewLineForNamespaces, false },
                        { KnownSettings.OpenBraceOnNewLineForBlocks, false },
                        { KnownSettings.OpenBraceOnNewLineForTypes, false },
                        { KnownSettings.OpenBraceOnNewLineForFunctions, false },
                        { KnownSettings.OpenBraceOnNewLineForLambdas, false },
                        { KnownSettings.OpenBraceOnNewLineForAnonymousClasses, false },
                        { KnownSettings.ElseOnNewLine, false },
                        { KnownSettings.CatchOnNewLine, false },
                        { KnownSettings.FinallyOnNewLine, false },
                        { KnownSettings.SpaceAfterCast, true },
                        { KnownSettings.OffsetPhpBlocks, true },
                        { KnownSettings.SpaceAfterCast, true },
                        { KnownSettings.SpaceAfterUnaryNot, true },
                        { KnownSettings.SpaceAroundConcatenation, true },
                        { KnownSettings.SpaceWithinArrayInitilizersParens, true },
                        { KnownSettings.SpaceWithinCallParens, true },
                        { KnownSettings.SpaceWithinDeclParens, true },
                        { KnownSettings.SpaceWithinForeachParens, true },
                        { KnownSettings.SpaceWithinForParens, true },
                        { KnownSettings.SpaceWithinIfParens, true },
                        { KnownSettings.SpaceWithinSwitchParens, true },
                        { KnownSettings.SpaceWithinWhileParens, true },
                        { KnownSettings.SpaceWithinExpressionParens, true },
                        { KnownSettings.SpaceWithinBrackets, false },
                        { KnownSettings.SpaceWithinBracketsAroundExpression, true },
                        { KnownSettings.SpaceBeforeColonInControlStatements, true },

                        { KnownCodeActions.ReplaceShorthandOpeningTag },
                        { KnownCodeActions.UppercaseMagicConstant },
                        { KnownCodeActions.LowercaseClassPseudoConst },
                        { KnownCodeActions.ReplaceWithSimpleNamespace },
                        { KnownCodeActions.SortUses },
                    };

                // Brace placement matches PSR12 except that anonymous-class braces also go on a
                // new line. Concatenation gets no surrounding spaces. Arrow-function parentheses
                // and control-statement colons get a preceding space, while return-type colons do
                // not. No wrapping entries are set.
                case CodeStyle.Laravel:
                    return new FormatSettings(parent)
                    {
                        // CodeStyle
                        { KnownSettings.MultilineExprsIndent, MultilineExpression.Indent },
                        { KnownSettings.OpenBraceOnNewLineForNamespaces, false },
                        { KnownSettings.OpenBraceOnNewLineForBlocks, false },
                        { KnownSettings.OpenBraceOnNewLineForTypes, true },
                        { KnownSettings.OpenBraceOnNewLineForFunctions, true },
                        { KnownSettings.OpenBraceOnNewLineForLambdas, false },
                        { KnownSettings.OpenBraceOnNewLineForAnonymousClasses, true },
                        { KnownSettings.ElseOnNewLine, false },
                        { KnownSettings.CatchOnNewLine, false },
                        { KnownSettings.FinallyOnNewLine, false },
                        { KnownSettings.SpaceAfterCast, true },
                        { KnownSettings.OffsetPhpBlocks, true },
                        { KnownSettings.IndentHtmlByPhpBlocks, true },
                        { KnownSettings.SpaceAfterUnaryNot, true },
                        { KnownSettings.SpaceBeforeColonInControlStatements, true },
                        { KnownSettings.SpaceBeforeColonInReturnType, false },
                        { KnownSettings.SpaceBeforeParenthesesInArrowFunctions, true },
                        { KnownSettings.SpaceAroundConcatenation, false },
                    };

                // This is the only style here that sets TabSize, to 2, and EndWithNewLine. Braces
                // stay on the same line, yet else, catch and finally start new lines. Boolean and
                // null constant casing are set to Casing.Uppercase.
                case CodeStyle.Drupal:
                    return new FormatSettings(parent)
                    {
                        // CodeStyle
                        { KnownSettings.TabSize, 2 },
                        { KnownSettings.InsertSpaces, true },
                        { KnownSettings.IndentHtmlByPhpBlocks, true },
                        { KnownSettings.MultilineExprsIndent, MultilineExpression.Indent },
                        { KnownSettings.OpenBraceOnNewLineForNamespaces, false },
                        { KnownSettings.OpenBraceOnNewLineForBlocks, false },
                        { KnownSettings.OpenBraceOnNewLineForTypes, false },
                        { KnownSettings.OpenBraceOnNewLineForFunctions, false },
                        { KnownSettings.OpenBraceOnNewLineForLambdas, false },
                        { KnownSettings.OpenBraceOnNewLineForAnonymousClasses, false },
                        { KnownSettings.ElseOnNewLine, true },
                        { KnownSettings.CatchOnNewLine, true },
                        { KnownSettings.FinallyOnNewLine, true },
                        { KnownSettings.SpaceAfterCast, true },
                        { KnownSettings.OffsetPhpBlocks, true },
                        { KnownSettings.EndWithNewLine, true },
                        // Soft coding parameters
                        { KnownSettings.BooleanConstantCasing, Casing.Uppercase },
                        { KnownSettings.NullConstantCasing, Casing.Uppercase },
                    };

                // Block, type and function braces go on new lines, while namespace, lambda and
                // anonymous-class braces do not, and else, catch and finally start new lines. The
                // wrapping entries repeat PSR12's list entry for entry.
                case CodeStyle.Joomla:
                    return new FormatSettings(parent)
                    {
                        // CodeStyle
                        { KnownSettings.IndentHtmlByPhpBlocks, true },
                        { KnownSettings.MultilineExprsIndent, MultilineExpression.Indent },
                        { KnownSettings.OpenBraceOnNewLineForNamespaces, false },
                        { KnownSettings.OpenBraceOnNewLineForBlocks, true },
                        { KnownSettings.OpenBraceOnNewLineForTypes, true },
                        { KnownSettings.OpenBraceOnNewLineForFunctions, true },
                        { KnownSettings.OpenBraceOnNewLineForLambdas, false },
                        { KnownSettings.OpenBraceOnNewLineForAnonymousClasses, false },
                        { KnownSettings.ElseOnNewLine, true },
                        { KnownSettings.CatchOnNewLine, true },
                        { KnownSettings.FinallyOnNewLine, true },
                        { KnownSettings.SpaceAfterCast, true },
                        { KnownSettings.OffsetPhpBlocks, true },

                        // Wrapping
                        { KnownSettings.ArrayInitializersWrap, Wrap.OnEveryItem },
                        { KnownSettings.ArrayInitializersNewLineBeforeFirstElement, true },
                        { KnownSettings.ArrayInitializersNewLineAfterLastElement, true },

                        { KnownSettings.CallParametersWrap, Wrap.OnEveryItem },
                        { KnownSettings.CallParametersNewLineAfterLeftParen, true },
                        { KnownSettings.CallParametersNewLineBeforeRightParen, true },

                        { KnownSettings.DeclParametersWrap, Wrap.OnEveryItem },
                        { KnownSettings.DeclParametersNewLineAfterLeftParen, true },
                        { KnownSettings.DeclParametersNewLineBeforeRightParen, true },

                        { KnownSettings.ForStatementWrap, Wrap.OnEveryItem },
                        { KnownSettings.ForStatementNewLineAfterLeftParen, true },
                        { KnownSettings.ForStatementNewLineBeforeRightParen, true },

                        { KnownSettings.IfStatementNewLineAfterLeftParen, true },
                        { KnownSettings.IfStatementNewLineBeforeRightParen, true },

                        { KnownSettings.WhileStatementNewLineAfterLeftParen, true },
                        { KnownSettings.WhileStatementNewLineBeforeRightParen, true },

                        { KnownSettings.SwitchStatementNewLineAfterLeftParen, true },
                        { KnownSettings.SwitchStatementNewLineBeforeRightParen, true },

                        { KnownSettings.ImplementsListWrap, Wrap.OnEveryItem },
                        { KnownSettings.NewLineAfterImplements, true },

                        { KnownSettings.GroupUseWrap, Wrap.OnEveryItem },
                        { KnownSettings.GroupUseNewLineBeforeFirstDeclaration, true },
                    };

                // Any CodeStyle value without a case, including an out-of-range number cast to the
                // enum, throws instead of returning parent.
                default:
                    throw new ArgumentOutOfRangeException(nameof(style));
            }
        }

        public static IFormatSettings With(this IFormatSettings parent, IConventionContext conventions)
        {
            // Unlike the IFormatSettings overload, a null argument still produces a new
            // FormatSettings built from parent rather than returning parent itself. A non-null
            // context is wrapped with parent as the second argument.
            return (conventions == null)
                ? new FormatSettings(parent)
                : new EditorConfigFormatSettings(conventions, parent);
        }

        #endregion

        #region Extension methods

        /// <summary>
        /// Gets current settings value for given definition or <c>default</c> if undefined or value is not of expected type.
        /// </summary>
        public static object GetValueOrDefault(this IFormatSettingDefinition setting, IFormatSettings collection)
        {
            // Looks the setting up by Name and returns whatever object is stored, without any type
            // check. Only a name the collection does not report falls back to setting.Default.
            return collection.TryGetSettingValue(setting.Name, out var value)
                ? value
                : setting.Default;
        }

        public static bool ContainsSetting(this IFormatSettings collection, IFormatSettingDefinition setting)
        {
            // A null collection counts as not containing the setting. The out value is discarded,
            // so only the lookup's success matters.
            return collection != null && collection.TryGetSettingValue(setting.Name, out var value);
        }

        public static void SetSettingValue<TValue>(this IFormatSettings collection, IFormatSettingDefinition<TValue> setting, TValue value)
        {
            // Writes under the definition's Name. A null setting forwards a null name, and the
            // collection's SetSettingValue decides what that means.
            collection.SetSettingValue(setting?.Name, value);
        }

        public static TValue GetSettingValue<TValue>(this IFormatSettings collection, IFormatSettingDefinition<TValue> setting)
        {
            // Unlike the set and remove helpers, a null definition throws here, because both the
            // Name lookup and the Default fallback need it.
            if (setting == null) throw new ArgumentNullException(nameof(setting));

            // A stored null is treated like a missing entry and falls through to Default.
            if (collection.TryGetSettingValue(setting.Name, out var value) && value != null)
            {
                // The runtime type must equal TValue exactly. A derived type, or a different
                // numeric type such as a long 4 read through an int definition, does not match and
                // yields Default.
                if (value.GetType() == typeof(TValue))
                {
                    return (TValue)value;
                }

                // allows to get int? value from int type
                if ((value.GetType() == typeof(int)) && (typeof(TValue) == typeof(int?)))
                {
                    // Boxing a non-null int? produces a boxed int, so GetType never reports int?.
                    // This branch unboxes the int and reboxes it as TValue; for example, the 1
                    // that PER stores comes back as 1 through an int? definition instead of
                    // Default.
                    return (TValue)(object)((int)value);
                }
            }

            // Reached for a missing name, a stored null, or a value of any other runtime type.
            return setting.Default;
        }

        public static bool RemoveSettingValue<TValue>(this IFormatSettings collection, IFormatSettingDefinition<TValue> setting)
        {
            // Returns the collection's own result for removing that name. A null setting forwards
            // a null name, as in SetSettingValue.
            return collection.RemoveSettingValue(setting?.Name);
        }

        /// <summary>Gets number of visually indented spaces.</summary>
        public static int IndentSize(this IFormatSettings collection)
        {
            // The IndentSize definition is typed int, since the result is returned without a
            // fallback. A missing or mismatched value gives the definition's Default rather than
            // -1.
            return collection.GetSettingValue(KnownSettings.IndentSize);
        }

        /// <summary>Gets number of spaces that one tab character is represented with.</summary>
        public static int TabSize(this IFormatSettings collection)
        {
            // Read the same way as IndentSize: the stored int, or the definition's Default when
            // the stored value is absent or of another type.
            return collection.GetSettingValue(KnownSettings.TabSize);
        }

        /// <summary>
        /// Gets new line as string.
        /// </summary>
        public static string NewLineString(this IFormatSettings collection)
        {
            // A null collection and a NewLine value other than CR, LF or CRLF both produce null,
            // so callers must handle null rather than assume they get a line break.
            if (collection != null && collection.GetSettingValue(KnownSettings.NewLine).TryGetNewLineString(out var @string))
            {
                return @string;
            }
            return null;
        }

        public static bool TryGetNewLineString(this NewLineType type, out string @string)
        {
            // Maps the three known enum members to their control characters. Any other value sets
            // the out string to null, which the final comparison turns into false.
            switch (type)
            {
                case NewLineType.CR:
                    @string = "\r";
                    break;
                case NewLineType.LF:
                    @string = "\n";
                    break;
                case NewLineType.CRLF:
                    @string = "\r\n";
                    break;
                default:
                    @string = null;
                    break;
            }

            return @string != null;
        }

        /// <summary>
        /// Case-insensitive table accepting several spellings per type: bare letters, names,
        /// backtick-escaped forms, the actual control characters, and backslash-escaped text. For
        /// example, "CRLF" matches the "crlf" key, and the four-character text \r\n matches the
        /// verbatim entry; both give CRLF. "rn" also means CRLF, and "RN" matches it too because of
        /// the comparer.
        /// </summary>
        private static readonly Dictionary<string, NewLineType> s_resolveNewLine =
                new Dictionary<string, NewLineType>(StringComparer.OrdinalIgnoreCase)
                {
                    { "r", NewLineType.CR },
                    { "`r", NewLineType.CR },
                    { "\r", NewLineType.CR },
                    { @"\r", NewLineType.CR },
                    { "cr", NewLineType.CR },
                    { "n", NewLineType.LF },
                    { "`n", NewLineType.LF },
                    { "\n", NewLineType.LF },
                    { @"\n", NewLineType.LF },
                    { "lf", NewLineType.LF },
                    { @"rn", NewLineType.CRLF },
                    { @"`r`n", NewLineType.CRLF },
                    { "\r\n", NewLineType.CRLF },
                    { @"\r\n", NewLineType.CRLF },
                    { "crlf", NewLineType.CRLF },
                };

        public static bool TryGetNewLineType(this string newline, out NewLineType type)
        {
            // A null input is swapped for string.Empty because Dictionary.TryGetValue throws on a
            // null key. No key in the table is empty, so a null input returns false with type left
            // at its default.
            return s_resolveNewLine.TryGetValue(newline ?? string.Empty, out type);
        }

        public static bool TrySetNewLineString(this IFormatSettings collection, string newline)
        {
            NewLineType type;
            // Unrecognized text leaves the collection unchanged and returns false. Only a parsed
            // value is stored, and it is stored as the enum rather than as the original string.
            if (newline != null && TryGetNewLineType(newline, out type))
            {
                collection.SetSettingValue(KnownSettings.NewLine, type);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lays each CodePreview entry out as one text column. Row 0 holds the header and later
        /// rows hold the code lines, and columns are separated by at least spacing spaces. A null
        /// meta, a null preview or an empty preview gives an empty string.
        /// </summary>
        public static string CodePreviewTable(this FormatSettingMetadata meta, int spacing = 4, string newline = "\n", Func<object, string> valueToHeaderConverter = null)
        {
            var preview = meta?.CodePreview;
            if (preview == null || preview.Count == 0)
            {
                return string.Empty;
            }

            var lines = new List<string>();
            // width is the character offset where the next column starts. It is recomputed after
            // each entry and, since rows are padded to it, never shrinks.
            var width = 0;

            // Appends text to a row. Missing rows are created pre-filled with width spaces, so
            // text in a new row still lands in the current column. Empty text is skipped, so a
            // blank code line adds nothing but still advances lineIndex.
            void PutLine(int line, string text)
            {
                if (!string.IsNullOrEmpty(text))
                {
                    while (line >= lines.Count)
                    {
                        lines.Add(new string(' ', width));
                    }

                    lines[line] += text;
                }
            }

            foreach (var pair in preview)
            {
                var lineIndex = 0;

                // A converter that returns null falls back to the key's ToString, and a null key
                // prints as the word null.
                var title = valueToHeaderConverter?.Invoke(pair.Key) ?? (pair.Key ?? "null").ToString();
                PutLine(0, title);

                // Trailing whitespace is trimmed from each code line so that it cannot push later
                // columns further right.
                foreach (var codeLine in pair.Value.AsSpan().SplitLines())
                {
                    lineIndex++;
                    PutLine(lineIndex, codeLine.TrimEnd().ToString());
                }

                // After each entry, every row is padded to the widest row plus spacing, which
                // aligns the next column. With spacing 4, header A over the line x = 1; gives
                // width 6 + 4 = 10. A second entry, headed B with lines y; and z;, puts B and y;
                // at offset 10 and creates row 2 as ten spaces followed by z;.
                width = lines.Max(str => str.Length) + spacing;
                for (int i = 0; i < lines.Count; i++)
                {
                    lines[i] = lines[i].PadRight(width);
                }
            }

            // Trailing padding is trimmed from every row before the rows are joined with newline,
            // so the last column carries no spaces after it.
            return string.Join(newline, lines.Select(str => str.TrimEnd()));
        }

        /// <summary>
        /// Gets stable name of the setting in VS Code namespace.
        /// </summary>
        public static string VsCodeRuleName(this IFormatSettingDefinition setting)
        {
            // Prefixes the setting's Name, passed through ToLowerFirstChar, with
            // php.format.rules.; the result depends only on Name.
            return $"php.format.rules.{setting.Name.ToLowerFirstChar()}";
        }

        /// <summary>
        /// Gets stable name of the setting in EditorConfig namespace.
        /// </summary>
        public static string EditorConfigRuleName(this IFormatSettingDefinition setting)
        {
            // Settings in FormatSettingGroup.None keep their Name, with ToLowerFirstChar applied
            // and no prefix. Every other group gets php_format_ followed by the Name passed
            // through ToSnakeCase.
            switch (setting.Group)
            {
                case FormatSettingGroup.None:
                    return setting.Name.ToLowerFirstChar();
                default:
                    return $"php_format_{setting.Name.ToSnakeCase()}";
            }
        }

        public static bool IsCodeActionRecommended(this string conventionValue)
        {
            // Case-insensitive match against exactly two ConventionUtils severities,
            // Severity_Force and Severity_AutoFix. Every other value returns false.
            return string.Equals(conventionValue, ConventionUtils.Severity_Force, StringComparison.OrdinalIgnoreCase)
                || string.Equals(conventionValue, ConventionUtils.Severity_AutoFix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Gets maximum lenght of lines in generated output.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int MaxLineLength(this IFormatSettings collection)
        {
            // Returned as stored or as the definition's Default. Unlike the blank-line getters, it
            // has no -1 fallback because the definition is typed int.
            return collection.GetSettingValue(KnownSettings.MaxLineLength);
        }

        /// <summary>Gets number of maximum blank lines that are written in the output.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int MaxBlankLines(this IFormatSettings collection)
        {
            // MaxBlankLines is an int? definition. A stored null, or a null Default when nothing
            // usable is stored, is reported as -1, which keeps it apart from an explicit 0.
            return collection.GetSettingValue(KnownSettings.MaxBlankLines) ?? -1;
        }

        /// <summary>Gets number of blank lines before namespace or first top-level code.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesBeforeNamespace(this IFormatSettings collection)
        {
            // CodeStyle.PER stores 1 here, which GetSettingValue returns through its int-to-int?
            // branch, so under PER the result is 1 rather than -1.
            return collection.GetSettingValue(KnownSettings.BlankLinesBeforeNamespace) ?? -1;
        }

        /// <summary>Gets number of blank lines after namespace.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesAfterNamespace(this IFormatSettings collection)
        {
            // PER also stores 1 here. Without PER or an explicit value, the result is the Default,
            // or -1 if that Default is null.
            return collection.GetSettingValue(KnownSettings.BlankLinesAfterNamespace) ?? -1;
        }

        /// <summary>Gets number of blank lines before use statements.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesBeforeUseStatements(this IFormatSettings collection)
        {
            // No CodeStyle case in this class sets this value, so it comes only from the
            // collection itself or from Default.
            return collection.GetSettingValue(KnownSettings.BlankLinesBeforeUseStatements) ?? -1;
        }

        /// <summary>Gets number of blank lines after use statements.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesAfterUseStatements(this IFormatSettings collection)
        {
            // Also untouched by every CodeStyle case, and it follows the same null-to-minus-one
            // rule as the getters above.
            return collection.GetSettingValue(KnownSettings.BlankLinesAfterUseStatements) ?? -1;
        }

        /// <summary>Gets number of blank lines after function.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesAfterFunction(this IFormatSettings collection)
        {
            // None of the style presets sets the function or method blank-line counts, so these
            // getters depend entirely on the caller's collection.
            return collection.GetSettingValue(KnownSettings.BlankLinesAfterFunction) ?? -1;
        }

        /// <summary>Gets number of blank lines after method.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesAfterMethod(this IFormatSettings collection)
        {
            return collection.GetSettingValue(KnownSettings.BlankLinesAfterMethod) ?? -1;
        }

        /// <summary>Gets number of blank lines before method.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesBeforeMethod(this IFormatSettings collection)
        {
            return collection.GetSettingValue(KnownSettings.BlankLinesBeforeMethod) ?? -1;
        }

        /// <summary>Gets number of blank lines before method body.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesBeforeMethodBody(this IFormatSettings collection)
        {
            return collection.GetSettingValue(KnownSettings.BlankLinesBeforeMethodBody) ?? -1;
        }

        /// <summary>Gets number of blank lines before function.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesBeforeFunction(this IFormatSettings collection)
        {
            return collection.GetSettingValue(KnownSettings.BlankLinesBeforeFunction) ?? -1;
        }

        /// <summary>Gets number of blank lines before function body.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesBeforeFunctionBody(this IFormatSettings collection)
        {
            return collection.GetSettingValue(KnownSettings.BlankLinesBeforeFunctionBody) ?? -1;
        }

        /// <summary>Gets number of blank lines before class.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesBeforeClass(this IFormatSettings collection)
        {
            // Under PER the value is 1, and it falls back to Default or -1 otherwise.
            return collection.GetSettingValue(KnownSettings.BlankLinesBeforeClass) ?? -1;
        }

        /// <summary>Gets number of blank lines before class body.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesBeforeClassBody(this IFormatSettings collection)
        {
            return collection.GetSettingValue(KnownSettings.BlankLinesBeforeClassBody) ?? -1;
        }

        /// <summary>Gets number of blank lines after class body.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesAfterClassBody(this IFormatSettings collection)
        {
            return collection.GetSettingValue(KnownSettings.BlankLinesAfterClassBody) ?? -1;
        }

        /// <summary>Gets number of blank lines after class.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesAfterClass(this IFormatSettings collection)
        {
            return collection.GetSettingValue(KnownSettings.BlankLinesAfterClass) ?? -1;
        }

        /// <summary>Gets number of blank lines after opening tag.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesAfterOpenTag(this IFormatSettings collection)
        {
            // PER sets 1 here as well, the last of its five blank-line entries.
            return collection.GetSettingValue(KnownSettings.BlankLinesAfterOpenTag) ?? -1;
        }

        /// <summary>Gets number of blank lines between use statements.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesBetweenUseTypes(this IFormatSettings collection)
        {
            // Reads BlankLinesBetweenUseTypes, which PER sets to 1.
            return collection.GetSettingValue(KnownSettings.BlankLinesBetweenUseTypes) ?? -1;
        }

        /// <summary>Gets number of blank lines before return statement.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesBeforeReturn(this IFormatSettings collection)
        {
            // The method name drops the Statement suffix but reads
            // KnownSettings.BlankLinesBeforeReturnStatement.
            return collection.GetSettingValue(KnownSettings.BlankLinesBeforeReturnStatement) ?? -1;
        }

        /// <summary>Gets number of blank lines around properties.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesAroundProperty(this IFormatSettings collection)
        {
            // A -1 result may come either from a null value or from a -1 stored explicitly, and
            // callers cannot tell the two apart.
            return collection.GetSettingValue(KnownSettings.BlankLinesAroundProperty) ?? -1;
        }

        /// <summary>Gets number of blank lines around class constants.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesAroundClassConstant(this IFormatSettings collection)
        {
            return collection.GetSettingValue(KnownSettings.BlankLinesAroundClassConstant) ?? -1;
        }

        /// <summary>Gets number of blank lines around enum cases.</summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static int BlankLinesAroundEnumCase(this IFormatSettings collection)
        {
            // Like every blank-line getter above, this returns the resolved int? value, with null
            // mapped to -1.
            return collection.GetSettingValue(KnownSettings.BlankLinesAroundEnumCase) ?? -1;
        }

        #endregion
    }
}
