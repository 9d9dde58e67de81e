/*
 * Models PHP type references for type analysis: generic class types, object shapes, plain and
 * keyed arrays, and primitive types. Each one answers whether a type mask is assignable to it,
 * compares itself for equality, and can be moved from one type context into another. Assignability
 * starts in TypeRefHelpers, which asks each type in the expected mask to accept the actual mask.
 * Generic and array types call back into the helpers for their type arguments or element types, so
 * the shared ref TypeRefBinding gathers bindings along the way. Several checks cast the context to
 * TypeRefContext and the graph object to ClassRefGraph, so callers must pass those concrete types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    internal static class TypeRefHelpers
    {
        /// <summary>
        /// Returns true if any type in tself accepts actual. Along the way every member type of
        /// tself may add entries to binding.
        /// </summary>
        public static bool IsAssignableFrom(ITypeRefContext/*!*/typeCtx, TypeRefMask tself, TypeRefMask actual, IAstNode expression, object/*ClassRefGraph*/ classGraphObj, ref TypeRefBinding binding)
        {
            // Overlapping type bits, with flags ignored, settle the question at once without
            // touching binding. For example, masks 0b0110 and 0b0011 share 0b0010 and return true.
            if ((tself.WithoutFlags & actual.WithoutFlags) != 0)
            {
                // common reference
                return true;
            }

            var assignable = false;
            
            // The loop does not stop at the first match, so every type in tself still gets its
            // IsAssignableFrom call and can contribute to binding.
            foreach (var t in ((TypeRefContext)typeCtx).GetTypes(tself))
            {
                if (t.IsAssignableFrom(typeCtx, actual, expression, classGraphObj, ref binding))
                {
                    assignable = true;
                }
            }

            //
            return assignable;
        }

        /// <summary>
        /// Pairs two type-argument lists by position, and any extra entries in the longer list are
        /// skipped. It returns nothing: its only effect is what the per-argument checks add to
        /// binding.
        /// </summary>
        public static void IsAssignableFrom(TypeRefContext/*!*/tselfCtx, TypeRefMask[]/*!*/tself, ITypeRefContext tactualCtx, TypeRefMask[]/*!*/actual, Helpers.ClassRefGraph/*!*/classGraphObj, ref TypeRefBinding binding)
        {
            for (int i = 0; i < tself.Length && i < actual.Length; i++)
            {
                var t1 = tself[i];
                // The actual mask is only meaningful in tactualCtx, so it is imported into
                // tselfCtx before it is compared with t1.
                var t2 = tselfCtx.AddToContext(tactualCtx, actual[i]);

                // The boolean result is discarded here, and no expression is available for a type
                // argument, so null is passed.
                IsAssignableFrom(tselfCtx, t1, t2, null, classGraphObj, ref binding);
            }
        }
    }

    /// <summary>
    /// A class type reference that carries type-argument masks, each of which belongs to the
    /// context holding this reference.
    /// </summary>
    internal class GenericClassTypeRef : ClassTypeRef
    {
        public GenericClassTypeRef(QualifiedName qname, TypeRefMask[] typeArgs)
            : base(qname)
        {
            // A null argument list becomes an empty array, so TypeArguments is never null.
            this.TypeArguments = typeArgs ?? EmptyArray<TypeRefMask>.Instance;
        }

        public override bool Equals(ClassTypeRef other)
        {
            var t = other as GenericClassTypeRef;
            // Only another GenericClassTypeRef with the same name and element-wise equal arguments
            // counts as equal.
            return t != null && t.QualifiedName == QualifiedName && ArrayUtils.Equals<TypeRefMask>(t.TypeArguments, this.TypeArguments);
        }

        public override TypeRefMask[] TypeArguments { get; }

        /// <summary>
        /// Imports each type argument into target at depth nested + 1. Across different contexts
        /// this always allocates a new instance, even when no argument changed.
        /// </summary>
        public override ITypeRef Transfer(ITypeRefContext source, ITypeRefContext target, int nested = 0)
        {
            if (source == target)
            {
                return this;
            }

            //
            var newtargs = new TypeRefMask[TypeArguments.Length];

            for (int i = 0; i < newtargs.Length; i++)
            {
                newtargs[i] = target.AddToContext(source, TypeArguments[i], nested + 1);
            }

            //
            return new GenericClassTypeRef(QualifiedName, newtargs);
        }

        public override bool IsAssignableFrom(ITypeRefContext/*!*/typeCtx, TypeRefMask tmask, IAstNode expression, object classGraphObj, ref TypeRefBinding binding)
        {
            TypeRefContext tcontext = (TypeRefContext)typeCtx;
            Helpers.ClassRefGraph classGraph = (Helpers.ClassRefGraph)classGraphObj;

            bool assignable = false;

            // Only the object types in tmask are examined. Each one either matches this class
            // directly or is searched for among its base types.
            var types = tcontext.GetObjectTypes(tmask);
            foreach (var t in types)
            {
                if (t.QualifiedName == QualifiedName)
                {
                    // Same class: its own type arguments are matched position by position against
                    // this reference's arguments to infer bindings.
                    TypeRefHelpers.IsAssignableFrom(tcontext, TypeArguments, tcontext, t.TypeArguments, classGraph, ref binding);
                    assignable = true;
                    continue;
                }

                Helpers.ClassRefNode node = classGraph[t.QualifiedName];
                // The node is bound with t's type arguments before its base types are walked. That
                // way a base type such as a generic parent carries arguments expressed in t's
                // terms.
                foreach (var mnode in classGraph.GetBaseTypes(node.Bind(classGraph, tcontext, t.TypeArguments)))
                {
                    if (mnode.QualifiedName == QualifiedName)
                    {
                        var bm = mnode as Helpers.BoundClassRefNode;

                        // Bindings are inferred from the base type's bound arguments only when
                        // there are some. These arguments live in the bound node's own context,
                        // which is passed as the actual context.
                        if (bm != null && bm.BoundTypeArguments.Length != 0)
                        {
                            TypeRefHelpers.IsAssignableFrom(tcontext, TypeArguments, bm.TypeRefContext, bm.BoundTypeArguments, classGraph, ref binding);
                        }

                        assignable = true;
                        break;
                    }
                }
            }

            // Even when no class matched, the check succeeds for masks the context reports as any
            // object, a type argument or mixed. In those cases the loop only served to collect
            // bindings.
            return assignable || tcontext.IsAnObject(tmask) || tcontext.IsTypeArgument(tmask) || tcontext.IsMixed(tmask);
        }
    }

    /// <summary>
    /// Represents a structured <c>object &lt;shape&gt;</c> constraint on PHP referencing object type via a shape.
    /// </summary>
    internal sealed class StructuredObjectTypeRef : ClassTypeRef, IStructuredObjectTypeRef
    {
        /// <summary>
        /// Gets enumeration of properties defining the structured type.
        /// </summary>
        public KeyValuePair<TypeRefElementKey, TypeRefMask>[] Properties { get; }

        /// <summary>
        /// Reported as primitive even though it derives from a class type reference.
        /// </summary>
        public override bool IsPrimitiveType => true;

        /// <summary>
        /// The null case becomes an empty array. A non-null array is sorted in place, so the
        /// caller's array is reordered and shared as Properties.
        /// </summary>
        public StructuredObjectTypeRef(KeyValuePair<TypeRefElementKey, TypeRefMask>[]? properties)
            : base(QualifiedName.Object)
        {
            Properties = properties ?? EmptyArray<KeyValuePair<TypeRefElementKey, TypeRefMask>>.Instance;

            // Sorting by StringKey with an ordinal comparison puts equal shapes in the same order,
            // which lets Equals and Transfer work position by position.
            Array.Sort(Properties, (a, b) => string.CompareOrdinal(a.Key.StringKey, b.Key.StringKey));
        }

        public override bool Equals(ClassTypeRef other)
        {
            if (other is StructuredObjectTypeRef t
                && t.Properties.Length == Properties.Length)
            {
                for (int i = 0; i < Properties.Length; i++)
                {
                    // Both the keys and the property types are compared here.
                    if (Properties[i].Key != t.Properties[i].Key || Properties[i].Value != t.Properties[i].Value)
                    {
                        return false;
                    }
                }

                return true;
            }
            
            return false;
        }

        /// <summary>
        /// An empty shape or an unchanged context needs no work. Otherwise the clone keeps the
        /// original Properties untouched while values are replaced.
        /// </summary>
        public override ITypeRef Transfer(ITypeRefContext source, ITypeRefContext target, int nested = 0)
        {
            if (source == target || Properties.Length == 0)
            {
                return this;
            }

            //
            var properties = EnumerationUtils.CloneArray(Properties);
            bool modified = false;

            for (int i = 0; i < properties.Length; i++)
            {
                var type_value = properties[i].Value;
                var target_value = target.AddToContext(source, type_value, nested + 1);
                // The result is replaced only when importing changed the mask, so an unchanged
                // shape returns this rather than a copy.
                if (target_value != type_value)
                {
                    modified = true;
                    properties[i] = new(properties[i].Key, target_value);
                }
            }

            if (modified)
            {
                // The constructor sorts again, but the clone is already in order, so the positions
                // stay the same.
                return new StructuredObjectTypeRef(properties);
            }

            return this;
        }

        /// <summary>
        /// Properties are not compared against tmask. The result depends only on whether the
        /// context reports an object, a type argument or mixed, and binding is never written.
        /// </summary>
        public override bool IsAssignableFrom(ITypeRefContext/*!*/typeCtx, TypeRefMask tmask, IAstNode expression, object classGraphObj, ref TypeRefBinding binding)
        {
            TypeRefContext tcontext = (TypeRefContext)typeCtx;
            Helpers.ClassRefGraph classGraph = (Helpers.ClassRefGraph)classGraphObj;

            bool assignable = false; // false by default

            return assignable || tcontext.IsAnObject(tmask) || tcontext.IsTypeArgument(tmask) || tcontext.IsMixed(tmask);
        }
    }

    /// <summary>
    /// An array type known only by the single mask of its element values.
    /// </summary>
    internal class ArrayTypeRef : ITypeRef
    {
        public ArrayTypeRef(TypeRefMask elementType)
        {
            ElementType = elementType;
        }

        public QualifiedName QualifiedName => QualifiedName.Array;

        public bool IsObject => false;

        public bool IsArray => true;

        public bool IsPrimitiveType => true;

        public bool IsLambda => false;

        public bool IsTemplateArgument => false;

        /// <summary>
        /// Null here, and overridden by the keyed subclass. Equality reads it so that keyed and
        /// unkeyed arrays never compare equal by element type alone.
        /// </summary>
        public virtual KeyValuePair<TypeRefElementKey, TypeRefMask>[]? ArrayItems => null;

        /// <summary>
        /// Type of elements contained in the array.
        /// </summary>
        public TypeRefMask ElementType { get; }

        TypeRefMask[] ITypeRef.TypeArguments => EmptyArray<TypeRefMask>.Instance;

        public TypeRefMask LambdaReturnType => throw new InvalidOperationException();

        public PhpDataType TypeCode => PhpDataType.Array;

        /// <summary>
        /// A void or any element type has nothing to import. When the imported element type turns
        /// out to be any, the shared TypeRefContext.ArrayTypeRef instance is returned instead of a
        /// new one.
        /// </summary>
        public virtual ITypeRef Transfer(ITypeRefContext source, ITypeRefContext target, int nested = 0)
        {
            if (source == target ||
                ElementType.IsVoid || ElementType.IsAnyType)
            {
                return this;
            }

            var et = target.AddToContext(source, ElementType, nested + 1);
            return et.IsAnyType ? TypeRefContext.ArrayTypeRef : new ArrayTypeRef(et);
        }

        /// <summary>
        /// Accepts any mask the context reports as an array, regardless of element type. Element
        /// types are compared only to infer bindings, and that result is ignored.
        /// </summary>
        public virtual bool IsAssignableFrom(ITypeRefContext/*!*/typeCtx, TypeRefMask tmask, IAstNode expression, object classGraphObj, ref TypeRefBinding binding)
        {
            if (typeCtx.IsArray(tmask))
            {
                var t = typeCtx.GetElementType(tmask);
                
                // WARN: Contravariant: We might not check this since arrays are covariant, though bindings should only be inferred from input types

                TypeRefHelpers.IsAssignableFrom(typeCtx, ElementType, t, null, classGraphObj, ref binding);

                return true;
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            // The cast also matches ArrayTypeRefWithKeys, so plain and keyed arrays are compared
            // through the same Equals(ArrayTypeRef).
            return ReferenceEquals(this, obj) || Equals(obj as ArrayTypeRef);
        }

        public override int GetHashCode()
        {
            // ArrayItems are left out of the hash. Equal objects still hash alike because equality
            // also requires equal element types.
            return ~ElementType.GetHashCode();
        }

        public bool Equals(ITypeRef other)
        {
            return Equals(other as ArrayTypeRef);
        }

        /// <summary>
        /// Compares item lists by position, which relies on the keyed constructor having sorted
        /// them. Reference equality covers the case where both lists are null.
        /// </summary>
        static bool ArrayItemsEqual(KeyValuePair<TypeRefElementKey, TypeRefMask>[] x, KeyValuePair<TypeRefElementKey, TypeRefMask>[] y)
        {
            if (x == y)
            {
                return true;
            }

            if (x == null || y == null || x.Length != y.Length)
            {
                return false;
            }

            for (int i = 0; i < x.Length; i++)
            {
                var l = x[i];
                var r = y[i];

                if (l.Key != r.Key || l.Value != r.Value)
                {
                    return false;
                }
            }

            return true;
        }

        public bool Equals(ArrayTypeRef other)
        {
            return
                other != null &&
                other.ElementType == ElementType &&
                ArrayItemsEqual(other.ArrayItems, ArrayItems);
        }
    }

    /// <summary>
    /// Represents an array with annotated element types 
    /// where <see cref="IStructuredTypeRef.Properties"/> contain element types in dimension with their index (or key).
    /// </summary>
    /// <remarks>
    /// For more see https://phpstan.org/writing-php-code/phpdoc-types#array-shapes.
    /// </remarks>
    internal sealed class ArrayTypeRefWithKeys : ArrayTypeRef, IStructuredTypeRef
    {
        /// <summary>
        /// Exposes the sorted items as the structured properties.
        /// </summary>
        KeyValuePair<TypeRefElementKey, TypeRefMask>[] IStructuredTypeRef.Properties => ArrayItems;

        public override KeyValuePair<TypeRefElementKey, TypeRefMask>[] ArrayItems { get; }

        /// <summary>
        /// arrayItems must not be null: it is sorted in place by key and kept as the same array.
        /// </summary>
        public ArrayTypeRefWithKeys(TypeRefMask elementType, KeyValuePair<TypeRefElementKey, TypeRefMask>[] arrayItems)
            : base(elementType)
        {
            ArrayItems = arrayItems;
            Array.Sort(ArrayItems, s_items_comparison);
        }

        /// <summary>
        /// An empty item list also counts as void-or-any only, so Transfer returns this for it.
        /// </summary>
        bool IsAnyTypeOrVoidOnly()
        {
            foreach (KeyValuePair<TypeRefElementKey, TypeRefMask> pair in ArrayItems)
            {
                if (!pair.Value.IsVoidOrAnyType)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same context, or items that are all void or any, return this because there is nothing to
        /// import.
        /// </summary>
        public override ITypeRef Transfer(ITypeRefContext source, ITypeRefContext target, int nested = 0)
        {
            if (source == target)
            {
                return this;
            }

            // most common and simplest case when types are void or any only
            if (IsAnyTypeOrVoidOnly())
            {
                return this;
            }

            var ctx = (TypeRefContext)target;
            // The new element type starts empty and becomes the merge of every imported item type.
            // The result's ElementType is therefore rebuilt from the items instead of being
            // imported from the current ElementType.
            var mask = (TypeRefMask)0;

            //
            var array = new KeyValuePair<TypeRefElementKey, TypeRefMask>[ArrayItems.Length];

            for (int i = 0; i < array.Length; i++)
            {
                var item = ArrayItems[i];
                var elemtype = ctx.AddToContext(source, item.Value, nested + 1);

                // The item keeps its key and carries the element type imported into the target
                // context.
                array[i] = ValueUtils.With(item, elemtype);

                mask = TypeRefContextExtensions.MergeMixedAware(ctx, mask, elemtype);
            }

            return new ArrayTypeRefWithKeys(mask, array);
        }

        /// <summary>
        /// Keys and per-item types are not checked; any array mask passes, just as in the base
        /// class.
        /// </summary>
        public override bool IsAssignableFrom(ITypeRefContext/*!*/typeCtx, TypeRefMask tmask, IAstNode expression, object classGraphObj, ref TypeRefBinding binding)
        {
            return base.IsAssignableFrom(typeCtx, tmask, expression, classGraphObj, ref binding);
        }

        /// <summary>
        /// Orders items with the key's own CompareTo, whereas object shapes sort by ordinal
        /// StringKey.
        /// </summary>
        static readonly Comparison<KeyValuePair<TypeRefElementKey, TypeRefMask>> s_items_comparison = (a, b) => a.Key.CompareTo(b.Key);
    }

    /// <summary>
    /// Represents a primitive PHP data type.
    /// </summary>
    internal class PrimitiveTypeRef : ITypeRef
    {
        /// <summary>
        /// A single type code identifies the type. No context masks are held, so Transfer can
        /// always return this.
        /// </summary>
        readonly PhpDataType _code;

        public PrimitiveTypeRef(PhpDataType code)
        {
            _code = code;
        }

        /// <summary>
        /// An unmapped code throws ArgumentException only when this property is read, not in the
        /// constructor.
        /// </summary>
        public QualifiedName QualifiedName
        {
            get
            {
                switch (_code)
                {
                    case PhpDataType.Null: return QualifiedName.Null;
                    case PhpDataType.Bool: return QualifiedName.Bool;
                    case PhpDataType.Int: return QualifiedName.Int;
                    case PhpDataType.Float: return QualifiedName.Float;
                    case PhpDataType.String: return QualifiedName.String;
                    case PhpDataType.Array: return QualifiedName.Array;
                    case PhpDataType.Object: return QualifiedName.Object;
                    case PhpDataType.Resource: return QualifiedName.Resource;
                    case PhpDataType.Callable: return QualifiedName.Callable;
                    case PhpDataType.Mixed: return QualifiedName.Mixed;
                    case PhpDataType.Never: return QualifiedName.Never;
                    default: throw new ArgumentException();
                }
            }
        }

        public bool IsObject => _code == PhpDataType.Object;

        public bool IsArray => _code == PhpDataType.Array;

        public bool IsPrimitiveType => true;

        public bool IsLambda => _code == PhpDataType.Callable;

        public bool IsTemplateArgument => false;

        public KeyValuePair<TypeRefElementKey, TypeRefMask>[]? ArrayItems => null;

        /// <summary>
        /// Without further information, element and lambda return types are reported as any type.
        /// </summary>
        public TypeRefMask ElementType => TypeRefMask.AnyType;

        TypeRefMask[] ITypeRef.TypeArguments => EmptyArray<TypeRefMask>.Instance;

        public TypeRefMask LambdaReturnType => TypeRefMask.AnyType;

        public PhpDataType TypeCode => _code;

        public ITypeRef Transfer(ITypeRefContext source, ITypeRefContext target, int nested = 0)
        {
            return this;
        }

        public bool IsAssignableFrom(ITypeRefContext/*!*/typeCtx, TypeRefMask tmask, IAstNode expression, object classGraphObj, ref TypeRefBinding binding)
        {
            // An any-type mask is accepted by every primitive, including Never, because this check
            // runs before the switch.
            if (tmask.IsAnyType)
            {
                return true;
            }

            switch (TypeCode)
            {
                case PhpDataType.Null:
                    return typeCtx.IsNull(tmask);
                case PhpDataType.Bool:
                    // Bool also accepts integers, so an int argument passes a bool check. Int and
                    // float each accept any number.
                    return typeCtx.IsBoolean(tmask) || typeCtx.IsInteger(tmask);
                case PhpDataType.Int:
                    return typeCtx.IsNumber(tmask);
                case PhpDataType.Float:
                    return typeCtx.IsNumber(tmask);
                case PhpDataType.String:
                    // Whether tmask converts to string is decided by the type helpers using the
                    // class graph, so the graph object must be a ClassRefGraph here.
                    return Helpers.TypeHelpers.IsImplicitConversionToString(tmask, (TypeRefContext)typeCtx, (Helpers.ClassRefGraph)classGraphObj);
                    
                case PhpDataType.Array:
                    return typeCtx.IsArray(tmask);
                case PhpDataType.Object:
                    return typeCtx.IsObject(tmask);
                case PhpDataType.Resource:
                    return typeCtx.IsResource(tmask);
                    
                case PhpDataType.Callable:
                    return Helpers.TypeHelpers.IsCallable(tmask, (TypeRefContext)typeCtx, (Helpers.ClassRefGraph)classGraphObj);
                case PhpDataType.Mixed:
                    return true;
                case PhpDataType.Never:
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Hashing and equality use only the type code, so separate instances for the same code are
        /// interchangeable.
        /// </summary>
        public override int GetHashCode() => (int)_code;

        public override bool Equals(object? obj) => ReferenceEquals(this, obj) || Equals(obj as PrimitiveTypeRef);

        public bool Equals(ITypeRef? other) => Equals(other as PrimitiveTypeRef);
        
        public bool Equals(PrimitiveTypeRef? other) => (other is not null && other._code == this._code);
    }
}
