using Renvilia.PHP.DocComments;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Syntax.Helpers;
using Renvilia.PHP.Syntax.LowLevel;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.Syntax.Query
{
    /// <summary>
    /// Non-extrinsic semantic query methods on the model.
    /// </summary>
    public static class QueryExtensions
    {
        /// <summary>
        /// Enumerates all elements contained within an element, in breadth-first order.
        /// </summary>
        /// <param name="root">An element who's contained descendants should be enumerated.</param>
        /// <returns>An iterator over the specified node and all descendants, in breadth-first order.</returns>
        public static IEnumerable<ILangElement> Elements(this ILangElement root)
        {
            // Passes no predicate or transform, so every reachable node is yielded, including root
            // itself.
            return new WhereSelectResult<ILangElement>(null, root, null, null);
        }

        /// <summary>
        /// Enumerates all elements of a specific type below a <see cref="ILangElement"/>, optionally specifying a transform and/or predicate.
        /// </summary>
        /// <typeparam name="TElement">Type of element being searched for.</typeparam>
        /// <param name="root">An element who's contained descendants should be enumerated.</param>
        /// <param name="transform">A transformation that will change the type of the elements in the result iterator. This can be used to save mapping later, just keep in mind it will not be called unless the iterator is enumerated.</param>
        /// <param name="predicate">A predicate that will be used to avoid visiting nodes. You can use this to prevent the iterator from coming across a whole sub tree you don't want to enumerate.</param>
        /// <returns>An iterator over the specified node and all descendants, in breadth-first order.</returns>
        public static IEnumerable<TElement> ElementsOfType<TElement>(this ILangElement root, Func<ILangElement, TElement> transform = null, Func<ILangElement, bool> predicate = null)
            where TElement : class, ILangElement
        {
            // Without a transform, nodes that are not TElement are skipped but their children are
            // still walked. The predicate prunes a node together with its whole subtree.
            return new WhereSelectResult<TElement>(null, root, transform, predicate);
        }

        /// <summary>
        /// Enumerates all elements of a given type appearing in the same scope as <paramref name="root"/>.
        /// This properly handles the case where <paramref name="root"/> is the root of a function declaration
        /// by searching only the function declaration body, and excluding other function declarations.
        /// Note that closures, and anonymous classes introduce new scopes.
        /// </summary>
        public static IEnumerable<TElement> ElementsInScope<TElement>(this ILangElement root)
            where TElement : class, ILangElement
        {
            // For a function declaration, the search starts at its body, so the declaration node
            // itself and its parameters are not walked. A null body yields nothing.
            if (root is IFunctionDeclaration functionDeclaration)
            {
                root = functionDeclaration.Body;
            }

            // Rejecting nested functions and type declarations cuts off their entire subtrees. If
            // root itself is a TypeDecl, it is rejected too and nothing is yielded.
            return new WhereSelectResult<TElement>(null, root, null, x => x is not IFunctionDeclaration && x is not TypeDecl);
        }

        /// <summary>
        /// Enumerates all elements contained within an element, in breadth-first order, avoiding descending the tree if <paramref name="predicate"/> is <c>false</c>.
        /// </summary>
        /// <param name="root">An element who's contained descendants should be enumerated.</param>
        /// <param name="predicate">A predicate that will be used to avoid visiting nodes. You can use this to prevent the iterator from coming across a whole sub tree you don't want to enumerate.</param>
        /// <returns>An iterator over the specified node and all descendants, in breadth-first order.</returns>
        public static IEnumerable<ILangElement> Elements(this ILangElement root, Func<ILangElement, bool> predicate)
        {
            // Unlike ElementsWhile, this only filters the output. Every subtree is still walked,
            // even below nodes the predicate rejects.
            return root.Elements().Where(predicate);
        }

        /// <summary>
        /// Gets all child nodes of an element.
        /// </summary>
        /// <param name="element">The element to get the children of.</param>
        /// <returns>An array of children.</returns>
        public static ILangElement[] Children(this ILangElement element)
        {
            // The pooled queue is emptied by ToArray's copy being taken before Free, so the
            // returned array never aliases pooled storage.
            var buffer = ObjectPool.QueuePool<ILangElement>.Allocate();
            element.Children(buffer);
            var array = buffer.ToArray();
            ObjectPool.QueuePool<ILangElement>.Free(buffer);
            return array;
        }

        /// <summary>
        /// Finds all child nodes of an element and adds them to a queue.
        /// </summary>
        /// <param name="element">The element whose children should be found.</param>
        /// <param name="result">The queue to accumulate children into.</param>
        /// <returns>Whether <paramref name="result"/> was modified.</returns>
        public static bool Children(this ILangElement element, Queue<ILangElement> result)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            var visitor = TraverseChildrenVisitor.s_Pool.Allocate();
            // Children are appended after any items already in the queue, so the return value
            // compares counts instead of checking for an empty queue.
            var count = result.Count;
            visitor.CollectChildren(element, result);
            // The visitor goes back to the pool on every path except an exception from
            // CollectChildren.
            TraverseChildrenVisitor.s_Pool.Free(visitor);

            return count != result.Count;
        }

        /// <summary>
        /// Determines whether a node contains a specific node instance in its tree.
        /// </summary>
        /// <param name="element">The node that is being searched.</param>
        /// <param name="other">The node instance that may be contained within <paramref name="element"/>.</param>
        /// <returns>Whether <paramref name="element"/> contains the exact instance <paramref name="other"/> within its tree.</returns>
        public static bool ContainsSameElement(this ILangElement element, ILangElement other)
        {
            if (element == null || other == null)
            {
                return false;
            }

            // Uses a stack, so the search is depth-first. That is enough here because only
            // existence matters.
            var visitor = TraverseChildrenVisitor.s_Pool.Allocate();
            var stack = ObjectPool.StackPool<ILangElement>.Allocate();
            var buffer = ObjectPool.QueuePool<ILangElement>.Allocate();

            // Our stack will contain the root node in our search
            stack.Push(element);

            try
            {
                // While there are nodes to inspect
                while (stack.TryPop(out var current))
                {
                    // One of our children is the other node we need, we found it!
                    if (current.IsSame(other))
                    {
                        // The element itself is tested first, so a node counts as containing
                        // itself. The finally block still returns all pooled objects on this early
                        // exit.
                        return true;
                    }

                    // Get all our children
                    visitor.CollectChildren(current, buffer);

                    if (buffer.Count != 0)
                    {
                        // If we have children push them onto the stack and clear the buffer
                        foreach (var child in buffer)
                        {
                            stack.Push(child);
                        }
                        // The buffer is reused for every node and must be empty before the next
                        // CollectChildren, which appends.
                        buffer.Clear();
                    }
                }
            }
            finally
            {
                ObjectPool.QueuePool<ILangElement>.Free(buffer);
                ObjectPool.StackPool<ILangElement>.Free(stack);
                TraverseChildrenVisitor.s_Pool.Free(visitor);
            }

            return false;
        }

        /// <summary>
        /// Enumerates all elements contained within an element, in breadth-first order, while a predicate is true.
        /// </summary>
        /// <param name="root">An element who's contained descendants should be enumerated.</param>
        /// <param name="predicate">A predicate that will be used to stop visiting nodes. You can use this to prevent the iterator from coming across a whole sub tree you don't want to enumerate</param>
        /// <returns>An iterator over the contained nodes of <paramref name="root"/> that match <paramref name="predicate"/>, in breadth-first order.</returns>
        public static IEnumerable<ILangElement> ElementsWhile(this ILangElement root, Func<ILangElement, bool> predicate)
        {
            // A node rejected by the predicate is neither yielded nor descended into, so its whole
            // subtree is skipped.
            return new WhereSelectResult<ILangElement>(null, root, null, predicate);
        }

        /// <summary>
        /// Generates an iterator of all elements at a given character offset, in breadth-first order.
        /// </summary>
        /// <param name="root">The element to search.</param>
        /// <param name="position">The character offset into the source code.</param>
        /// <returns>An iterator over the contained nodes of <paramref name="root"/> which contain <paramref name="position"/>, in breadth-first order.</returns>
        public static IEnumerable<ILangElement> ElementsAtPosition(this ILangElement root, int position)
        {
            // A negative offset can lie in no span, so the walk is skipped.
            if (position < 0)
            {
                return EmptyArray<ILangElement>.Instance;
            }

            // Nodes with an invalid span are kept so their children can still be reached. A
            // namespace is kept when only its body covers the position, so declarations inside it
            // are found.
            return root.ElementsWhile((x) => (x.Span.Contains(position) || (x is NamespaceDecl && ((NamespaceDecl)x).Body.Span.Contains(position)) || (!x.Span.IsValid)));
        }

        /// <summary>
        /// Generates an iterator of all elements intersecting a given span, in breadth-first order.
        /// </summary>
        /// <param name="root">The element to search.</param>
        /// <param name="span">The character span to test for element intersections.</param>
        /// <returns>An iterator over the contained nodes of <paramref name="root"/> which containe intersect <paramref name="span"/>, in breadth-first order.</returns>
        public static IEnumerable<ILangElement> ElementsIntersectingSpan(this ILangElement root, Span span)
        {
            // An invalid query span matches nothing.
            if (!span.IsValid)
            {
                return EmptyArray<ILangElement>.Instance;
            }

            // EntireSpan is used rather than Span so nodes whose full extent reaches the query
            // span are not pruned. Invalid-span nodes are walked through, as in
            // ElementsAtPosition.
            return root.ElementsWhile((x) => !x.Span.IsValid || x.EntireSpan().IntersectsWith(span));
        }

        /// <summary>
        /// Returns the first member, in declaration order, whose Span contains the position. A null
        /// tdecl or no match gives null.
        /// </summary>
        public static TypeMemberDecl TypeMemberAtPosition(this TypeDecl tdecl, int position)
        {
            if (tdecl != null)
            {
                var members = tdecl.Members;
                for (int i = 0; i < members.Count; i++)
                {
                    if (members[i].Span.Contains(position)) return members[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Yields the namespace declarations at the top of the file. Scanning stops at the first
        /// statement not listed below, so namespaces after it are never returned.
        /// </summary>
        public static IEnumerable<NamespaceDecl> EnumerateNamespaceDecl(this GlobalCode ast)
        {
            if (ast != null)
                foreach (var s in ast.Statements)
                {
                    if (s is NamespaceDecl ndecl)
                    {
                        yield return ndecl;
                        continue;
                    }

                    // Null entries are skipped rather than ending the scan.
                    if (s == null || s is DeclareStmt || s is EmptyStmt || s is UseStatement || s is EchoStmt) // these can appear before the namespace
                        continue;

                    break;  // other Statements are not allowed before namespace declarations
                }
        }

        /// <summary>
        /// Compares with QualifiedName's == and returns the first match. A null array yields null.
        /// A null entry in the array throws.
        /// </summary>
        public static TypeDecl FirstOrDefault(this TypeDecl[] types, QualifiedName qname)
        {
            if (types != null)
            {
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i].QualifiedName == qname)
                        return types[i];
                }
            }
            return null;
        }


    }
}
