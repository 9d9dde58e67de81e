/*
 * Holds the known code-action descriptors as public static readonly fields and exposes them as a
 * registry keyed by id, ignoring case. On the first lookup, reflection reads every field of type
 * CodeActionInfo, passes it through WithDescription with the text of its Description attribute
 * when one is present, and stores the result in one dictionary shared by TryGetCodeActionById and
 * CodeActions. A registry entry is whatever WithDescription returns, while code that reads a field
 * directly, such as ImplementMethodOverrideAction.Info, gets the value as declared.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.PHP.Utilities;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Renvilia.PHP.Refactoring.CodeActions
{
    /// <summary>
    /// Lists known code actions that can be invoked from the client by Id.
    /// </summary>
    public static class KnownCodeActions
    {
        #region OrganizeUses etc

        /// <summary>
        /// Each descriptor passes its own field name through nameof as the first constructor
        /// argument, so renaming a field changes that string too. These three share
        /// CodeActionType.OrganizeUses and carry no Description attribute, so the registry keeps
        /// the description CodeActionInfo already holds.
        /// </summary>
        public static readonly CodeActionInfo SortUses = new CodeActionInfo(nameof(SortUses), CodeActionType.OrganizeUses);

        public static readonly CodeActionInfo RemoveUnusedUses = new CodeActionInfo(nameof(RemoveUnusedUses), CodeActionType.OrganizeUses);

        public static readonly CodeActionInfo SortAndRemoveUnusedUses = new CodeActionInfo(nameof(SortAndRemoveUnusedUses), CodeActionType.OrganizeUses);

        #endregion

        #region Fix Class Name Casing

        /// <summary>
        /// Attribute text reaches callers only through the registry built by
        /// EnumerateKnownCodeActions, where WithDescription applies it.
        /// </summary>
        [Description("Fix the letter casing of class name so it matches its original declaration.")]
        public static readonly CodeActionInfo FixClassNameCasing = new CodeActionInfo(nameof(FixClassNameCasing), CodeActionType.QuickFix);

        #endregion

        #region ImportClass, FQN_Class

        /// <summary>
        /// ImportClass and FQN_Class are separate ids of the same QuickFix type, so a client asks
        /// for either one by its own id.
        /// </summary>
        [Description("Add corresponding 'use FQN;' at the top of the namespace scope and simplify name if possible.")]
        public static readonly CodeActionInfo ImportClass = new CodeActionInfo(nameof(ImportClass), CodeActionType.QuickFix);

        [Description("Makes the class name fully qualified.")]
        public static readonly CodeActionInfo FQN_Class = new CodeActionInfo(nameof(FQN_Class), CodeActionType.QuickFix);

        #endregion

        #region SimplifyClassName

        [Description("The class name can be simplified using existing 'use' statement.")]
        public static readonly CodeActionInfo SimplifyClassName = new CodeActionInfo(nameof(SimplifyClassName), CodeActionType.QuickFix);

        #endregion

        #region ImportFunction, FQN_Function

        [Description("Add corresponding 'use function FQN;' at the top of the namespace scope and simplify name if possible.")]
        public static readonly CodeActionInfo ImportFunction = new CodeActionInfo(nameof(ImportFunction), CodeActionType.QuickFix);

        [Description("Makes the function name fully qualified.")]
        public static readonly CodeActionInfo FQN_Function = new CodeActionInfo(nameof(FQN_Function), CodeActionType.QuickFix);

        #endregion

        #region ImportConstant

        [Description("Add corresponding 'use const FQN;' at the top of the namespace scope and simplify name if possible.")]
        public static readonly CodeActionInfo ImportConstant = new CodeActionInfo(nameof(ImportConstant), CodeActionType.QuickFix);

        #endregion

        #region ImportAll (selection)

        [Description("Adds corresponding 'use' statements for all the qualified names in the selection, and simplifies the names, if possible.")]
        public static readonly CodeActionInfo ImportAll = new CodeActionInfo(nameof(ImportAll), CodeActionType.QuickFix);

        #endregion

        #region ExtractFunction (selection)

        /// <summary>
        /// No Description attribute, so the registry entry keeps the description from
        /// CodeActionInfo itself.
        /// </summary>
        public static readonly CodeActionInfo ExtractFunction = new CodeActionInfo(nameof(ExtractFunction), CodeActionType.RefactorExtract);

        #endregion

        #region ExtractInterface

        /// <summary>
        /// Grouped under RefactorExtract together with ExtractFunction and the two constant
        /// extractions below.
        /// </summary>
        [Description("Copies the public methods of the class into a new interface file and adds the interface to the class.")]
        public static readonly CodeActionInfo ExtractInterface = new CodeActionInfo(nameof(ExtractInterface), CodeActionType.RefactorExtract);

        #endregion

        #region Extract Constant (selection)

        [Description("Add constant declaration.")]
        public static readonly CodeActionInfo ExtractConstant = new CodeActionInfo(nameof(ExtractConstant), CodeActionType.RefactorExtract);

        /// <summary>
        /// Same RefactorExtract type as ExtractConstant; here the two differ only in id and
        /// description.
        /// </summary>
        [Description("Add constant declaration and replace all occurences of the extracted value within current scope.")]
        public static readonly CodeActionInfo ExtractConstantAndReplace = new CodeActionInfo(nameof(ExtractConstantAndReplace), CodeActionType.RefactorExtract);

        #endregion

        #region ShortArraySyntax

        [Description("Use the new and simpler array syntax.")]
        public static readonly CodeActionInfo ShortArraySyntax = new CodeActionInfo(nameof(ShortArraySyntax), CodeActionType.Refactor);


        #endregion

        #region ToStringInterpolation

        public static readonly CodeActionInfo ToStringInterpolation = new CodeActionInfo(nameof(ToStringInterpolation), CodeActionType.Refactor);

        #endregion

        #region ToStringCast

        public static readonly CodeActionInfo ToStringCast = new CodeActionInfo(nameof(ToStringCast), CodeActionType.Refactor);

        #endregion

        #region SimplifyWithNullSafe

        public static readonly CodeActionInfo SimplifyWithNullSafe = new CodeActionInfo(nameof(SimplifyWithNullSafe), CodeActionType.Refactor);

        #endregion

        #region SimplifyWithShortTernaryOperator

        /// <summary>
        /// Typed RefactorInline, whereas SimplifyWithNullSafe and
        /// SimplifyWithNullCoalescingOperator are typed Refactor.
        /// </summary>
        public static readonly CodeActionInfo SimplifyWithShortTernaryOperator = new CodeActionInfo(nameof(SimplifyWithShortTernaryOperator), CodeActionType.RefactorInline);


        #endregion

        #region SimplifyWithNullCoalescingOperator

        public static readonly CodeActionInfo SimplifyWithNullCoalescingOperator = new CodeActionInfo(nameof(SimplifyWithNullCoalescingOperator), CodeActionType.Refactor);

        #endregion

        #region AddConstType (when declaring constant do not use var)

        public static readonly CodeActionInfo AddConstType = new CodeActionInfo(nameof(AddConstType), CodeActionType.RefactorInline);

        #endregion

        #region ReplaceWithStrictNullEqual (x !== null)

        public static readonly CodeActionInfo ReplaceWithStrictNullEqual = new CodeActionInfo(nameof(ReplaceWithStrictNullEqual), CodeActionType.RefactorInline);

        #endregion

        #region ConstToClassConstant.cs

        public static readonly CodeActionInfo ReplaceWithConst = new CodeActionInfo(nameof(ReplaceWithConst), CodeActionType.RefactorInline);

        #endregion

        #region ReplaceWithJsonValidate.cs

        public static readonly CodeActionInfo ReplaceWithJsonValidate = new CodeActionInfo(nameof(ReplaceWithJsonValidate), CodeActionType.RefactorInline);

        #endregion

        #region ReplaceWithSwitch.cs

        public static readonly CodeActionInfo ReplaceWithSwitch = new CodeActionInfo(nameof(ReplaceWithSwitch), CodeActionType.Refactor);

        #endregion

        #region ReplaceWithSimpleNamespace.cs

        public static readonly CodeActionInfo ReplaceWithSimpleNamespace = new CodeActionInfo(nameof(ReplaceWithSimpleNamespace), CodeActionType.RefactorInline);

        #endregion

        #region ReplaceArrow.cs

        public static readonly CodeActionInfo ReplaceWithArrowFn = new CodeActionInfo(nameof(ReplaceWithArrowFn), CodeActionType.RefactorInline);

        /// <summary>`clone $x` followed by property assignments becomes `clone($x, [...])`.</summary>
        /// <summary>A property assigned from the constructor parameter of the same name becomes a promoted constructor property.</summary>
        public static readonly CodeActionInfo ConstructorPropertyPromotion = new CodeActionInfo(nameof(ConstructorPropertyPromotion), CodeActionType.Refactor);

        public static readonly CodeActionInfo ReplaceWithCloneWith = new CodeActionInfo(nameof(ReplaceWithCloneWith), CodeActionType.RefactorInline);

        #endregion

        #region ReplaceWithCallableSyntax.cs

        public static readonly CodeActionInfo ReplaceWithCallableSyntax = new CodeActionInfo(nameof(ReplaceWithCallableSyntax), CodeActionType.RefactorInline);


        #endregion

        #region ReplaceWithSpreadOperator.cs

        [Description("Replace merge function with the new array spread operator.")]
        public static readonly CodeActionInfo ReplaceWithSpread = new CodeActionInfo(nameof(ReplaceWithSpread), CodeActionType.RefactorInline);

        #endregion

        #region RemoveParentheses.cs

        public static readonly CodeActionInfo RemoveParentheses = new CodeActionInfo(nameof(RemoveParentheses), CodeActionType.QuickFix);

        #endregion

        #region WhenUsingSpreadOperatorInCallArgumentsDoNotUseArray.cs, RemoveUnnecessarySpread

        public static readonly CodeActionInfo RemoveUnnecessarySpread = new CodeActionInfo(nameof(RemoveUnnecessarySpread), CodeActionType.RefactorInline);

        #endregion

        #region ReplaceWithClassPseudoConst.cs

        public static readonly CodeActionInfo ReplaceWithClassPseudoConst = new CodeActionInfo(nameof(ReplaceWithClassPseudoConst), CodeActionType.Refactor);

        #endregion

        #region SwitchToMatch.cs

        /// <summary>
        /// Unsafe: match compares strictly where switch compares loosely, and throws when no arm matches.
        /// </summary>
        public static readonly CodeActionInfo SwitchToMatch = new CodeActionInfo(nameof(SwitchToMatch), CodeActionType.Refactor, @unsafe: true);

        #endregion

        #region CompoundAssigmentCodeAction.cs

        public static readonly CodeActionInfo SimplifyWithCompoundAssign = new CodeActionInfo(nameof(SimplifyWithCompoundAssign), CodeActionType.RefactorInline);

        #endregion

        #region SimplifyWithIncDec.cs

        public static readonly CodeActionInfo SimplifyWithIncDec = new CodeActionInfo(nameof(SimplifyWithIncDec), CodeActionType.RefactorInline);

        #endregion

        #region ReplaceWithConditionalExpression.cs

        public static readonly CodeActionInfo ReplaceWithConditionalExpression = new CodeActionInfo(nameof(ReplaceWithConditionalExpression), CodeActionType.RefactorInline);

        #endregion

        #region RemoveRedundantClosingTag.cs

        [Description("If there is only PHP code in the file, the closing tag should be omitted. Otherwise the whitespace after the tag may be unintentionally rendered to the output. This is required for example in PER code style.")]
        public static readonly CodeActionInfo RemoveRedundantClosingTag = new CodeActionInfo(nameof(RemoveRedundantClosingTag), CodeActionType.RefactorInline);

        #endregion

        #region ReplaceShorthandOpeningTag.cs

        [Description("It is not recommended to use shorthand syntax.")]
        public static readonly CodeActionInfo ReplaceShorthandOpeningTag = new CodeActionInfo(nameof(ReplaceShorthandOpeningTag), CodeActionType.RefactorInline);

        #endregion

        #region UppercaseMagicConstant.cs

        [Description("The PHP native __*__ magic constants should be written in uppercase when used.")]
        public static readonly CodeActionInfo UppercaseMagicConstant = new CodeActionInfo(nameof(UppercaseMagicConstant), CodeActionType.RefactorInline);

        #endregion

        #region LowercaseClassPseudoConst.cs

        [Description("When using the ::class constant for class name resolution, the class keyword should be in lowercase")]
        public static readonly CodeActionInfo LowercaseClassPseudoConst = new CodeActionInfo(nameof(LowercaseClassPseudoConst), CodeActionType.RefactorInline);

        #endregion

        #region ImplementMethodOverride

        /// <summary>
        /// ImplementMethodOverrideAction.Info returns this field directly rather than the registry
        /// entry.
        /// </summary>
        [Description("Adds a method override default implementation.")]
        public static readonly CodeActionInfo ImplementMethodOverride = new CodeActionInfo(nameof(ImplementMethodOverride), CodeActionType.RefactorInline);

        #endregion

        #region ConstantData

        /// <summary>
        /// Null until the first call to GetCodeActions; CompareExchange with a null comparand sets
        /// it at most once.
        /// </summary>
        private static ConcurrentDictionary<string, CodeActionInfo> s_dict;

        /// <summary>
        /// The dictionary compares keys with OrdinalIgnoreCase, so if an entry's Id is "SortUses",
        /// both "sortuses" and "SORTUSES" find it; an unknown id returns false with info set to
        /// default.
        /// </summary>
        public static bool TryGetCodeActionById(string id, out CodeActionInfo info) => GetCodeActions().TryGetValue(id, out info);

        /// <summary>
        /// ConcurrentDictionary does not promise any enumeration order, so the values need not
        /// follow field declaration order.
        /// </summary>
        public static IEnumerable<CodeActionInfo> CodeActions => GetCodeActions().Values;

        private static ConcurrentDictionary<string, CodeActionInfo> GetCodeActions()
        {
            // Several threads can pass this check together and each build a dictionary;
            // CompareExchange publishes only the first, the rest are discarded, and every caller
            // returns the published instance.
            if (s_dict == null)
            {
                Interlocked.CompareExchange(ref s_dict, EnumerateKnownCodeActions(), null);
            }

            return s_dict;
        }

        private static ConcurrentDictionary<string, CodeActionInfo> EnumerateKnownCodeActions()
        {
            var dict = new ConcurrentDictionary<string, CodeActionInfo>(StringComparer.OrdinalIgnoreCase);

            // GetRuntimeFields also returns non-public fields, so s_dict is listed as well; the
            // field-type check below filters it out.
            foreach (var field in typeof(KnownCodeActions).GetRuntimeFields())
            {
                if (field.FieldType == typeof(CodeActionInfo))
                {
                    // Static fields are read with a null target; the field initializers have
                    // already run, because this method is reached through a static member of the
                    // same class.
                    var value = field.GetValue(null);
                    // The pattern match also skips a field whose value is null.
                    if (value is CodeActionInfo info)
                    {
                        // An attribute's text takes precedence; with no attribute, or one whose
                        // Description is null, the descriptor's existing description is passed on.
                        info = info
                            .WithDescription(field.GetCustomAttribute<DescriptionAttribute>()?.Description ?? info.Description);

                        // Indexer assignment means a later field whose Id matches an earlier one,
                        // ignoring case, overwrites it instead of throwing.
                        dict[info.Id] = info;
                    }
                }
            }

            return dict;
        }


        #endregion
    }
}
