/*
 * Orders, searches and equates language nodes by name through two shared instances that differ
 * only in the string comparison their subclass supplies. Sort hands this comparer to Array.Sort.
 * That compares qualified names part by part when both nodes carry one and plain names otherwise,
 * and breaks name ties between library nodes by deprecation compatibility. BinarySearch finds the
 * run of entries whose Name matches, so it expects an array already ordered by Name under the same
 * Comparison. Equals and GetHashCode ignore Comparison and always match ordinally ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Library;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    internal abstract class NodeComparerByName : IComparer<INode>, IEqualityComparer<INode>
    {
        /// <summary>
        /// How to compare based on name.
        /// </summary>
        protected abstract StringComparison Comparison { get; }

        /// <summary>
        /// Compares based on the case insensitive fully qualified name.
        /// </summary>
        public static readonly NodeComparerByName OrdinalIgnoreCase = new OrdinalIgnoreCaseComparer();

        /// <summary>
        /// Compares based on the name.
        /// </summary>
        public static readonly NodeComparerByName Ordinal = new OrdinalComparer();

        /// <summary>
        /// Sorts an array of nodes.
        /// </summary>
        public void Sort(INode[] nodes)
        {
            // Null, empty and one-element arrays are already in order, so they return untouched.
            if (nodes == null || nodes.Length <= 1)
            {
                return;
            }

            Array.Sort(nodes, this);
        }

        /// <summary>
        /// Searches given array for given name.
        /// </summary>
        public ArraySegment<T> BinarySearch<T>(T[] array, string name)
            where T: INode
        {
            // A null or empty array or an empty name yields the default segment, whose Array is
            // null.
            if ((array != null) && (array.Length > 0) && !string.IsNullOrEmpty(name))
            {
                // A single element needs no search: it is either the whole match or none.
                if (array.Length == 1)
                {
                    // just one match
                    if (!string.Equals(name, array[0].Name, Comparison))
                    {
                        return default(ArraySegment<T>);
                    }
                    return new ArraySegment<T>(array);
                }
                else
                {
                    var l = 0;
                    var h = array.Length - 1;

                    while (l <= h)
                    {
                        int m = (l + h) >> 1;

                        int c = string.Compare(name, array[m].Name, Comparison);
                        if (c < 0)
                        {
                            h = m - 1;
                        }
                        else if (c > 0)
                        {
                            l = m + 1;
                        }
                        else
                        {
                            // returns any index if case insensitive
                            l = m;
                            break;
                        }
                    }

                    // From the found index, or on a miss from the insertion point where l stopped,
                    // l walks back over equal names and h walks forward past them, giving the
                    // half-open run [l, h). E.g. names a, B, b, c searched for b ignoring case
                    // with the loop stopping at 2: h moves to 3 and l to 1, so the segment is B,
                    // b.
                    h = l;
                    while (l > 0 && string.Equals(name, array[l - 1].Name, Comparison))
                    {
                        l--;
                    }
                    while (h < array.Length && string.Equals(name, array[h].Name, Comparison))
                    {
                        h++;
                    }

                    // On a miss h still equals l, so no segment is built and the default is
                    // returned below.
                    if (l < h && l < array.Length)
                    {
                        return new ArraySegment<T>(array, l, h - l);
                    }
                }
            }

            return default(ArraySegment<T>);
        }

        /// <summary>
        /// Compares fully qualified names.
        /// </summary>
        int Compare(QualifiedName x, QualifiedName y)
        {
            // namespace parts
            var xeparts = x.Namespaces;
            var yeparts = y.Namespaces;

            Name xpart, ypart;
            int i = 0;
            int c;

            // Each namespace part of x is set against y's part at the same depth. Once y runs out,
            // y's simple Name stands in at the next depth and Name.EmptyBaseName beyond it. E.g. x
            // = A\B\C against y = A\D compares A with A, then B with D.
            for (; i < xeparts.Length; i++)
            {
                xpart = xeparts[i];

                // next part
                ypart = i < yeparts.Length
                    ? yeparts[i]
                    : (i == yeparts.Length ? y.Name : Name.EmptyBaseName);

                // compare
                c = string.Compare(xpart.Value, ypart.Value, Comparison);
                
                if (c != 0) return c;
            }

            // last part
            xpart = i < xeparts.Length
                ? xeparts[i]
                : (i == xeparts.Length ? x.Name : Name.EmptyBaseName);

            ypart = i < yeparts.Length
                ? yeparts[i]
                : (i == yeparts.Length ? y.Name : Name.EmptyBaseName);

            // After the loop i equals x's namespace count, so x contributes its simple Name, while
            // y contributes its part at that depth, its Name, or Name.EmptyBaseName.
            c = string.Compare(xpart.Value, ypart.Value, Comparison);
            
            if (c != 0) return c;
            
            // qualified name is shorter (a prefix of the other), it sorts first, as it does when
            // the loop above meets Name.EmptyBaseName in its place:
            return xeparts.Length.CompareTo(yeparts.Length);
        }

        /// <summary>
        /// Compares nodes based on <see cref="IHasName.Name"/> and <see cref="QualifiedName"/>.
        /// </summary>
        public int Compare(INode x, INode y)
        {
            int result;
            // Qualified names are compared only when both nodes have one; any other pair falls
            // back to the plain Name.
            if (x is INodeWithQualifiedName xq && y is INodeWithQualifiedName yq)
            {
                result = Compare(xq.QualifiedName, yq.QualifiedName);
            }
            else
            {
                result = string.Compare(x.Name, y.Name, Comparison);
            }

            if (result == 0)
            {
                if (x is BaseLibraryNode xnode && y is BaseLibraryNode ynode)
                {
                    // On a tie between two library nodes, one whose DeprecatedFrom.IsAny is true
                    // scores 0 and otherwise 1. So the result is -1 when only x has IsAny, sorting
                    // x first, and 0 when both agree.
                    var left = xnode.Compatibility.DeprecatedFrom.IsAny ? 0 : 1;
                    var right = ynode.Compatibility.DeprecatedFrom.IsAny ? 0 : 1;

                    return left - right;
                }
            }

            return result;
        }

        /// <summary>
        /// Compares nodes based on name.
        /// </summary>
        public bool Equals(INode x, INode y)
        {
            return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets hash code of nodes <see cref="IHasName.Name"/>.
        /// </summary>
        public int GetHashCode(INode obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name);
        }

        /// <summary>
        /// Supplies OrdinalIgnoreCase to every name comparison of the shared OrdinalIgnoreCase
        /// instance.
        /// </summary>
        sealed class OrdinalIgnoreCaseComparer : NodeComparerByName
        {
            protected override StringComparison Comparison => StringComparison.OrdinalIgnoreCase;

            public OrdinalIgnoreCaseComparer()
                : base()
            {
            }
        }

        /// <summary>
        /// Supplies Ordinal, making sorting and searching case-sensitive for the shared Ordinal
        /// instance.
        /// </summary>
        sealed class OrdinalComparer : NodeComparerByName
        {
            protected override StringComparison Comparison => StringComparison.Ordinal;

            public OrdinalComparer()
                : base()
            {
            }
        }
    }
}
