/*
 * Read-only record for one named code element, holding its file, an optional enclosing scope, its
 * name and span, its kind and the qualified type names it belongs to. Every constructor overload
 * ends up in the first one, which is the only place the fields are assigned.
 */
using System.Collections.Generic;

using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.Implementation
{
    internal sealed class NodeInfo : INodeInfo
    {
        readonly IFileInfo _file;
        readonly Span _span;
        readonly ILangElement _scope;
        readonly string _name;
        readonly NodeKind _type;
        readonly IList<QualifiedName> _memberOf;

        public NodeInfo(IFileInfo file, ILangElement scope, string name, Span span, NodeKind type, IList<QualifiedName> memberOf)
        {
            // Only the file is required; scope and name may be null.
            Contract.ThrowIfNull(file);

            _file = file;
            _scope = scope;
            _name = name;
            _span = span;
            _type = type;
            // A null list is replaced by AstUtils.EmptyQNameArray rather than stored, so TypeNames
            // does not return null for this case.
            _memberOf = memberOf ?? AstUtils.EmptyQNameArray;
        }

        /// <summary>
        /// A single owner is wrapped in a one-element array; an empty name becomes null, which the
        /// main constructor then turns into the empty default.
        /// </summary>
        public NodeInfo(IFileInfo file, ILangElement scope, string name, Span span, NodeKind type, QualifiedName memberOf)
            : this(file, scope, name, span, type, NameUtils.IsEmpty(memberOf) ? null : new[] { memberOf })
        {
        }

        public NodeInfo(IFileInfo file, ILangElement scope, string name, Span span, NodeKind type)
            : this(file, scope, name, span, type, null as IList<QualifiedName>)
        {
        }

        /// <summary>
        /// A type declaration has no scope, uses its fully qualified name as the element name and
        /// the span of its short name token.
        /// </summary>
        public NodeInfo(IFileInfo file, TypeDecl type)
            : this(file, null, type.QualifiedName.ToString(), type.Name.Span, NodeKind.Type)
        {
        }

        public IFileInfo File => _file;

        public ILangElement Scope => _scope;

        public string ElementName => _name;

        public Span ElementSpan => _span;

        public NodeKind NodeKind => _type;

        public IList<QualifiedName> TypeNames => _memberOf;
    }
}
