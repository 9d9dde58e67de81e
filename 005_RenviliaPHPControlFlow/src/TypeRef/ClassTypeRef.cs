using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    /// <summary>
    /// A class, interface, trait or enum listed in a <see cref="TypeRefContext"/>.
    /// </summary>
    public class ClassTypeRef : ITypeRef, IEquatable<ClassTypeRef>
    {
        public ClassTypeRef(QualifiedName qname)
        {
            QualifiedName = qname;
        }

        public QualifiedName QualifiedName { get; }

        public bool IsObject => true;

        public bool IsArray => false;

        public virtual bool IsPrimitiveType => false;

        public bool IsLambda => false;

        public bool IsTemplateArgument => false;

        public KeyValuePair<TypeRefElementKey, TypeRefMask>[] ArrayItems => null;

        /// <summary>
        /// Elements of an object (<c>ArrayAccess</c>, <c>Traversable</c>) are not known here.
        /// </summary>
        public TypeRefMask ElementType => TypeRefMask.AnyType;

        public virtual TypeRefMask[] TypeArguments => EmptyArray<TypeRefMask>.Instance;

        public TypeRefMask LambdaReturnType => TypeRefMask.AnyType;

        public PhpDataType TypeCode => PhpDataType.Object;

        /// <summary>
        /// A class name holds no mask, so it is the same in every context.
        /// </summary>
        public virtual ITypeRef Transfer(ITypeRefContext source, ITypeRefContext target, int nested = 0) => this;

        /// <summary>
        /// An object of this class or of a subclass, the <c>object</c> type, a template type and
        /// <c>mixed</c> are accepted. Without a class graph only the same class name is known.
        /// </summary>
        public virtual bool IsAssignableFrom(ITypeRefContext typeCtx, TypeRefMask tmask, IAstNode expression, object classGraphObj, ref TypeRefBinding binding)
        {
            if (tmask.IsAnyType)
            {
                return true;
            }

            var classGraph = classGraphObj as Helpers.ClassRefGraph;

            foreach (var t in typeCtx.GetObjectTypes(tmask))
            {
                if (t.QualifiedName == QualifiedName)
                {
                    return true;
                }

                if (classGraph != null && classGraph.IsAssignableFrom(t.QualifiedName, QualifiedName))
                {
                    return true;
                }
            }

            return typeCtx.IsAnObject(tmask) || typeCtx.IsTypeArgument(tmask) || typeCtx.IsMixed(tmask);
        }

        /// <summary>
        /// Equal to a reference of the same kind with the same name; derived kinds compare their
        /// own data.
        /// </summary>
        public virtual bool Equals(ClassTypeRef other) => other is not null && other.GetType() == GetType() && other.QualifiedName == QualifiedName;

        public bool Equals(ITypeRef other) => Equals(other as ClassTypeRef);

        public override bool Equals(object obj) => ReferenceEquals(this, obj) || Equals(obj as ClassTypeRef);

        public override int GetHashCode() => QualifiedName.GetHashCode();

        public override string ToString() => QualifiedName.ToString();
    }
}
