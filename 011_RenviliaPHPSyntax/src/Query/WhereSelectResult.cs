using Renvilia.PHP.DocComments;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Helpers;
using Renvilia.PHP.Syntax.LowLevel;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvilia.PHP.Syntax.Query
{
    /// <summary>
    /// Lazy traversal: each GetEnumerator call walks the tree afresh from the roots. A node's
    /// children are visited before its later siblings, because its child queue is pushed on top of
    /// the stack.
    /// </summary>
    internal sealed class WhereSelectResult<TElement> : IEnumerable<TElement>
        where TElement : class
    {
        private readonly Func<ILangElement, TElement> _transform;
        private readonly Func<ILangElement, bool> _predicate;
        private readonly IEnumerable<ILangElement> _rootSet;
        private readonly ILangElement _root;

        public WhereSelectResult(IEnumerable<ILangElement> rootSet, ILangElement root, Func<ILangElement, TElement> transform = null, Func<ILangElement, bool> predicate = null)
        {
            this._rootSet = rootSet;
            this._root = root;
            _transform = transform;
            _predicate = predicate;
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate through the collection.</returns>
        public IEnumerator<TElement> GetEnumerator()
        {
            var visitor = TraverseChildrenVisitor.s_Pool.Allocate();
            var stack = ObjectPool.StackPool<Queue<ILangElement>>.Allocate();
            var queue = ObjectPool.QueuePool<ILangElement>.Allocate();

            // Null entries in the root set are dropped so the visitor never receives null.
            if (_rootSet != null)
            {
                foreach (var element in _rootSet)
                {
                    if (element != null)
                    {
                        queue.Enqueue(element);
                    }
                }
            }

            if (_root != null)
            {
                queue.Enqueue(_root);
            }

            stack.Push(queue);

            // Ensure we can iterate the entire queue (including nodes added in the loop)
            while (stack.Count != 0)
            {
                // Only the top queue is consumed. Queues below it resume once it empties.
                queue = stack.Peek();

                if (queue.TryDequeue(out var element))
                {
                    // We don't always have a predicate context, and if we do we should check it
                    if (_predicate is null || _predicate.Invoke(element))
                    {
                        // With a transform, its result decides inclusion, and a null result skips
                        // only this node. Otherwise the node is yielded only if it is a TElement.
                        // Children are collected either way.
                        var result = _transform is not null
                            ? _transform.Invoke(element)
                            : element as TElement;

                        // We also might not have a transform context, we can atempt to cast, or just use
                        // the transform if there's is, if we get a result yield it
                        if (result is not null)
                        {
                            yield return result;
                        }

                        // Get all our children
                        var buffer = ObjectPool.QueuePool<ILangElement>.Allocate();
                        visitor.CollectChildren(element, buffer);
                        // Empty buffers are returned at once instead of being pushed, so every
                        // queue on the stack has at least one item when pushed.
                        if (buffer.Count != 0)
                        {
                            stack.Push(buffer);
                        }
                        else
                        {
                            ObjectPool.QueuePool<ILangElement>.Free(buffer);
                        }
                    }
                }
                else
                {
                    // The exhausted queue, including the initial root queue, goes back to the pool
                    // here.
                    stack.Pop();
                    ObjectPool.QueuePool<ILangElement>.Free(queue);
                }
            }

            // These are released only when enumeration runs to completion.
            ObjectPool.StackPool<Queue<ILangElement>>.Free(stack);
            TraverseChildrenVisitor.s_Pool.Free(visitor);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
