/*
 * Represents a namespace by its qualified name, built either directly or from a prefix of a name
 * array, and compares by that qualified name. Name and ToString both give the qualified name's
 * text.
 */
using System;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    /// <summary>
    /// Represents a resolved namespace definition.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{_qname,nq}")]
    sealed class NamespaceNode : INode, INodeWithQualifiedName, IEquatable<NamespaceNode>
    {
        readonly QualifiedName _qname;

        public NamespaceNode(Name[] names)
            :this(names, names.Length)
        {
        }

        /// <summary>
        /// Uses the first parts entries: the last entry used becomes the name and the ones before
        /// it become the namespace path. For names A, B, C with parts 2 the result is B under A;
        /// with parts 1 it is just A. Zero or negative parts throws ArgumentException.
        /// </summary>
        public NamespaceNode(Name[] names, int parts)
        {
            if (parts == 1)
            {
                _qname = new QualifiedName(names[0]);
            }
            else if (parts > 1)
            {
                var aliases = new Name[parts - 1];
                Array.Copy(names, aliases, parts - 1);

                _qname = new QualifiedName(names[parts - 1], aliases);
            }
            else
            {
                throw new ArgumentException("parts");
            }
        }

        public NamespaceNode(QualifiedName qname)
        {
            _qname = qname;
        }

        public override string ToString() => this.QualifiedName.ToString();

        public QualifiedName QualifiedName => _qname;

        public string Name => _qname.ToString();

        public string Summary => null;

        public NodeKind Kind => NodeKind.Namespace;

        /// <summary>
        /// The hash combines the qualified name's hash with a fixed constant, so nodes with equal
        /// qualified names hash alike.
        /// </summary>
        public override int GetHashCode() => this.QualifiedName.GetHashCode() ^ 197121;

        bool IEquatable<NamespaceNode>.Equals(NamespaceNode other) => other != null && other.QualifiedName == this.QualifiedName;
    }
}
