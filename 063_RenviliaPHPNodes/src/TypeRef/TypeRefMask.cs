using System;
using System.Diagnostics;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Set of types, as a bit mask over the types listed in an <see cref="ITypeRefContext"/>.
    /// The low bits select types by their index in the context; the two high bits are flags:
    /// the types come from a type hint (<see cref="IsHint"/>), and the object types include their
    /// subclasses (<see cref="IncludesSubclasses"/>).
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public struct TypeRefMask : IEquatable<TypeRefMask>
    {
        /// <summary>
        /// Number of bits that select types, so a context holds at most this many types.
        /// </summary>
        public const int IndicesCount = 62;

        const ulong IsHintFlag = 1UL << 63;

        const ulong IncludesSubclassesFlag = 1UL << 62;

        const ulong FlagsMask = IsHintFlag | IncludesSubclassesFlag;

        /// <summary>
        /// All the type bits.
        /// </summary>
        const ulong AnyTypeMask = ~FlagsMask;

        /// <summary>
        /// Name of the type that stands for any type.
        /// </summary>
        public const string MixedTypeName = "mixed";

        /// <summary>
        /// Name of the type that stands for no type.
        /// </summary>
        public const string VoidTypeName = "void";

        /// <summary>
        /// Any type: every type bit set, no flags.
        /// </summary>
        public static TypeRefMask AnyType => new TypeRefMask(AnyTypeMask);

        /// <summary>
        /// No type and no flags.
        /// </summary>
        public static TypeRefMask VoidType => default;

        /// <summary>
        /// Same as <see cref="VoidType"/>.
        /// </summary>
        public static TypeRefMask Void => default;

        /// <summary>
        /// Same as <see cref="VoidType"/>.
        /// </summary>
        public static TypeRefMask VoidTypeMask => default;

        /// <summary>
        /// Shared empty array; callers must not write into it.
        /// </summary>
        public static TypeRefMask[] EmptyArray => Renvilia.PHP.Syntax.EmptyArray<TypeRefMask>.Instance;

        ulong _mask;

        public TypeRefMask(ulong mask)
        {
            _mask = mask;
        }

        /// <summary>
        /// Mask with the single type of the given index in its context.
        /// </summary>
        public static TypeRefMask FromIndex(int index)
        {
            if (index < 0 || index >= IndicesCount) throw new ArgumentOutOfRangeException(nameof(index));
            return new TypeRefMask(1UL << index);
        }

        /// <summary>
        /// Whether the type of the given index is in the mask.
        /// </summary>
        public bool HasIndex(int index) => index >= 0 && index < IndicesCount && (_mask & (1UL << index)) != 0;

        /// <summary>
        /// No type bit is set; flags may be.
        /// </summary>
        public bool IsVoid => (_mask & AnyTypeMask) == 0;

        /// <summary>
        /// Every type bit is set.
        /// </summary>
        public bool IsAnyType => (_mask & AnyTypeMask) == AnyTypeMask;

        public bool IsVoidOrAnyType => IsVoid || IsAnyType;

        /// <summary>
        /// Nothing is known: no type bit and no flag. A void declared by a type hint is void but
        /// not uninitialized.
        /// </summary>
        public bool IsUninitialized => _mask == 0;

        /// <summary>
        /// Exactly one type bit is set.
        /// </summary>
        public bool IsSingleType
        {
            get
            {
                var types = _mask & AnyTypeMask;
                return types != 0 && (types & (types - 1)) == 0;
            }
        }

        /// <summary>
        /// The types come from a type hint or a documented type, not from analysis of the code.
        /// </summary>
        public bool IsHint
        {
            readonly get => (_mask & IsHintFlag) != 0;
            set => _mask = value ? _mask | IsHintFlag : _mask & ~IsHintFlag;
        }

        /// <summary>
        /// Marks the types as coming from a hint.
        /// </summary>
        public void SetIsHint() => _mask |= IsHintFlag;

        /// <summary>
        /// The object types stand for themselves and their subclasses.
        /// </summary>
        public bool IncludesSubclasses
        {
            readonly get => (_mask & IncludesSubclassesFlag) != 0;
            set => _mask = value ? _mask | IncludesSubclassesFlag : _mask & ~IncludesSubclassesFlag;
        }

        /// <summary>
        /// Marks the object types as standing for their subclasses too.
        /// </summary>
        public void SetIncludesSubclasses() => _mask |= IncludesSubclassesFlag;

        public TypeRefMask WithHintFlag => new TypeRefMask(_mask | IsHintFlag);

        public TypeRefMask WithoutHintFlag => new TypeRefMask(_mask & ~IsHintFlag);

        public TypeRefMask WithSubClasses => new TypeRefMask(_mask | IncludesSubclassesFlag);

        public TypeRefMask WithoutSubClasses => new TypeRefMask(_mask & ~IncludesSubclassesFlag);

        /// <summary>
        /// The type bits alone.
        /// </summary>
        public TypeRefMask WithoutFlags => new TypeRefMask(_mask & AnyTypeMask);

        /// <summary>
        /// Index of the lowest type bit, or <c>-1</c> if there is none.
        /// </summary>
        public int FirstIndex
        {
            get
            {
                var types = _mask & AnyTypeMask;
                if (types == 0) return -1;
                int index = 0;
                while ((types & 1) == 0) { types >>= 1; index++; }
                return index;
            }
        }

        public static implicit operator TypeRefMask(ulong mask) => new TypeRefMask(mask);

        public static explicit operator ulong(TypeRefMask mask) => mask._mask;

        public static TypeRefMask operator |(TypeRefMask a, TypeRefMask b) => new TypeRefMask(a._mask | b._mask);

        public static TypeRefMask operator &(TypeRefMask a, TypeRefMask b) => new TypeRefMask(a._mask & b._mask);

        public static TypeRefMask operator ~(TypeRefMask a) => new TypeRefMask(~a._mask);

        public static bool operator ==(TypeRefMask a, TypeRefMask b) => a._mask == b._mask;

        public static bool operator !=(TypeRefMask a, TypeRefMask b) => a._mask != b._mask;

        public bool Equals(TypeRefMask other) => _mask == other._mask;

        public override bool Equals(object obj) => obj is TypeRefMask other && Equals(other);

        public override int GetHashCode() => _mask.GetHashCode();

        /// <summary>
        /// The mask in hexadecimal; use the context to print the types.
        /// </summary>
        public override string ToString() => IsAnyType ? MixedTypeName : IsVoid ? VoidTypeName : _mask.ToString("X");
    }
}
