/*
 * Presents a type's static methods as instance methods of a primitive type such as string or int.
 * The wrapper reports itself as a non-abstract class with no fields, constants, base class or
 * interfaces. Each qualifying static method is wrapped in ExtensionMethodNode. That wrapper hides
 * the first parameter, the receiver, by shifting every parameter index by one, and it clears the
 * Static attribute. CreateFrom is the entry point and also handles merged type entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Helpers;
using static Renvilia.PHP.Syntax.PhpMemberAttributes;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// Hack to extend primitive types (<c>string</c>, <c>int</c>...) using extension methods.
    /// </summary>
    internal sealed class PrimitiveTypeExtensionNode : ITypeNode, IAliasedNode
    {
        readonly ITypeNode _type;

        public PrimitiveTypeExtensionNode(ITypeNode type)
            => this._type = type ?? throw new ArgumentNullException(nameof(type));

        /// <summary>
        /// Returns null when the table entry is not an ITypeNode. For a merged entry, each
        /// ITypeNode member is wrapped separately and the wrappers are merged again; other members
        /// are dropped.
        /// </summary>
        public static ITableType CreateFrom(ITableType type)
        {
            if (MergedTableNode<MergedClass, ITableType>.IsMerged(type, out var typerefs))
            {
                return MergedTableNode<MergedClass, ITableType>.Merge(typerefs.OfType<ITypeNode>().Select(n => new PrimitiveTypeExtensionNode(n)).ToArray());
            }

            return type is ITypeNode _t
                ? new PrimitiveTypeExtensionNode(_t)
                : null;
        }

        INode IAliasedNode.Original => _type;

        public override string ToString() => $"(extension) {_type}";

        #region ITypeNode

        public bool IsClass => true;

        public bool IsFinal => _type.IsFinal;

        public bool IsInterface => false;

        public bool IsEnum => false;

        public bool IsTrait => false;

        public bool IsAbstract => false;

        public bool IsAnonymous => false;

        /// <summary>
        /// Only static methods with at least one parameter qualify, because that parameter becomes
        /// the receiver. For example, a static pad($s, $len) is listed as pad($len) with
        /// ParamsCount 1.
        /// </summary>
        public IEnumerable<IMethodNode> Methods => _type.Methods.Where(m => m.MemberAttributes.IsStatic() && m.ParamsCount >= 1).Select(m => new ExtensionMethodNode(m));

        public IEnumerable<IFieldNode> Fields => EmptyArray<IFieldNode>.Instance;

        public IEnumerable<IConstantNode> Constants => EmptyArray<IConstantNode>.Instance;

        public QualifiedNameSpec BaseClassName => QualifiedNameSpec.Empty;

        public QualifiedNameSpec[] Implements => QualifiedNameSpec.EmptyArray;

        public TypeAliasRef[] TypeArguments => TypeAliasRef.EmptyArray;

        public string Summary => _type.Summary;

        public NodeKind Kind => NodeKind.TypeExt;

        public string Name => _type.Name;

        public QualifiedName QualifiedName => _type.QualifiedName;

        public ITableConstant GetConstant(VariableName name)
            => null;

        public ITableVar GetField(VariableName name)
            => null;

        /// <summary>
        /// Wraps whatever method the underlying type resolves by name, without the static and
        /// parameter-count filter that Methods applies.
        /// </summary>
        public ITableFunction GetMethod(Name name, HashSet<QualifiedName> visited = null)
        {
            var method = _type.GetMethod(name, visited);
            return method is IMethodNode _method
                ? new ExtensionMethodNode(_method)
                : null;
        }

        /// <summary>
        /// The parent gives the default mask, while self resolves to the wrapped type's own self
        /// type.
        /// </summary>
        public TypeRefMask GetParentTypeRef(ITypeRefContext ctx) => default;
        public TypeRefMask GetSelfTypeRef(ITypeRefContext ctx) => _type.GetSelfTypeRef(ctx);

        /// <summary>
        /// Always outputs the default mask; the result is the negation of that default's IsVoid.
        /// </summary>
        public bool TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask) => !(tmask = default).IsVoid;

        #endregion

        /// <summary>
        /// Static method as instance method.
        /// </summary>
        sealed class ExtensionMethodNode : IMethodNode, IAliasedNode
        {
            /// <summary>
            /// The static method being presented; every member below forwards to it.
            /// </summary>
            readonly IMethodNode _original;

            INode IAliasedNode.Original => _original;

            public override string ToString() => $"(extension) {FunctionHelpers.HeaderString(this, false)}";

            #region IFunctionNode

            public TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.Flags)
                => _original.GetReturnType(kind);

            public string ReturnSummary => _original.ReturnSummary;
            public bool ReturnsStatic => _original.ReturnsStatic;
            public bool ReturnsByRef => _original.ReturnsByRef;
            public bool? IsPure => _original.IsPure;
            public NoReturnFlags NoReturnFlags => _original.NoReturnFlags;

            /// <summary>
            /// Drops the receiver parameter. Math.Max keeps a zero-parameter original at 0 rather
            /// than -1.
            /// </summary>
            public int ParamsCount => Math.Max(0, _original.ParamsCount - 1);

            public int RequiredParamsCount => Math.Max(0, _original.RequiredParamsCount - 1);

            /// <summary>
            /// Index 0 here maps to the original's parameter 1, skipping the receiver; every
            /// index-based member below applies the same shift.
            /// </summary>
            public string GetParameterName(int index)
                => _original.GetParameterName(index + 1);

            public TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.Flags)
                => _original.GetParameterType(index + 1, kind);

            public string GetParameterSummary(int index)
                => _original.GetParameterSummary(index + 1);

            public string GetParameterInitValue(int index)
                => _original.GetParameterInitValue(index + 1);

            public TypeRefMask GetReturnType(ITypeRefContext ctx, ICallSiteContext binding, ref AnalysisContext state) => _original.GetReturnType(ctx, binding, ref state);

            #endregion

            #region ITableFunction

            /// <summary>
            /// Shifts the found index down by one, so naming the receiver parameter yields index -1
            /// with a true result.
            /// </summary>
            public bool TryGetParamByName(string name, out int index) { if (_original.TryGetParamByName(name, out index)) { index -= 1; return true; } return false; }

            public TypeRefMask GetExpectedParamType(ITypeRefContext typeCtx, int index, ICallSiteContext binding) => _original.GetExpectedParamType(typeCtx, index + 1, binding);

            public bool IsParamByRef(int index) => _original.IsParamByRef(index + 1);

            public bool IsParamVariadic(int index) => _original.IsParamVariadic(index + 1);

            #endregion

            public TypeAliasRef[] TypeArguments => _original.TypeArguments;

            #region INode

            public string Summary => _original.Summary;

            public NodeKind Kind => _original.Kind;

            public string Name => _original.Name;

            public QualifiedName QualifiedName => _original.QualifiedName;

            #endregion

            #region ITableTypeMember

            /// <summary>
            /// Clears Static so that the member is reported as an instance method of the receiver
            /// type.
            /// </summary>
            public PhpMemberAttributes MemberAttributes => _original.MemberAttributes & ~PhpMemberAttributes.Static;

            public Name MemberName => _original.MemberName;

            public QualifiedName MemberOf => _original.MemberOf;

            #endregion

            public ExtensionMethodNode(IMethodNode extensionmethod)
            {
                this._original = extensionmethod ?? throw new ArgumentNullException(nameof(extensionmethod));
            }
        }
    }
}
