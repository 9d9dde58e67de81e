using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.Tables
{
    /// <summary>
    /// Member of a type.
    /// </summary>
    public interface ITableTypeMember
    {
        /// <summary>
        /// The declaring type.
        /// </summary>
        QualifiedName MemberOf { get; }

        Name MemberName { get; }

        PhpMemberAttributes MemberAttributes { get; }
    }

    /// <summary>
    /// A variable, a property or an array slot.
    /// </summary>
    public interface ITableVar
    {
        /// <summary>
        /// Gets the type of the variable; <paramref name="declared"/> asks for the declared type only.
        /// </summary>
        TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false);
    }

    /// <summary>
    /// A property of a type.
    /// </summary>
    public interface ITableField : ITableVar, ITableTypeMember
    {
    }

    /// <summary>
    /// A global or class constant.
    /// </summary>
    public interface ITableConstant
    {
        TypeRefMask GetType(ITypeRefContext ctx, ICallSiteContext binding);

        /// <summary>
        /// Gets the value if it is known.
        /// </summary>
        bool TryGetValue(out object value);
    }

    /// <summary>
    /// A declaration that has a fully qualified name.
    /// </summary>
    public interface ITableWithQualifiedName
    {
        QualifiedName QualifiedName { get; }
    }

    /// <summary>
    /// A declaration with template type arguments or type aliases (<c>@template</c>, <c>@phpstan-type</c>).
    /// </summary>
    public interface ITableWithTypeArguments
    {
        /// <summary>
        /// The declared template types and aliases, never <c>null</c>.
        /// </summary>
        TypeAliasRef[] TypeArguments { get; }
    }
}
