using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Represents information carried during resolving any function or method call context.
    /// </summary>
    public interface IFunctionCallContext : ITemplateContext
    {
        /// <summary>
        /// Class on which the function is being called if the function is a method.
        /// </summary>
        QualifiedName CallingClassName { get; }

        /// <summary>
        /// Associated type information of the called symbol.
        /// </summary>
        ITableFunction Function { get; }
    }
}
