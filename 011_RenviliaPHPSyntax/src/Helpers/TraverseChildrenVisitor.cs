using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.LowLevel;
using Renvilia.PHP.Utilities;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Syntax.Helpers
{
    internal class TraverseChildrenVisitor : TreeVisitor
    {
        /// <summary>
        /// The free contract does nothing. The visitor needs no reset because CollectChildren
        /// clears _children itself.
        /// </summary>
        public static readonly ObjectPool<TraverseChildrenVisitor> s_Pool = new ObjectPool<TraverseChildrenVisitor>(
            new ObjectPool<TraverseChildrenVisitor>.Factory(() => new TraverseChildrenVisitor()),
            new ObjectPool<TraverseChildrenVisitor>.FreeContract((o) => { }));

        /// <summary>
        /// Non-null only while CollectChildren is running. It points at the caller's queue.
        /// </summary>
        private Queue<ILangElement> _children;

        private TraverseChildrenVisitor() { }

        /// <summary>
        /// Collects all the children of an element.
        /// </summary>
        /// <param name="element">The element whose children are being collected.</param>
        /// <param name="result">The queue to accumulate children into.</param>
        public void CollectChildren(ILangElement element, Queue<ILangElement> result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            if (element != null)
            {
                // The finally block clears the reference even if VisitMe throws, so a pooled
                // visitor never keeps a caller's queue.
                _children = result;
                try { element.VisitMe(this); }
                finally { _children = null; }
            }
        }

        /// <summary>
        /// Every child VisitMe reports is appended in order. Null children are dropped.
        /// </summary>
        public override void VisitElement(ILangElement element)
        {
            // Add the elements into our queue to be visited
            // Avoid NREs just in case, we could have custom implementation where unvisited is null
            if (element != null)
                _children.Enqueue(element);
        }
    }
}
