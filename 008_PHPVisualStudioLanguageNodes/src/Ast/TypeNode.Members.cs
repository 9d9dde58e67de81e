using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    partial class TypeNode
    {
        /// <summary>
        /// Creates the nodes of the declared members of kind <typeparamref name="TDecl"/>, sorted by <paramref name="comparer"/>
        /// so they can be looked up by name with a binary search.
        /// </summary>
        TNode[] CollectDeclaredMembers<TDecl, TNode>(Action<List<TNode>, TypeNode, TDecl> collect, IComparer<INode> comparer)
            where TDecl : TypeMemberDecl
            where TNode : class, INode
        {
            var members = TypeDecl.Members;
            if (members == null || members.Count == 0)
            {
                return Renvilia.PHP.Syntax.EmptyArray<TNode>.Instance;
            }

            var result = new List<TNode>(members.Count);
            foreach (var member in members)
            {
                if (member is TDecl decl)
                {
                    collect(result, this, decl);
                }
            }

            var array = result.ToArray();
            if (comparer != null && array.Length > 1)
            {
                Array.Sort(array, comparer);
            }

            return array;
        }
    }
}
