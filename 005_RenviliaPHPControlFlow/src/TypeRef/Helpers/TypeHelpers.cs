/*
 * Answers type questions for control-flow analysis: member visibility from a scope, assignability
 * between TypeRefMask values, conversion to string, and whether a type can be called, indexed,
 * iterated or thrown. It also resolves Generator type arguments and renders type specs and hints
 * as text. Most predicates read the mask bits through a TypeRefContext and look up class
 * descriptors and inheritance in a ClassRefGraph. IsAssignableFrom combines the smaller
 * predicates: cheap mask checks come first, then conversion rules picked by strict_types, then
 * object bounds checked through the graph. The text-rendering methods pass a callback to
 * TypeNameReduce.Reduce, which resolves each name through template variables, aliases and the
 * naming context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.ControlFlow.Analysis;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers
{
    public static class TypeHelpers
    {
        /// <summary>
        /// Public members pass at once. When newScope is supplied, it alone decides, and typeCtx is
        /// ignored: an empty scope accepts, a private member needs an exact class-name match, and
        /// anything else goes to the protected check. When newScope is null, the scope comes from
        /// typeCtx instead.
        /// </summary>
        public static bool IsVisible(this ITableTypeMember member, QualifiedName declaringClass, TypeDecl typeCtx, QualifiedName? newScope, ClassRefGraph graph)
        {
            var visibility = SyntaxFacts.Visibility(member.MemberAttributes);
            if (visibility == PhpMemberAttributes.Public)
            {
                return true;
            }

            if (newScope != null)
            {
                var targetscope = newScope.Value;
                if (SyntaxFacts.IsEmpty(targetscope))
                {
                    // resolving type on unbounded new expression, accept the visibility (see cases like test_intraprocedural_unbounded_new)
                    return true;
                }
                if (visibility == PhpMemberAttributes.Private)
                {
                    return declaringClass == targetscope;
                }
                else
                {
                    // This is reached with a non-null scope, so the target scope is checked
                    // rather than the type context.
                    return IsProtectedVisible(member, declaringClass, targetscope, graph);
                }
            }
            else
            {
                //new is defined in code
                if (typeCtx is null)
                {
                    // With no type context, any non-public member is rejected.
                    return false;
                }
                // Inside a trait context, every non-public member, private or protected, is
                // accepted without looking at the declaring class.
                if (typeCtx.MemberAttributes.IsTrait())
                {
                    return true;
                }

                if (visibility == PhpMemberAttributes.Private)
                {
                    // Private visibility needs the exact declaring class; a subclass of the
                    // declaring class does not qualify.
                    return declaringClass == typeCtx.QualifiedName;
                }
                else
                {
                    return IsProtectedVisible(member, declaringClass, typeCtx.QualifiedName, graph);
                }
            }
        }

        /// <summary>
        /// A protected member is visible when the declaring class and the scope class are related
        /// in either direction. Example: B extends A and A declares protected f; from scope B,
        /// IsAssignableFrom(A, B) holds, so the result is true. Unrelated classes can still pass
        /// for functions, through another prototype of the same name whose owner is assignable to
        /// the scope class.
        /// </summary>
        private static bool IsProtectedVisible(this ITableTypeMember member, QualifiedName declaringClass, QualifiedName scopeClass, ClassRefGraph graph)
        {
            if (graph.IsAssignableFrom(declaringClass, scopeClass) || graph.IsAssignableFrom(scopeClass, declaringClass))
            {
                return true;
            }
            //typeof(Members) may be not reliable enough
            //we obly need to check for functions (including constructor)
            //   - case 1: abstract function overrides a procted function, calling the abstract function - such call should be visible as it would call the procted function
            //   - case 2: function hides a non-static function from another class - in such a case this->f() and self::f() will be diffrent function
            //     so we just need to include the both
            else if (member is ITableFunction)
            {
                // TryFindPrototypes may return null. In that case the loop is skipped and the
                // result is false.
                var prototypes = graph.TryFindPrototypes(declaringClass, member.MemberName);
                if (prototypes != null)
                {
                    for (int i = 0; i < prototypes.Count; i++)
                    {
                        // The member itself is skipped, because its own declaring class was
                        // already tested by the first condition.
                        if (!ReferenceEquals(prototypes[i], member) //skip self
                            && graph.IsAssignableFrom(prototypes[i].MemberOf, scopeClass))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets value indicating a type of right side operand can be assigned to a value of type from the left side operand.
        /// </summary>
        public static bool IsAssignableFrom(this TypeRefMask totype, TypeRefMask fromtype, TypeRefContext ctx, ClassRefGraph graph, bool strict_types = false)
        {
            // Shifting all 64 bits right by two leaves the low 62 bits set. The top two bits of
            // the masks are therefore ignored, so they never count as a shared type in the test
            // below.
            const ulong primitivesMask = 0xFFFFFFFFFFFFFFFFUL >> 2;

            // arg -> arg
            // int -> int
            // array -> array
            if (((ulong)totype & (ulong)fromtype & primitivesMask) != 0)
            {
                // Any type bit present in both masks is enough. Example: int|string to int shares
                // the int bit and is accepted without further checks.
                return true;
            }

            // mixed -> any
            // any -> mixed
            if (ctx.IsMixed(totype | fromtype))
            {
                return true;
            }

            // object -> object
            if (ctx.IsAnObject(totype | fromtype) && ctx.IsObject(totype) && ctx.IsObject(fromtype))
            {
                // Both sides are objects and the union includes the generic object type, so the
                // concrete classes are not compared.
                return true;
            }

            // array/void -> array
            if (ctx.IsArray(totype) && ctx.IsArray(fromtype))
            {
                return true;
            }

            // lambda/void -> lambda
            // string/void -> lambda
            // array/void -> lambda
            if (ctx.IsLambda(totype) && IsCallable(fromtype, ctx, graph))
            {
                // The source only has to be callable; the checks are in IsCallable below.
                return true;
            }

            // strict_types picks the narrower rule set. In strict mode, numbers only widen from
            // int to int|float, and strings are only accepted from strings or from objects with
            // __toString. In coercive mode, any number or bool converts to any number or bool, and
            // most primitives convert to string.
            if (strict_types)
            {
                // Allow numeric widening conversions (int -> float) in strict types mode
                if (IsStrictNumericConversion(fromtype, totype, ctx))
                {
                    // Example: int to float passes here; float to int does not, and falls through
                    // to the object-bound check.
                    return true;
                }

                // Allow conversion to string allowed from certain types (ints, floats, bools, null, __toString interfaces)
                // https://wiki.php.net/rfc/scalar_type_hints_v5#coercive_typing_vs_strict_typing
                if (ctx.IsString(totype) && IsStrictConversionToString(fromtype, ctx, graph))
                {
                    return true;
                }
            }
            else
            {
                // implicit numeric conversions (int, bool, float, null) -> ...
                if (IsImplicitNumericConversion(fromtype, totype, ctx))
                {
                    return true;
                }

                // Allow conversion to string allowed from certain types (ints, floats, bools, null, __toString interfaces)
                // https://wiki.php.net/rfc/scalar_type_hints_v5#coercive_typing_vs_strict_typing
                if (ctx.IsString(totype) && IsImplicitConversionToString(fromtype, ctx, graph))
                {
                    return true;
                }
            }

            // Both masks are reduced to their class bounds, and the graph compares them only when
            // each side has at least one bound.
            var tobounds = ctx.GetObjectTypes(totype);
            var frombounds = ctx.GetObjectTypes(fromtype);

            if (!tobounds.IsEmpty && !frombounds.IsEmpty)
            {
                // Comparing with false, rather than testing for true, lets any result other than
                // false count as assignable.
                if (graph.IsAssignableFrom(tobounds, frombounds, true) != false)
                {
                    return true;
                }
            }


            // fromtype can be assigned to a T<X>
            // NOTE: we don't have chance to resolve T<> by ourselves
            if (ctx.IsTypeArgument(totype | fromtype))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Coercive numeric rule: both sides only need to be some mix of int, float and bool, so
        /// float to int or bool to int is accepted here.
        /// </summary>
        static bool IsImplicitNumericConversion(TypeRefMask fromtype, TypeRefMask totype, TypeRefContext ctx) =>
            ctx.IsNumberOrBool(fromtype) &&
            ctx.IsNumberOrBool(totype);

        /// <summary>
        /// Only three pairs pass: int to any number type, float to float, and bool to bool.
        /// </summary>
        static bool IsStrictNumericConversion(TypeRefMask fromtype, TypeRefMask totype, TypeRefContext ctx)
        {
            // int -> int|float
            if (ctx.IsInteger(fromtype) && ctx.IsNumber(totype))
                return true;
            // float -> float
            if (ctx.IsDouble(fromtype) && ctx.IsDouble(totype))
                return true;
            // bool -> bool
            if (ctx.IsBoolean(fromtype) && ctx.IsBoolean(totype))
                return true;
            return false;
        }

        /// <summary>
        /// Returns <c>true</c> if given type can be implicitly parsed into a string (when no strict types enabled).
        /// </summary>
        internal static bool IsImplicitConversionToString(this TypeRefMask fromtype, TypeRefContext ctx, ClassRefGraph graph)
        {
            // The mask must be primitive and keep at least one bit once its array types are
            // removed. A mask of arrays only leaves zero and falls through. A mask like int|array
            // passes because the int bit remains.
            if (ctx.IsPrimitiveType(fromtype) && ((ulong)fromtype & ~(ulong)ctx.GetArraysFromMask(fromtype)) != 0)
            {
                // conversion from (int|float|bool)|null|resource -> string
                return true;
            }
            if (fromtype.IsVoid)
            {
                // void -> string
                return true;
            }
            // After the primitive and void cases, only objects whose class or interface declares
            // __toString remain convertible.
            return IsObjectConvertibleToString(fromtype, ctx, graph);
        }

        /// <summary>
        /// Returns <c>true</c> if given type can be strictly parsed into a string (when strict types enabled).
        /// </summary>
        internal static bool IsStrictConversionToString(this TypeRefMask fromtype, TypeRefContext ctx, ClassRefGraph graph)
        {
            return
                ctx.IsString(fromtype) ||
                IsObjectConvertibleToString(fromtype, ctx, graph);
        }

        /// <summary>
        /// The long parse comes first, so "42" gives ivalue 42 and dvalue 42.0. "1.5" fails as an
        /// integer and parses as the double 1.5, with ivalue truncated to 1. "1e3" fails
        /// NumberStyles.Integer and becomes 1000.0. Both parses use the invariant culture, so a
        /// comma decimal separator is not accepted. On failure, both out values are left at zero by
        /// the TryParse calls.
        /// </summary>
        public static bool IsNumber(string str, out double dvalue, out long ivalue)
        {
            if (long.TryParse(str, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out ivalue))
            {
                dvalue = ivalue;
                return true;
            }
            else if (double.TryParse(str, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out dvalue))
            {
                ivalue = (long)dvalue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each class bound of the mask is looked up in the graph, and the first bound with
        /// __toString ends the search with true. For interfaces, abstract classes and traits,
        /// HasMethod receives true as its second argument.
        /// </summary>
        internal static bool IsObjectConvertibleToString(TypeRefMask fromtype, TypeRefContext ctx, ClassRefGraph graph)
        {
            // any descendant of object with user-defined implementation of __toString (classes and interfaces)
            if (ctx.IsObject(fromtype))
            {
                var bounds = ctx.GetObjectTypes(fromtype);

                foreach (var item in bounds)
                {
                    var qname = item.QualifiedName;
                    var tdesc = graph[qname];

                    if (tdesc.HasMethod(NameUtils.SpecialNames.__toString, tdesc.IsInterface || tdesc.IsAbstract || tdesc.IsTrait, graph))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Determines whether this type mask contains nothing else but array elements without its type defined.
        /// The associated phpdoc may be "@var array[] $x" or "var_export([],1)" returning PHPDoc type "int[]".
        /// In other terms "@var array[] $x" also matches with $x from the code "$x = [];".
        /// Null or void is not evaluated to be empty array.
        /// </summary>
        internal static bool IsEmptyArray(this TypeRefMask tmask, TypeRefContext ctx)
        {
            // The mask must consist solely of array types, and zero is excluded. Example: a mask
            // from "$x = []" whose element type is void returns true. array|null fails because the
            // arrays differ from the whole mask.
            var arrays = ctx.GetArraysFromMask(tmask);
            if (arrays == tmask && arrays != (TypeRefMask)0ul) // and not nulll or void
            {
                foreach (var t in ctx.GetTypes(arrays))
                {
                    // One array with a known element type is enough to make the result false.
                    if (!t.ElementType.IsVoid) return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if a value can be a class name.
        /// </summary>
        /// <param name="value">A string to be tested.</param>
        /// <returns>True iff <paramref name="value"/> is a syntactically valid class name in PHP.</returns>
        public static bool IsValidClassName(ReadOnlySpan<char> value)
        {
            // char.IsNumber also covers non-ASCII numeric characters, so any of them at the start
            // rejects the name.
            if (value.IsEmpty || char.IsNumber(value[0]))
            {
                return false;
            }

            // class name can not contain spaces and some special chars which are used as delimiters in some functions parsing phpdoc type annotation
            if (value.IndexOfAny(" \t\r\n,./-<>(){}[]".AsSpan()) >= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null string becomes an empty span through AsSpan and is rejected like an empty name.
        /// </summary>
        internal static bool IsValidClassName(string value) => IsValidClassName(value.AsSpan());

        /// <summary>
        /// Returns <c>true</c> if given type can be called as a function.
        /// </summary>
        internal static bool IsCallable(this TypeRefMask type, TypeRefContext ctx, ClassRefGraph graph)
        {
            // Lambdas, strings and arrays are accepted on their kind alone, without checking that
            // a named function or method exists.
            if (ctx.IsLambda(type) ||
                ctx.IsString(type) ||
                ctx.IsArray(type))
            {
                return true;
            }

            if (ctx.IsAnObject(type))
            {
                // The generic object type counts as callable. Concrete class bounds are only
                // examined when the mask is not the generic object.
                return true;
            }
            else
            {
                foreach (var item in ctx.GetObjectTypes(type))
                {
                    var tdesc = graph[item.QualifiedName];
                    // A bound passes if it is Closure or assignable to it, or if it declares
                    // __invoke.
                    if (graph.IsAssignableFrom(NameUtils.SpecialNames.Closure, tdesc) || tdesc.HasMethod(NameUtils.SpecialNames.__invoke, tdesc.IsInterface || tdesc.IsAbstract || tdesc.IsTrait, graph))
                    {
                        return true;
                    }

                    //  If the type is a closure which has specified parameter types, EG. `Closure(int):string`, then it is callable.
                    if (type.IsHint && item.QualifiedName.Name == NameUtils.SpecialNames.Closure.Name)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Determines if the given type is allowed to be accessed with array access operator <c>[]</c>.
        /// </summary>
        internal static bool HasArrayAccess(TypeRefMask type, TypeRefContext ctx, ClassRefGraph graph)
        {
            // Void, array, string and mixed masks are indexable without looking at any classes.
            if (type.IsVoid || ctx.IsArray(type) || ctx.IsString(type) || ctx.IsMixed(type))
            {
                return true;
            }

            if (ctx.IsObject(type))
            {
                var bounds = ctx.GetObjectTypes(type);

                foreach (var tbound in bounds)
                {
                    // Classes implementing ArrayAccess, and SimpleXMLElement or its subclasses,
                    // support the [] operator.
                    if (graph.IsAssignableFrom(NameUtils.SpecialNames.ArrayAccess, tbound.QualifiedName) || graph.IsAssignableFrom(NameUtils.SpecialNames.SimpleXMLElement, tbound.QualifiedName))
                    {
                        return true;
                    }

                    // any descendant interface? is passed->method($arrayAccess["a"])
                    if (graph[tbound.QualifiedName].IsInterface)
                    {
                        return true;
                    }
                }
            }

            // An unresolved type argument is accepted, because its real type is not known here.
            if (ctx.IsTypeArgument(type))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if given type has any subclass with a defined <c>__destruct()</c> method.
        /// </summary>
        internal static bool HasDestructor(TypeRefMask type, TypeRefContext ctx, ClassRefGraph graph)
        {
            // A mask without class bounds yields nothing to enumerate, so the result is false.
            var bounds = ctx.GetObjectTypes(type);

            foreach (var tbound in bounds)
            {
                var tdesc = graph[tbound.QualifiedName];
                // Each bound's own descriptor is asked for the destructor, passing false as the
                // second argument in every case.
                if (tdesc.HasMethod(Renvilia.PHP.Syntax.Name.SpecialMethodNames.Destruct, false, graph))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any object is accepted without a Traversable check, in line with PHP's foreach over an
        /// object's properties.
        /// </summary>
        internal static bool IsForeachable(TypeRefMask type, TypeRefContext ctx, ClassRefGraph graph)
        {
            if (ctx.IsObject(type))
                return true;

            return type.IsVoid || ctx.IsArray(type) || ctx.IsTypeArgument(type) || ctx.IsMixed(type);
        }

        /// <summary>
        /// This is stricter than IsForeachable: an object needs at least one bound assignable to
        /// Traversable.
        /// </summary>
        internal static bool IsTraversable(TypeRefMask type, TypeRefContext ctx, ClassRefGraph graph)
        {
            if (type.IsAnyType || type.IsVoid || ctx.IsArray(type))
                return true;

            if (ctx.IsObject(type))
            {
                var bounds = ctx.GetObjectTypes(type);

                foreach (var tbound in bounds)
                {
                    if (graph.IsAssignableFrom(NameUtils.SpecialNames.Traversable, tbound.QualifiedName))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Any-type and void pass. An object mask passes if any single bound is throwable or cannot
        /// be resolved in the graph.
        /// </summary>
        internal static bool IsThrowableTypeOrUnknown(TypeRefMask type, TypeRefContext ctx, ClassRefGraph graph)
        {
            if (type.IsAnyType || type.IsVoid)
                return true;

            if (ctx.IsObject(type))
            {
                var bounds = ctx.GetObjectTypes(type);

                foreach (var tbound in bounds)
                {
                    if (IsThrowableTypeOrUnknown(tbound.QualifiedName, graph))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        internal static bool IsThrowableTypeOrUnknown(QualifiedName type, ClassRefGraph graph)
        {
            //class since PHP 7: Throwable interface
            //Exception and Error since PHP 5.0
            var tdesc = graph[type];
            // A class name missing from the graph is accepted rather than reported as
            // non-throwable.
            if (!tdesc.Exists)
                return true;   // unknown

            // Both Throwable and Exception are tested, so a hierarchy that only reaches Exception
            // is also accepted.
            if (graph.IsAssignableFrom(NameUtils.SpecialNames.Throwable, tdesc) ||
                graph.IsAssignableFrom(NameUtils.SpecialNames.Exception, tdesc))
                return true;

            return false;
        }

        /// <summary>
        /// Gets value indicating the type is <c>class@anonymous</c>.
        /// </summary>
        public static bool IsAnonymousType(this ITypeRef tref) => tref is ClassTypeRef && tref.QualifiedName.IsSimpleName
            && tref.QualifiedName.Name.Value.StartsWith("class@anonymous", StringComparison.Ordinal);

        /// <summary>
        /// Returns <c>true</c> if the expression has string or mixed type value at runtime.
        /// Used by FCC and simple callable creation operator.
        /// </summary>
        public static bool IsStringOrMixed(this Expression expression, TypeRefContext ctx)
        {
            // A null expression is false. Otherwise the expression's stored TypeInfoValue is read
            // as a mask and must contain a string or be the any type.
            return
                expression != null &&
                (ctx.IsString((TypeRefMask)expression.TypeInfoValue) ||
                ((TypeRefMask)expression.TypeInfoValue).IsAnyType);
        }

        /// <summary>
        /// Each pseudo type is recognized in two forms: as a parsed primitive type ref, or as a
        /// translated ref whose original was a class ref with the matching name.
        /// </summary>
        public static bool IsNullPseudoType(Renvilia.PHP.Syntax.Ast.TypeRef tref) => IsPrimitiveType(tref, Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef.PrimitiveType.@null, QualifiedName.Null);
        public static bool IsFalsePseudoType(Renvilia.PHP.Syntax.Ast.TypeRef tref) => IsPrimitiveType(tref, Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef.PrimitiveType.@false, QualifiedName.False);
        public static bool IsTruePseudoType(Renvilia.PHP.Syntax.Ast.TypeRef tref) => IsPrimitiveType(tref, Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef.PrimitiveType.@true, QualifiedName.True);

        /// <summary>
        /// Any other kind of type ref returns false.
        /// </summary>
        private static bool IsPrimitiveType(Renvilia.PHP.Syntax.Ast.TypeRef tref, Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef.PrimitiveType ptype, QualifiedName qname)
        {
            if (tref is Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef ptref)
            {
                return ptref.PrimitiveTypeName == ptype;
            }
            if (tref is TranslatedTypeRef ttref)
            {
                return ttref.OriginalType is Renvilia.PHP.Syntax.Ast.ClassTypeRef ctref && ctref.ClassName.Equals(qname);
            }

            return false;
        }

        public static bool IsStringOnly(this TypeRefMask tmask, ITypeRefContext ctx)
        {
            // ctx must be a TypeRefContext, because the cast throws otherwise. The string part
            // must equal the whole mask with flags removed, so string|null gives false.
            return ((TypeRefContext)ctx).IsString(tmask, out var strings) && strings.WithoutFlags == tmask.WithoutFlags;
        }

        public static bool IsThisType(this TypeRefContext ctx, IRoutine routine, TypeRefMask tmask)
        {
            // Any-type and void masks never count as $this, even inside an instance routine.
            if (tmask.IsAnyType || tmask.IsVoid)
                return false;

            if (routine.HasThisVariable())
            {
                var t = routine.TypeCtx;
                if (t != null)
                {
                    // Only an exact match with the routine's type context counts, so a subclass
                    // bound does not match.
                    foreach (var ct in ctx.GetObjectTypes(tmask))
                    {
                        if (ct.QualifiedName == t.QualifiedName)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// All four outputs start as the zero mask. Each Generator bound's arguments are added in
        /// by union. The result is false when no bound is Generator, and the outputs then stay
        /// zero.
        /// </summary>
        public static bool ResolveGeneratorSignature(this TypeRefContext ctx, TypeRefMask tmask, out TypeRefMask tkey, out TypeRefMask tvalue, out TypeRefMask tsend, out TypeRefMask treturn)
        {
            tkey = tvalue = tsend = treturn = (TypeRefMask)0ul;

            var any = false;
            foreach (var ct in ctx.GetObjectTypes(tmask))
            {
                if (ct.QualifiedName.Equals(NameUtils.SpecialNames.Generator))
                {
                    ResolveGeneratorSignature(ctx, ct.TypeArguments, out var tk, out var tv, out var ts, out var tr);
                    tkey |= tk;
                    tvalue |= tv;
                    tsend |= ts;
                    treturn |= tr;
                    any = true;
                }
            }

            return any;
        }

        /// <param name="targs">
        /// Generator<TKey, TValue, TSend, TReturn>
        /// </param>
        public static void ResolveGeneratorSignature(this TypeRefContext ctx, TypeRefMask[] targs, out TypeRefMask tkey, out TypeRefMask tvalue, out TypeRefMask tsend, out TypeRefMask treturn)
        {
            // Positions that are not supplied default to the any type.
            tkey = tvalue = tsend = treturn = TypeRefMask.AnyType;

            // The one-argument form gives the value type, with an int key. Example:
            // Generator<string> gives key int, value string, and send and return any.
            if (targs.Length == 1)
            {
                // Generator<TValue>
                tkey = ctx.GetIntTypeMask();
                tvalue = targs[0];
            }
            else
            {
                // Generator<TKey, TValue, TSend, TReturn>
                tkey    = targs.Length > 0 ? targs[0] : TypeRefMask.AnyType;
                tvalue  = targs.Length > 1 ? targs[1] : TypeRefMask.AnyType;
                tsend   = targs.Length > 2 ? targs[2] : TypeRefMask.AnyType;
                treturn = targs.Length > 3 ? targs[3] : TypeRefMask.AnyType;
            }
        }

        /// <summary>
        /// The enumerable yields the base class name first, then each implemented interface name in
        /// declared order.
        /// </summary>
        public static ExtendsEnumerable EnumerateExtends(this ITableType type) => new ExtendsEnumerable(type);

        public readonly struct ExtendsEnumerable
        {
            readonly ITableType _type; //cannot be null
            internal ExtendsEnumerable(ITableType type) => _type = type;
            public ExtendsEnumerator GetEnumerator() => new ExtendsEnumerator(_type);
        }
        /// <summary>
        /// _index -1 means the base class has not been offered yet. Afterwards, _index points at
        /// the next interface. Entries without a value are skipped at both stages.
        /// </summary>
        public ref struct ExtendsEnumerator
        {
            int _index;
            QualifiedNameSpec _current;
            QualifiedNameSpec _bclass;
            QualifiedNameSpec[] _ifaces;

            public ExtendsEnumerator(ITableType type)
            {
                _index = -1;
                // A null type gives an empty base and no interfaces, so MoveNext returns false at
                // once.
                _bclass = type != null ? type.BaseClassName : QualifiedNameSpec.Empty;
                _ifaces = type != null ? type.Implements : QualifiedNameSpec.EmptyArray;
                _current = QualifiedNameSpec.Empty;
            }

            public QualifiedNameSpec Current => _current;
            public bool MoveNext()
            {
                // On the first call the base class is yielded if present; otherwise control falls
                // through to the interfaces. Example: no base class and interfaces [I, J] yields
                // I, then J, then false.
                if (_index < 0)
                {
                    _index = 0;
                    _current = _bclass;
                    if (_current.HasValue)
                    {
                        return true;
                    }
                }

                while (_ifaces != null && _index < _ifaces.Length)
                {
                    _current = _ifaces[_index++];
                    if (_current.HasValue)
                    {
                        return true;
                    }
                }

                // Current is cleared after the last element.
                _current = QualifiedNameSpec.Empty;
                return false;
            }

            public void Reset()
            {
                // After Reset, the next MoveNext starts again with the base class. Current keeps
                // its old value until then.
                _index = -1;
            }
        }

        /// <summary>
        /// Converts <see cref="QualifiedNameSpec"/> to string.
        /// </summary>
        public static string ReduceTypeSpec(this QualifiedNameSpec tspec, ILangElement element)
        {
            // The TypeSpec text is preferred when present; otherwise the plain qualified name is
            // used. A spec without a value gives an empty string.
            return tspec.HasValue
                ? tspec.TypeSpec.HasValue
                    ? tspec.TypeSpec.ReduceTypeSpec(element)
                    : tspec.QualifiedName.ToString()
                : string.Empty;
        }

        /// <summary>
        /// Each type name found in the spec text goes through the callback. element is passed as
        /// the state argument and read back from obj, so the lambda uses no captured variables.
        /// </summary>
        public static string ReduceTypeSpec(this TypeSpec tspec, ILangElement element)
        {
            return tspec.HasValue
                ? TypeNameReduce.Reduce(tspec.Value.AsSpan(), (tname, obj) =>
                {
                    var langElement = (ILangElement)obj;

                    if (string.IsNullOrEmpty(tname))
                    {
                        return string.Empty;
                    }

                    // A leading backslash marks a fully qualified name, which is returned without
                    // it: "\Foo\Bar" becomes "Foo\Bar".
                    if (tname[0] == '\\')
                    {
                        return tname.Substring(1);
                    }

                    if (PHPDoc.IsKnownType(tname))
                    {
                        return tname;
                    }

                    if (tname == Renvilia.PHP.Syntax.Name.StaticClassName.Value || tname == Renvilia.PHP.Syntax.Name.SelfClassName.Value || tname == Renvilia.PHP.Syntax.Name.ParentClassName.Value)
                    {
                        return tname;
                    }

                    // Only unqualified names are looked up as template variables of the element.
                    if (tname.IndexOf('\\') < 0 && TemplateTypeHelpers.TryGetTemplateVar(langElement, new Renvilia.PHP.Syntax.Name(tname), out var tvar))
                    {
                        if (tvar.Tag.IsTemplateTypeArgument)
                        {
                            return tname;
                        }

                        // A type alias definition that is not an import is expanded by reducing
                        // the alias's own type text recursively with the same element.
                        if (!tvar.Tag.IsImportType(out var importTypeNaming, out var importTypeClassName) &&
                            tvar.Tag.IsTypeAliasDefinition &&
                            tvar.Tag.TypeName != null)
                        {
                            var typeDesc = tvar.Tag.TypeName;
                            return ReduceTypeSpec(new TypeSpec(typeDesc), langElement);
                        }

                        return tname;
                    }


                    var naming = NameUtils.GetNamingContext(langElement);
                    // Without a naming context, the name is returned as written.
                    if (naming == null || NameUtils.IsEmpty(naming))
                        return tname;

                    var qname = NameUtils.MakeQualifiedName(tname, false);
                    // Otherwise aliases and the current namespace of the element's naming context
                    // are applied.
                    qname = QualifiedName.TranslateAlias(qname, AliasKind.Type, naming.Aliases, naming.CurrentNamespace);
                    return qname.ToString();
                }, element)
                : string.Empty;
        }

        /// <summary>
        /// Converts to <see cref="TypeRefMask"/> while considering template types.
        /// </summary>
        public static TypeRefMask GetTypeMask(this TypeHintValue thint, ITypeRefContext ctx, ITypeContext types = null, ICallSiteContext binding = null)
        {
            // int|T<int,...>|...
            if (thint.HasValue)
            {
                // A parsed type ref is preferred over the raw TypeName text. When supplied, types
                // overrides the hint's own type context in both paths.
                if (thint.TypeRefOptional != null)
                {
                    var tmask = ctx.GetTypeMask(thint.TypeRefOptional, types ?? thint.TypeContext, binding); // resolve TypeSpec, considering template types
                    if (thint.IsExplicitlyNullable)
                    {
                        // An explicitly nullable hint such as "?int" adds the null type to the
                        // resolved mask.
                        tmask |= ctx.GetNullTypeMask();
                    }

                    return tmask;
                }

                return TypeRefContextExtensions.GetTypeMask(ctx, thint.TypeName.AsSpan(), thint.Naming, types ?? thint.TypeContext, binding, false);
            }
            else
            {
                // A hint with no value means no declared type, so the any type is returned.
                return TypeRefMask.AnyType;
            }
        }

        public static bool IsNever(this TypeHintValue thint)
        {
            return
                thint.TypeRefOptional == null
                    ? thint.TypeName == PHPDoc.NeverTypeName
                    : thint.TypeRefOptional is Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef p &&
                      p.PrimitiveTypeName == Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef.PrimitiveType.never;
        }
        public static bool IsVoid(this TypeHintValue thint)
        {
            return
                thint.TypeRefOptional == null
                    ? thint.TypeName == "void"
                    : thint.TypeRefOptional is Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef p &&
                      p.PrimitiveTypeName == Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef.PrimitiveType.@void;
        }

        public static string ToString(this TypeHintValue thint, ITypeContext types = null, ICallSiteContext binding = null, bool consolidateArrays = false, bool enableTypeArgs = true, NamingContext targetNamingContext = null, TypeRefContext.QualifiedNameToStringType fqnType = TypeRefContext.QualifiedNameToStringType.FQN)
        {
            // A hint with no value gives null, not an empty string. Template type names are
            // resolved only in the raw-text path; the parsed-ref path sets EnableTemplateTypeNames
            // to false.
            return thint.HasValue
                ? thint.TypeRefOptional != null
                    ? TypeNameReduce.Reduce(thint.TypeRefOptional, ReduceTypeName, new ReduceTypeNameState
                    {
                        Types = types ?? thint.TypeContext,
                        Naming = thint.Naming,
                        Binding = binding,
                        EnableTemplateTypeNames = false,
                        TargetNamingContext = targetNamingContext,
                        FqnType = fqnType
                    }, consolidateArrays, enableTypeArgs)
                    : TypeNameReduce.Reduce(thint.TypeName.AsSpan(), ReduceTypeName, new ReduceTypeNameState
                    {
                        Types = types ?? thint.TypeContext,
                        Naming = thint.Naming,
                        Binding = binding,
                        EnableTemplateTypeNames = true,
                        TargetNamingContext = targetNamingContext,
                        FqnType = fqnType
                    }, consolidateArrays, enableTypeArgs) : null;
        }

        /// <summary>
        /// Carries the resolution settings through TypeNameReduce.Reduce to ReduceTypeName as a
        /// single state object.
        /// </summary>
        class ReduceTypeNameState
        {
            public ITypeContext Types { get; set; }

            public bool EnableTemplateTypeNames { get; set; }

            public ICallSiteContext Binding { get; set; }

            public NamingContext Naming { get; set; }

            public NamingContext TargetNamingContext { get; set; }

            public TypeRefContext.QualifiedNameToStringType FqnType { get; set; } = TypeRefContext.QualifiedNameToStringType.FQN;
        }

        /// <summary>
        /// Unqualified names that are template arguments of the type context are returned as
        /// written. Other names are parsed, alias-translated unless fully qualified, and then
        /// formatted by FqnType.
        /// </summary>
        static string ReduceTypeName(string type, object reduceTypeNameStateObj)
        {
            var state = (ReduceTypeNameState)reduceTypeNameStateObj;

            if (type.IndexOf('\\') < 0 && state.Types != null && state.EnableTemplateTypeNames)
            {
                var qname = new Renvilia.PHP.Syntax.Name(type);
                // A fresh TypeRefContext is created for each lookup; only whether a type argument
                // exists is used.
                if (state.Types.TryGetTypeArgument(new TypeRefContext(), qname, state.Binding, out _))
                {
                    return type;
                }
            }

            var qn = QualifiedName.Parse(type.ToString(), false);
            if (state.Naming != null && !qn.IsFullyQualifiedName)
            {
                qn = QualifiedName.TranslateAlias(qn, Renvilia.PHP.Syntax.AliasKind.Type, state.Naming.Aliases, state.Naming.CurrentNamespace);
            }

            switch (state.FqnType)
            {
                case TypeRefContext.QualifiedNameToStringType.FQN: return qn.ToString();
                // NameOnly keeps the last segment only: "Foo\Bar" becomes "Bar".
                case TypeRefContext.QualifiedNameToStringType.NameOnly: return qn.Name.Value;
                case TypeRefContext.QualifiedNameToStringType.CurrentNaming:
                default:
                    // CurrentNaming, and any unrecognized FqnType value, shorten the name against
                    // TargetNamingContext.
                    return NameUtils
                                .ToShortString(qn, Renvilia.PHP.Syntax.AliasKind.Type, state.TargetNamingContext);
            }
        }

        /// <summary>
        /// Get array items, their key and value type.
        /// </summary>
        /// <param name="map">Expected PHPArray keys.</param>
        /// <returns>Whether items were found.</returns>
        internal static bool CollectArrayItems(this TypeRefContext ctx, TypeRefMask tmask, out Dictionary<TypeRefElementKey, TypeRefMask> map)
        {
            // Items from every array type in the mask are merged by key. Example: array{a:int} |
            // array{a:string, b:bool} gives a: int|string and b: bool. The map stays null when no
            // array carries items.
            map = null;

            foreach (var t in ctx.GetTypes(ctx.GetArraysFromMask(tmask)))
            {
                var items = t.ArrayItems;
                if (items != null && items.Length != 0)
                {
                    if (map == null) map = new Dictionary<TypeRefElementKey, TypeRefMask>();

                    // collect array items
                    // NOTE: automatic integer indexes should be updated
                    for (int i = 0; i < items.Length; i++)
                    {
                        var item = items[i];
                        var itemType = item.Value;
                        // A key already present from another array gets the union of both value
                        // masks.
                        if (map.TryGetValue(item.Key, out var value))
                            itemType |= value;

                        map[item.Key] = itemType;
                    }
                }
            }

            return map != null && map.Count != 0;
        }

        #region funcs

        /// <summary>
        /// Shared delegate instances for projecting or passing through type refs, so callers can
        /// reuse them instead of creating new lambdas.
        /// </summary>
        public static readonly Func<ITypeRef, QualifiedName> s_tref_qualifiedName = (ITypeRef tref) => tref.QualifiedName;
        public static readonly Func<ITypeRef, ITypeRef> s_tref_identity = (ITypeRef tref) => tref;

        #endregion
    }
}
