/*
 * Carries a type hint for later resolution, either as a parsed AST type reference or as a raw type
 * name string, along with the naming and type contexts used to resolve it. The extension class
 * tests kind flags. The struct itself is immutable; With derives a changed copy.
 */
using System;
using System.Diagnostics;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using AstTypeRef = Renvilia.PHP.Syntax.Ast.TypeRef;

namespace Renvilia.PHP.Nodes;

public static class TypeHintKindExtensions
{
    public static bool IsTypeHint(this TypeHintKind kind) => (kind & TypeHintKind.TypeHint) != 0;

    public static bool IsDocComment(this TypeHintKind kind) => (kind & TypeHintKind.DocComment) != 0;

    /// <summary>
    /// Unlike the two tests above, which pass on any overlapping bit, this one requires every bit
    /// of AnyTypeHint to be set.
    /// </summary>
    public static bool IsAnyTypeHint(this TypeHintKind kind) => (kind & TypeHintKind.AnyTypeHint) == TypeHintKind.AnyTypeHint;
}

[DebuggerStepThrough]
public readonly struct TypeHintValue : IEquatable<TypeHintValue>
{
    private readonly AstTypeRef _tref;
    private readonly string _tname;
    private readonly NamingContext _naming;
    private readonly TypeRef.ITypeContext _tctx;
    private readonly bool _isExplicitlyNullable;

    private TypeHintValue(AstTypeRef tref, string tname, NamingContext naming, TypeRef.ITypeContext tctx, bool isExplicitlyNullable)
    {
        _tref = tref;
        _tname = tname;
        _naming = naming;
        _tctx = tctx;
        _isExplicitlyNullable = isExplicitlyNullable;
    }

    /// <summary>
    /// A null argument keeps the current value, so With cannot clear the type context; the
    /// reference, name and naming context are always carried over.
    /// </summary>
    public TypeHintValue With(TypeRef.ITypeContext tctx = null, bool? isExplicitlyNullable = null)
        => new TypeHintValue(_tref, _tname, _naming, tctx ?? _tctx, isExplicitlyNullable ?? IsExplicitlyNullable);

    /// <summary>
    /// Gets value indicating whether it's a type hint or documented type hint marked as explicitly nullable.
    /// </summary>
    public bool IsExplicitlyNullable => _isExplicitlyNullable;

    /// <summary>
    /// Gets value indicating whether the instance contains data.
    /// </summary>
    public bool HasValue => !string.IsNullOrEmpty(_tname) || _tref != null;

    public static TypeHintValue Default => default;

    /// <summary>
    /// The naming context comes from the namespace containing tref, or is null outside a namespace;
    /// tref must not be null because its namespace is read here.
    /// </summary>
    public TypeHintValue(AstTypeRef tref, bool isNullable, TypeRef.ITypeContext typeContext)
    {
        _tref = tref;
        _tname = null;
        _naming = tref.ContainingNamespace?.Naming;
        _tctx = typeContext;
        _isExplicitlyNullable = isNullable;
    }

    /// <summary>
    /// This constructor never marks a name-based hint as explicitly nullable; call With to set that
    /// flag.
    /// </summary>
    public TypeHintValue(string tname, NamingContext naming, TypeRef.ITypeContext typeContext)
    {
        _tref = null;
        _tname = tname;
        _naming = naming;
        _tctx = typeContext;
        _isExplicitlyNullable = false;
    }

    public AstTypeRef TypeRefOptional => _tref;

    public string TypeName {
        get => _tname ?? _tref?.ToString();
    }

    public NamingContext Naming => _naming;

    public TypeRef.ITypeContext TypeContext => _tctx;

    public override string ToString() => _tname ?? _tref?.ToString() ?? "<default>";

    public static bool operator ==(TypeHintValue left, TypeHintValue right) => left.Equals(right);
    public static bool operator !=(TypeHintValue left, TypeHintValue right) => !left.Equals(right);
    public override bool Equals(object obj) => obj is TypeHintValue o && Equals(o);
    public override int GetHashCode() => -1;

    /// <summary>
    /// A hint holding an AST reference is compared only by that reference and the type context. A
    /// name-based hint also needs the same naming context. Nullability plays no part in equality.
    /// </summary>
    public bool Equals(TypeHintValue other)
    {
        if (_tref != null)
        {
            return _tref == other._tref && _tctx == other._tctx;
        }
        else
        {
            return _tname != null && string.Equals(_tname, other._tname) && _tctx == other._tctx && _naming == other._naming;
        }
    }
}
