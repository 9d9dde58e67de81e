/*
 * Folds several table entries of one kind, such as function overloads, into one node that still
 * implements the entry's own interface, and unfolds them again. The static Merge overloads give
 * null for nothing, the entry itself for one, and otherwise a new T holding the list; Merge(a, b)
 * first flattens inputs that are already merged. Split, IsMerged and SplitToList recognise a
 * merged node by its runtime type T and hand back its parts. MergedFunction and MergedConstant
 * answer each query by combining the answers of their parts: unions of type masks, any or first
 * match, and maxima or minima.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.Collections;

namespace Renvilia.PHP.ControlFlow.Analysis.Tables
{
    /// <summary>
    /// T is the concrete merged class itself, so the static helpers can build it with new() and
    /// hand it back as a TNode.
    /// </summary>
    public abstract class MergedTableNode<T, TNode> : IHasSummary, IMergedTableNode<TNode>
        where TNode : class
        where T : MergedTableNode<T, TNode>, TNode, new()
    {
        /// <summary>
        /// Set only by the Merge helpers, which always store two or more entries; a T created with
        /// new() anywhere else keeps a null list.
        /// </summary>
        public IReadOnlyList<TNode> Nodes { get; private set; }

        #region IMergedTableNode

        object IMergedTableNode.this[int index] => this.Nodes[index];
        int IMergedTableNode.Count => this.Nodes.Count;
        /// <summary>
        /// Filters the object view, so parts that are not INode are left out of this sequence.
        /// </summary>
        IEnumerable<INode> IMergedTableNode.Nodes => ((IMergedTableNode)this).Objects.OfType<INode>();
        IReadOnlyList<object> IMergedTableNode.Objects => ListUtils.CastToArray<object>(this.Nodes);

        #endregion
        public static TNode Merge(IReadOnlyList<TNode> nodes)
        {
            if (nodes == null || nodes.Count == 0)
            {
                return null;
            }
            if (nodes.Count == 1)
            {
                return nodes[0];
            }

            return new T() { Nodes = nodes };
        }

        /// <summary>
        /// Picks the entries whose indexes the mask yields and merges them; a zero mask gives null.
        /// </summary>
        public static TNode Merge(IReadOnlyList<TNode> nodes, uint mask)
        {
            if (mask == 0)
            { return null; }

            var bits = new BitMaskUlong(mask);

            // Shortcut for up to four entries when the mask covers all of them: the list is merged
            // as it is, without copying.
            if (nodes.Count <= 4 && bits.IsAllSet(nodes.Count))
            {
                return Merge(nodes);
            }

            // A single selected entry is returned by itself; the loop returns on its first index.
            if (bits.IsSingleBitSet)
            {
                foreach (var idx in bits)
                {
                    return nodes[idx];
                }
            }

            // The selection is turned into an array inside the using block, before the pooled list
            // goes back to the pool.
            using (Renvilia.PHP.DocComments.ObjectPool.ListPool<TNode>.Scoped(out var selectedNodes))
            {
                // merge requested nodes
                foreach (int idx in bits)
                {
                    selectedNodes.Add(nodes[idx]);
                }

                return Merge(selectedNodes.ToArray());
            }
        }

        /// <summary>
        /// A segment of one element returns that element unwrapped; longer segments are cast
        /// element by element into a TNode array.
        /// </summary>
        public static TNode Merge<TSource>(ArraySegment<TSource> nodes) where TSource : class, TNode
        {
            if (nodes.Count == 0)
            {
                return null;
            }
            if (nodes.Count == 1)
            {
                return nodes.Array[nodes.Offset];
            }

            return new T() { Nodes = EnumerationUtils.CastToArray<TSource, TNode>(nodes.Array, nodes.Offset, nodes.Count) };
        }

        /// <summary>
        /// Same null, single and many rule for class types, but the merged node is always a
        /// MergedClass, whatever T is.
        /// </summary>
        public static ITableType Merge(IReadOnlyList<ITableType> nodes)
        {
            if (nodes == null || nodes.Count == 0)
            {
                return null;
            }
            if (nodes.Count == 1)
            {
                return nodes[0];
            }

            return new MergedClass() { Nodes = nodes };
        }

        /// <summary>
        /// Null on either side returns the other, so two nulls give null. Otherwise both sides are
        /// flattened: a merged f1, f2 and a plain f3 give one T of f1, f2, f3, not a T nested in a
        /// T.
        /// </summary>
        public static TNode Merge(TNode a, TNode b)
        {
            if (b == null)
            {
                return a;
            }
            if (a == null)
            {
                return b;
            }

            var partsA = MergedTableNode<T, TNode>.IsMerged(a, out var __aa) ? __aa : null;
            var partsB = MergedTableNode<T, TNode>.IsMerged(b, out var __bb) ? __bb : null;
            // Capacity is each side's part count, or one for a plain entry: 2 + 1 = 3 in the
            // example above.
            var resultParts = new ValueList<TNode>((partsA != null ? partsA.Count : 1) + (partsB != null ? partsB.Count : 1));

            if (partsA != null)
            {
                resultParts.AddRange(partsA);
            }
            else
            {
                resultParts.Add(a);
            }

            if (partsB != null)
            {
                resultParts.AddRange(partsB);
            }
            else
            {
                resultParts.Add(b);
            }

            return Merge(resultParts.ToArray());
        }

        /// <summary>
        /// Inverse of Merge: null gives an empty list, a node of exactly type T gives its parts,
        /// and any other node gives a one-entry array.
        /// </summary>
        public static IReadOnlyList<TNode> Split(TNode info)
        {
            if (info == null)
            {
                return EmptyArray<T>.Instance;
            }
            else if (info.GetType() == typeof(T))
            {
                return ((T)info).Nodes;
            }
            else
            {
                return new TNode[] { info };
            }
        }

        /// <summary>
        /// Matches on the exact runtime type, so an instance of a class derived from T counts as a
        /// single entry here.
        /// </summary>
        public static bool IsMerged(TNode info, out IReadOnlyList<TNode> list)
        {
            if (info != null && info.GetType() == typeof(T))
            {
                list = ((T)info).Nodes;
                return true;
            }
            else
            {
                list = null;
                return false;
            }
        }

        /// <summary>Split <paramref name="info"/> to <paramref name="list"/>.</summary>
        public static void SplitToList<TSubClass>(TNode info, List<TSubClass> list)
        {
            if (info != null)
            {
                // Exact type test, as in Split; each part is cast through object, so a part that
                // is not a TSubClass throws InvalidCastException.
                if (info.GetType() == typeof(T))
                {
                    var nodes = ((T)info).Nodes;
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        list.Add((TSubClass)(object)nodes[i]);
                    }
                }
                else
                {
                    list.Add((TSubClass)(object)info);
                }
            }
        }

        public static void SplitToList<TSubClass>(TNode info, ref ValueList<TSubClass> list)
        {
            if (info != null)
            {
                // Unlike the List overload, this uses an is test, which also accepts classes
                // derived from T.
                if (info is T merged)
                {
                    var nodes = merged.Nodes;
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        list.Add((TSubClass)(object)nodes[i]);
                    }
                }
                else
                {
                    list.Add((TSubClass)(object)info);
                }
            }
        }
        /// <summary>
        /// Gives the summary of the first part, in list order, that has one; parts without
        /// IHasSummary are skipped.
        /// </summary>
        bool IHasSummary.TryGetSummary(out string summary)
        {
            foreach (var nd in this.Nodes)
            {
                if (nd is IHasSummary hass && hass.TryGetSummary(out summary))
                {
                    return true;
                }
            }

            summary = null;
            return false;
        }
    }

    /// <summary>
    /// Stands for several overloads of one function: type queries return the union over all parts,
    /// flag queries are true when any part says so, and parameter counts widen to cover every part.
    /// </summary>
    public sealed class MergedFunction : MergedTableNode<MergedFunction, ITableFunction>, ITableFunction, ITableWithTypeArguments, ITableWithQualifiedName, INodePlatform, Renvilia.PHP.ControlFlow.Nodes.IFlowThroughBehavior
    {
        /// <inheritdoc />
        public TypeRefMask GetReturnType(ITypeRefContext ctx, ICallSiteContext binding, ref AnalysisContext state)
        {
            // Starts from an empty mask and ORs in each overload's return type, so the result
            // covers whatever any overload may return.
            var mask = default(TypeRefMask);
            foreach (var n in this.Nodes)
            {
                mask |= n.GetReturnType(ctx, binding, ref state);
            }
            return mask;
        }

        public TypeAliasRef[] TypeArguments => TypeAliasRef.EmptyArray;

        public bool ReturnsStatic
        {
            get
            {
                foreach (var n in this.Nodes)
                {
                    if (n.ReturnsStatic)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool ReturnsByRef
        {
            get
            {
                foreach (var n in this.Nodes)
                {
                    if (n.ReturnsByRef)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The first part with a known purity decides; the result is null only when no part knows.
        /// </summary>
        bool? ITableFunction.IsPure
        {
            get
            {
                foreach (var n in this.Nodes)
                {
                    var purity = n.IsPure;
                    if (purity.HasValue)
                    {
                        return purity;
                    }
                }
                return null;
            }
        }

        public NoReturnFlags NoReturnFlags
        {
            get
            {
                var flags = default(NoReturnFlags);
                foreach (var n in this.Nodes)
                {
                    flags |= n.NoReturnFlags;
                }
                return flags;
            }
        }

        /// <summary>
        /// Largest count over the parts; with overloads of 2 parameters (2 required) and 3
        /// parameters (1 required), this gives 3. It reads Nodes[0], so it needs at least one part.
        /// </summary>
        public int ParamsCount
        {
            get
            {
                var nodes = this.Nodes;
                int result = nodes[0].ParamsCount;
                for (int i = 1; i < nodes.Count; i++)
                {
                    result = Math.Max(result, nodes[i].ParamsCount);
                }
                return result;
            }
        }

        /// <summary>
        /// Smallest required count over the parts, 1 in the example above, so a call valid for any
        /// overload is accepted.
        /// </summary>
        public int RequiredParamsCount
        {
            get
            {
                var nodes = this.Nodes;
                int result = nodes[0].RequiredParamsCount;
                for (int i = 1; i < nodes.Count; i++)
                {
                    result = Math.Min(result, nodes[i].RequiredParamsCount);
                }
                return result;
            }
        }

        /// <summary>
        /// The first overload that has a parameter of this name gives its index within that
        /// overload; on failure the index is 0.
        /// </summary>
        public bool TryGetParamByName(string name, out int index)
        {
            foreach (var n in this.Nodes)
            {
                if (n.TryGetParamByName(name, out index))
                {
                    return true;
                }
            }

            index = 0;
            return false;
        }

        /// <summary>
        /// Union of the types that each overload expects at the same position.
        /// </summary>
        public TypeRefMask GetExpectedParamType(ITypeRefContext typeCtx, int index, ICallSiteContext binding)
        {
            var mask = default(TypeRefMask);

            foreach (var n in this.Nodes)
            {
                mask |= n.GetExpectedParamType(typeCtx, index, binding);
            }

            return mask;
        }

        /// <summary>
        /// True when any overload passes this position by reference; IsParamVariadic below follows
        /// the same any-part rule.
        /// </summary>
        public bool IsParamByRef(int index)
        {
            foreach (var n in this.Nodes)
            {
                if (n.IsParamByRef(index))
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsParamVariadic(int index)
        {
            foreach (var n in this.Nodes)
            {
                if (n.IsParamVariadic(index))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gives one platform result for all overloads. A part that is not INodePlatform, or that
        /// reports NotDefined, makes the whole function NotDefined, and message is never filled.
        /// </summary>
        TargetPlatformResult Renvilia.PHP.Nodes.INodePlatform.CheckTargetPlatform(ref Renvilia.PHP.Nodes.Environments.PhpEnvironmentId currentEnvironment, out Version version, out string message)
        {
            version = null;
            message = null;
            var overallResult = default(TargetPlatformResult);

            var nodes = Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                var fn = nodes[i];
                if (fn is INodePlatform platformFn)
                {
                    TargetPlatformResult r = platformFn.CheckTargetPlatform(ref currentEnvironment, out Version v, out _);

                    // If any overload is not defined, the whole function is not defined
                    if (r == TargetPlatformResult.NotDefined)
                    {
                        return r;
                    }

                    // The first part, or any part reached while no version is known yet, sets the
                    // result and version that later parts must agree with.
                    if (i == 0 || version is null)
                    {
                        version = v;
                        overallResult = r;
                        continue;
                    }

                    // Cannot merge results, function with different platform requirements.
                    // E.g. a function defined only in PHP 8.1 overwrites an overload defined in PHP 7.
                    if (r != overallResult)
                    {
                        return TargetPlatformResult.NotDefined;
                    }

                    // With equal results, the defined kinds keep the higher version (7.0 and 8.1
                    // give 8.1), while the Otherwise kinds keep the lower one.
                    switch (r)
                    {
                        case TargetPlatformResult.DefinedInAnyPlatform:
                        case TargetPlatformResult.DefinedInCurrentPlatform:
                        case TargetPlatformResult.DefinedInCurrentPlatformOtherwiseDefinedInAnyPlatform:
                            version = v > version ? v : version;
                            break;
                        case TargetPlatformResult.OtherwiseNotDefined:
                        case TargetPlatformResult.OtherwiseDefinedInAnyPlatform:
                            version = v > version ? version : v;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    return TargetPlatformResult.NotDefined;
                }
            }

            return overallResult;
        }

        /// <summary>
        /// Every part with post-flow behaviour runs, because the OR-assignment evaluates each call.
        /// The result is true when any of them changed the state, and all of them may add
        /// assertions.
        /// </summary>
        bool Renvilia.PHP.ControlFlow.Nodes.IFlowThroughBehavior.PostFlow(IRoutine routine, LocalsState state, ICallSiteContext binding, List<Renvilia.PHP.ControlFlow.Nodes.PostFlowAssertion> assertions)
        {
            bool changed = false;
            foreach (var fn in this.Nodes)
            {
                if (fn is Renvilia.PHP.ControlFlow.Nodes.IFlowThroughBehavior behavior)
                {
                    changed |= behavior.PostFlow(routine, state, binding, assertions);
                }
            }

            return changed;
        }

        /// <summary>
        /// The name of the first overload stands for the whole set.
        /// </summary>
        QualifiedName ITableWithQualifiedName.QualifiedName => this.Nodes[0].QualifiedName;
    }

    /// <summary>
    /// A constant defined more than once: its type is the union of each definition's type.
    /// </summary>
    public sealed class MergedConstant : MergedTableNode<MergedConstant, ITableConstant>, ITableConstant
    {
        public TypeRefMask GetType(ITypeRefContext ctx, ICallSiteContext binding)
        {
            var mask = default(TypeRefMask);
            foreach (var n in this.Nodes)
            {
                mask |= n.GetType(ctx, binding);
            }
            return mask;
        }

        /// <summary>
        /// Always reports no value and leaves value null, even when every definition has one.
        /// </summary>
        public bool TryGetValue(out object value)
        {
            value = null;
            return false;
        }
    }
}
