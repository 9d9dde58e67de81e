/*
 * Library method node that ties the function base to a declaring type. It keeps the member
 * modifiers from the manual attributes and stores only the method's simple name. Instances come
 * from Create, which returns the doc-block variant for methods flagged PhpDocMethod. Type
 * resolution is routed through the declaring type: self, parent and unmatched type arguments go to
 * TypeNode. Parameters with no type text are resolved via TypeNameAndContext before falling back
 * to any type.
 */
using System;
using System.Linq;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Common;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// Represents a method node.
    /// </summary>
    internal class LibraryMethodNode : LibraryFunctionNodeBase, IMethodNode, ITableTypeMember, ITypeContext
    {
        /// <summary>
        /// Set by StoreName from the base constructor; holds only the method name, without the
        /// class.
        /// </summary>
        private Name _name;
        private readonly PhpMemberAttributes _modifiers;

        #region IMethodNode

        /// <summary>
        /// Gets type containing the method.
        /// </summary>
        public ITypeNode TypeNode => (ITypeNode)Scope;

        /// <summary>
        /// Whether the method is actually a doc-block method implementation.
        /// </summary>
        public virtual bool IsFromDocBlock => false;

        #endregion

        protected override ITypeContext TypeContext => this;

        /// <summary>
        /// Creates either <see cref="LibraryMethodNode"/> or a doc-block implementation of it
        /// if the source function node is a doc-block method.
        /// </summary>
        public static LibraryMethodNode Create(Renvilia.PHP.Manual.Model.Function node, BaseNode scope)
        {
            if ((node.Attributes & Renvilia.PHP.Manual.Model.MemberAttributes.PhpDocMethod) != 0)
            {
                return new PhpDocLibraryMethodNode(node, scope);
            }
            else
            {
                return new LibraryMethodNode(node, scope);
            }
        }

        /// <summary>
        /// Initialized before the base constructor runs; this constructor then ORs in the abstract
        /// and final flags.
        /// </summary>
        public override NodeKind Kind { get; } = NodeKind.Function | NodeKind.Method;

        /// <summary>
        /// Deserializes a new instance of <see cref="LibraryMethodNode"/>.
        /// </summary>
        protected LibraryMethodNode(Renvilia.PHP.Manual.Model.Function node, BaseNode scope) : base(node, scope)
        {
            _modifiers = node.Attributes.AsPhpMemberAttributes();
            if ((node.Attributes & Renvilia.PHP.Manual.Model.MemberAttributes.Abstract) != 0)
            {
                Kind |= NodeKind.AbstractMethod;
            }
            if ((node.Attributes & Renvilia.PHP.Manual.Model.MemberAttributes.Final) != 0)
            {
                Kind |= NodeKind.FinalMethod;
            }
        }

        /// <summary>
        /// A new qualified name wrapping just the method name is built on each access.
        /// </summary>
        public override QualifiedName QualifiedName => new(_name);

        /// <summary>
        /// Passes the tables, or null when they cannot be obtained, to TryResolveSummary; null when
        /// that finds nothing.
        /// </summary>
        public override string Summary
            => this.TryResolveSummary(TryGetTables(out var tables) ? tables : null, out var s) ? s : null;

        internal override LibraryNodeCompatibility Compatibility => base.Compatibility ?? (Scope is BaseLibraryNode libraryScope ? libraryScope.Compatibility : LibraryNodeCompatibility.AnySingleton);

        /// <summary>
        /// Takes the type name found by ResolveParameterTypeNameRecursively and tries it as a known
        /// type first. Only if that fails or gives an empty mask is it parsed in its own types
        /// context, or with the binding as a type context. For a variadic parameter an array result
        /// becomes its element type, e.g. int[] to int, and a void element becomes any type.
        /// </summary>
        protected override TypeRefMask GetExpectedParamTypeFallback(ITypeRefContext ctx, int index, ICallSiteContext? binding)
        {
            var t = TypeNameAndContext.ResolveParameterTypeNameRecursively(this, binding, index);
            if (t.HasValue)
            {
                if (
                    !PHPDoc.TryGetKnownTypeMask(ctx, t.TypeName.AsSpan(), TypeRefMask.EmptyArray, out var tmask) ||
                    tmask == 0)
                {
                    tmask = PHPDoc.GetTypeMask(ctx, t.TypeName, null, t.TypesContext ?? t.Binding as ITypeContext, t.Binding, false);
                }

                if (tmask != 0)
                {
                    if (IsParamVariadic(index) && ctx.IsArray(tmask))
                    {
                        // Unwrap one array level from `int[]` to `int`
                        tmask = ctx.GetElementType(tmask);

                        if (tmask.IsVoid)
                        {
                            tmask = TypeRefMask.AnyType;
                        }
                    }

                    return tmask;
                }
            }

            return TypeRefMask.AnyType;
        }

        /// <summary>
        /// Stores a simple interned name, unlike the function node, which parses a qualified name.
        /// </summary>
        protected override void StoreName(string? name) => _name = InternName(name);

        /// <summary>
        /// Also reports a static return from either the hint or the annotation; the base always
        /// reports false.
        /// </summary>
        bool ITableFunction.ReturnsStatic => _originalReturnType == "static" || _annotatedReturnType == "static";

        #region ITableTypeMember

        /// <summary>
        /// Gets the symbol attributes.
        /// </summary>
        public PhpMemberAttributes MemberAttributes => _modifiers;

        /// <summary>
        /// Gets the symbol name.
        /// </summary>
        public Name MemberName => _name;

        /// <summary>
        /// Name of the type defining the symbol.
        /// </summary>
        QualifiedName ITableTypeMember.MemberOf => TypeNode.QualifiedName;

        #endregion
        #region ITypeContext

        /// <summary>
        /// self and parent resolve to those of the declaring type.
        /// </summary>
        TypeRefMask ITypeContext.GetSelfTypeRef(ITypeRefContext ctx) => TypeNode.GetSelfTypeRef(ctx);

        TypeRefMask ITypeContext.GetParentTypeRef(ITypeRefContext ctx) => TypeNode.GetParentTypeRef(ctx);

        /// <summary>
        /// Method-level type arguments shadow those of the declaring type; a name not found here is
        /// looked up on TypeNode.
        /// </summary>
        bool ITypeContext.TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext? binding, out TypeRefMask tmask)
        {
            if (TypeArguments.TryFind(name, out var argument))
            {
                tmask = argument.IsImportedType ? TypeRefMask.AnyType : ctx.GetTypeMask(argument);
                return true;
            }

            return TypeNode.TryGetTypeArgument(ctx, name, binding, out tmask);
        }

        #endregion
    }
}
