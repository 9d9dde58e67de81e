/*
 * Presents several class table nodes that describe the same class as one class table. Each query
 * walks the inherited Nodes list and combines the per-node answers. Yes/no properties hold only
 * when every node agrees, base class and type arguments collapse to empty when nodes conflict, and
 * implemented interfaces are unioned. Member lookups gather each node's match and wrap two or more
 * in a merged member, while type-context queries OR the parent masks or take the first node that
 * resolves a type argument.
 */
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.ControlFlow.Analysis.Tables
{
    public sealed class MergedClass : MergedTableNode<MergedClass, ITableType>, ITableType, ITableWithQualifiedName, ITableWithTypeArguments, ITypeContext, IClassWithMixins
    {
        /// <summary>
        /// Takes the first non-empty type argument array. A later non-empty array of another length
        /// yields an empty result, while same-length arrays are not compared further. Example:
        /// lengths 0, 2, 2 give the first two-item array; lengths 2, 3 give empty.
        /// </summary>
        public TypeAliasRef[] TypeArguments
        {
            get
            {
                var result = TypeAliasRef.EmptyArray;
                var nodes = Nodes;
                for (int i = 0; i < nodes.Count; i++)
                {
                    // Assumes every node also implements ITableWithTypeArguments; otherwise the
                    // cast throws.
                    var ta = ((ITableWithTypeArguments)nodes[i]).TypeArguments;
                    if (result.Length == 0)
                    {
                        result = ta;
                    }
                    else if (ta.Length != 0 && ta.Length != result.Length)
                    {
                        return TypeAliasRef.EmptyArray;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Only the first node is consulted, so Nodes must not be empty.
        /// </summary>
        public QualifiedName QualifiedName => ((ITableWithQualifiedName)Nodes[0]).QualifiedName;

        public QualifiedNameSpec BaseClassName
        {
            get
            {
                var nodes = Nodes;
                var result = QualifiedNameSpec.Empty;
                for (int i = 0; i < nodes.Count; i++)
                {
                    var value = nodes[i].BaseClassName;
                    if (value.HasValue)
                    {
                        // Nodes without a base class are skipped. Two different base names mean no
                        // single base can be reported, while a repeated equal name keeps the later
                        // value.
                        if (result.HasValue && result.QualifiedName != value.QualifiedName)
                        {
                            return QualifiedNameSpec.Empty;
                        }

                        result = value;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// LINQ All is true for an empty sequence; for a non-empty list the merged class is final
        /// only when every node is, and the same rule holds for the flags below.
        /// </summary>
        public bool IsFinal => Nodes.All(n => n.IsFinal);

        public bool IsInterface => Nodes.All(n => n.IsInterface);

        public bool IsEnum => Nodes.All(n => n.IsEnum);

        public bool IsTrait => Nodes.All(n => n.IsTrait);

        public bool IsAbstract => Nodes.All(n => n.IsAbstract);

        public bool IsAnonymous => Nodes.All(n => n.IsAnonymous);

        public QualifiedNameSpec[] Implements
        {
            get
            {
                var implementations = HashSetPool<QualifiedNameSpec>.Allocate();
                var nodes = Nodes;
                for (int i = 0; i < nodes.Count; i++)
                {
                    // Duplicates across nodes collapse in the pooled set before it becomes the
                    // returned array.
                    implementations.UnionWith(nodes[i].Implements);
                }

                return implementations.GetArrayAndFree();
            }
        }

        /// <summary>
        /// Each node's answer goes through SplitToList into one pooled list. No match gives null,
        /// one is returned as is, and two or more are wrapped by Merge. The visited set is passed
        /// unchanged to every node.
        /// </summary>
        public ITableFunction GetMethod(Name name, HashSet<QualifiedName> visited)
        {
            using var scope = ListPool<ITableFunction>.Scoped(out var result);

            var nodes = Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                MergedTableNode<MergedFunction, ITableFunction>.SplitToList(nodes[i].GetMethod(name, visited), result);
            }

            return result.Count switch
            {
                0 => null,
                1 => result[0],
                _ => MergedTableNode<MergedFunction, ITableFunction>.Merge(result.ToArray()),
            };
        }

        /// <summary>
        /// Same gather-and-merge scheme as GetMethod, applied to class constants and below to
        /// fields.
        /// </summary>
        public ITableConstant GetConstant(VariableName name)
        {
            var nodes = Nodes;

            using var scope = ListPool<ITableConstant>.Scoped(out var result);
            for (int i = 0; i < nodes.Count; i++)
            {
                MergedTableNode<MergedConstant, ITableConstant>.SplitToList(nodes[i].GetConstant(name), result);
            }

            return result.Count switch
            {
                0 => null,
                1 => result[0],
                _ => MergedTableNode<MergedConstant, ITableConstant>.Merge(result.ToArray()),
            };
        }

        public ITableVar GetField(VariableName name)
        {
            var nodes = Nodes;
            using var scope = ListPool<ITableVar>.Scoped(out var result);
            for (int i = 0; i < nodes.Count; i++)
            {
                MergedTableNode<MergedVar, ITableVar>.SplitToList(nodes[i].GetField(name), result);
            }

            return result.Count switch
            {
                0 => null,
                1 => result[0],
                _ => MergedTableNode<MergedVar, ITableVar>.Merge(result.ToArray()),
            };
        }

        /// <summary>
        /// Nodes without mixin support are skipped; the rest all append into the same result list.
        /// </summary>
        void IClassWithMixins.CollectMixins(List<MixinClassRefNode> result, ClassRefGraph graph, ICallSiteContext binding, ClassRefNode caller)
        {
            var nodes = Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i] is IClassWithMixins typedNode)
                {
                    typedNode.CollectMixins(result, graph, binding, caller);
                }
            }
        }

        /// <summary>
        /// Reports AnyType only when every node is a trait; otherwise the mask is looked up by the
        /// shared qualified name with this merged class as the table.
        /// </summary>
        TypeRefMask ITypeContext.GetSelfTypeRef(ITypeRefContext ctx) => IsTrait ? TypeRefMask.AnyType : ctx.GetTypeMask(QualifiedName, this);

        TypeRefMask ITypeContext.GetParentTypeRef(ITypeRefContext ctx)
        {
            // Starts from the empty mask and ORs in each node's parent mask, so every possible
            // parent is kept.
            TypeRefMask result = 0;
            var nodes = Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                result |= nodes[i].GetParentTypeRef(ctx);
            }

            return result;
        }

        bool ITypeContext.TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask)
        {
            var nodes = Nodes;

            // The first node in Nodes order that resolves the name wins; if none does, tmask is
            // default and the result is false.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].TryGetTypeArgument(ctx, name, binding, out tmask))
                {
                    return true;
                }
            }

            tmask = default;
            return false;
        }
    }
}
