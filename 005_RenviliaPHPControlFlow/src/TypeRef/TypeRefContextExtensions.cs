/*
 * Extension helpers that turn PHP type descriptions into TypeRefMask values within a type-ref
 * context: textual names, qualified names, type aliases, imported aliases, the parent and static
 * keywords, indirect class references and ArrayShape attributes. Alias resolution either parses a
 * definition's type text or falls back to a template type-ref. Imported aliases are looked up as
 * type arguments of their source class. The only shared state is a per-thread set of imported
 * aliases being resolved, which stops cyclic or deep imports by answering any type.
 * MergeMixedAware keeps an any-type operand from silently absorbing concrete types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using TypeRef = Renvilia.PHP.Syntax.Ast.TypeRef;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    public static partial class TypeRefContextExtensions
    {
        /// <summary>
        /// Whether the mask has arrays; <paramref name="arrays"/> gets them (any type has none).
        /// </summary>
        public static bool IsArray(this ITypeRefContext ctx, TypeRefMask mask, out TypeRefMask arrays)
        {
            // For any type the arrays are not computed; arrays is set to the default mask instead
            // of asking the context.
            arrays = mask.IsAnyType ? default : ctx.GetArraysFromMask(mask);
            return !arrays.IsVoid;
        }

        /// <summary>
        /// Whether the mask has objects; <paramref name="objects"/> gets them (any type has none).
        /// </summary>
        public static bool IsObject(this ITypeRefContext ctx, TypeRefMask mask, out TypeRefMask objects)
        {
            objects = mask.IsAnyType ? default : ctx.GetObjectsFromMask(mask);
            return !objects.IsVoid;
        }

        /// <summary>
        /// Forwards every argument unchanged to TypeRefMaskParser.GetTypeMask, which does the
        /// parsing of the span.
        /// </summary>
        public static TypeRefMask GetTypeMask(
            this ITypeRefContext ctx,
            ReadOnlySpan<char> typename,
            NamingContext naming,
            ITypeContext types,
            ICallSiteContext binding = null,
            bool fullyQualified = false) => TypeRefMaskParser.GetTypeMask(
                ctx, typename, naming, types, binding, fullyQualified);

        /// <summary>
        /// An absent name yields void. A name carrying its own type text (TypeSpec) is parsed as
        /// text relative to naming. Otherwise the qualified name is resolved directly against
        /// types, and naming and binding are not used.
        /// </summary>
        public static TypeRefMask GetTypeMask(
            this ITypeRefContext ctx,
            QualifiedNameSpec qname,
            NamingContext naming,
            ITypeContext types,
            ICallSiteContext binding = null)
        {
            if (!qname.HasValue)
            {
                return TypeRefMask.VoidTypeMask;
            }

            if (qname.TypeSpec.HasValue)
            {
                return ctx.GetTypeMask(
                    qname.TypeSpec.Value.AsSpan(),
                    naming, types, binding, fullyQualified: false);
            }

            return ctx.GetTypeMask(qname.QualifiedName, types);
        }

        /// <summary>
        /// Per-thread set of imported aliases that GetImportedTypeMask is currently resolving, so
        /// analyses running on different threads never see each other's pending entries.
        /// </summary>
        readonly static System.Threading.ThreadLocal<HashSet<PendingImportedTypeResolve>> _pendingImportedTypeCheck = new(() => new(), trackAllValues: false);
        /// <summary>
        /// Key of that set: the source class name plus the imported alias name. The hash uses only
        /// the alias name, which stays consistent with Equals because equal keys share the alias.
        /// Same-named aliases from different classes share a bucket but still compare unequal.
        /// </summary>
        readonly struct PendingImportedTypeResolve : IEquatable<PendingImportedTypeResolve>
        {
            QualifiedName ImportedFrom { get; }
            Name ImportedType { get; }

            public PendingImportedTypeResolve(QualifiedName importedFrom, Name importedType)
            {
                ImportedType = importedType;
                ImportedFrom = importedFrom;
            }

            public bool Equals(PendingImportedTypeResolve other)
            {
                return (ImportedFrom == other.ImportedFrom) && (ImportedType == other.ImportedType);
            }

            public override int GetHashCode()
            {
                return (ImportedType.GetHashCode());
            }

            public override bool Equals(object obj)
            {
                return obj is PendingImportedTypeResolve x && Equals(x);
            }
        }

        /// <summary>
        /// Resolve imported type.
        /// </summary>
        public static TypeRefMask GetImportedTypeMask(
            this ITypeRefContext ctx,
            INodesCollection tables,
            TypeAliasRef talias,
            ICallSiteContext binding = null)
        {
            if (talias is null)
            {
                return TypeRefMask.VoidTypeMask;
            }

            // Imported aliases are resolved as a type argument of their source class. Without
            // tables, or when the source class is not found, nothing can be looked up, so any type
            // is returned.
            if (talias.IsImportedType)
            {
                if (tables == null)
                {
                    return TypeRefMask.AnyType;
                }

                var aliasSourceClass = tables.GetClass(talias.ImportedFrom);
                if (aliasSourceClass == null)
                {
                    return TypeRefMask.AnyType;
                }

                var resolveKey = new Name(talias.ImportedType);
                var pending = new PendingImportedTypeResolve(talias.ImportedFrom, resolveKey);
                // Both guards answer any type. The Add fails when the same (class, alias) pair is
                // already pending, i.e. a cycle such as A importing from B which imports back from
                // A. With 16 entries pending, deeper chains are cut off even without a cycle.
                var hashSetPendingImportedTypeCheck = _pendingImportedTypeCheck.Value;

                // Prevent too many recursions with a threshold
                if ((hashSetPendingImportedTypeCheck.Count >= 16) || (!hashSetPendingImportedTypeCheck.Add(pending)))
                {
                    return TypeRefMask.AnyType; // recursion
                }

                // The entry is removed in finally so it is dropped on every exit, including an
                // exception from TryGetTypeArgument. A leftover entry would make later resolutions
                // of the same alias on this thread report any type.
                try
                {
                    // T -> cref -> class {..}
                    if (aliasSourceClass.TryGetTypeArgument(ctx, resolveKey, binding, out var tmask))
                    {
                        return tmask;
                    }

                    return TypeRefMask.AnyType;
                }
                finally
                {
                    hashSetPendingImportedTypeCheck.Remove(pending);
                }
            }
            else
            {
                // Non-imported aliases go through the ordinary alias overload below, with the same
                // binding.
                return ctx.GetTypeMask(talias, binding);
            }
        }

        /// <summary>
        /// Resolve type alias.
        /// </summary>
        /// <param name="ctx">Context.</param>
        /// <param name="talias">Alias reference.</param>
        /// <param name="binding">Optional current routine binding.</param>
        public static TypeRefMask GetTypeMask(
            this ITypeRefContext ctx,
            TypeAliasRef talias,
            ICallSiteContext binding = null)
        {
            if (talias is null)
            {
                return TypeRefMask.VoidTypeMask;
            }

            // Follow
            if (talias.IsTypeAliasDefinition)
            {
                // Type text equal to the alias's own name would only parse back to the alias
                // itself, so that case skips the parser and uses the template path. Other text is
                // parsed in the alias's own naming and type context, not the caller's.
                var spec = talias.TypeSpec;
                if (spec.HasValue && spec.Value != talias.Name.Value)
                {
                    return ctx.GetTypeMask(
                        spec.Value.AsSpan(),
                        talias.Naming,
                        talias.TypeContext, binding);
                }
            }

            // T == template -> type-var -> type
            return ctx.GetTypeMask(TemplateArgumentTypeRef.Create(ctx, talias, binding));
        }

        /// <summary>
        /// Resolves a class reference to only its object part. Reserved names are matched on the
        /// untranslated original type, while the indirect and default branches inspect tref itself.
        /// On every path a void result becomes any type, so callers never receive an empty class
        /// set.
        /// </summary>
        public static TypeRefMask AsObjectTypeMask(this TypeRefContext ctx, Renvilia.PHP.Syntax.Ast.TypeRef tref, ITypeContext types, Helpers.ClassRefGraph graph = null, bool object_semantic = false)
        {
            TypeRefMask mask;

            var original_tref = (tref is TranslatedTypeRef translated) ? translated.OriginalType : tref;

            if (original_tref is ReservedTypeRef reserved)
            {
                // parent passes the graph's subtype information when a graph is given, which lets
                // a trait's parent be inferred from its users. Every other reserved name goes
                // through the reserved-class lookup.
                if (reserved.Type == ReservedTypeRef.ReservedType.parent)
                {
                    mask = ctx.GetParentTypeMask(types, graph?.SubTypes);
                }
                else
                {
                    mask = ctx.GetTypeMaskOfReservedClassName(reserved.Type, types);
                }
            }
            else if (tref is IndirectTypeRef indirect)
            {
                // The indirect reference's mask is narrowed to its object members. itype is kept
                // so the string check below can inspect the unnarrowed type.
                TypeRefMask itype = ctx.GetTypeMaskFromIndirectType(indirect, types, object_semantic);
                mask = ctx.GetObjectsFromMask(itype);

                if (object_semantic && !itype.IsAnyType && ctx.IsString(itype))
                {
                    // Special case, a string can be a class name or a class instance.
                    // We want the latter.
                    mask |= ctx.GetObjectTypeMask();
                }
            }
            else
            {
                // Ordinary class names are resolved normally, then narrowed to objects, e.g. a
                // scalar-only result narrows to void and becomes any type.
                var mask2 = ctx.GetTypeMask(tref, types);
                mask = ctx.GetObjectsFromMask(mask2);
            }

            return mask.IsVoid ? TypeRefMask.AnyType : mask;
        }

        /// <summary>
        /// Attaches generic arguments only when the mask names exactly one type, e.g. Foo with
        /// [int] becomes Foo&lt;int&gt;. A union such as Foo|Bar, or null or empty args, returns
        /// the mask unchanged.
        /// </summary>
        internal static TypeRefMask WithTypeArgs(this TypeRefMask tmask, TypeRefContext ctx, TypeRefMask[] typeArgs)
        {
            if (typeArgs != null && typeArgs.Length != 0)
            {
                var types = ctx.GetTypes(tmask);
                if (types.IsSingle)
                {
                    var qname = types.FirstOrDefault().QualifiedName;
                    tmask = ctx.GetTypeMask(new GenericClassTypeRef(qname, typeArgs));
                }
            }
            return tmask;
        }

        /// <summary>
        /// If our type is `parent`, find the type via inheritance.
        /// If we're in a trait, merge the parents of the classes using it.
        /// </summary>
        public static TypeRefMask GetParentTypeMask(this TypeRefContext ctx, ITypeContext types, Analysis.Tables.ITypeInheritanceGraph subtypes = null, TypeRefMask[] typeArgs = null)
        {
            // Starts from the declared parent of the current type. If that is void or any type,
            // and the context is a routine inside a trait with a subtype graph, the trait's
            // require-extends tag is tried first, then the parents of every class using the trait
            // are merged; a still-void result becomes any type. A known parent with type args is
            // specialised via WithTypeArgs.
            var tmask = types.GetParentTypeRef(ctx);

            if (tmask.IsVoidOrAnyType)
            {
                if (subtypes != null && types is Analysis.IRoutine r && r.TypeCtx != null && r.TypeCtx.MemberAttributes.IsTrait())
                {
                    tmask = ResolveTraitParentTypeMask(ctx, r.TypeCtx);

                    if (tmask.IsVoidOrAnyType)
                    {
                        var users = subtypes.GetTraitUsers(r.TypeCtx.QualifiedName);
                        if (users != null && users.Length > 0)
                        {
                            // MergeMixedAware keeps a user with an unknown parent from erasing the
                            // others' concrete parents, e.g. parents Foo and any type give
                            // mixed|Foo.
                            tmask = ctx.MergeMixedAware(users.Select(t => t.GetParentTypeRef(ctx)));
                        }
                    }

                    if (tmask.IsVoid)
                    {
                        tmask = TypeRefMask.AnyType;
                    }
                }
            }
            else if ((typeArgs != null) && (typeArgs.Length != 0))
            {
                // `parent` with type args
                tmask = WithTypeArgs(tmask, ctx, typeArgs);
            }

            return tmask;
        }

        /// <summary>
        /// The binding's calling type wins when it is known. Otherwise static means self or any
        /// subclass, hence WithSubClasses on the self type. typeArgs reach only the binding path.
        /// </summary>
        public static TypeRefMask GetStaticTypeMask(this TypeRefContext ctx, ITypeContext types, ICallSiteContext binding = null, TypeRefMask[] typeArgs = null)
        {
            if (binding != null)
            {
                var tmask = binding.GetCallingTypeRef(ctx, typeArgs);
                if (!tmask.IsVoidOrAnyType)
                {
                    return tmask;
                }
            }

            return types.GetSelfTypeRef(ctx).WithSubClasses;
        }

        /// <summary>
        /// Folds pairwise starting from void, indexing an IList directly instead of enumerating it.
        /// Null or empty input yields void.
        /// </summary>
        public static TypeRefMask MergeMixedAware(this TypeRefContext ctx, IEnumerable<TypeRefMask> masks)
        {
            TypeRefMask result = TypeRefMask.Void;

            if (masks != null)
            {
                if (masks is IList<TypeRefMask> list)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        result = ctx.MergeMixedAware(result, list[i]);
                    }
                }
                else
                {
                    foreach (var m in masks)
                    {
                        result = ctx.MergeMixedAware(result, m);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A plain union, except when exactly one side is any type. Then void gives any type, and
        /// both sides mixed-only gives any type. Otherwise the result is the concrete side plus
        /// explicit mixed, e.g. any with int gives mixed|int rather than any, so int stays visible.
        /// </summary>
        public static TypeRefMask MergeMixedAware(this ITypeRefContext ctx, TypeRefMask a, TypeRefMask b)
        {
            if (a.IsAnyType != b.IsAnyType)
            {
                if (a.IsVoid || b.IsVoid)
                {
                    return TypeRefMask.AnyType;
                }

                if (ctx.IsMixedOnly(a) && ctx.IsMixedOnly(b))
                {
                    return TypeRefMask.AnyType;
                }

                return ctx.GetTypeMask(TypeRefContext.MixedTypeRef) | (a.IsAnyType ? b : a);
            }

            return (a | b);
        }

        public static bool IsMixedOnly(this ITypeRefContext ctx, TypeRefMask mask)
        {
            // True for any type, or for a mask holding a single type that the context recognises
            // as mixed.
            return mask.IsAnyType || (mask.IsSingleType && ctx.IsMixed(mask));
        }

        /// <summary>
        /// Whether the mask is any type or just <c>mixed</c> in the given context.
        /// </summary>
        public static bool IsMixedOnly(this TypeRefMask mask, ITypeRefContext ctx) => ctx.IsMixedOnly(mask);

        /// <summary>
        /// The parent type a trait requires of the classes using it (<c>@phpstan-require-extends Foo</c>), or any type.
        /// </summary>
        public static TypeRefMask ResolveTraitParentTypeMask(this ITypeRefContext ctx, TypeDecl trait)
        {
            // When trait is null the null-conditional passes null docs. The tag's type name is
            // parsed in the trait's own naming context and type context. A missing tag, an empty
            // name or a void parse yields any type.
            var tag = DocComments.DocCommentExtensions.GetElementOfType<DocComments.Tags.RequireExtendsTag>(trait?.PHPDoc);
            if (tag != null && !string.IsNullOrEmpty(tag.TypeName))
            {
                var tmask = ctx.GetTypeMask(tag.TypeName.AsSpan(), trait.GetNamingContext(), TypeContextExtensions.Create(trait));
                if (!tmask.IsVoid)
                {
                    return tmask;
                }
            }

            return TypeRefMask.AnyType;
        }

        /// <summary>
        /// An array of the type arguments' element type (the last argument); see <see cref="TypeRefContext.GetArrayTypeMask(TypeRefMask[])"/>.
        /// </summary>
        public static TypeRefMask GetArrayTypeMask(this ITypeRefContext ctx, TypeRefMask[] typeArgs)
        {
            // The concrete context uses its own overload. Other contexts get an array of the last
            // type argument, e.g. [int, string] gives an array of string, or an array of any type
            // when there are no arguments.
            return ctx is TypeRefContext tctx
                ? tctx.GetArrayTypeMask(typeArgs)
                : ctx.GetArrayTypeMask(typeArgs != null && typeArgs.Length != 0 ? typeArgs[typeArgs.Length - 1] : TypeRefMask.AnyType);
        }

        /// <summary>
        /// An array with the given known items (<c>array{a: int, b: string}</c>); see <see cref="TypeRefContext.GetArrayTypeMask(NameElementPair{TypeRefMask}[])"/>.
        /// </summary>
        public static TypeRefMask GetArrayTypeMask(this ITypeRefContext ctx, NameElementPair<TypeRefMask>[] items)
        {
            // Other contexts flatten the shape: the element is the union of all item types, e.g.
            // {a: int, b: string} gives an array of int|string. No items, or only void item types,
            // give an array of any type.
            if (ctx is TypeRefContext tctx)
            {
                return tctx.GetArrayTypeMask(items);
            }

            var element = default(TypeRefMask);
            if (items != null)
            {
                foreach (var item in items)
                {
                    element |= item.type;
                }
            }

            return ctx.GetArrayTypeMask(element.IsVoid ? TypeRefMask.AnyType : element);
        }

        // https://www.jetbrains.com/help/phpstorm/using-phpdoc.html#ArrayShape
        public static bool TryGetArrayShapeTypeMask(this TypeRefContext ctx, Analysis.IRoutine/*!*/routine, ICallSiteContext bindingOpt, IAttributeElement/*!*/attr, out TypeRefMask tmask)
        {
            // Returns true with an array mask for an attribute whose class name is ArrayShape.
            // With no call signature any namespace is accepted and a plain array results. With
            // arguments, the class must sit in the two-segment namespace checked below and the
            // first argument must be a non-empty array literal.
            if (attr != null)
            {
                if (attr.ClassRef is INamedTypeRef ntref && ntref.ClassName.Name.Equals("ArrayShape"))
                {
                    if (attr.CallSignature.IsEmpty)
                    {
                        // [\ArrayShape]
                        tmask = ctx.GetArrayTypeMask();
                        return true;
                    }
                    else if (ntref.ClassName.Namespaces.Length == 2 &&
                        ntref.ClassName.Namespaces[0].Equals("JetBrains") &&
                        ntref.ClassName.Namespaces[1].Equals("PhpStorm"))
                    {
                        // [\JetBrains\PhpStorm\ArrayShape([...])]
                        if (attr.CallSignature.Parameters.Length >= 1 &&
                            attr.CallSignature.Parameters[0].Expression is IArrayExpression array &&
                            array.Items != null && array.Items.Length != 0)
                        {
                            // Each non-default item becomes a named element. Its key comes from a
                            // string or integer literal index (null otherwise), together with the
                            // index span. Its type is a string literal parsed as a type name in
                            // the routine's naming context, a ::class constant resolved as that
                            // class, or otherwise any type; all three flags stay false.
                            var expectedParamNames = array.Items.ToArray()
                                .Where(item => !item.IsDefault)
                                .Select(item => new NameElementPair<TypeRefMask>(
                                    // key
                                    (item.Index is IStringLiteralValue idxStr) ? idxStr.ToString() :
                                    ((item.Index is LongIntLiteral idxLong) ? idxLong.Value.ToString() : null),
                                    (item.Index != null ? item.Index.Span : Text.Span.Invalid),
                                    // type
                                    (item.Value is IStringLiteralValue valueStr) ?
                                        ctx.GetTypeMask(valueStr.ToString().AsSpan(), routine.NamingCtx, routine, bindingOpt) :
                                    ((item.Value is PseudoClassConstUse valueConst && valueConst.Type == PseudoClassConstUse.Types.Class &&
                                    valueConst.TargetType is INamedTypeRef valueClassName) ? ctx.GetTypeMask(valueClassName.ClassName, routine) :
                                        TypeRefMask.AnyType),
                                    // flags
                                    default(bool), default(bool), default(bool)))
                                .ToArray();

                            tmask = ctx.GetArrayTypeMask(expectedParamNames);
                            return true;
                        }
                    }
                }
            }

            // Every case that does not match leaves tmask default and returns false.
            tmask = default;
            return false;
        }

        /// <summary>
        /// Uses reference identity with the shared object type-ref, so an equal but separate
        /// instance gives false.
        /// </summary>
        public static bool IsAnObject(this ITypeRef tref) => object.ReferenceEquals(tref, TypeRefContext.ObjectTypeRef);
    }
}
