using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.ControlFlow.TypeRef;

namespace PHP.VisualStudio.Language.Nodes.FakeNodes
{
    /// <summary>
    /// Base for synthesized methods. All parameter data comes from TryGetParamInfo, which must
    /// return false for an index past the last parameter.
    /// </summary>
    internal abstract class FakeMethodNode : IMethodNode
    {
        readonly ITypeNode _memberOf;

        protected FakeMethodNode(ITypeNode memberOf)
        {
            // Required because MemberOf is read from this node on every access.
            _memberOf = memberOf ?? throw new ArgumentNullException(nameof(memberOf));
        }

        #region IMethodNode

        /// <summary>
        /// Parameters count
        /// </summary>
        public abstract int ParamsCount { get; }

        /// <summary>
        /// Required parameters count
        /// </summary>
        public abstract int RequiredParamsCount { get; }

        /// <summary>
        /// Function name
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Returns false when index is out of range; every Get* method below then falls back to
        /// null or a default value.
        /// </summary>
        protected abstract bool TryGetParamInfo(int index, out string name, out string type, out string init, out bool byRef, out string summary);

        public virtual string ReturnSummary => null;

        public virtual bool ReturnsStatic => false;

        public virtual bool ReturnsByRef => false;

        public virtual NoReturnFlags NoReturnFlags => NoReturnFlags.None;

        public virtual bool? IsPure => null;

        public virtual TypeAliasRef[] TypeArguments => TypeAliasRef.EmptyArray;

        public virtual string Summary => null;

        public NodeKind Kind => NodeKind.Method;

        public QualifiedName QualifiedName => new QualifiedName(MemberName);

        #endregion

        #region IFunctionNode

        public virtual PhpMemberAttributes MemberAttributes => PhpMemberAttributes.None;

        public Name MemberName => new Name(Name);

        public QualifiedName MemberOf => _memberOf.QualifiedName;

        /// <summary>
        /// Gets expected type of <paramref name="index"/>-th parameter.
        /// </summary>
        public TypeRefMask GetExpectedParamType(ITypeRefContext tmask, int index, ICallSiteContext csite)
        {
            string type;
            // An unknown parameter, or one with no type text, accepts any type.
            if (!TryGetParamInfo(index, out _, out type, out _, out _, out _) || type == null)
                return TypeRefMask.AnyType;

            //
            return tmask.GetTypeMask(type.AsSpan(), null, TypeContextExtensions.EmptyTypeContext, null);
        }

        /// <summary>
        /// Gets parameter initial expression.
        /// </summary>
        /// <param name="index">Parameter index. Zero based.</param>
        /// <returns>Source code or <c>null</c> reference.</returns>
        public string GetParameterInitValue(int index)
        {
            string init;
            if (!TryGetParamInfo(index, out _, out _, out init, out _, out _)) return null;
            return init;
        }

        /// <summary>
        /// Gets parameter name.
        /// </summary>
        /// <param name="index">Parameter index. Zero based.</param>
        /// <returns>Parameter name or <c>null</c> reference.</returns>
        public string GetParameterName(int index)
        {
            string name;
            if (!TryGetParamInfo(index, out name, out _, out _, out _, out _)) return null;
            return name;
        }

        /// <summary>
        /// Gets parameter summary.
        /// </summary>
        /// <param name="index">Parameter index. Zero based.</param>
        /// <returns>Summary text or <c>null</c> reference.</returns>
        public string GetParameterSummary(int index)
        {
            string summary;
            if (!TryGetParamInfo(index, out _, out _, out _, out _, out summary)) return null;
            return summary;
        }

        /// <summary>
        /// Gets unresolved semantics representing PHP type hint of the parameter.
        /// </summary>
        /// <param name="index">Parameter index. Zero based.</param>
        /// <param name="kind">Specifies values kind "null" or "not null".</param>
        /// <returns>Type reference or <see cref="TypeHintValue.Default"/>.</returns>
        public TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.NullOrNotNull)
        {
            string type, name;
            bool byref;
            // A null type string still gives a TypeHintValue here; only an out-of-range index
            // gives Default.
            if (!TryGetParamInfo(index, out name, out type, out _, out byref, out _)) return TypeHintValue.Default;

            //
            return new TypeHintValue(type, null, TypeContextExtensions.EmptyTypeContext);
        }

        /// <summary>
        /// Synthesized parameters never carry attributes.
        /// </summary>
        public bool GetParameterAttributes(int index, out IReadOnlyList<IAttributeGroup> attributes)
        {
            attributes = null;
            return false;
        }

        /// <summary>
        /// Gets unresolved semantics representing PHP type hint of the return value.
        /// </summary>
        public virtual TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.NullOrNotNull) => TypeHintValue.Default;

        /// <summary>
        /// Resolve return types.
        /// </summary>
        public virtual TypeRefMask GetReturnType(Renvilia.PHP.Nodes.TypeRef.ITypeRefContext typeCtx, Renvilia.PHP.Nodes.TypeRef.ICallSiteContext csite, ref Renvilia.PHP.Nodes.TypeRef.AnalysisContext analysis)
        {
            var rettype = this.GetReturnType();
            // With no return type hint, any result type is assumed.
            return rettype.HasValue
                ? Renvilia.PHP.ControlFlow.TypeRef.Helpers.TypeHelpers.GetTypeMask(rettype, typeCtx, TypeContextExtensions.EmptyTypeContext, csite)
                : TypeRefMask.AnyType;
        }

        /// <summary>
        /// Determines whether parameter is by reference.
        /// </summary>
        public bool IsParamByRef(int index)
        {
            string name;
            bool byref;
            string type, init, summary;
            return TryGetParamInfo(index, out name, out type, out init, out byref, out summary) && byref;
        }

        /// <summary>
        /// Determines whether parameter is variadic.
        /// </summary>
        public bool IsParamVariadic(int index)
        {
            return false;
        }

        /// <summary>
        /// Gets index by name of parameter.
        /// </summary>
        public virtual bool TryGetParamByName(string name, out int index)
        {
            // Scans at most 16 parameters and stops at the first index with no name, so a
            // parameter beyond index 15, or after a nameless one, is never found by name.
            for (int i = 0; i < 16; i++)
            {
                var p_i_name = GetParameterName(i);
                // A null name argument matches the first missing parameter name; a nameless first
                // parameter therefore returns index 0.
                if (p_i_name == name)
                {
                    index = i;
                    return true;
                }
                if (p_i_name == null)
                {
                    break;
                }
            }

            index = -1;
            return false;
        }

        #endregion
    }
}
