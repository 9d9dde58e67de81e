/*
 * Extension helpers over ClassRefGraph that gather type nodes reachable from class nodes, build a
 * ClassRefNode from a qualified name, check whether base types exist, and find the methods a
 * method overrides. CollectTypeNodesTree walks GetAssignableFrom and flattens each result through
 * SplitToList, so a merged type adds one entry for each of its parts. Create resolves a name
 * either through its PHPDoc type spec or by direct graph lookup, then binds template arguments
 * from a BoundClassRefNode context. AllExists and TryFindPrototypes both read the enumerator's
 * current item before the first MoveNext.
 */
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes.TypeRef;
using Nodes_TypeRef = Renvilia.PHP.Nodes.TypeRef;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers
{
    /// <summary>Extensions for traversing and building <see cref="ClassRefGraph"/>.</summary>
    public static class ClassRefGraphExtensions
    {
        /// <summary>
        /// Collects type nodes of types assignable from given nodes into <paramref name="result"/>.
        /// Returns the number of added items.
        /// </summary>
        public static int CollectTypeNodesTree(this ClassRefGraph graph, ref Collections.ValueList<TypeNodeWithFlags> result, IReadOnlyList<ClassRefNode> nodes, bool includemixins = false)
        {
            if (graph == null) throw new System.ArgumentNullException(nameof(graph));

            // The count is taken before anything is added, so the return value counts only this
            // call's additions even when the list already held items.
            int count = result.Count;
            foreach (Nodes.MixinClassRefNode mixin in graph.GetAssignableFrom(nodes, includemixins))
            {
                SplitToList(mixin, ref result);
            }

            return result.Count - count;
        }

        /// <summary>Creates <see cref="ClassRefNode"/> based on given <see cref="ITableType"/>.</summary>
        /// <param name="graph">Current graph.</param>
        /// <param name="t">Object info.</param>
        /// <param name="tctx">The ref context that is used for lazy initialization of <paramref name="qname"/>s <see cref="Nodes_TypeRef.QualifiedNameSpec.TypeSpec"/>.</param>
        /// <param name="qname">Reference to the type.</param>
        /// <param name="types">Object with type arguments or <c>null</c> if type has no arguments.</param>
        /// <param name="binding">Call site context.</param>
        public static ClassRefNode Create(this ClassRefGraph graph, ITableType t, ref TypeRefContext tctx, Nodes_TypeRef.QualifiedNameSpec qname, Nodes_TypeRef.ITypeContext types, Nodes_TypeRef.ICallSiteContext binding)
        {
            // A name without a value yields null rather than a graph node.
            if (qname.HasValue)
            {
                ClassRefNode result;

                if (qname.TypeSpec.HasValue)
                {
                    // A naming context is used only when the table type carries a TypeDecl
                    // element; otherwise the type spec is resolved with no naming context.
                    var namingCtxt = (t as INodeWithElement)?.Element is Renvilia.PHP.Syntax.Ast.TypeDecl td
                        ? NameUtils.GetNamingContext(td)
                        : null;

                    // The caller's context is created lazily and written back through the ref
                    // parameter, so later calls reuse it.
                    var typectx = tctx ?? (tctx = new TypeRefContext());
                    var mask = PHPDoc.GetTypeMask(typectx, qname.TypeSpec.Value, namingCtxt, types, binding);
                    // Only the first object type in the mask is used, because the loop returns on
                    // its first pass. If the mask holds no object types, lookup falls through to
                    // the plain qualified name.
                    foreach (var r in typectx.GetObjectTypes(mask))
                    {
                        return graph[r.QualifiedName].Bind(graph, typectx, r.TypeArguments);
                    }
                }

                result = graph[qname.QualifiedName];

                // Binding is attempted only when the caller's type context is a BoundClassRefNode
                // and the resolved type declares at least one template argument.
                if (types is BoundClassRefNode binded &&
                    result.TypeInfo is ITableWithTypeArguments typedef &&
                    typedef.TypeArguments.CountTemplateTypes() is int ntemplates && ntemplates != 0)
                {
                    tctx ??= new TypeRefContext();

                    Nodes_TypeRef.TypeRefMask[] boundtypes = new Nodes_TypeRef.TypeRefMask[ntemplates];
                    // j starts at -1 so the pre-increment in the skip loop lands on index 0 first.
                    // For arguments [A, T, B, U] with T and U as templates, i=0 stops at j=1 and
                    // i=1 stops at j=3.
                    int j = -1;
                    bool boundany = false;

                    for (int i = 0; i < boundtypes.Length; i++)
                    {
                        while (!typedef.TypeArguments[++j].IsTemplateTypeArgument) ;

                        // If a template cannot be bound from the call site, its mask is built from
                        // the template argument's own type reference, so every slot in boundtypes
                        // gets a value.
                        if (binded.TryBindTemplateType(typedef.TypeArguments[j].Name, tctx, out boundtypes[i]))
                        {
                            boundany = true;
                        }
                        else
                        {
                            boundtypes[i] = tctx.GetTypeMask(TemplateArgumentTypeRef.Create(tctx, typedef.TypeArguments[j], binding));
                        }
                    }

                    if (boundany)
                    {
                        // The node is rebound only when at least one template came from the bound
                        // context.
                        result = result.Bind(graph, binded.TypeRefContext, boundtypes);
                    }

                    // When the bound context supplies exactly as many arguments as there are
                    // templates, its own argument list is applied to the result of any earlier
                    // Bind.
                    if (ntemplates == binded.BoundTypeArguments.Length)
                    {
                        result = result.Bind(graph, binded.TypeRefContext, binded.BoundTypeArguments);
                    }
                }

                return result;
            }

            return null;
        }

        static void SplitToList(this Nodes.MixinClassRefNode refnode, ref Collections.ValueList<TypeNodeWithFlags> list)
        {
            var type = refnode.ClassRefNode.TypeInfo;
            // A single type node adds one entry. A merged type adds one entry for each merged
            // item, all with the same mixin flags. Any other TypeInfo adds nothing.
            if (type is ITypeNode node)
            {
                list.Add(new TypeNodeWithFlags(node, refnode.MixinFlags));
            }
            else if (MergedTableNode<Analysis.Tables.MergedClass, ITableType>.IsMerged(type, out var items))
            {
                for (int i = 0; i < items.Count; i++)
                    list.Add(new TypeNodeWithFlags((ITypeNode)items[i], refnode.MixinFlags));
            }
        }

        /// <summary>
        /// Resolves all base types (aka mixins) and determines if all of them exists.
        /// The value of <paramref name="firstundefined"/> might not be <c>null</c> if mixin is missing but exists alternative.
        /// </summary>
        public static bool AllExists(this ClassRefNode node, ClassRefGraph graph, out ClassRefNode firstundefined)
        {
            // A new graph color is requested for this walk.
            var e = new ClassRefGraph.BaseTypesEnumerator(node, graph.GetNewColor());

            do
            {
                // The first missing type found ends the walk and is reported. The result is true
                // only if no visited type is missing.
                if (!e.Current.Exists)
                {
                    firstundefined = e.Current;
                    return false;
                }
            }
            while (e.MoveNext());

            firstundefined = null;
            return true;
        }

        /// <summary>
        /// Determines the method that overrides given method in given type.
        /// </summary>
        /// <param name="graph"></param>
        /// <param name="typeName">Owning type name.</param>
        /// <param name="methodName">Method name.</param>
        /// <returns>Methods that the given method overrides. Can be <c>empty</c> or <c>null</c>.</returns>
        public static IReadOnlyList<ITableTypeMember> TryFindPrototypes(this ClassRefGraph graph, QualifiedName typeName, Name methodName)
        {
            // An empty owning name returns an empty array, not null.
            if (typeName.IsEmpty())
            {
                return EmptyArray<ITableTypeMember>.Instance;
            }

            HashSet<ITableTypeMember> ifaceprototypes;
            ITableTypeMember missingtypeprototype = null;
            // The set comes from a pool and is given back when the scope ends, so the result is
            // copied out with ToArray before that happens.
            using (var scope = HashSetPool<ITableTypeMember>.Scoped(out ifaceprototypes))
            {
                var enumerator = graph.GetBaseTypes(typeName).GetEnumerator();

                do
                {
                    var type = enumerator.Current;
                    ITableTypeMember prototype;

                    if (type != null && type.Exists && type.GetMethod(methodName).TryGetNodeContract<ITableTypeMember>(out prototype))
                    {
                        // Matches in interfaces and traits are all collected.
                        if (type.IsInterface || type.IsTrait)
                        {
                            ifaceprototypes.Add(prototype);
                        }
                        else
                        {
                            // An aliased class method adds itself and every original in its alias
                            // chain. The continue jumps to the MoveNext check, so the walk goes
                            // on.
                            if (prototype is IAliasedNode aliased && aliased.Original is ITableTypeMember original)
                            {
                                // aliased methods are considered prototypes
                                ifaceprototypes.Add(prototype);

                                while (original != null)
                                {
                                    ifaceprototypes.Add(original);
                                    original = (original as IAliasedNode)?.Original as ITableTypeMember;
                                }

                                continue;
                            }

                            // A private class method ends the walk. Types further up are not
                            // examined, but prototypes collected so far are still returned.
                            if ((prototype.MemberAttributes).Visibility() == PhpMemberAttributes.Private)
                            {
                                break;
                            }

                            // Each later non-private class match overwrites this, so only the last
                            // one reached is kept.
                            missingtypeprototype = prototype;
                        }
                    }
                }
                while (enumerator.MoveNext());

                enumerator.Dispose();

                // Interface, trait and alias prototypes take precedence. The single class
                // prototype is used only when the set is empty, and null is returned when nothing
                // matched.
                return ifaceprototypes.Count != 0
                    ? ifaceprototypes.ToArray()
                    : missingtypeprototype != null
                    ? new[] { missingtypeprototype }
                    : null;
            }
        }
    }
}
