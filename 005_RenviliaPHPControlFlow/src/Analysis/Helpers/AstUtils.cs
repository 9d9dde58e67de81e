/*
 * Extension helpers over the PHP syntax tree that answer small questions for control-flow
 * analysis: whether an expression is a local or $this variable, whether a call is a plain assert,
 * which formal parameter has a given name, and which source unit or type declaration contains a
 * node. The container lookups use the node's own property when it is a LangElement, and otherwise
 * walk up to the nearest GlobalCode or TypeDecl.
 */
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    /// <summary>
    /// Utils on Syntax.Ast.
    /// </summary>
    static class AstUtils
    {
        /// <summary>
        /// Check param is method with this-variable.
        /// </summary>
        public static bool HasThisVariable(MethodDecl method) => method != null && (method.Modifiers & PhpMemberAttributes.Static) == 0;

        public static VariableNameRef VarNameRef(this DirectVarUse dvar) => new VariableNameRef(dvar.NameSpan, dvar.VarName);

        /// <summary>
        /// The explicit cast throws InvalidCastException when the IExpression is not an Expression;
        /// the result is then read from TypeInfoValue.
        /// </summary>
        public static TypeRefMask TypeRefMask(this IExpression expr) => TypeRefMask(((Expression)expr));

        public static TypeRefMask TypeRefMask(this Expression expr) => expr.TypeInfoValue;

        /// <summary>
        /// Determines whether given expression is reference to $this variable.
        /// </summary>
        public static bool IsThisVariable(this IExpression expr) => expr is DirectVarUse dvar && dvar.IsMemberOf == null && dvar.VarName.IsThisVariableName;

        /// <summary>
        /// Determines whether given expression is reference to local variable.
        /// </summary>
        public static bool IsLocalVarUse(this IExpression expr, out DirectVarUse dvar) => (dvar = expr as DirectVarUse) != null && dvar.IsMemberOf == null;

        /// <summary>
        /// Yields the default VariableName for anything but a DirectVarUse whose IsMemberOf is
        /// null, so callers must treat default as "not a local variable".
        /// </summary>
        public static VariableName VariableNameOrDefault(this IExpression expr)
        {
            if (expr.IsLocalVarUse(out var dvar))
            {
                return dvar.VarName;
            }

            return default;
        }

        /// <summary>
        /// Determines whether given function call is assert call expression.
        /// </summary>
        public static bool IsAssert(this DirectFcnCall call) => call.IsMemberOf == null && IsAssert(call.FullName.OriginalName);

        /// <summary>
        /// The name must match and also be simple, so a qualified name with the same last part is
        /// not taken as assert.
        /// </summary>
        public static bool IsAssert(this QualifiedName qname) => qname.Name.Equals(WellKnown._name_assert) && qname.IsSimpleName;

        public static bool IsNull(this Expression x) => x.IsNullConstant();

        public static FormalParam FormalParamByName(this Signature signature, VariableName name) => FormalParamByName(signature.FormalParams, name);

        /// <summary>
        /// Linear scan that returns the first parameter whose name equals the given one; a null
        /// list, null entries and no match all give null.
        /// </summary>
        public static FormalParam FormalParamByName(this IList<FormalParam> parameters, VariableName name)
        {
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    var p = parameters[i];
                    if (p != null)
                    {
                        if (p.Name.Name.Equals(name))
                            return p;
                    }
                }
            }

            return null;
        }

        public static SourceUnit GetContainingSourceUnit(this ILangElement node)
        {
            if (node is LangElement element)
            {
                return element.ContainingSourceUnit;
            }

            // Other nodes fall back to searching up to the enclosing GlobalCode; a null node, or
            // no GlobalCode found, gives null.
            return node?.LookupContainingElement<GlobalCode>()?.ContainingSourceUnit;
        }

        public static TypeDecl GetContainingType(this ILangElement node)
        {
            if (node is LangElement element)
            {
                return element.ContainingType;
            }

            // Same fallback as above, but it searches for the nearest enclosing TypeDecl, so code
            // outside any type gives null.
            return node?.LookupContainingElement<TypeDecl>();
        }
    }
}
