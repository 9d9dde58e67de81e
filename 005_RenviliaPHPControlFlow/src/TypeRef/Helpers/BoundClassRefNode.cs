/*
 * Wraps an existing class reference node and attaches concrete type argument masks, plus the
 * TypeRefContext those masks belong to. The node's own type information is copied from the wrapped
 * node. Base types are computed lazily on first access and cached with an atomic swap. Each
 * extended name is turned into a node through the shared graph, with this node as the binding
 * context. Template parameter names are answered from the bound masks, matched by position among
 * the template arguments only. When a mask is requested without explicit arguments, the bound
 * arguments are used.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Graphs = Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers;

/// <summary>
/// <see cref="ClassRefNode"/> with type arguments compatible to bound <see cref="TypeDecl"/>.
/// </summary>
public class BoundClassRefNode : ClassRefNode, ICallSiteContext2
{
    public Graphs.ClassRefGraph Graph { get; }
    
    public override ClassRefNode OriginalNode { get; }

    /// <summary>
    /// True whenever no arguments were bound, including when the constructor received null and
    /// substituted an empty array.
    /// </summary>
    bool ICallSiteContext2.IsEmptyBinding => BoundTypeArguments.Length == 0;

    public TypeRefMask[] BoundTypeArguments { get; }
    
    public TypeRefContext TypeRefContext { get; }

    public override ClassRefNode[] BaseTypes
    {
        get
        {
            if (_baseTypes == null)
            {
                // Concurrent first readers may each compute the list, but only the first result is
                // stored, so every caller returns the same cached array.
                Interlocked.CompareExchange(ref _baseTypes, ResolveBaseTypes(), null);
            }

            return _baseTypes;
        }
        internal set
        {
            base.BaseTypes = value;
        }
    }
    
    /// <summary>
    /// Collects the parents of one declaration into the shared result, skipping self-references and
    /// parents already seen by OriginalNode. The scan stops once the list exceeds 64 entries,
    /// though a later merged declaration can still add one more before breaking.
    /// </summary>
    private void ResolveBaseTypes(HashSet<ClassRefNode> unique_types, List<ClassRefNode> result, ITableType info)
    {
        TypeRefContext? store = null;

        foreach (var qname in info.EnumerateExtends())
        {
            var b = this.Graph.Create(info, ref store, qname, this, this);

            if (b.OriginalNode == this.OriginalNode)
            {
                // class A extends A
                continue;
            }

            if (unique_types.Add(b.OriginalNode))
            {
                result.Add(b);

                if (result.Count > 64)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The unique set is shared across all merged declarations, so a parent named by two partial
    /// declarations appears once. Without type info, the wrapped node's base types are used
    /// unchanged.
    /// </summary>
    private ClassRefNode[] ResolveBaseTypes()
    {
        if (this.TypeInfo != null)
        {
            var unique_types = HashSetPool<ClassRefNode>.Allocate();

            var arr = ListPool<ClassRefNode>.Allocate();

            var merged = this.TypeInfo as MergedClass;
            if (merged != null)
            {
                var nodes = merged.Nodes;

                for (int i = 0; i < nodes.Count; i++)
                {
                    ResolveBaseTypes(unique_types, arr, nodes[i]);
                }
            }
            else
            {
                this.ResolveBaseTypes(unique_types, arr, this.TypeInfo);
            }

            HashSetPool<ClassRefNode>.Free(unique_types);

            var res = arr.GetArrayAndFree();
            if (res.Length == 0)
            {
                // An empty parent list is replaced by the graph's root edge, so callers never see
                // an empty array.
                return this.Graph.RootEdge;
            }

            return res;
        }

        return this.OriginalNode.BaseTypes;
    }

    /// <summary>
    /// A null typeArgs becomes an empty array, while graph and ctx are mandatory.
    /// </summary>
    internal BoundClassRefNode(ClassRefNode original, Graphs.ClassRefGraph graph, TypeRefContext ctx, TypeRefMask[] typeArgs)
        : base(original.QualifiedName)
    {
        this.OriginalNode = original;
        this.Graph = graph ?? throw new ArgumentNullException(nameof(graph));
        this.TypeRefContext = ctx ?? throw new ArgumentNullException(nameof(ctx));
        this.BoundTypeArguments = typeArgs ?? Syntax.EmptyArray<TypeRefMask>.Instance;

        this.TypeInfo = original.TypeInfo;
    }

    internal override ClassRefNode WithTypeInfo(Graphs.ClassRefGraph graph, ITableType tinfo)
    {
        return (this.TypeInfo == tinfo)
            ? this : base.WithTypeInfo(graph, tinfo).Bind(graph, TypeRefContext, BoundTypeArguments);
    }

    /// <summary>
    /// For example, with type arguments [T template, int, U template] and bound masks [A, B],
    /// looking up U skips int without counting it and yields B. A name whose position exceeds the
    /// bound masks returns false.
    /// </summary>
    public override bool TryBindTemplateType(Name tname, ITypeRefContext ctx, out TypeRefMask tmask)
    {
        if (TypeInfo is ITableWithTypeArguments twargs && BoundTypeArguments.Length != 0)
        {
            int index = 0;
            foreach (var t in twargs.TypeArguments)
            {
                if (t.IsTemplateTypeArgument)
                {
                    if (t.Name == tname)
                    {
                        if (index >= BoundTypeArguments.Length) break;
                        // The mask lives in this node's own context, so it is re-added to the
                        // caller's context before being returned.
                        tmask = ctx.AddToContext(TypeRefContext, BoundTypeArguments[index]);
                        return true;
                    }
                    index++; // match only template type arguments
                }
            }
        }

        tmask = default;
        return false;
    }

    public override TypeRefMask GetTypeRefMask(ITypeRefContext ctx, TypeRefMask[]? typeArgs)
    {
        // Bound arguments apply only when the caller supplies none; explicit arguments go to the
        // base implementation.
        if (BoundTypeArguments.Length != 0 && typeArgs == null)
        {
            // return bound type:
            return ctx.AddToContext(TypeRefContext, TypeRefContext.GetTypeMask(QualifiedName, this, null, BoundTypeArguments));
        }

        return base.GetTypeRefMask(ctx, typeArgs);
    }
}
