using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes;

namespace Renvilia.PHP.Refactoring.Visitors
{
    /// <summary>
    /// Interface of visotor that visits all language element in a project or file.
    /// </summary>
    public interface IFindVisitor
    {
        /// <summary>Add file for search</summary>
        void VisitFileInfo(IFileInfo file);
    }

    /// <summary>
    /// Interface of classes that collect AST data (ILangElement, NodeReference).
    /// </summary>
    public interface IReferenceCollection
    {
        /// <summary>
        /// Add new ILangElement, NodeReference, Name
        /// </summary>
        /// <param name="item">ILangElement or NodeReference</param>
        void Add(NodeReference item, string name);

        /// <summary>
        /// Adds a list of IFindable to the collection.
        /// </summary>
        void AddRange(IReferenceCollection collection);

        /// <summary>
        /// Returns the count of elements of a particular type.
        /// </summary>
        int Count { get; }
    }
}
