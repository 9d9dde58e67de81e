/*
 * Resolves PHP formatter settings from IntelliJ/PhpStorm-style EditorConfig conventions. A lookup
 * by setting name goes from the known setting definitions to an IntelliJ key in RuleMap, then to
 * the raw string in the conventions context, and finally becomes a typed value, either through a
 * per-rule transform or through the converter for the setting's type. Anything that cannot be
 * resolved this way is passed to the optional Parent provider. The provider is read-only, and
 * code-action recommendations come only from Parent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvilia.PHP.Formatter.Settings.Metadata;
using Renvilia.Utils.EditorConfig;
using PHP.VisualStudio.Language.Nodes;

namespace Renvilia.PHP.Formatter.Settings
{
    /// <summary>
    /// Settings provider using IntelliJ/PhpStorm convention.
    /// </summary>
    public class IntelliJFormatSettings : IFormatSettings, IFormatCodeActions
    {
        // string mappings:

        static object TransformToWrap(string input) => s_transformToWrap.TryGetValue(input ?? string.Empty, out var value) ? value : default(Wrap);

        /// <summary>
        /// Case-insensitive lookup table behind TransformToWrap, so "Normal" and "normal" both give
        /// Wrap.Normal; TransformToWrap turns a null input into an empty string and returns
        /// default(Wrap) for any key missing from this table.
        /// </summary>
        static readonly Dictionary<string, Wrap> s_transformToWrap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "on_every_item", Wrap.OnEveryItem }, // turn on em all
            { "normal", Wrap.Normal }, // do not force, however, keep on one line if fits in max length
            { "always", Wrap.Always }, // always force to split onto separate lines
            { "off", Wrap.Off }, // keep as it was on a single line
        };

        /// <summary>
        /// A null input is replaced by an empty string because Dictionary.TryGetValue throws on a
        /// null key; any unknown value falls back to UseSorting.Off.
        /// </summary>
        static object TransformToUseSorting(string input) => s_transformToUseSorting.TryGetValue(input ?? string.Empty, out var value) ? value : UseSorting.Off;

        /// <summary>
        /// Both "off" and "dont_sort" map to UseSorting.Off, so either spelling disables import
        /// sorting.
        /// </summary>
        static readonly Dictionary<string, UseSorting> s_transformToUseSorting = new(StringComparer.OrdinalIgnoreCase)
        {
            { "off", UseSorting.Off },
            { "dont_sort", UseSorting.Off },
            { "alphabetic", UseSorting.Alphabetic },
            { "by_length", UseSorting.ByLength },
        };

        /// <summary>
        /// Returns a boxed bool, where true means the open brace goes on a new line; an unknown or
        /// missing key short-circuits to false, so "NEXT_LINE" gives true, while "end_of_line" and
        /// "foo" both give false.
        /// </summary>
        static object TransformBraceStyle(string input) => s_transformBraceStyle.TryGetValue(input ?? string.Empty, out var value) && value;

        /// <summary>
        /// Every style other than end_of_line collapses to true, so next_line_if_wrapped, gnu and
        /// whitesmiths are all treated the same as next_line.
        /// </summary>
        static readonly Dictionary<string, bool> s_transformBraceStyle = new(StringComparer.OrdinalIgnoreCase)
        {
            { "end_of_line", false },
            { "next_line", true },
            { "next_line_if_wrapped", true },
            { "gnu", true }, // technically, not supported by VS
            { "whitesmiths", true }, // technically, not supported by VS
        };

        /// <summary>
        /// Mapping of currently supported rules and their implementation in IntelliJ/PhpStorm EditorConfig schema.
        /// </summary>
        public static Dictionary<IFormatSettingDefinition, IntelliJRuleMeta> RuleMap => s_lazy_rulemap.Value;

        /// <summary>
        /// Built on the first read of RuleMap; with PublicationOnly, threads that race on that
        /// first read may each run the factory, but only one dictionary is stored and returned to
        /// all of them. Entries written as a bare string pass through the implicit conversion to
        /// IntelliJRuleMeta with no transform, so their values are parsed by the converter for the
        /// setting's type. Each setting may appear only once, because the collection initializer
        /// calls Add, which throws on a duplicate key when the map is first built. Several settings
        /// can still share one IntelliJ key, as the class and method blank-line pairs do.
        /// </summary>
        readonly static Lazy<Dictionary<IFormatSettingDefinition, IntelliJRuleMeta>> s_lazy_rulemap = new(
            () => new Dictionary<IFormatSettingDefinition, IntelliJRuleMeta>
            {
                // assignments
                {
                    KnownSettings.AlignConsecutiveAssignments,
                    "ij_php_align_assignments"
                },
                // constants
                {
                    KnownSettings.AlignConstants,
                    "ij_php_align_class_constants"
                },
                // enum cases
                {
                    KnownSettings.AlignEnumCases,
                    "ij_php_align_enum_cases"
                },
                // match => arrow
                {
                    KnownSettings.AlignMatchArmBodies,
                    "ij_php_align_match_arm_bodies"
                },
                // array key =>
                {
                    KnownSettings.ArrayInitializersAlignKeyValuePairs,
                    "ij_php_align_key_value_pairs"
                },
                // BraceStyle:    next_line
                {
                    KnownSettings.OpenBraceOnNewLineForAnonymousClasses,
                    new IntelliJRuleMeta("ij_php_anonymous_brace_style", TransformBraceStyle)
                },
                {
                    KnownSettings.ArrayInitializersNewLineBeforeFirstElement,
                    new IntelliJRuleMeta("ij_php_array_initializer_new_line_after_left_brace")
                },
                {
                    KnownSettings.ArrayInitializersNewLineAfterLastElement,
                    new IntelliJRuleMeta("ij_php_array_initializer_right_brace_on_new_line")
                },
                {
                    KnownSettings.ArrayInitializersWrap,
                    new IntelliJRuleMeta("ij_php_array_initializer_wrap", TransformToWrap)
                },

                // PSR-2/PER-CS requires a new-line indented so we cannot count on the Settings
                {
                    KnownSettings.OpenBraceOnNewLineForBlocks,
                    new IntelliJRuleMeta("ij_php_block_brace_style", TransformBraceStyle)
                },
                {
                    KnownSettings.CallParametersNewLineAfterLeftParen,
                    "ij_php_call_parameters_new_line_after_left_paren"
                },
                // keep-line-breaks
                {
                    KnownSettings.CallParametersNewLineBeforeRightParen,
                    "ij_php_call_parameters_right_paren_on_new_line"
                },
                {
                    KnownSettings.CallParametersWrap,
                    new IntelliJRuleMeta("ij_php_call_parameters_wrap", TransformToWrap)
                },
                {
                    KnownSettings.CatchOnNewLine,
                    "ij_php_catch_on_new_line"
                },
                {
                    KnownSettings.OpenBraceOnNewLineForTypes,
                    new IntelliJRuleMeta("ij_php_class_brace_style", TransformBraceStyle)
                },

                {
                    KnownSettings.AddCommaAfterLastCallParameter,
                    "ij_php_comma_after_last_argument"
                },
                {
                    KnownSettings.AddCommaAfterLastArrayElement,
                    "ij_php_comma_after_last_array_element"
                },
                {
                    KnownSettings.AddCommaAfterLastDeclParameter,
                    "ij_php_comma_after_last_parameter"
                },
                {
                    KnownSettings.SpaceAroundConcatenation,
                    "ij_php_concat_spaces"
                },
                {
                    KnownSettings.ElseOnNewLine,
                    "ij_php_else_on_new_line"
                },
                {
                    KnownSettings.ImplementsListWrap,
                    new IntelliJRuleMeta("ij_php_extends_list_wrap", TransformToWrap)
                },
                {
                    KnownSettings.FinallyOnNewLine,
                    "ij_php_finally_on_new_line"
                },
                {
                    KnownSettings.ForStatementNewLineAfterLeftParen,
                    "ij_php_for_statement_new_line_after_left_paren"
                },
                // keep-line-breaks
                {
                    KnownSettings.ForStatementNewLineBeforeRightParen,
                    "ij_php_for_statement_right_paren_on_new_line"
                },
                {
                    KnownSettings.ForStatementWrap,
                    new IntelliJRuleMeta("ij_php_for_statement_wrap", TransformToWrap)
                },
                {
                    KnownSettings.GroupUseWrap,
                    new IntelliJRuleMeta("ij_php_group_use_wrap", TransformToWrap)
                },
                {
                    KnownSettings.IfStatementNewLineAfterLeftParen,
                    "ij_php_if_lparen_on_next_line"
                },
                {
                    KnownSettings.IfStatementNewLineBeforeRightParen,
                    "ij_php_if_rparen_on_next_line"
                },
                {
                    KnownSettings.KeepControlStatementsOnOneLine,
                    "ij_php_keep_control_statement_in_one_line"
                },
                {
                    KnownSettings.DeclKeepRightParenAndOpenBraceOnOneLine,
                    "ij_php_keep_rparen_and_lbrace_on_one_line"
                },
                {
                    KnownSettings.KeepClassesOnOneLine,
                    "ij_php_keep_simple_classes_in_one_line"
                },
                {
                    KnownSettings.KeepFunctionsOnOneLine,
                    "ij_php_keep_simple_methods_in_one_line"
                },
                {
                    KnownSettings.OpenBraceOnNewLineForLambdas,
                    new IntelliJRuleMeta("ij_php_lambda_brace_style", TransformBraceStyle)
                },
                {
                    KnownSettings.OpenBraceOnNewLineForFunctions,
                    new IntelliJRuleMeta("ij_php_method_brace_style", TransformBraceStyle)
                },
                {
                    KnownSettings.ChainedMethodCallsWrap,
                    new IntelliJRuleMeta("ij_php_method_call_chain_wrap", TransformToWrap)
                },
                {
                    KnownSettings.DeclParametersNewLineAfterLeftParen,
                    "ij_php_method_parameters_new_line_after_left_paren"
                },
                // keep-line-breaks
                {
                    KnownSettings.DeclParametersNewLineBeforeRightParen,
                    "ij_php_method_parameters_right_paren_on_new_line"
                },
                {
                    KnownSettings.DeclParametersWrap,
                    new IntelliJRuleMeta("ij_php_method_parameters_wrap", TransformToWrap)
                },
                {
                    KnownSettings.ChainedMethodCallsSemicolonOnNewLine,
                    "ij_php_multiline_chained_calls_semicolon_on_new_line"
                },
                {
                    KnownSettings.OpenBraceOnNewLineForNamespaces,
                    new IntelliJRuleMeta("ij_php_namespace_brace_style", TransformBraceStyle)
                },
                {
                    KnownSettings.SpaceAfterCast,
                    "ij_php_space_after_type_cast"
                },
                {
                    KnownSettings.SpaceBeforeUnaryNot,
                    "ij_php_space_before_unary_not"
                },
                {
                    KnownSettings.SpaceAfterUnaryNot,
                    "ij_php_space_after_unary_not"
                },
                {
                    KnownSettings.SpaceBeforeColonInReturnType,
                    "ij_php_space_before_colon_in_return_type"
                },
                {
                    KnownSettings.SpaceBeforeParenthesesInControlStatements,
                    "ij_php_space_before_catch_parentheses"
                },
                {
                    KnownSettings.SpaceBeforeParenthesesInCalls,
                    "ij_php_space_before_method_call_parentheses"
                },
                {
                    KnownSettings.SpaceBeforeParenthesesInDeclarations,
                    "ij_php_space_before_method_parentheses"
                },
                {
                    KnownSettings.SpaceBeforeParenthesesInArrowFunctions,
                    "ij_php_space_before_short_closure_left_parenthesis"
                },
                {
                    KnownSettings.SpaceWithinBracketsAroundExpression,
                    "ij_php_spaces_around_var_within_brackets"
                },
                {
                    KnownSettings.SpaceWithinArrayInitilizersParens,
                    "ij_php_spaces_within_array_initializer_braces"
                },
                {
                    KnownSettings.SpaceWithinBrackets,
                    "ij_php_spaces_within_brackets"
                },
                {
                    KnownSettings.SpaceWithinCatchParens,
                    "ij_php_spaces_within_catch_parentheses"
                },
                {
                    KnownSettings.SpaceWithinForParens,
                    "ij_php_spaces_within_for_parentheses"
                },

                {
                    KnownSettings.SpaceWithinIfParens,
                    "ij_php_spaces_within_if_parentheses"
                },
                {
                    KnownSettings.SpaceWithinCallParens,
                    "ij_php_spaces_within_method_call_parentheses"
                },
                {
                    KnownSettings.SpaceWithinDeclParens,
                    "ij_php_spaces_within_method_parentheses"
                },
                {
                    KnownSettings.SpaceWithinExpressionParens,
                    "ij_php_spaces_within_parentheses"
                },
                {
                    KnownSettings.SpaceWithinWhileParens,
                    "ij_php_spaces_within_while_parentheses"
                },
                {
                    KnownSettings.BooleanConstantCasing,
                    "ij_php_upper_case_boolean_const"
                },
                {
                    KnownSettings.NullConstantCasing,
                    "ij_php_upper_case_null_const"
                },
                {
                    KnownSettings.ImportSorting,
                    new IntelliJRuleMeta("ij_php_import_sorting", TransformToUseSorting)
                },
                {
                    KnownSettings.MaxBlankLines,
                    "ij_php_keep_blank_lines_in_code"
                },
                {
                    KnownSettings.BlankLinesBeforeNamespace,
                    "ij_php_blank_lines_before_package"
                },
                {
                    KnownSettings.BlankLinesAfterNamespace,
                    "ij_php_blank_lines_after_package"
                },
                {
                    KnownSettings.BlankLinesBeforeUseStatements,
                    "ij_php_blank_lines_before_imports"
                },
                {
                    KnownSettings.BlankLinesAfterUseStatements,
                    "ij_php_blank_lines_after_imports"
                },
                {
                    KnownSettings.BlankLinesBeforeClass,
                    "ij_php_blank_lines_around_class"
                },
                {
                    KnownSettings.BlankLinesAfterClass,
                    "ij_php_blank_lines_around_class"
                },
                {
                    KnownSettings.BlankLinesBeforeClassBody,
                    "ij_php_blank_lines_after_class_header"
                },
                {
                    KnownSettings.BlankLinesAfterClassBody,
                    "ij_php_blank_lines_before_class_end"
                },
                {
                    KnownSettings.BlankLinesBeforeMethod,
                    "ij_php_blank_lines_around_method"
                },
                {
                    KnownSettings.BlankLinesAfterMethod,
                    "ij_php_blank_lines_around_method"
                },
                {
                    KnownSettings.BlankLinesBeforeMethodBody,
                    "ij_php_blank_lines_before_method_body"
                },
                {
                    KnownSettings.BlankLinesAfterFunction,
                    "ij_php_blank_lines_after_function"
                },
            },
            System.Threading.LazyThreadSafetyMode.PublicationOnly
        );

        /// <summary>
        /// Describes a convention implementation.
        /// </summary>
        public struct IntelliJRuleMeta
        {
            /// <summary>Name of the convention in EditorConfig schema.</summary>
            public readonly string IntelliJName => _intelliJName;
            /// <summary>
            /// Set only by the constructor, which rejects a null name.
            /// </summary>
            readonly string _intelliJName;

            /// <summary>
            /// Receives the raw, non-empty convention string and returns the boxed setting value;
            /// when it is null, TryGetSettingValue uses ConvertersFactory for the setting's
            /// declared type instead.
            /// </summary>
            public readonly Func<string, object> TransformFunc;

            /// <summary>
            /// Lets rule map entries be written as a plain IntelliJ key when the value needs no
            /// custom transform.
            /// </summary>
            public static implicit operator IntelliJRuleMeta(string ijName)
            {
                return new IntelliJRuleMeta(ijName);
            }

            /// <summary>
            /// The transform is optional; leaving it null selects the type-converter path during
            /// lookup.
            /// </summary>
            public IntelliJRuleMeta(string ijName, Func<string, object> transformFunc = null)
            {
                if (ijName == null)
                {
                    throw new ArgumentNullException(nameof(ijName));
                }

                this._intelliJName = ijName;
                this.TransformFunc = transformFunc;
            }
        }

        /// <summary>
        /// Gets <see cref="IConventionContext"/> where settings are loaded from.
        /// </summary>
        public IConventionContext Conventions { get; }

        /// <summary>
        /// Optional. Fallback settings to apply for configuration not present in the conventions.
        /// </summary>
        public IFormatSettings Parent { get; }

        /// <summary>
        /// Parent may be null, in which case lookups that miss the conventions simply report no
        /// value.
        /// </summary>
        public IntelliJFormatSettings(IConventionContext conventions, IFormatSettings parent = null)
        {
            this.Conventions = conventions;
            this.Parent = parent;
        }

        /// <summary>
        /// Settings here are derived only from the conventions context, so removing them is refused
        /// with NotSupportedException.
        /// </summary>
        public bool RemoveSettingValue(string name)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes are refused in the same way; the provider only reads.
        /// </summary>
        public void SetSettingValue(string setting, object value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Attempts to get setting value from the settings.
        /// </summary>
        public bool TryGetSettingValue(string name, out object value)
        {
            // Every step must succeed for the convention value to be used: the name must be a
            // known setting, that setting must have an entry in RuleMap, the convention must be
            // present and its string non-empty. For example, a name whose definition is
            // ElseOnNewLine reads "ij_php_else_on_new_line" and, with no transform, parses the
            // string through the converter. If any step fails, including a present but empty value
            // or a null name, control moves on to Parent.
            if (name != null &&
                FormatSettingsProvider.KnownSettings.TryGetValue(name, out var sdef) &&
                RuleMap.TryGetValue(sdef.Definition, out var conv) &&
                Conventions.TryGetConvention(conv.IntelliJName, out var str) &&
                string.IsNullOrEmpty(str) == false)
            {
                // Custom transforms handle IntelliJ vocabulary such as "next_line" or
                // "on_every_item", which does not match the setting type's own string format.
                if (conv.TransformFunc != null)
                {
                    value = conv.TransformFunc(str);
                }
                else
                {
                    // Chooses a converter from the setting definition's declared Type, so a
                    // bare-string rule such as a blank-line count is parsed as that type.
                    var converter = ConvertersFactory.GetConverter(sdef.Definition.Type);
                    value = converter.ObjectFromString(str);
                }

                // A null conversion result makes the method return false without consulting
                // Parent; the assertion reports this only in debug builds. The three transforms in
                // this class always return a non-null boxed value.
                Debug.Assert(value != null);
                return value != null;
            }
            else if (Parent != null)
            {
                // Parent receives the original name unchanged and fills value itself, whether or
                // not it finds a setting.
                return Parent.TryGetSettingValue(name, out value);
            }
            else
            {
                // The out parameter must be assigned on every path; false tells the caller that no
                // layer supplied the setting.
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Recommendations come only from Parent; without one, no code action is recommended.
        /// </summary>
        bool IFormatCodeActions.IsRecommendedCodeAction(string id)
            => this.Parent != null && this.Parent.IsRecommendedCodeAction(id);

        /// <summary>
        /// Without a Parent, this yields a shared empty array rather than null, so callers can
        /// enumerate it directly.
        /// </summary>
        IEnumerable<string> IFormatCodeActions.RecommendedCodeActions
            => this.Parent?.RecommendedCodeActions ?? Syntax.EmptyArray<string>.Instance;
    }
}
