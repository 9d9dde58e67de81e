using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes.Common
{
    /// <summary>
    /// Provides doc block and naming context without determining actual PHP node type.
    /// Suitable for script level information.
    /// </summary>
    internal interface IFlowContextNode : ITypeContext
    {
        /// <summary>
        /// Doc entries at script level, with no particular node type.
        /// </summary>
        IDocEntry Entries { get; }
        NamingContext Naming { get; }
    }
}
