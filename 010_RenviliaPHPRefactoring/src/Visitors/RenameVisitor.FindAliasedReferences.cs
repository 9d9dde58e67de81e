/*
 * Finds references to a selected element inside PHP use statements by checking each import,
 * including every entry of a grouped import, against the selected name. Subclasses choose which
 * import kind can match through AliasKind. When the selected node carries the WithAlias flag, only
 * a matching alias token is reported. Otherwise the imported name is reported, and its alias too
 * when one is written. Matches go to the base visitor's AddReference with the statement's
 * containing element as parent, and the base traversal still runs afterwards.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using NodeInfoKind = Renvilia.PHP.Nodes.NodeKind;

namespace Renvilia.PHP.Refactoring.Visitors
{
    abstract class FindAliasedReferenceVisitor : FindReferenceVisitor
    {
        protected readonly INodeInfo _node;
        protected readonly QualifiedName _qname;

        public abstract AliasKind AliasKind { get; }

        public FindAliasedReferenceVisitor(INodeInfo node, ITypeProvider types)
            : base(types)
        {
            Contract.ThrowIfNull(node);

            _node = node;
            // Parsed once here; ReportAlias compares each import both with the full qualified name
            // and with its last part, Name.
            _qname = QualifiedName.Parse(_node.ElementName, true);
        }

        public override void VisitUseStatement(UseStatement x)
        {
            foreach (var u in x.Uses)
            {
                // A grouped import holds several simple uses, and each is reported on its own; any
                // other entry is handled as a SimpleUse.
                if (u is GroupUse gu)
                {
                    foreach (var s in gu.Uses)
                    {
                        ReportAlias(s, x.ContainingElement);
                    }
                }
                else
                {
                    ReportAlias((SimpleUse)u, x.ContainingElement);
                }
            }

            // Runs after the aliases are reported, so the base visitor still processes the
            // statement as usual.
            base.VisitUseStatement(x);
        }

        /// <summary>
        /// Analyzes given alias, possibly adding new reference to the list.
        /// </summary>
        /// <param name="alias">Alias to be analyzed.</param>
        /// <param name="parent">Top level parent element.</param>
        protected virtual void ReportAlias(SimpleUse alias, ILangElement parent)
        {
            // Only imports whose kind equals this visitor's AliasKind can produce a reference.
            if (alias.Kind != AliasKind)
            {
                return;
            }

            // The selected node is an alias, so only the alias token can match, and only on its
            // simple name; imports without an explicit alias are skipped.
            if (_node.NodeKind.HasFlag(NodeInfoKind.WithAlias))
            {
                // The selection can be on the class name as well as on it's alias.
                if (alias.HasSeparateAlias)
                {
                    if (alias.Alias.Name == _qname.Name)
                    {
                        // Alias
                        AddReference(
                            span: alias.AliasSpan,
                            element: parent,
                            match: TypeNameMatch.Safe,
                            isDeclaration: false,
                            useelement: alias);
                    }
                }
            }
            else
            {
                // Matches the full imported name, or, for a StrictImport node, an import whose
                // whole name equals a QualifiedName built from _qname.Name alone.
                if (alias.QualifiedName == _qname ||
                    (_node.NodeKind.HasFlag(NodeInfoKind.StrictImport) && alias.QualifiedName == new QualifiedName(_qname.Name)))
                {
                    // Name
                    AddReference(
                        span: alias.NameSpan,
                        element: parent,
                        match: TypeNameMatch.Safe,
                        isDeclaration: false,
                        useelement: alias);

                    // aliasedName is true only when the alias text differs from the imported
                    // name's last part: for example, use A\B as C gives true, while use A\B as B
                    // gives false.
                    if (alias.HasSeparateAlias)
                    {
                        // Alias
                        AddReference(
                            span: alias.AliasSpan,
                            element: parent,
                            match: TypeNameMatch.Safe,
                            isDeclaration: false,
                            useelement: alias,
                            aliasedName: alias.QualifiedName.Name.Value != alias.Alias.Name.Value);
                    }
                }
            }
        }
    }
}
