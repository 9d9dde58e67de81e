using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    /// <summary>
    /// Gets a type node given its name.
    /// </summary>
    /// <param name="qname">Qualified name of the type to be found.</param>
    public delegate ITableType TypeNodeGetter(QualifiedName qname);
}
