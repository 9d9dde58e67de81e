/*
 * Collects references found while walking PHP syntax trees into one collection that every
 * AddReference overload feeds. The convenience overload builds a NodeReference stamped with the
 * current File and passes it to the virtual overload, which subclasses can intercept. VisitScope
 * sets File only for the length of one walk, so references get their file from the scope being
 * visited. If no collection is supplied, an internal list is used, and only that list can be
 * returned through AsList.
 */
using System;
using System.Collections.Generic;

using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Refactoring.Visitors
{
    /// <summary>
    /// Ast visitor that scans the code and finds references to a given element.
    /// </summary>
    abstract class FindReferenceVisitor : ContextVisitor, IFindVisitor
    {
        /// <summary>
        /// Default collection. Its list is created on the first add, so a visitor that finds
        /// nothing allocates nothing, and the name argument is ignored.
        /// </summary>
        sealed class ReferencesList : IReferenceCollection
        {
            List<NodeReference> _items;

            public int Count => _items == null ? 0 : _items.Count;

            public IReadOnlyList<NodeReference> AsList()
                => _items ?? (IReadOnlyList<NodeReference>)EmptyArray<NodeReference>.Instance;

            public void Add(NodeReference item, string name)
            {
                if (_items == null)
                {
                    _items = new List<NodeReference>();
                }

                _items.Add(item);
            }

            public void AddRange(IReferenceCollection collection)
            {
                // Only another ReferencesList that has items is merged; any other collection type
                // is skipped without error.
                if (collection is ReferencesList list && list.Count != 0)
                {
                    if (_items == null)
                    {
                        _items = new List<NodeReference>();
                    }

                    _items.AddRange(list._items);
                }
            }
        }

        readonly IReferenceCollection _references;

        public IReferenceCollection References => _references;

        public IReadOnlyList<NodeReference> AsList()
        {
            if (_references is ReferencesList list)
            {
                return list.AsList();
            }

            // A collection passed in by the caller cannot be listed here, so callers must read it
            // through References instead.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Add new reference to the list.
        /// </summary>
        protected virtual void AddReference(NodeReference r, string name)
        {
            _references.Add(r, name);
        }

        /// <summary>
        /// Add already created references to the list.
        /// </summary>
        protected void AddReference(IReferenceCollection collection)
        {
            _references.AddRange(collection);
        }

        protected NodeReference AddReference(Span span, ILangElement element, TypeNameMatch match, bool isDeclaration = false, bool hasDollarPrefix = false, UseBase useelement = null, bool aliasedName = false, string name = null)
        {
            // Safe is tested as a flag, so any match value that includes the Safe bits, even
            // combined with others, marks the reference as safe.
            var r = new NodeReference(
                span, File, element,
                (match & TypeNameMatch.Safe) == TypeNameMatch.Safe,
                isDeclaration, hasDollarPrefix, aliasedName)
            {
                UseElement = useelement
            };

            AddReference(r, name);

            return r;
        }

        protected FindReferenceVisitor(ITypeProvider types, IReferenceCollection collection = null) : base(types)
        {
            _references = (collection != null) ? collection : new ReferencesList();
        }

        protected void VisitScope(ILangElement scope, IFileInfo file)
        {
            if (scope == null) throw new ArgumentNullException(nameof(scope));
            if (file == null) throw new ArgumentNullException(nameof(file));

            // AddReference reads File when it builds each reference, and the finally block resets
            // it to null even if the walk throws.
            File = file;

            try
            {
                VisitElement(scope);
            }
            finally
            {
                File = null;
            }
        }

        public virtual void VisitFileInfo(IFileInfo file)
        {
            Contract.ThrowIfNull(file);

            // Entry point for visiting a whole file. A null file is rejected before its AST is
            // read.
            this.VisitGlobalCode(file.Ast, file);
        }
    }
}
