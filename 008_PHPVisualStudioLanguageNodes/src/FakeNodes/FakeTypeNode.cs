/*
 * An abstract ITypeNode base in which subclasses must supply only the qualified name and may
 * override the rest. By default the type has no members, base class, interfaces or type arguments,
 * and its attributes are default. Lookups by name search the Methods, Fields and Constants
 * sequences, so overriding those sequences is enough for the lookups to find entries. Type masks
 * are resolved through the caller's ITypeRefContext, with this node passed along.
 */
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Nodes.FakeNodes
{
	/// <summary>
	/// Represents a type node with only <see cref="Name"/>.
	/// </summary>
    internal abstract class FakeTypeNode : ITypeNode
    {
        public abstract QualifiedName QualifiedName { get; }

        public virtual PhpMemberAttributes MemberAttributes => default;

        public virtual IEnumerable<IMethodNode> Methods => EmptyArray<IMethodNode>.Instance;

        public virtual IEnumerable<IFieldNode> Fields => EmptyArray<IFieldNode>.Instance;

        public virtual IEnumerable<IConstantNode> Constants => EmptyArray<IConstantNode>.Instance;

        public virtual QualifiedNameSpec BaseClassName => QualifiedNameSpec.Empty;

        /// <summary>
        /// Not virtual, so subclasses cannot add implemented interfaces.
        /// </summary>
        public QualifiedNameSpec[] Implements => QualifiedNameSpec.EmptyArray;

        /// <summary>
        /// These flags are non-virtual and read MemberAttributes, so overriding MemberAttributes is
        /// the only way to change them.
        /// </summary>
        public bool IsClass => MemberAttributes.IsClass();

        public bool IsFinal => MemberAttributes.IsFinal();

        public bool IsInterface => MemberAttributes.IsInterface();

        public bool IsEnum => MemberAttributes.IsEnum();

        public bool IsTrait => MemberAttributes.IsTrait();

		public bool IsAbstract => MemberAttributes.IsAbstract();

		public virtual bool IsAnonymous => false;

        public virtual TypeAliasRef[] TypeArguments => TypeAliasRef.EmptyArray;

        public virtual string? Summary => null;

        public virtual NodeKind Kind => NodeKind.Class;

        /// <summary>
        /// Derived from QualifiedName, so an override of that property changes Name too.
        /// </summary>
        public string Name => QualifiedName.ToString();

        public virtual ITableConstant? GetConstant(VariableName name) =>
            Constants.FirstOrDefault(name.Value);

        public virtual ITableVar? GetField(VariableName name) =>
            Fields.FirstOrDefault(name.Value);

        /// <summary>
        /// The visited set is not used; only this node's own Methods are searched, with the simple
        /// name wrapped in a QualifiedName.
        /// </summary>
        public virtual ITableFunction? GetMethod(Name name, HashSet<QualifiedName>? visited = null) =>
            Methods.FirstOrDefault(new QualifiedName(name));

        /// <summary>
        /// Without a base class name this returns a default mask instead of asking the context.
        /// </summary>
        public virtual TypeRefMask GetParentTypeRef(ITypeRefContext context) =>
            !BaseClassName.HasValue ? default : context.GetTypeMask(BaseClassName.QualifiedName, this);

        public virtual TypeRefMask GetSelfTypeRef(ITypeRefContext context) =>
            context.GetTypeMask(QualifiedName, this);

        public virtual bool TryGetTypeArgument(ITypeRefContext context, Name name, ICallSiteContext? callSite, out TypeRefMask mask)
        {
            // TryFind signals a match by returning true.
            if (TypeArguments.TryFind(name, out var typeArgument))
            {
                // Imported type arguments widen to AnyType; others resolve through the context
                // without the call site.
                mask = typeArgument.IsImportedType ? TypeRefMask.AnyType : context.GetTypeMask(typeArgument, (ICallSiteContext?)null);
                return true;
            }
            else
            {
                mask = default;
                return false;
            }
        }
    }
}
