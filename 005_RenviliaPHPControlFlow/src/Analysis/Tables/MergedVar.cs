/*
 * A variable table entry merging several table variables, whose expected type is the bitwise union
 * of their masks.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;

namespace Renvilia.PHP.ControlFlow.Analysis.Tables
{
    public sealed class MergedVar : MergedTableNode<MergedVar, ITableVar>, ITableVar
    {
        public TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false)
        {
            TypeRefMask tm = 0;
            var nodes = Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                tm |= nodes[i].GetExpectedType(ctx, binding, declared);
                // Once the union is any type, later nodes are not queried.
                if (tm.IsAnyType)
                {
                    break;
                }
            }

            return tm;
        }
    }
}
