using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using SyntaxAst = Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    /// <summary>
    /// The types that the <see cref="TypeRefMask"/> values of one analysis index into.
    /// A type is added once and keeps its index; category masks (objects, arrays, null, ...) are
    /// kept up to date as types are added, so the type checks are mask operations.
    /// </summary>
    public sealed class TypeRefContext : ITypeRefContext
    {
        #region Well-known types

        public static readonly ITypeRef NullTypeRef = new PrimitiveTypeRef(PhpDataType.Null);
        public static readonly ITypeRef BoolTypeRef = new PrimitiveTypeRef(PhpDataType.Bool);
        public static readonly ITypeRef IntTypeRef = new PrimitiveTypeRef(PhpDataType.Int);
        public static readonly ITypeRef DoubleTypeRef = new PrimitiveTypeRef(PhpDataType.Float);
        public static readonly ITypeRef StringTypeRef = new PrimitiveTypeRef(PhpDataType.String);
        public static readonly ITypeRef ObjectTypeRef = new PrimitiveTypeRef(PhpDataType.Object);
        public static readonly ITypeRef ResourceTypeRef = new PrimitiveTypeRef(PhpDataType.Resource);
        public static readonly ITypeRef CallableTypeRef = new PrimitiveTypeRef(PhpDataType.Callable);
        public static readonly ITypeRef MixedTypeRef = new PrimitiveTypeRef(PhpDataType.Mixed);
        public static readonly ITypeRef NeverTypeRef = new PrimitiveTypeRef(PhpDataType.Never);

        /// <summary>
        /// An array of anything.
        /// </summary>
        public static readonly ITypeRef ArrayTypeRef = new global::Renvilia.PHP.ControlFlow.TypeRef.ArrayTypeRef(TypeRefMask.AnyType);

        /// <summary>
        /// The string <c>''</c>.
        /// </summary>
        public static readonly ITypeRef EmptyStringTypeRef = new global::Renvilia.PHP.ControlFlow.TypeRef.EmptyStringTypeRef();

        #endregion

        /// <summary>
        /// How <c>null</c> is printed by <see cref="ToString(TypeRefMask, bool, bool, bool, NullTypeSyntax, NamingContext, QualifiedNameToStringType, int)"/>.
        /// </summary>
        public enum NullTypeSyntax
        {
            /// <summary>
            /// As the type <c>null</c> among the others: <c>int|null</c>.
            /// </summary>
            KeywordNull = 0,

            /// <summary>
            /// As <c>?T</c> when there is one other type, otherwise as <see cref="KeywordNull"/>.
            /// </summary>
            QuestionMarkPrefix = 1,

            /// <summary>
            /// Not printed.
            /// </summary>
            NoNull = 2,

            /// <summary>
            /// As the last of the types: <c>A|B|null</c>.
            /// </summary>
            Suffix = 3,

            Prefix = QuestionMarkPrefix,
            Mark = QuestionMarkPrefix,
            PreferQuestionMark = QuestionMarkPrefix,
            PreferNullable = QuestionMarkPrefix,
            NullableType = QuestionMarkPrefix,
            None = NoNull,
        }

        /// <summary>
        /// How class names are printed.
        /// </summary>
        public enum QualifiedNameToStringType
        {
            /// <summary>
            /// Shortened by the naming context (aliases and current namespace) when one is given.
            /// </summary>
            Default = 0,

            /// <summary>
            /// With the full namespace, e.g. <c>\A\B</c>.
            /// </summary>
            FQN = 1,

            /// <summary>
            /// The last segment only, e.g. <c>B</c>.
            /// </summary>
            NameOnly = 2,

            /// <summary>
            /// Relative to the naming context.
            /// </summary>
            CurrentNaming = 3,

            Normal = Default,
            FullyQualifiedName = FQN,
            FullName = FQN,
            Fullname = FQN,
            FullPHPTypeString = FQN,
            OnlyFullyQualified = FQN,
            Name = NameOnly,
            ShortName = NameOnly,
            ShortNames = NameOnly,
            Short = NameOnly,
        }

        /// <summary>
        /// Types selected by a mask, in index order.
        /// </summary>
        public readonly struct TypeRefEnumerable : IEnumerable<ITypeRef>
        {
            readonly TypeRefContext _ctx;
            readonly ulong _mask;

            internal TypeRefEnumerable(TypeRefContext ctx, TypeRefMask mask)
            {
                _ctx = ctx;
                _mask = ctx == null || mask.IsAnyType ? 0UL : (ulong)mask.WithoutFlags & ctx.UsedMask;
            }

            public bool IsEmpty => _mask == 0;

            /// <summary>
            /// Exactly one type.
            /// </summary>
            public bool IsSingle => _mask != 0 && (_mask & (_mask - 1)) == 0;

            public int Count
            {
                get
                {
                    int count = 0;
                    for (var m = _mask; m != 0; m &= m - 1) count++;
                    return count;
                }
            }

            /// <summary>
            /// The first type, or <c>null</c>.
            /// </summary>
            public ITypeRef FirstOrDefault()
            {
                var e = GetEnumerator();
                return e.MoveNext() ? e.Current : null;
            }

            public QualifiedName[] SelectQualifiedNames()
            {
                var names = new List<QualifiedName>();
                foreach (var t in this)
                {
                    names.Add(t.QualifiedName);
                }

                return names.ToArray();
            }

            /// <summary>
            /// Whether one of the types is the class <paramref name="qname"/>.
            /// </summary>
            public bool Any(QualifiedName qname)
            {
                foreach (var t in this)
                {
                    if (t.QualifiedName == qname)
                    {
                        return true;
                    }
                }

                return false;
            }

            public Enumerator GetEnumerator() => new Enumerator(_ctx, _mask);

            IEnumerator<ITypeRef> IEnumerable<ITypeRef>.GetEnumerator() => GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            public struct Enumerator : IEnumerator<ITypeRef>
            {
                readonly TypeRefContext _ctx;
                readonly ulong _mask;
                int _index;

                internal Enumerator(TypeRefContext ctx, ulong mask)
                {
                    _ctx = ctx;
                    _mask = mask;
                    _index = -1;
                }

                public ITypeRef Current => _ctx._types[_index];

                /// <summary>
                /// The mask of <see cref="Current"/> alone.
                /// </summary>
                public TypeRefMask CurrentMask => TypeRefMask.FromIndex(_index);

                object IEnumerator.Current => Current;

                public bool MoveNext()
                {
                    while (++_index < TypeRefMask.IndicesCount)
                    {
                        if ((_mask & (1UL << _index)) != 0)
                        {
                            return true;
                        }
                        if ((_mask >> _index) == 0)
                        {
                            break;
                        }
                    }

                    _index = TypeRefMask.IndicesCount;
                    return false;
                }

                public void Reset() => _index = -1;

                public void Dispose() { }
            }
        }

        readonly List<ITypeRef> _types = new List<ITypeRef>();
        readonly Dictionary<ITypeRef, int> _indices = new Dictionary<ITypeRef, int>();

        ulong _objects, _arrays, _nulls, _bools, _ints, _doubles, _strings, _resources, _lambdas, _mixeds, _typeArgs, _primitives, _anObject;

        /// <summary>
        /// Number of types listed.
        /// </summary>
        public int TypesCount => _types.Count;

        ulong UsedMask => _types.Count >= 64 ? ulong.MaxValue : (1UL << _types.Count) - 1;

        #region Adding types

        /// <summary>
        /// Index of the type, added if not listed yet; <c>-1</c> when the context is full.
        /// </summary>
        int AddType(ITypeRef tref)
        {
            if (_indices.TryGetValue(tref, out var index))
            {
                return index;
            }

            if (_types.Count >= TypeRefMask.IndicesCount)
            {
                return -1;
            }

            index = _types.Count;
            _types.Add(tref);
            _indices.Add(tref, index);

            var bit = 1UL << index;

            if (tref.IsObject) _objects |= bit;
            if (tref.IsArray) _arrays |= bit;
            if (tref.IsLambda) _lambdas |= bit;
            if (tref.IsTemplateArgument) _typeArgs |= bit;
            if (tref.IsPrimitiveType) _primitives |= bit;
            if (ReferenceEquals(tref, ObjectTypeRef) || tref.Equals(ObjectTypeRef)) _anObject |= bit;
            if (tref is IStringLikeTypeRef) _strings |= bit;

            switch (tref.TypeCode)
            {
                case PhpDataType.Null: _nulls |= bit; break;
                case PhpDataType.Bool: _bools |= bit; break;
                case PhpDataType.Int: _ints |= bit; break;
                case PhpDataType.Float: _doubles |= bit; break;
                case PhpDataType.String: _strings |= bit; break;
                case PhpDataType.Resource: _resources |= bit; break;
                case PhpDataType.Mixed: _mixeds |= bit; break;
                case PhpDataType.Object: _objects |= bit; break;
                case PhpDataType.Array: _arrays |= bit; break;
            }

            return index;
        }

        /// <summary>
        /// Adds the type if needed and gets its mask; a full context gives any type.
        /// </summary>
        public TypeRefMask GetTypeMask(ITypeRef tref)
        {
            if (tref == null)
            {
                return TypeRefMask.AnyType;
            }

            var index = AddType(tref);
            return index < 0 ? TypeRefMask.AnyType : TypeRefMask.FromIndex(index);
        }

        /// <summary>
        /// Gets the mask of the class or the PHP type named <paramref name="qname"/>.
        /// <c>self</c> and <c>parent</c> come from <paramref name="types"/>, <c>static</c> from the
        /// call site, template type names from the call site and then from <paramref name="types"/>.
        /// </summary>
        public TypeRefMask GetTypeMask(QualifiedName qname, ITypeContext types = null, ICallSiteContext binding = null, TypeRefMask[] typeargs = null)
        {
            if (string.IsNullOrEmpty(qname.Name.Value))
            {
                return TypeRefMask.AnyType;
            }

            if (qname.IsSimpleName)
            {
                var name = qname.Name;

                if (name.IsSelfClassName)
                {
                    return types != null ? types.GetSelfTypeRef(this) : TypeRefMask.AnyType;
                }

                if (name.IsParentClassName)
                {
                    return types != null ? types.GetParentTypeRef(this) : TypeRefMask.AnyType;
                }

                if (name.IsStaticClassName)
                {
                    var calling = binding != null ? binding.GetCallingTypeRef(this, typeargs) : default;
                    if (!calling.IsVoid)
                    {
                        return calling;
                    }

                    return types != null ? types.GetSelfTypeRef(this).WithSubClasses : TypeRefMask.AnyType;
                }

                if (!qname.IsFullyQualifiedName)
                {
                    if (TryGetPrimitiveTypeMask(name.Value, typeargs, out var primitive))
                    {
                        return primitive;
                    }

                    if (binding != null && binding.TryBindTemplateType(name, this, out var bound))
                    {
                        return bound;
                    }

                    if (types != null && types.TryGetTypeArgument(this, name, binding, out var targ))
                    {
                        return targ;
                    }
                }
            }

            return GetTypeMask(typeargs != null && typeargs.Length != 0
                ? new GenericClassTypeRef(qname, typeargs)
                : new ClassTypeRef(qname));
        }

        bool TryGetPrimitiveTypeMask(string name, TypeRefMask[] typeargs, out TypeRefMask mask)
        {
            switch (name.ToLowerInvariant())
            {
                case "null": mask = GetNullTypeMask(); return true;
                case "bool":
                case "boolean":
                case "true":
                case "false": mask = GetBooleanTypeMask(); return true;
                case "int":
                case "integer": mask = GetIntTypeMask(); return true;
                case "float":
                case "double": mask = GetDoubleTypeMask(); return true;
                case "string": mask = GetStringTypeMask(); return true;
                case "array": mask = GetArrayTypeMask(typeargs); return true;
                case "object": mask = GetObjectTypeMask(); return true;
                case "resource": mask = GetTypeMask(ResourceTypeRef); return true;
                case "callable": mask = GetTypeMask(CallableTypeRef); return true;
                case "iterable": mask = GetTypeMask(new ClassTypeRef(NameUtils.SpecialNames.Traversable)).WithSubClasses | GetArrayTypeMask(typeargs); return true;
                case "mixed": mask = GetTypeMask(MixedTypeRef); return true;
                case "never": mask = GetTypeMask(NeverTypeRef); return true;
                case "void": mask = TypeRefMask.VoidType; return true;
                default: mask = default; return false;
            }
        }

        /// <summary>
        /// Gets the mask of a type hint of the syntax tree. An intersection gives the union of its
        /// types, since a mask has no intersection.
        /// </summary>
        public TypeRefMask GetTypeMask(SyntaxAst.TypeRef tref, ITypeContext types = null, ICallSiteContext binding = null)
        {
            switch (tref)
            {
                case null:
                    return TypeRefMask.AnyType;

                case SyntaxAst.TranslatedTypeRef translated:
                    // self/static/parent keep their meaning, other names are already resolved
                    return translated.OriginalType is SyntaxAst.ReservedTypeRef
                        ? GetTypeMask(translated.OriginalType, types, binding)
                        : GetTypeMask(translated.ClassName, types, binding);

                case SyntaxAst.ClassTypeRef cref:
                    return GetTypeMask(cref.ClassName, types, binding);

                case SyntaxAst.NullableTypeRef nullable:
                    return GetTypeMask(nullable.TargetType, types, binding) | GetNullTypeMask();

                case SyntaxAst.MultipleTypeRef multiple:
                    var result = default(TypeRefMask);
                    foreach (var t in multiple.MultipleTypes)
                    {
                        result |= GetTypeMask(t, types, binding);
                    }
                    return result;

                case SyntaxAst.GenericTypeRef generic:
                    var typeargs = new TypeRefMask[generic.GenericParams.Count];
                    for (int i = 0; i < typeargs.Length; i++)
                    {
                        typeargs[i] = GetTypeMask(generic.GenericParams[i], types, binding);
                    }
                    return generic.TargetType.QualifiedName is QualifiedName gname
                        ? GetTypeMask(gname, types, binding, typeargs)
                        : TypeRefMask.AnyType;

                default:
                    // primitive and reserved types, named by their keyword
                    return tref.QualifiedName is QualifiedName qname
                        ? GetTypeMask(qname, types, binding)
                        : TypeRefMask.AnyType;
            }
        }

        /// <summary>
        /// Moves <paramref name="mask"/> of <paramref name="context"/> into this context; the flags are kept.
        /// </summary>
        public TypeRefMask AddToContext(ITypeRefContext context, TypeRefMask mask, int nested = 0)
        {
            if (context == null || ReferenceEquals(context, this) || mask.IsVoidOrAnyType)
            {
                return mask;
            }

            if (nested > MaxTransferDepth)
            {
                return TypeRefMask.AnyType;
            }

            var result = (TypeRefMask)((ulong)mask & ~(ulong)TypeRefMask.AnyType);

            if (context is TypeRefContext other)
            {
                foreach (var t in other.GetTypes(mask))
                {
                    result |= GetTypeMask(t.Transfer(context, this, nested));
                }
            }
            else
            {
                foreach (var t in context.GetTypes(mask))
                {
                    result |= GetTypeMask(t.Transfer(context, this, nested));
                }
            }

            return result;
        }

        /// <summary>
        /// Depth of nested type arguments moved by <see cref="AddToContext"/>; deeper ones become any type.
        /// </summary>
        const int MaxTransferDepth = 8;

        #endregion

        #region Enumerating types

        public TypeRefEnumerable GetTypes(TypeRefMask mask) => new TypeRefEnumerable(this, mask);

        public TypeRefEnumerable GetObjectTypes(TypeRefMask mask) => new TypeRefEnumerable(this, mask.IsAnyType ? default : (TypeRefMask)((ulong)mask & _objects));

        public TypeRefEnumerable GetArrayTypes(TypeRefMask mask) => new TypeRefEnumerable(this, mask.IsAnyType ? default : (TypeRefMask)((ulong)mask & _arrays));

        public TypeRefEnumerable GetPrimitiveTypes(TypeRefMask mask) => new TypeRefEnumerable(this, mask.IsAnyType ? default : (TypeRefMask)((ulong)mask & _primitives));

        IEnumerable<ITypeRef> ITypeRefContext.GetTypes(TypeRefMask mask) => GetTypes(mask);

        IEnumerable<ITypeRef> ITypeRefContext.GetObjectTypes(TypeRefMask mask) => GetObjectTypes(mask);

        #endregion

        #region Type masks

        public TypeRefMask GetNullTypeMask() => GetTypeMask(NullTypeRef);

        public TypeRefMask GetBooleanTypeMask() => GetTypeMask(BoolTypeRef);

        public TypeRefMask GetIntTypeMask() => GetTypeMask(IntTypeRef);

        public TypeRefMask GetDoubleTypeMask() => GetTypeMask(DoubleTypeRef);

        public TypeRefMask GetNumberTypeMask() => GetIntTypeMask() | GetDoubleTypeMask();

        public TypeRefMask GetStringTypeMask() => GetTypeMask(StringTypeRef);

        public TypeRefMask GetObjectTypeMask() => GetTypeMask(ObjectTypeRef);

        public TypeRefMask GetArrayTypeMask() => GetTypeMask(ArrayTypeRef);

        /// <summary>
        /// Mask of an array of <paramref name="elementType"/>; void or any elements give an array of anything.
        /// </summary>
        public TypeRefMask GetArrayTypeMask(TypeRefMask elementType)
            => elementType.IsVoidOrAnyType
                ? GetArrayTypeMask()
                : GetTypeMask(new global::Renvilia.PHP.ControlFlow.TypeRef.ArrayTypeRef(elementType));

        /// <summary>
        /// Mask of <c>array&lt;V&gt;</c> or <c>array&lt;K, V&gt;</c>: the last type argument is the element type.
        /// </summary>
        public TypeRefMask GetArrayTypeMask(TypeRefMask[] typeArgs)
            => typeArgs != null && typeArgs.Length != 0
                ? GetArrayTypeMask(typeArgs[typeArgs.Length - 1])
                : GetArrayTypeMask();

        /// <summary>
        /// Mask of an array shape; items without a key are numbered from 0.
        /// </summary>
        public TypeRefMask GetArrayTypeMask(NameElementPair<TypeRefMask>[] items)
        {
            if (items == null || items.Length == 0)
            {
                return GetArrayTypeMask();
            }

            var array = new KeyValuePair<TypeRefElementKey, TypeRefMask>[items.Length];
            var elementType = default(TypeRefMask);
            int next = 0;

            for (int i = 0; i < items.Length; i++)
            {
                var key = items[i].HasName ? items[i].name : (next++).ToString();
                array[i] = new KeyValuePair<TypeRefElementKey, TypeRefMask>(key, items[i].type);
                elementType = TypeRefContextExtensions.MergeMixedAware(this, elementType, items[i].type);
            }

            return GetTypeMask(new ArrayTypeRefWithKeys(elementType, array));
        }

        /// <summary>
        /// The mask without <c>null</c>.
        /// </summary>
        public TypeRefMask WithoutNull(TypeRefMask mask) => mask.IsAnyType ? mask : (TypeRefMask)((ulong)mask & ~_nulls);

        public TypeRefMask GetObjectsFromMask(TypeRefMask mask) => Part(mask, _objects);

        public TypeRefMask GetArraysFromMask(TypeRefMask mask) => Part(mask, _arrays);

        public TypeRefMask GetPrimitivesFromMask(TypeRefMask mask) => Part(mask, _primitives);

        /// <summary>
        /// The types of <paramref name="mask"/> in <paramref name="part"/>, with the flags; none for any type.
        /// </summary>
        static TypeRefMask Part(TypeRefMask mask, ulong part)
            => mask.IsAnyType ? default : (TypeRefMask)((ulong)mask & (part | ~(ulong)TypeRefMask.AnyType));

        /// <summary>
        /// Type of the elements of the arrays in <paramref name="mask"/>; a string gives strings,
        /// anything else (objects, mixed) any type.
        /// </summary>
        public TypeRefMask GetElementType(TypeRefMask mask)
        {
            if (mask.IsAnyType)
            {
                return TypeRefMask.AnyType;
            }

            var result = default(TypeRefMask);
            foreach (var t in GetTypes(mask))
            {
                if (t.IsArray)
                {
                    result |= t.ElementType;
                }
                else if (t.TypeCode == PhpDataType.String)
                {
                    result |= GetStringTypeMask();
                }
                else if (t.TypeCode != PhpDataType.Null)
                {
                    return TypeRefMask.AnyType;
                }
            }

            return result.IsVoid ? TypeRefMask.AnyType : result;
        }

        /// <summary>
        /// Type of the elements of the arrays in <paramref name="mask"/> under the given key: an array that lists the key
        /// (<c>array{key: T}</c>) gives its type for it. Element types that cannot be known (objects, mixed) are any type,
        /// or are merged as <c>mixed</c> with the known ones when <paramref name="combination"/> is <see cref="MixedCombination.Mixed"/>.
        /// </summary>
        public TypeRefMask GetElementType(TypeRefMask mask, MixedCombination combination, string key = null)
        {
            if (mask.IsAnyType)
            {
                return TypeRefMask.AnyType;
            }

            var result = default(TypeRefMask);
            var unknown = false;
            foreach (var t in GetTypes(mask))
            {
                if (t.IsArray)
                {
                    var element = t.ElementType;
                    if (key != null && t.ArrayItems != null)
                    {
                        foreach (var item in t.ArrayItems)
                        {
                            if (item.Key.Matches(key))
                            {
                                element = item.Value;
                                break;
                            }
                        }
                    }

                    result |= element;
                }
                else if (t.TypeCode == PhpDataType.String)
                {
                    result |= GetStringTypeMask();
                }
                else if (t.TypeCode != PhpDataType.Null)
                {
                    unknown = true;
                }
            }

            if (unknown)
            {
                if (combination != MixedCombination.Mixed || result.IsVoid)
                {
                    return TypeRefMask.AnyType;
                }

                result = this.MergeMixedAware(result, TypeRefMask.AnyType);
            }

            return result.IsVoid ? TypeRefMask.AnyType : result;
        }

        /// <summary>
        /// Replaces the template types of the mask by their bounds (<c>@template T of Foo</c>).
        /// A template type without a bound is kept when <paramref name="keepUnconstrained"/> is set,
        /// otherwise it becomes any type.
        /// </summary>
        public TypeRefMask WithTypeArgumentsConstraints(TypeRefMask mask, bool keepUnconstrained = false)
        {
            if (mask.IsAnyType || ((ulong)mask & _typeArgs) == 0)
            {
                return mask;
            }

            var result = (TypeRefMask)((ulong)mask & ~_typeArgs);
            var e = GetTypes((TypeRefMask)((ulong)mask & _typeArgs)).GetEnumerator();
            while (e.MoveNext())
            {
                if (e.Current is ITemplateTypeRef targ && !targ.OfType.IsVoidOrAnyType)
                {
                    result |= targ.OfType;
                }
                else if (keepUnconstrained)
                {
                    result |= e.CurrentMask;
                }
                else
                {
                    return TypeRefMask.AnyType;
                }
            }

            return result;
        }

        #endregion

        #region Type checks

        bool Has(TypeRefMask mask, ulong part) => !mask.IsAnyType && ((ulong)mask & part) != 0;

        public bool IsNull(TypeRefMask mask) => Has(mask, _nulls);

        public bool IsNullable(TypeRefMask mask) => Has(mask, _nulls | _mixeds);

        public bool IsBoolean(TypeRefMask mask) => Has(mask, _bools);

        public bool IsInteger(TypeRefMask mask) => Has(mask, _ints);

        public bool IsDouble(TypeRefMask mask) => Has(mask, _doubles);

        public bool IsNumber(TypeRefMask mask) => Has(mask, _ints | _doubles);

        public bool IsNumberOrBool(TypeRefMask mask) => Has(mask, _ints | _doubles | _bools);

        public bool IsString(TypeRefMask mask) => Has(mask, _strings);

        /// <summary>
        /// Whether the mask has strings; <paramref name="strings"/> gets them.
        /// </summary>
        public bool IsString(TypeRefMask mask, out TypeRefMask strings)
        {
            strings = mask.IsAnyType ? default : (TypeRefMask)((ulong)mask & _strings);
            return !strings.IsVoid;
        }

        public bool IsArray(TypeRefMask mask) => Has(mask, _arrays);

        public bool IsObject(TypeRefMask mask) => Has(mask, _objects);

        public bool IsAnObject(TypeRefMask mask) => Has(mask, _anObject);

        public bool IsResource(TypeRefMask mask) => Has(mask, _resources);

        public bool IsLambda(TypeRefMask mask) => Has(mask, _lambdas);

        public bool IsMixed(TypeRefMask mask) => Has(mask, _mixeds);

        public bool IsTypeArgument(TypeRefMask mask) => Has(mask, _typeArgs);

        public bool IsPrimitiveType(TypeRefMask mask) => Has(mask, _primitives);

        /// <summary>
        /// Whether the mask has numbers; <paramref name="numbers"/> gets them (int, float).
        /// </summary>
        public bool IsNumber(TypeRefMask mask, out TypeRefMask numbers) => IsPart(mask, _ints | _doubles, out numbers);

        /// <summary>
        /// Whether the mask has arrays; <paramref name="arrays"/> gets them.
        /// </summary>
        public bool IsArray(TypeRefMask mask, out TypeRefMask arrays) => IsPart(mask, _arrays, out arrays);

        /// <summary>
        /// Whether the mask has objects; <paramref name="objects"/> gets them.
        /// </summary>
        public bool IsObject(TypeRefMask mask, out TypeRefMask objects) => IsPart(mask, _objects, out objects);

        bool IsPart(TypeRefMask mask, ulong part, out TypeRefMask result)
        {
            result = mask.IsAnyType ? default : (TypeRefMask)((ulong)mask & part);
            return !result.IsVoid;
        }

        /// <summary>
        /// Whether a value of the mask may be used as an array key: int or string, or a type PHP converts to one (bool, float, null).
        /// Any type, mixed and template types may be.
        /// </summary>
        public bool IsArrayKey(TypeRefMask mask) => mask.IsVoidOrAnyType || Has(mask, _ints | _strings | _bools | _doubles | _nulls | _mixeds | _typeArgs);

        #endregion

        #region Strings

        /// <summary>
        /// The type of the empty string, <c>''</c>.
        /// </summary>
        public TypeRefMask GetEmptyStringTypeMask() => GetTypeMask(EmptyStringTypeRef);

        /// <summary>
        /// The string types of the mask (<c>string</c>, <c>class-string&lt;T&gt;</c>, literals, ...).
        /// </summary>
        public TypeRefEnumerable GetStringTypes(TypeRefMask mask) => new TypeRefEnumerable(this, mask.IsAnyType ? default : (TypeRefMask)((ulong)mask & _strings));

        #endregion

        #region Template types

        /// <summary>
        /// The bounds (<c>@template T of Foo</c>) of the template types in the mask.
        /// With <paramref name="includeInherited"/>, bounds that are template types themselves add their bounds too.
        /// </summary>
        public TypeRefMask TypeArgumentsConstraints(TypeRefMask mask, bool includeInherited = false)
        {
            var result = default(TypeRefMask);
            var visited = 0UL;
            var pending = mask.IsAnyType ? 0UL : (ulong)mask & _typeArgs;

            while (pending != 0)
            {
                visited |= pending;

                var e = GetTypes((TypeRefMask)pending).GetEnumerator();
                pending = 0;
                while (e.MoveNext())
                {
                    if (e.Current is ITemplateTypeRef targ && !targ.OfType.IsVoidOrAnyType)
                    {
                        result |= targ.OfType;

                        if (includeInherited)
                        {
                            pending |= (ulong)targ.OfType & _typeArgs & ~visited;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces the template types of the mask by their bounds; see <see cref="WithTypeArgumentsConstraints"/>.
        /// </summary>
        public TypeRefMask ReplaceTypeArgumentsConstraints(TypeRefMask mask, bool keepUnconstrained) => WithTypeArgumentsConstraints(mask, keepUnconstrained);

        /// <summary>
        /// Fits the type arguments given to a class to its declaration: a class that declares no template types takes none,
        /// one that declares fewer takes the last ones (the element type of <c>array&lt;K, V&gt;</c>-like lists), missing ones are any type.
        /// </summary>
        public static TypeRefMask[] CorrectTypeArguments(QualifiedName qname, ITypeRefContext ctx, TypeRefMask[] typeArgs, PHP.Nodes.Tables.ITableType typeInfo)
        {
            if (typeArgs == null || typeArgs.Length == 0 || !(typeInfo is PHP.Nodes.Tables.ITableWithTypeArguments generic))
            {
                return typeArgs;
            }

            var declared = 0;
            foreach (var talias in generic.TypeArguments ?? Array.Empty<TypeAliasRef>())
            {
                if (talias.IsTemplateTypeArgument)
                {
                    declared++;
                }
            }

            if (declared == 0 || declared == typeArgs.Length)
            {
                return declared == 0 ? Array.Empty<TypeRefMask>() : typeArgs;
            }

            var corrected = new TypeRefMask[declared];
            for (int i = 0; i < declared; i++)
            {
                var source = typeArgs.Length - declared + i;
                corrected[i] = source >= 0 ? typeArgs[source] : TypeRefMask.AnyType;
            }

            return corrected;
        }

        #endregion

        #region Reserved and indirect class names

        /// <summary>
        /// The type named by <c>self</c>, <c>static</c> or <c>parent</c> in the given type context.
        /// </summary>
        public TypeRefMask GetTypeMaskOfReservedClassName(SyntaxAst.ReservedTypeRef.ReservedType type, ITypeContext types)
        {
            switch (type)
            {
                case SyntaxAst.ReservedTypeRef.ReservedType.self:
                    return GetTypeMask(new QualifiedName(Name.SelfClassName), types);
                case SyntaxAst.ReservedTypeRef.ReservedType.parent:
                    return GetTypeMask(new QualifiedName(Name.ParentClassName), types);
                default:
                    return GetTypeMask(QualifiedName.Static, types);
            }
        }

        /// <summary>
        /// The types an indirect class name (<c>new $x</c>, <c>$x::foo()</c>) stands for: a string literal names the class,
        /// <c>class-string&lt;T&gt;</c> gives <c>T</c>, an object gives its class; with <paramref name="object_semantic"/> the value is an instance
        /// rather than a class name, so its own type is kept.
        /// </summary>
        public TypeRefMask GetTypeMaskFromIndirectType(SyntaxAst.IndirectTypeRef indirect, ITypeContext types, bool object_semantic)
        {
            var expr = indirect.ClassNameVar;
            if (expr is SyntaxAst.StringLiteral literal && !string.IsNullOrEmpty(literal.Value))
            {
                return GetTypeMask(QualifiedName.Parse(literal.Value, true), types);
            }

            var tmask = expr != null ? (TypeRefMask)expr.TypeInfoValue : default;
            if (tmask.IsVoidOrAnyType)
            {
                return TypeRefMask.AnyType;
            }

            if (object_semantic)
            {
                return tmask;
            }

            var result = GetObjectsFromMask(tmask);
            foreach (var t in GetStringTypes(tmask))
            {
                result |= t is IStringLikeTypeRef stringLike ? stringLike.TypeArgument : TypeRefMask.AnyType;
            }

            return result.IsVoid ? TypeRefMask.AnyType : result;
        }

        #endregion

        #region ToString

        /// <summary>
        /// The types of the mask as PHP type text, e.g. <c>int|string[]|null</c>.
        /// </summary>
        public string ToString(TypeRefMask mask) => ToString(mask, true);

        /// <summary>
        /// The types of the mask as PHP type text.
        /// </summary>
        /// <param name="preferShortTypeNames">Class names shortened by <paramref name="naming"/> where possible.</param>
        /// <param name="displayOnlyObjType">Only the object types are printed if there are any.</param>
        /// <param name="phpDocArrayTypes">Arrays printed with their element type (<c>int[]</c>) rather than <c>array</c>.</param>
        /// <param name="nullTypeSyntax">How <c>null</c> is printed.</param>
        /// <param name="naming">Naming context of the printed text, or <c>null</c>.</param>
        /// <param name="fqnType">How class names are printed.</param>
        /// <param name="maxLength">Most types printed; more are cut with <c>...</c>.</param>
        public string ToString(TypeRefMask mask, bool preferShortTypeNames, bool displayOnlyObjType = false, bool phpDocArrayTypes = true, NullTypeSyntax nullTypeSyntax = default, NamingContext naming = null, QualifiedNameToStringType fqnType = default, int maxLength = int.MaxValue)
            => ToString(mask, preferShortTypeNames, displayOnlyObjType, phpDocArrayTypes, nullTypeSyntax, naming, fqnType, maxLength, 0);

        string ToString(TypeRefMask mask, bool preferShortTypeNames, bool displayOnlyObjType, bool phpDocArrayTypes, NullTypeSyntax nullTypeSyntax, NamingContext naming, QualifiedNameToStringType fqnType, int maxLength, int depth)
        {
            if (mask.IsAnyType)
            {
                return TypeRefMask.MixedTypeName;
            }

            if (mask.IsVoid)
            {
                return TypeRefMask.VoidTypeName;
            }

            if (displayOnlyObjType && ((ulong)mask & _objects) != 0)
            {
                mask = GetObjectsFromMask(mask);
            }

            var hasNull = IsNull(mask);
            var names = new List<string>();

            foreach (var t in GetTypes(mask))
            {
                if (t.TypeCode == PhpDataType.Null)
                {
                    continue;
                }

                string name;
                if (t.IsArray && phpDocArrayTypes && !t.ElementType.IsVoidOrAnyType && depth < 2)
                {
                    var element = ToString(t.ElementType, preferShortTypeNames, false, true, NullTypeSyntax.KeywordNull, naming, fqnType, maxLength, depth + 1);
                    name = element.IndexOf('|') >= 0 ? "(" + element + ")[]" : element + "[]";
                }
                else if (t.IsPrimitiveType || t.IsTemplateArgument || t.IsLambda)
                {
                    name = t.QualifiedName.ToString();
                }
                else
                {
                    name = ClassNameToString(t.QualifiedName, preferShortTypeNames, naming, fqnType);
                }

                if (!names.Contains(name))
                {
                    names.Add(name);
                }
            }

            if (hasNull)
            {
                if (nullTypeSyntax == NullTypeSyntax.QuestionMarkPrefix && names.Count == 1)
                {
                    names[0] = "?" + names[0];
                }
                else if (nullTypeSyntax != NullTypeSyntax.NoNull || names.Count == 0)
                {
                    names.Add(QualifiedName.Null.ToString());
                }
            }

            var result = new StringBuilder();
            for (int i = 0; i < names.Count; i++)
            {
                if (i != 0) result.Append('|');
                if (i >= maxLength)
                {
                    result.Append("...");
                    break;
                }
                result.Append(names[i]);
            }

            return result.ToString();
        }

        static string ClassNameToString(QualifiedName qname, bool preferShortTypeNames, NamingContext naming, QualifiedNameToStringType fqnType)
        {
            switch (fqnType)
            {
                case QualifiedNameToStringType.FQN:
                    return QualifiedName.Separator + qname.ToString();

                case QualifiedNameToStringType.NameOnly:
                    return qname.Name.Value;

                default:
                    if ((preferShortTypeNames || fqnType == QualifiedNameToStringType.CurrentNaming) && naming != null)
                    {
                        return NameUtils.ToShortString(qname, AliasKind.Type, naming);
                    }
                    return QualifiedName.Separator + qname.ToString();
            }
        }

        #endregion
    }
}
