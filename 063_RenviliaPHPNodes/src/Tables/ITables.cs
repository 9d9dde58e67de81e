using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.Tables
{
    /// <summary>
    /// Lookup of the global declarations by their name.
    /// Each lookup gives <c>null</c> if there is no such declaration.
    /// </summary>
    public interface ITables
    {
        /// <summary>
        /// Grows whenever the declarations change, so callers can tell a cache is stale.
        /// </summary>
        int Version { get; }

        /// <summary>
        /// Gets the class, interface, trait or enum.
        /// </summary>
        ITableType GetClass(QualifiedName qname);

        ITableFunction GetFunction(QualifiedName qname);

        ITableConstant GetConstant(QualifiedName qname);

        ITableVar GetGlobalVar(VariableName name);

        /// <summary>
        /// Gets the file of the given full path.
        /// </summary>
        IFileInfo GetFile(string fname);
    }
}
