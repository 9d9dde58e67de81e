using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.Tables;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    /// <summary>
    /// Describes one function call site: the called function, its arguments and the symbol tables
    /// and class graph used to resolve it.
    /// </summary>
    public interface IFunctionCallContext : ICallSiteContext2
    {
        /// <summary>
        /// Gets reference to called function.
        /// </summary>
        ITableFunction Function { get; }

        /// <summary>
        /// Arguments of the call. Cannot be <c>null</c>.
        /// </summary>
        ActualParam[] Parameters { get; }

        /// <summary>
        /// Table of all symbols in project.
        /// </summary>
        ITables Tables { get; }

        /// <summary>
        /// Graph of classes in the project.
        /// </summary>
        ClassRefGraph Graph { get; }

        /// <summary>
        /// Reference to type from which the method was called
        /// </summary>
        ClassRefNode CallerType { get; }

        /// <summary>
        /// Reference to type context for <see cref="QualifiedName.Static"/>.
        /// Can be <c>null</c>.
        /// </summary>
        ClassRefNode SelfType { get; }
    }
}
