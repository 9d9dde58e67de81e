using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Library;
using System;
using ObjectPool = Renvilia.PHP.DocComments.ObjectPool;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    /// <summary>
    /// Provides extension methods for enumerating elements from <see cref="IFunctionNode"/>.
    /// </summary>
    public static class FunctionHelpers
    {
        #region Constants
        /// <summary>
        /// All member attributes used by PHP compatible languages.
        /// </summary>
        public const PhpMemberAttributes AllModifiers = (PhpMemberAttributes)(-1);
        #endregion

        #region Extension methods

        /// <summary>
        /// Returns string containing of a function header.
        /// </summary>
        /// <param name="func">An instance of <see cref="IFunctionNode"/> for which will be a header string created.</param>
        /// <param name="functionKeyword">Indicates if a string containing keyword 'function' is required.</param>
        /// <param name="typehint">Defines how the TypeHint in the function header string will be processed.</param>
        /// <param name="returnTypeHint">Defines how the TypeHint for return value in the function header string will be processed. NoTypeHint means the return value is ignored.</param>
        /// <param name="showInitialValue">Indicates if a string containing initial value of parameter has to be add to the header string to each parameter.</param>
        /// <param name="braceOptionalArgs"> Indicates whether optional arguments are to be braced with square brackets.</param>
        /// <param name="phpDocSyntax">If set to <c>true</c> is each type hint in header string array types written in PhpDoc syntax (eg. array of int -> int[]).</param>
        /// <param name="modifiersMask">Contains bitmask used for show/hide function/method member specific attributes.</param>
        /// <param name="modifiersEnablePublicKeyword"> If true, the "public" modifier is inserted for methods which have <see cref="PhpMemberAttributes.Public"/></param>
        /// <param name="containingClass">Indicates if a class name shall be included in the function name</param>
        /// <param name="functionName">If set to <c>false</c> function header string not contains concrete name of function (because you don't want them).</param>
        /// <param name="templateTypeArgs">Writes also template type args.</param>
        /// <param name="splitParametersMaxLineLength">Split the parameters list to multiple lines if its larger than given length.</param>
        /// <param name="naming">Optional. <see cref="NamingContext"/> to use shorter type and function names based on the aliases context in current file.</param>
        /// <param name="fqnType">Optional. Only relevant if <paramref name="naming"/> is <c>null</c> - how to print fully quialified type namesso that they are still valid in current context.</param>
        /// <returns>String containing function header</returns>
        public static string HeaderString(
            this IFunctionNode func,
            bool functionKeyword = false,
            TypeHintKind typehint = TypeHintKind.TypeHint,
            TypeHintKind returnTypeHint = TypeHintKind.NoTypeHint,
            bool showInitialValue = false,
            bool braceOptionalArgs = false,
            bool phpDocSyntax = true,
            PhpMemberAttributes modifiersMask = default(PhpMemberAttributes),
            bool modifiersEnablePublicKeyword = false,
            bool containingClass = false,
            bool functionName = true,
            bool templateTypeArgs = false,
            int splitParametersMaxLineLength = int.MaxValue,
            NamingContext naming = null,
            TypeRefContext.QualifiedNameToStringType fqnType = TypeRefContext.QualifiedNameToStringType.Name,
            ICallSiteContext binding = null)
        {
            ITypeNode tnode;
            if (func is BaseNode baseNode) tnode = baseNode.Scope as ITypeNode;
            else if (func is LibraryMethodNode mnode) tnode = mnode.TypeNode;
            else tnode = default;

            ITableTypeMember mtable = func as ITableTypeMember;
            var result = ObjectPool.StringBuilderPool.Allocate();

            // Appends modifiers
            if (modifiersMask != default(PhpMemberAttributes) && mtable != null)
            {
                // Only private and protected are kept here; anything else counts as public for the
                // checks below.
                PhpMemberAttributes modifiers = mtable.MemberAttributes & (PhpMemberAttributes.Private | PhpMemberAttributes.Protected);

                // A visibility keyword is written only when the mask lets that visibility through.
                if ((modifiers & modifiersMask) == PhpMemberAttributes.Private)
                {
                    result.Append("private");
                    result.Append(' ');
                }
                else if ((modifiers & modifiersMask) == PhpMemberAttributes.Protected)
                {
                    result.Append("protected");
                    result.Append(' ');
                }
                else if (modifiersEnablePublicKeyword)
                {
                    // "public" is written only when the member has neither private nor protected,
                    // even if the mask filtered one of them out.
                    if (modifiers == default)
                    {
                        result.Append("public");
                        result.Append(' ');
                    }
                }

                if ((mtable.MemberAttributes & modifiersMask).IsFinal())
                {
                    result.Append("final");
                    result.Append(' ');
                }

                if ((mtable.MemberAttributes & modifiersMask).IsAbstract())
                {
                    // Without a known containing type the keyword is still written.
                    if (tnode == null || !tnode.IsInterface) // don't show "abstract" keyword for interfaces, it is not valid.
                    {
                        result.Append("abstract");
                        result.Append(' ');
                    }
                }

                if ((mtable.MemberAttributes & modifiersMask).IsStatic())
                {
                    result.Append("static");
                    result.Append(' ');
                }
            }

            if (functionKeyword)
            {
                result.Append("function");
                result.Append(' ');
            }

            if (func.ReturnsByRef)
            {
                result.Append('&');
            }

            if (containingClass && mtable != null)
            {
                result.Append(mtable.MemberOf.Name.Value);
                // Template arguments of the containing type go after the class name and before
                // "::".
                if (templateTypeArgs && tnode != null)
                {
                    TemplateArgString(result, tnode.TypeArguments, naming, binding);
                }
                result.Append("::");
            }

            if (functionName)
            {
                result.Append(func.Name);
            }

            if (templateTypeArgs)
            {
                TemplateArgString(result, func.TypeArguments, naming, binding);
            }

            result.Append('(');

            int initValuesCount = 0;
            int nParams = func.ParamsCount;

            if (nParams != 0)
            {
                List<string> parameters = ObjectPool.ListPool<string>.Allocate();

                for (int i = 0; i < nParams; i++)
                {
                    // Parameters with an empty name are left out of the list, but they still count
                    // in nParams for the line-length estimate.
                    if (!string.IsNullOrEmpty(func.GetParameterName(i)))
                    {
                        StringBuilder sb = ObjectPool.StringBuilderPool.Allocate();

                        // This counts optional parameters seen so far; once one is found, every
                        // later parameter is opened with '[' as well.
                        if (func.GetParameterInitValue(i) != null)
                            initValuesCount++;

                        if (braceOptionalArgs && initValuesCount != 0)
                        {
                            // The space before '[' stands in for the space the ", " join adds
                            // after the comma, so the output reads "$a [, $b [, $c]]".
                            if (i != 0)
                                sb.Append(' ');

                            sb.Append('[');
                        }

                        func.ParameterString(sb, i, typehint, showInitialValue, phpDocSyntax, naming, fqnType, binding);

                        parameters.Add(ObjectPool.StringBuilderPool.GetStringAndFree(sb));
                    }
                }

                // The length estimate adds two characters per parameter for the separators. For
                // example, parameters of 10 and 12 characters after a 20-character prefix give 22
                // + 20 + 4 = 46.
                if (splitParametersMaxLineLength < int.MaxValue && parameters.Sum(str => str.Length) + result.Length + nParams * 2 > splitParametersMaxLineLength)
                {
                    // In split mode each parameter sits on its own line indented by four spaces,
                    // and the closing parenthesis follows a line break.
                    result.AppendJoin(',', "\n    ", parameters);
                    result.AppendLine();
                }
                else
                {
                    result.AppendJoin(", ", parameters);
                }

                // If there were some additional curly braces opened, we close them now
                if (braceOptionalArgs && initValuesCount != 0)
                    result.Append(']', initValuesCount);

                ObjectPool.ListPool<string>.Free(parameters);
            }

            result.Append(')');

            // Constructors never get a return type.
            if (returnTypeHint != TypeHintKind.NoTypeHint && (mtable == null || !mtable.MemberName.IsConstructName))
            {
                string returnString = string.Empty;
                // UnknownType is taken out of the request, so the function answers only with
                // declared or doc hints; the fallback below handles the rest.
                var returnHint = func.GetReturnType(returnTypeHint & ~TypeHintKind.UnknownType);
                if (returnHint.HasValue)
                {
                    returnString = Renvilia.PHP.ControlFlow.TypeRef.Helpers.TypeHelpers.ToString(returnHint, null, binding, consolidateArrays: !phpDocSyntax, targetNamingContext: naming, fqnType: fqnType);
                }
                else if ((returnTypeHint & TypeHintKind.UnknownType) != 0)
                {
                    // Return type not known, we put one of "static" | "never" | inferred type based on function's flags
                    var noReturnFlags = func.NoReturnFlags;

                    // The order matters: "static" wins over "never", and inference runs only when
                    // neither applies.
                    if (func.ReturnsStatic)
                    {
                        returnString = Name.StaticClassName.Value;
                    }
                    else if (noReturnFlags.MayNeverReturn())
                    {
                        returnString = PHPDoc.NeverTypeName;
                    }
                    else
                    {
                        var analysis = new Renvilia.PHP.Nodes.TypeRef.AnalysisContext();
                        var types = new TypeRefContext();
                        var typemask = func.GetReturnType(types, binding, ref analysis);

                        returnString = types.ToString(typemask, true, !phpDocSyntax, phpDocArrayTypes: phpDocSyntax, TypeRefContext.NullTypeSyntax.QuestionMarkPrefix, naming, fqnType: fqnType);
                    }
                }

                // When no return type can be found, the ": " separator is left out as well.
                if (!string.IsNullOrEmpty(returnString))
                {
                    result.Append(": ");
                    result.Append(returnString);
                }
            }

            return ObjectPool.StringBuilderPool.GetStringAndFree(result);
        }

        /// <summary>
        /// Appends "&lt;T1, T2&gt;" to the builder, but only when at least one argument is bound to
        /// a concrete type. If all are unbound, the builder is returned to its original length.
        /// </summary>
        internal static void TemplateArgString(StringBuilder builder, TypeAliasRef[] targs, NamingContext naming, ICallSiteContext binding)
        {
            if (targs != null && targs.Length != 0)
            {
                int strl = builder.Length;

                var types = new TypeRefContext();
                bool dirty = false;

                for (int i = 0; i < targs.Length; i++)
                {
                    // Arguments that are not template type arguments are skipped and add no
                    // separator.
                    if (targs[i].IsTemplateTypeArgument) // should be always
                    {
                        // The builder length shows whether '<' has been written yet, since the
                        // text starts at strl.
                        if (builder.Length == strl)
                        {
                            builder.Append('<');
                        }
                        else
                        {
                            builder.Append(',');
                            builder.Append(' ');
                        }

                        // A bound type that is void or any counts as unbound, so the template name
                        // is written in its place.
                        if (binding != null && binding.TryBindTemplateType(targs[i].Name, types, out var tmask) && !tmask.IsVoidOrAnyType)
                        {
                            dirty = true;
                            builder.Append(types.ToString(tmask, true, displayOnlyObjType: true, phpDocArrayTypes: true, fqnType: TypeRefContext.QualifiedNameToStringType.Name, naming: naming));
                        }
                        else
                        {
                            // template is not bound: use the type argument name as the type
                            builder.Append(targs[i].Name.Value);
                        }
                    }
                }

                if (dirty)
                {
                    if (builder.Length > strl)
                    {
                        builder.Append('>');
                    }

                }
                else
                {
                    // When nothing was bound, the text written since strl is removed, so the name
                    // never carries a list made only of the template names.
                    builder.Remove(strl, builder.Length - strl);
                }
            }
        }
        #endregion

        #region FunctionDeclStringBuilder

        /// <summary>Creates string containing specific function parameter in given <see cref="StringBuilder"/>.</summary>
        /// <param name="func"> An instance of <see cref="IFunctionNode"/> for which will be a header string created.</param>
        /// <param name="result"> An instance of <see cref="System.Text.StringBuilder"/> where the result will be inserted.</param>
        /// <param name="parameter">A zero-based index of the parameter in the function signature.</param>
        /// <param name="typeHintKind">Defines how the TypeHint in the function header string will be processed.</param>
        /// <param name="showInitialValue">Indicates if a string containing initial value of parameter has to be add to the header string.</param>
        /// <param name="phpDocSyntax">If set to <c>true</c> is the Type written in PhpDocSyntax and not ConditionalDeclSyntax (eg. int[] vs. array of int).</param>
        /// <param name="naming">Optional. <see cref="NamingContext"/> to use shorter type names based on the aliases context in current file.</param>
        /// <param name="fqnType">Optional. Only relevant if <paramref name="naming"/> is <c>null</c> - how to print fully quialified type namesso that they are still valid in current context.</param>
        /// <param name="binding">Optional; provides call-type information for polymorphic function parameters.</param>
        /// <param name="newTypeHint">Optionally provide narrower constaint to be used if it would be narrower than the defined one.</param>
        /// <returns>A length of a subString which was added to the <paramref name="result"/>.</returns>
        public static int ParameterString(
            this IFunctionNode func,
            StringBuilder result,
            int parameter,
            TypeHintKind typeHintKind = TypeHintKind.BothHints,
            bool showInitialValue = true,
            bool phpDocSyntax = true,
            NamingContext naming = null,
            TypeRefContext.QualifiedNameToStringType fqnType = TypeRefContext.QualifiedNameToStringType.Name,
            ICallSiteContext binding = null,
            TypeHintValue? newTypeHint = null)
        {
            // The return value is the number of characters added, measured from this starting
            // length.
            int oldLength = result.Length;

            // Write parameter typehint
            if (typeHintKind != TypeHintKind.NoTypeHint)
            {
                string typeString = null;

                // A given narrower hint replaces the declared one completely.
                var hint = newTypeHint ?? func.GetParameterType(parameter, typeHintKind);
                if (hint.HasValue)
                {
                    typeString = Renvilia.PHP.ControlFlow.TypeRef.Helpers.TypeHelpers.ToString(hint, null, binding, consolidateArrays: !phpDocSyntax, targetNamingContext: naming, fqnType: fqnType);
                }
                else if (typeHintKind.IsAnyTypeHint())
                {
                    var tctx = new TypeRefContext();
                    var mask = func.GetExpectedParamType(tctx, parameter, binding);
                    if (!mask.IsVoidOrAnyType)
                    {
                        typeString = tctx.ToString(mask, true, displayOnlyObjType: !phpDocSyntax, phpDocArrayTypes: phpDocSyntax, TypeRefContext.NullTypeSyntax.QuestionMarkPrefix, naming, fqnType: fqnType);
                    }
                }

                if (!string.IsNullOrEmpty(typeString))
                {
                    result.Append(typeString);
                    result.Append(' ');
                }
            }

            if (func.IsParamByRef(parameter))
                result.Append('&');

            // Write variadic ..., after the '&' as PHP writes &...$name
            if (func.IsParamVariadic(parameter) && func.ParamsCount == parameter + 1)
            {
                result.Append("...");
            }

            // Write proper parameter name
            result.Append('$');
            result.Append(func.GetParameterName(parameter));

            // Write parameter initialization value.
            if (showInitialValue)
            {
                string initValue = func.GetParameterInitValue(parameter);
                if (!string.IsNullOrEmpty(initValue))
                {
                    result.Append(" = ");
                    result.Append(initValue);
                }
            }

            return result.Length - oldLength;
        }

        #endregion

        #region Doc comments generation
        /// <summary>Generates a PHP Doc comments for this function and all its parameters.</summary>
        public static string GenerateDocComment(this IFunctionNode func)
        {
            var lines = new List<string>();
            func.GenerateDocComment(lines, null, null);
            return string.Join("\n", lines);
        }

        /// <summary>Generates a PHP Doc comments for this function and all its parameters.</summary>
        /// <param name="func">Function</param>
        /// <param name="lines">Stores generated lines.</param>
        /// <param name="indent">Indentation to be added to every line.</param>
        /// <param name="naming">Current file naming context for resolving shorter type and function names.</param>
        public static void GenerateDocComment(this IFunctionNode func, IList<string> lines, string indent, NamingContext naming)
        {
            // A null indent is treated as no indent; each later line then gets " *" appended to
            // it.
            indent ??= string.Empty;

            // uplen holds the line count at the last block, so a blank " *" separator line is
            // added before the @param lines only when nothing was written after the previous
            // block.
            int uplen = lines.Count;
            lines.Add(indent + DocCommentFacts.DocCommentPrefix);
            indent += " *";

            var summary = func.Summary;
            if (!string.IsNullOrWhiteSpace(summary))
            {
                NodeHelpers.GenerateDocCommentSummary(lines, indent, "", summary);
                uplen = lines.Count;
            }

            // This call is given no indent, so template lines use the helper's own indentation.
            NodeHelpers.GenerateDocComment(lines, func.TypeArguments);
            // uplen is reset after the template lines, so no blank line is added between template
            // tags and @param tags.
            uplen = lines.Count;

            TypeRefContext typeCtx = new TypeRefContext();

            int nParams = func.ParamsCount;
            if (nParams != 0)
            {
                if (lines.Count == uplen) lines.Add(indent);
                for (int i = 0; i < nParams; i++)
                {
                    string name = func.GetParameterName(i);
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Parameter types here are always inferred, not taken from the declared
                        // hints, and use short names from the naming context.
                        var expectedType = func.GetExpectedParamType(typeCtx, i);
                        var typeName = typeCtx.ToString(expectedType, preferShortTypeNames: true, displayOnlyObjType: false, phpDocArrayTypes: true, fqnType: TypeRefContext.QualifiedNameToStringType.Name, naming: naming);
                        string summaryTag = " @param " + typeName + " $" + name;

                        NodeHelpers.GenerateDocCommentSummary(lines, indent, summaryTag, func.GetParameterSummary(i));
                    }
                }
            }

            var returnHint = func.GetReturnType(TypeHintKind.BothHints);
            var returnSummary = func.ReturnSummary;
            // A @return line is written when either a type or a summary exists, so its type part
            // can be empty.
            if (returnHint.HasValue || !string.IsNullOrWhiteSpace(returnSummary))
            {
                string returnTypeName = Renvilia.PHP.ControlFlow.TypeRef.Helpers.TypeHelpers.ToString(returnHint, null, null, consolidateArrays: false, targetNamingContext: naming, fqnType: TypeRefContext.QualifiedNameToStringType.Name);
                string summaryTag = " @return " + returnTypeName;

                NodeHelpers.GenerateDocCommentSummary(lines, indent, summaryTag, returnSummary);
            }

            lines.Add(indent + "/");
        }

        /// <summary>Whether for given method a inherited definition in a subclass is possible. So <see cref="PhpMemberAttributes.Final"/> and <see cref="PhpMemberAttributes.Private"/> are not allowed.</summary>
        /// <param name="method">The method.</param>
        /// <returns><c>True</c> if this can be redeclared in a subclass.</returns>
        public static bool IsOverrideable(IMethodNode method)
        {
            if (method == null) return false;

            PhpMemberAttributes mask = method.MemberAttributes;
            // Final and private methods cannot be redeclared in a subclass.
            if ((mask & (PhpMemberAttributes.Final | PhpMemberAttributes.Private)) != 0) return false;

            if (Name.SpecialMethodNames.Destruct.Equals(method.Name)) return false; // destructor is not an overrideable method
            return true;
        }
        #endregion
    }
}
