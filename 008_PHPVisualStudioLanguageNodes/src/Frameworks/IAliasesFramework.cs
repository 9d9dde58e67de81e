/*
 * Lists class aliases a framework defines and maps an alias to its target class.
 */
using System.Collections.Generic;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    public interface IAliasesFramework
    {
        IEnumerable<QualifiedName> Aliases { get; }
        bool TryResolveAlias(QualifiedName qname, out QualifiedName classname);
    }
}
